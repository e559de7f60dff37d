namespace KelvinFights.Logic;

public static class Blows
{
    static readonly string[] LowWords = [ "kick", "low", "stomp", "leg" ];
    static readonly string[] VerticalWords = [ "overhead", "slam", "smash", "chop", "belly", "flop", "jump", "down" ];
    static readonly string[] StraightWords = [ "stab", "thrust", "punch", "jab", "push", "lunge", "charge", "run", "spear" ];
    static readonly string[] HorizontalWords = [ "swing", "hook", "left", "right", "side", "spin", "sweep", "combo" ];

    /// Enemy behaviour groups counted as attacks.
    public const string AttackGroupsDefault =
        "Attack Reaction,Combo Attack Reaction,Attack,Run To Attack,Jump Attack,Attack On Damaged," +
        "Low Attack React,Kick Attack Reaction,Heavy Run To Attack,Counter Reaction";

    /// Seconds from attack start to the blow, per group.
    public const string WindupsDefault =
        "Attack Reaction=0.52,Combo Attack Reaction=0.63,Attack=1.6,Run To Attack=1.4,Heavy Run To Attack=2.57,Jump Attack=2.26," +
        "Kick Attack Reaction=0.54,Counter Reaction=0.87,Other=0.5";

    /// Time of the last blow, per group.
    public const string LastBlowsDefault = "Combo Attack Reaction=2.3";

    /// <summary>
    /// Word lists are tested in order Low, Vertical, Straight, Horizontal, as substrings.
    /// "heavy_swing_down" is Vertical because "down" wins over "swing", and "jump_kick" is Low.
    /// </summary>
    public static BlowKind Of(string clip)
    {
        if (string.IsNullOrEmpty(clip))
        {
            return BlowKind.Unknown;
        }
        var n = clip.ToLowerInvariant();
        if (Any(n, LowWords))
        {
            return BlowKind.Low;
        }
        if (Any(n, VerticalWords))
        {
            return BlowKind.Vertical;
        }
        if (Any(n, StraightWords))
        {
            return BlowKind.Straight;
        }
        return Any(n, HorizontalWords) ? BlowKind.Horizontal : BlowKind.Unknown;
    }

    static bool Any(string n, string[] words)
    {
        foreach (var word in words)
        {
            if (n.Contains(word))
            {
                return true;
            }
        }
        return false;
    }

    /// Dodge ways, best first; null for unknown blows.
    public static DodgeWay[] Ways(BlowKind kind, bool leftFirst)
    {
        var first = leftFirst ? DodgeWay.Left : DodgeWay.Right;
        var second = leftFirst ? DodgeWay.Right : DodgeWay.Left;
        switch (kind)
        {
            case BlowKind.Horizontal:
                return [ DodgeWay.Down, DodgeWay.Back ];
            case BlowKind.Vertical:
                return [ first, second, DodgeWay.Back ];
            case BlowKind.Straight:
                return [ first, second, DodgeWay.Back ];
            case BlowKind.Low:
                return [ DodgeWay.Back, first, second ];
            default:
                return null;
        }
    }

    /// Seconds after the attack start to begin defending: windup minus evade, never negative.
    public static float StartAfter(float windup, float evade)
    {
        // For example, a windup of 1.6 and an evade of 0.5 start after 1.1 s. An evade longer than
        // the windup starts at once.
        return Math.Max(0f, windup - evade);
    }

    /// Defend plan time: max(attackStart, lastBlow) + StartAfter(windup, evade).
    public static float PlanStart(float attackStart, float lastBlow, float windup, float evade)
    {
        // Waiting for the later of start and last blow keeps a combo from being read early. With
        // start 10, last blow 12.3, windup 0.63 and evade 0.3, the plan is 12.63.
        return Math.Max(attackStart, lastBlow) + StartAfter(windup, evade);
    }

    /// Seconds until the blow share is reached; -1 when past or unknown.
    public static float ImpactIn(float blowShare, float nowShare, float stateSeconds)
    {
        // With a blow share of 0.6, a current share of 0.35 and a 2 s state, impact is in 0.5 s.
        // Equal shares give 0.
        return stateSeconds > 0f && nowShare <= blowShare ? (blowShare - nowShare) * stateSeconds : -1f;
    }

    /// State percent span as shares.
    public static (float Start, float End) FromStatePercent(float start, float end)
    {
        // For example, 40 and 60 become 0.4 and 0.6.
        return (start / 100f, end / 100f);
    }

    /// Valid swing windows as flat start/end pairs, sorted by start.
    public static float[] Windows(IEnumerable<(float Start, float End)> events)
    {
        var list = new List<(float Start, float End)>();
        foreach (var e in events)
        {
            // Windows with a negative start, an end before the start or a start past 1 are
            // dropped. An end above 1 is kept.
            if (e.Start >= 0f && e.End >= e.Start && e.Start <= 1f)
            {
                list.Add(e);
            }
        }
        list.Sort((a, b) => a.Start.CompareTo(b.Start));
        var flat = new float[list.Count * 2];
        for (var i = 0; i < list.Count; i++)
        {
            flat[2 * i] = list[i].Start;
            flat[2 * i + 1] = list[i].End;
        }
        return flat;
    }

    /// Start of the window ahead, body shares; -1 when none left.
    public static float NextWindow(IReadOnlyList<float> windows, float nowShare)
    {
        // This needs sorted pairs and returns the first start at or after now, so a window already
        // under way is skipped.
        for (var i = 0; i + 1 < windows.Count; i += 2)
        {
            if (windows[i] >= nowShare)
            {
                return windows[i];
            }
        }
        return -1f;
    }

    public const string MeleeEventPrefix = "Melee/";

    /// Every Enabled..Disabled run of the clip's melee events, in shares;
    /// limb is the first enabled limb. Empty = the clip carries no melee events.
    public static List<(float Start, float End)> MeleeEventWindows(IEnumerable<(string Name, float Share)> actions, out string limb)
    {
        // Only names of exactly "Melee/<limb>/Enabled" or "Melee/<limb>/Disabled" with a share of
        // zero or more count.
        limb = null;
        var enabled = new List<(string Limb, float Share)>();
        var disabled = new List<(string Limb, float Share)>();
        foreach (var action in actions)
        {
            var name = action.Name;
            var share = action.Share;
            if (name == null || !name.StartsWith(MeleeEventPrefix, StringComparison.Ordinal) || share < 0f)
            {
                continue;
            }
            var bits = name.Split('/');
            if (bits.Length != 3)
            {
                continue;
            }
            if (bits[2] == "Enabled")
            {
                enabled.Add((bits[1], share));
            }
            else if (bits[2] == "Disabled")
            {
                disabled.Add((bits[1], share));
            }
        }
        enabled.Sort((a, b) => a.Share.CompareTo(b.Share));
        var windows = new List<(float Start, float End)>();
        foreach (var on in enabled)
        {
            // The window closes at the nearest Disabled of the same limb at or after the Enabled.
            // One Disabled can close several Enableds.
            var off = float.MaxValue;
            foreach (var stop in disabled)
            {
                if (stop.Limb == on.Limb && stop.Share >= on.Share && stop.Share < off)
                {
                    off = stop.Share;
                }
            }
            // An Enabled without a matching Disabled gives a zero-length window.
            windows.Add((on.Share, off == float.MaxValue ? on.Share : off));
            // Because enabled is sorted, this is the limb of the earliest Enabled.
            limb ??= on.Limb;
        }
        return windows;
    }

    /// Hand reach plus weapon length.
    public static float HitboxReach(float handReach, float weaponLength)
    {
        // A negative weapon length adds nothing.
        return handReach + Math.Max(0f, weaponLength);
    }

    /// The scaled blow, at least reactGate, at most game.
    public static float ImpactWeight(float scaled, float reactGate, float game)
    {
        // game caps even the gate: with a gate of 0.5 and game at 0.3, the result is 0.3.
        return Math.Min(game, Math.Max(scaled, reactGate));
    }

    /// Plan time reached and the attacker in reach, counting how far it closes
    /// until the swing lands.
    public static bool ReadyToDefend(float now, float planAt, float distance, float closing, float until, float reach, bool onSwing)
    {
        // The negated test also returns false when either time is NaN.
        if (!(now >= planAt))
        {
            return false;
        }
        // A reach of zero or less skips the distance test. Only a swing counts closing, and
        // retreat never counts. At 3 m, closing at 2 m/s for 0.5 s, reach 2 is ready.
        return reach <= 0f || distance - (onSwing ? Math.Max(0f, closing) * Math.Max(0f, until) : 0f) <= reach;
    }

    /// Speed closing on (toX, toZ) in m/s; 0 when no time passed or no direction.
    public static float Approach(float movedX, float movedZ, float toX, float toZ, float seconds)
    {
        var range = (float)Math.Sqrt(toX * toX + toZ * toZ);
        // This projects the move onto the direction, so it is negative when moving away. A move of
        // (1,0) toward (2,0) in 0.5 s gives 2 m/s.
        return !(seconds > 0f) || !(range > 0.001f) ? 0f : (movedX * toX + movedZ * toZ) / range / seconds;
    }

    /// Windup for the group; fallback when not listed.
    public static float Windup(IReadOnlyDictionary<string, float> windups, string group, float fallback)
    {
        // The group is trimmed, but letter case follows the dictionary's comparer.
        return windups != null && group != null && windups.TryGetValue(group.Trim(), out var value) ? value : fallback;
    }
}
