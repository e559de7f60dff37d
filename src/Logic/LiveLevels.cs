using System;
using System.Globalization;

namespace KelvinFights.Logic;

// The levels each body layer can be set to — off, soft, as built, strong — and how they are
// stored in the settings.
public static class LiveLevels
{
    public const int Off = 0, Soft = 1, Normal = 2, Strong = 3;

    public const int Count = Strong + 1;

    // What the game stores: an integer string. Anything else reads as as built.
    public static string Stored(BodyLevel level) => ((int)level).ToString(CultureInfo.InvariantCulture);

    public static BodyLevel FromStored(string stored) => (BodyLevel)Parse(stored);

    public static int Parse(string stored)
    {
        // Unreadable or out-of-range text gives Normal; this never throws.
        return int.TryParse(stored, out int level) && level >= Off && level < Count ? level : Normal;
    }

    // How far a level carries one layer, against the level it was built at.
    public static float Share(int level, float soft, float strong)
        => level == Off ? 0f : level == Soft ? soft : level == Strong ? strong : 1f;

    // The layers, in the order their controls are listed.
    public static readonly string[] Keys =
    {
        "body.lean",
        "body.bob",
        "body.arms",
        "body.absorb",
        "body.look",
        "body.defence",
        "body.recoil",
        "body.flinch",
        "body.reel",
        "body.aggression",
        "body.strength",
        "body.parries",
        "body.success",
        "body.endurance",
        "body.keyposes",
    };

    /// <summary>
    /// Index by index this must match Keys, so the two lists have to stay the same length and
    /// order.
    /// </summary>
    public static readonly string[] SettingKeys =
    {
        "LeanLevel",
        "BounceLevel",
        "LooseArmsLevel",
        "KneeGiveLevel",
        "LookLevel",
        "DefenceLevel",
        "RecoilLevel",
        "FlinchLevel",
        "StaggerLevel",
        "AggressionLevel",
        "StrengthLevel",
        "ParriesLevel",
        "DefenceSuccessLevel",
        "EnduranceLevel",
        "KeyPosesLevel",
    };

    // The levels as one string for the settings file, in the order they are listed.
    public static string Join(byte[] levels)
    {
        var parts = new string[levels.Length];
        for (int i = 0; i < levels.Length; i++)
            parts[i] = levels[i].ToString(CultureInfo.InvariantCulture);
        return string.Join(",", parts);
    }

    // The same form read back; any part that is not a level rejects the whole string.
    public static bool TrySplit(string text, byte[] into)
    {
        // Null reads as one empty part, which fails to parse.
        string[] parts = (text ?? "").Split(',');
        if (parts.Length != into.Length) return false;
        for (int i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None refuses signs, spaces and separators, so " 2" fails.
            if (!byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out byte value)
                || value >= Count)
                return false;
            // Parts are written as they go, so a false return can leave earlier slots already
            // changed.
            into[i] = value;
        }
        return true;
    }
}
