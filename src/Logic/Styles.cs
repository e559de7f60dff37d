namespace KelvinFights.Logic;

/// <summary>
/// The fighting-style vocabulary the settings may name.
/// </summary>
public static class Styles
{
    /// <summary>
    /// "none" is itself a known style, so naming it explicitly passes the check.
    /// </summary>
    public const string None = "none";

    /// <summary>The known style names. A config typo must say unknown style rather than quietly mean the wrong fighter.</summary>
    public static readonly string[] All = { None, "brawler", "boxing", "karate", "kickboxing", "taekwondo", "wrestling", "cannibal",
        "muaythai", "wingchun", "mma", "capoeira" };

    /// <summary>
    /// Splits a config value into lower-case, distinct style names, checked against <see cref="All"/>; unknown names throw.
    /// </summary>
    public static string[] Parse(string commaSeparated)
    {
        // Names are lower-cased before duplicates are removed, so "Boxing,boxing" yields one
        // entry.
        string[] parsed = ClipFilter.ParseWords(commaSeparated ?? "").Select(s => s.ToLowerInvariant()).Distinct().ToArray();
        string[] unknown = parsed.Where(s => Array.IndexOf(All, s) < 0).ToArray();

        // Every unknown name is listed in a single exception, together with the known ones.
        if (unknown.Length > 0)
            throw new FormatException("unknown style " + string.Join(", ", unknown) + "; known: " + string.Join(", ", All));

        return parsed;
    }
}
