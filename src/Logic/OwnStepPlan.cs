namespace KelvinFights.Logic;

using System;
using System.Collections.Generic;

/// <summary>
/// Exactly 135° still counts as a left or right turn, and a positive yaw turns right.
/// </summary>
public static class OwnStepPlan
{
    /// <summary>Comma-separated "role=animation" pairs → one movement animation per role. An entry that does not parse, names no
    /// role or gives no animation comes back in <paramref name="bad"/>.</summary>
    public static Dictionary<StepRole, string> Parse(string? text, List<string>? bad)
    {
        Dictionary<StepRole, string> plan = new();
        foreach (string part in (text ?? "").Split(','))
        {
            string entry = part.Trim();
            if (entry.Length == 0) continue;
            int eq = entry.IndexOf('=');
            StepRole role;
            // A missing '=' or one in first place, an unknown role, None, or an empty animation
            // sends the whole entry to the bad list.
            if (eq <= 0 || !Enum.TryParse(entry[..eq].Trim(), ignoreCase: true, out role) || role == StepRole.None || entry[(eq + 1)..].Trim().Length == 0)
            {
                bad?.Add(entry);
                continue;
            }
            // A role given twice keeps its last animation.
            plan[role] = entry[(eq + 1)..].Trim();
        }
        return plan;
    }

    /// <summary>Which turn-on-the-spot animation a yaw change asks for: nothing under the tolerance or with no tolerance set, a
    /// left or right turn up to 135°, and a full about-turn past that.</summary>
    public static StepRole Turn(float turn, float tolerance)
    {
        float degrees = Math.Abs(turn);
        if (tolerance <= 0 || degrees < tolerance) return StepRole.None;
        if (degrees > 135) return StepRole.TurnAround;
        return turn > 0 ? StepRole.TurnRight : StepRole.TurnLeft;
    }
}
