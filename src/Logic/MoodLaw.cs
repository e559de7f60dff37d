/*
 * Holds each mood's fighting style as read from the config, and decides which mood a brawler is
 * in. Read tests the law's thresholds in a fixed order. Parse turns
 * "mood=class/guard/crouch/defend" entries into one MoodStyle per mood.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KelvinFights.Logic
{
    // One mood's fighting style, as read from the config.
    public sealed class MoodStyle
    {
        public StrikeClass Class;
        public float Crouch;
        public float Guard = 1f;
        public bool Defend = true;
    }

    public static class BrawlerMood
    {
        const string Yes = "yes", No = "no";

        // Order is the whole of it. How it is taking things outranks how far away
        // it is: one that is losing stays dirty from furthest away.
        public static Mood Read(float distance, float healthShare, int enemiesNear,
                                Mood previous, bool struck, MoodLaw law)
        {
            // Low health, or enough enemies nearby, wins before distance is looked at. A
            // DirtyEnemies of zero turns the enemy-count test off.
            if (healthShare < law.DirtyBelowHealth
                || (law.DirtyEnemies > 0 && enemiesNear >= law.DirtyEnemies)) return Mood.Dirty;
            if (distance >= law.ChargeFromMeters) return Mood.Charge;
            // A charge already under way goes on even up close until the brawler is struck. For
            // example, previous Charge at distance 1 without a hit stays Charge.
            if (previous == Mood.Charge && !struck) return Mood.Charge;
            return Mood.Planted;
        }

        // "charge=moving/0.3/1/yes, planted=stationary/0/0/no, dirty=close/0.3/0/yes": mood=class/guard/crouch/defend
        public static Dictionary<Mood, MoodStyle> Parse(string text, List<string> bad)
        {
            var styles = new Dictionary<Mood, MoodStyle>();
            foreach (var raw in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = raw.IndexOf('=');
                var part = eq > 0 ? raw.Substring(eq + 1).Split('/') : Array.Empty<string>();
                // Each check must pass, or the whole entry goes to bad. The mood must be a defined
                // member other than None, there must be exactly four parts, a known class, two
                // numbers, and a literal lowercase yes or no. A later entry for the same mood
                // replaces an earlier one.
                if (eq > 0 && Enum.TryParse(raw.Substring(0, eq).Trim(), true, out Mood mood)
                    && mood != Mood.None && Enum.IsDefined(typeof(Mood), mood)
                    && part.Length == 4 && StrikeShapes.ClassOf(part[0].Trim(), out StrikeClass cls)
                    && Num(part[1], out float guard) && Num(part[2], out float crouch)
                    && (part[3].Trim() == Yes || part[3].Trim() == No))
                    styles[mood] = new MoodStyle { Class = cls, Guard = guard, Crouch = crouch, Defend = part[3].Trim() == Yes };
                else bad?.Add(raw);
            }
            return styles;
        }

        /// <summary>
        /// Uses the invariant culture, so the decimal point is always '.'.
        /// </summary>
        static bool Num(string s, out float v) =>
            float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }
}
