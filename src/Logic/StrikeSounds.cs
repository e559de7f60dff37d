namespace KelvinFights.Logic;

/// <summary>
/// The sounds a swing makes and when, relative to each contact a clip reports.
/// </summary>
public static class StrikeSounds
{
    /// <summary>The kit word that asks for the derived defaults.</summary>
    public const string Auto = "auto";

    /// <summary>
    /// A kit string's sounds: <c>auto</c> gives null (each caller falls back to its defaults), anything else is a comma-separated list of
    /// game-sound paths, each played at the contact. Empty is a silent kit.
    /// </summary>
    public static List<Sound> Parse(string? setting)
    {
        // A null setting reads as empty and so gives a silent kit, not the defaults.
        string s = (setting ?? "").Trim();

        // Null asks for the defaults. Passing it to AddCues as the kit would throw in the foreach.
        if (s.Equals(Auto, StringComparison.OrdinalIgnoreCase)) return null;

        // Empty entries are dropped, so "a,,b" gives two sounds. This parser always sets a zero
        // offset.
        return s.Split(',')
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .Select(p => new Sound(0f, p))
            .ToList();
    }

    /// <summary>Expands one swing into the cues its kit sounds: each sound's path at each contact time, less the lead, plus its offset,
    /// through <paramref name="bone"/>.</summary>
    public static void AddCues(List<Cue> into, float start, float[] impacts, IReadOnlyList<Sound> kit, float lead, int bone)
    {
        foreach (float impact in impacts)
        {
            // The lead is clamped so no cue falls before the swing starts. Example: start 2,
            // contact 0.3, lead 0.5 gives 2.0.
            float t = start + Math.Max(0f, impact - lead);

            // Each contact gets one cue per kit sound. Cues are appended in contact order and are
            // not sorted by time.
            foreach (Sound s in kit) into.Add(new Cue(t + s.Offset, s.Path, bone));
        }
    }

    /// <summary>One kit entry: a game-sound path and how many seconds it plays after the contact.</summary>
    public readonly struct Sound
    {
        public readonly float Offset;
        public readonly string Path;

        public Sound(float offset, string path)
        {
            Offset = offset;
            Path = path;
        }
    }

    /// <summary>One sound a swing makes: when, the game-sound path, and the bone it is played through.</summary>
    public readonly struct Cue
    {
        public readonly float Time;
        public readonly string Path;
        public readonly int Bone;

        public Cue(float time, string path, int bone)
        {
            Time = time;
            Path = path;
            Bone = bone;
        }
    }
}
