using System;

namespace KelvinFights.Logic
{
    /// <summary>
    /// How close Kelvin keeps when the target is squared up on him.
    /// </summary>
    public static class Spacing
    {
        /// <summary>The gap wanted in this state, never below min.</summary>
        public static float Wanted(SpacingState state, float keep, float min, float dodgeGap)
        {
            switch (state)
            {
                case SpacingState.Pursuing: return Math.Max(min, keep);
                case SpacingState.Dodging: return Math.Max(min, dodgeGap);
                default: return min;
            }
        }

        /// <summary>
        /// Whether stepping back this long opens enough distance before the
        /// target closes it: what he travels back plus what the cap lets him
        /// gain, against the distance missing plus what the target closes.
        /// </summary>
        public static bool Covers(float travelBack, float seconds, float missing, float closing, float cap)
        {
            // Negative travel, cap or closing count as 0; missing is used as given. E.g. travel 1,
            // cap 2, 0.5 s gives 2, against missing 1.2 plus closing 1 * 0.5 = 1.7, so it covers.
            return Math.Max(0f, travelBack) + Math.Max(0f, cap) * seconds
                >= missing + Math.Max(0f, closing) * seconds;
        }

        /// <summary>Whether the clear distance is now in the room between
        /// them.</summary>
        public static bool EndsClear(float endGap, float reach)
        {
            return endGap >= reach;
        }

        /// <summary>Whether the distance still counts as going back: any step
        /// he is actually taking, or a gap past the start.</summary>
        public static bool StepsBack(bool stepping, float gap, float start)
        {
            // A gap under 1 mm never counts as going back.
            return gap >= 0.001f && (stepping || gap >= start);
        }
    }
}
