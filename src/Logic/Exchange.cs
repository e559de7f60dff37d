using System;
using System.Collections.Generic;

namespace KelvinFights.Logic
{
    // One blow and its answer: how much a style leans toward dodging, which answer
    // is chosen, how it comes out, which limb catches it and what it costs.
    public static class Exchange
    {
        // How far a style leans toward dodging rather than parrying; none for a
        // brawler, who only takes or steps back.
        public static float? StyleLean(string style, bool armed, IReadOnlyDictionary<string, float> byStyle)
        {
            // Armed is tested first, so an armed brawler still leans 0.15 toward dodging.
            if (armed) return Lookup(byStyle, "armed", 0.15f);
            switch ((style ?? "").Trim().ToLowerInvariant())
            {
                // A brawler gets no lean. Choose then steps back from a heavy blow and takes a
                // light one.
                case "brawler": return null;
                case "boxing": return Lookup(byStyle, "boxing", 0.8f);
                case "muaythai": return Lookup(byStyle, "muaythai", 0.25f);
                case "karate": return Lookup(byStyle, "karate", 0.25f);
            }
            // Other styles are looked up by their name as given, untrimmed. The named four use
            // their lower-case keys.
            return Lookup(byStyle, style ?? "", 0.5f);
        }

        /// <summary>
        /// Configured leans are clamped to 0..1, and the defaults are used as they stand.
        /// </summary>
        static float Lookup(IReadOnlyDictionary<string, float> byStyle, string key, float fallback) =>
            byStyle != null && byStyle.TryGetValue(key, out float v) ? Clamp01(v) : fallback;

        // Straight and low blows are easier to step out of, vertical ones harder.
        public static float KindLean(float lean, BlowKind kind, float shift)
        {
            switch (kind)
            {
                case BlowKind.Straight:
                case BlowKind.Low:
                    // With lean 0.25 and shift 0.2, a straight or low blow gives 0.45 and a
                    // vertical one 0.05.
                    return Clamp01(lean + shift);
                case BlowKind.Vertical:
                    return Clamp01(lean - shift);
                default:
                    return lean;
            }
        }

        // A heavy blow is dodged at least half the time, otherwise stepped back from;
        // a light one is dodged or parried by the lean.
        public static Answer Choose(float? styleLean, BlowKind kind, bool heavy, float kindShift, float roll)
        {
            if (!styleLean.HasValue) return heavy ? Answer.StepBack : Answer.Take;
            float lean = KindLean(styleLean.Value, kind, kindShift);
            // A lean of 0.25 becomes 0.5 here, and boxing's 0.8 stays.
            if (heavy) return roll < Math.Max(lean, 0.5f) ? Answer.Dodge : Answer.StepBack;
            return roll < lean ? Answer.Dodge : Answer.Parry;
        }

        /// <summary>
        /// Dodge outranks parry, and parry outranks a held guard.
        /// </summary>
        public static Outcome Resolve(bool dodgeOnTime, bool parryActive, bool guardHeld) =>
            dodgeOnTime ? Outcome.Untouched
            : parryActive ? Outcome.Parried
            : guardHeld ? Outcome.GuardedPassive
            : Outcome.Hit;

        // The parry window opens `lead` seconds before the blow lands.
        public static bool ParryActive(float now, float blowAt, float window, float lead) =>
            window > 0f && now >= blowAt - lead && now <= blowAt - lead + window;

        // The limb that meets the blow: the weapon if armed, a shin for kicks and
        // low blows, a forearm otherwise, on the side opposite the striking limb.
        public static ParryLimb Limb(string strikingLimb, BlowKind kind, bool armed)
        {
            if (armed) return ParryLimb.Weapon;
            string limb = (strikingLimb ?? "").ToLowerInvariant();
            // A name without "left" is taken as a right limb.
            bool left = limb.Contains("left");
            // A low blow is met with a shin whatever the limb is named.
            if (kind == BlowKind.Low || limb.Contains("foot") || limb.Contains("leg") || limb.Contains("knee"))
                return left ? ParryLimb.RightShin : ParryLimb.LeftShin;
            return left ? ParryLimb.RightForearm : ParryLimb.LeftForearm;
        }

        // Speed back and tilt; a low blow tilts the other way.
        public static (float, float) Shove(BlowKind kind, float speed, float tiltDegrees) =>
            (Math.Max(0f, speed), kind == BlowKind.Low ? -tiltDegrees : tiltDegrees);

        // The tilt rises and falls back over the shove's seconds.
        public static float TiltAt(float t, float seconds, float degrees)
        {
            if (seconds <= 0f || t < 0f || t >= seconds) return 0f;
            // Peaks at half time: over 0.4 s, t = 0.2 gives the full degrees.
            return degrees * (float)Math.Sin(Math.PI * t / seconds);
        }

        /// <summary>
        /// A negative dodgedAt means no dodge. The bounds are inclusive.
        /// </summary>
        public static bool InOpening(float now, float dodgedAt, float stunSeconds) =>
            dodgedAt >= 0f && now >= dodgedAt && now <= dodgedAt + stunSeconds;

        // A counter waits while a defence plays, a blow is live, or the attack has
        // not yet thrown its last blow.
        public static bool CounterWaits(bool defencePlaying, bool blowLive, float attackSeconds, float lastBlowAfter) =>
            defencePlaying || blowLive || (attackSeconds >= 0f && attackSeconds < lastBlowAfter);

        // The index of the blow that lands first; -1 when none is coming.
        public static int FirstBlow(IReadOnlyList<float> impactIn)
        {
            int first = -1;
            // Negative times are not coming. On a tie the earlier index stays.
            for (int i = 0; i < impactIn.Count; i++)
                if (impactIn[i] >= 0f && (first < 0 || impactIn[i] < impactIn[first])) first = i;
            return first;
        }

        public static bool Succeeds(float success, float roll) => roll < Clamp01(success);

        // Scales the share left to parrying.
        public static float? ParryLean(float? lean, float parryShare) =>
            lean.HasValue ? Clamp01(1f - (1f - lean.Value) * Math.Max(0f, parryShare)) : (float?)null;

        // The share of the guard bar one blow costs.
        public static float GuardCost(float cost, float endurance) =>
            endurance > 0f ? Math.Max(0f, cost) / endurance : float.MaxValue;

        static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }
}
