using System.Globalization;

namespace KelvinFights.Logic;

/// <summary>
/// A style's stand-off distances: the typical reach of its standing strikes, and the drawn stand-off around it.
/// </summary>
public static class StyleRange
{
    /// <summary>The median reach across a style's standing strikes; 0 when there are none.</summary>
    public static float Typical(MoveTable table, string style)
    {
        var reaches = new List<float>();

        foreach (var strike in table.Of(style))
        {
            // A strike with no When set counts as standing.
            if (strike.When != StrikeWhen.Standing && strike.When != default) continue;
            if (strike.From == DamageSource.Shot) continue;   // bullet damage is not body contact

            reaches.Add(strike.MaxMeters);
        }

        if (reaches.Count == 0) return 0f;

        reaches.Sort();

        int n = reaches.Count;

        // The median of an even count is the mean of the middle pair. Example: reaches 1, 2, 4, 5
        // give 3.
        return n % 2 == 1 ? reaches[n / 2] : (reaches[n / 2 - 1] + reaches[n / 2]) * 0.5f;
    }

    /// <summary>
    /// The drawn stand-off: uniform by <paramref name="roll"/> between the typical times the near share and the typical times the larger
    /// of both shares.
    /// </summary>
    public static float Draw(float typical, float nearShare, float farShare, float roll)
    {
        if (typical <= 0f) return 0f; // no typical stand-off to draw around

        float nearEnd = typical * nearShare;
        // A far share below the near share collapses the range, so every roll gives nearEnd.
        // Example: typical 2, near 0.8, far 1.2, roll 0.5 give 2.0.
        float farEnd = typical * Math.Max(nearShare, farShare);

        return nearEnd + roll * (farEnd - nearEnd);
    }

    /// <summary>The per-creature stance value: comma-separated <c>style=near/far</c> shares; unreadable entries go to
    /// <paramref name="bad"/>.</summary>
    public static Dictionary<string, (float Near, float Far)> ParseStances(string text, List<string>? bad)
    {
        var stance = new Dictionary<string, (float Near, float Far)>(StringComparer.OrdinalIgnoreCase);

        // Empty and whitespace entries are dropped. Style names compare case-insensitively, and a
        // later entry for a style replaces an earlier one.
        foreach (string part in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int eq = part.IndexOf('=');
            var v = eq > 0 ? part[(eq + 1)..].Split('/') : Array.Empty<string>();

            // The value needs exactly one '/' between two numbers.
            if (eq > 0 && v.Length == 2 && Num(v[0], out float near) && Num(v[1], out float far))
                stance[part[..eq].Trim()] = (near, far);
            else
                bad?.Add(part);
        }

        return stance;
    }

    static bool Num(string s, out float v)
        => float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}
