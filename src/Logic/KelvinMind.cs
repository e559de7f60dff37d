using System;

namespace KelvinFights.Logic;

// The goal Kelvin fights toward, judged from the threat: above the bait bar he baits, and keeps
// baiting until the threat falls under the lower bar and the hold time has passed; otherwise he
// presses. Aggression scales the bars; with none he only presses.
public static class KelvinMind
{
    public static Goal Read(float threat, float aggression, Goal previous, float goalSince, float now,
        float waitUntil, GoalLaw law)
    {
        // A pending wait comes before everything else, baiting included.
        if (now < waitUntil) return Goal.Wait;
        float baitBar = law.BaitAbove * Math.Max(aggression, 0f);
        if (law.BaitAbove > 0f && aggression > 0f)
        {
            if (threat > baitBar) return Goal.Bait;
            // The release bar is never above the bait bar. Threat between the two bars keeps an
            // ongoing bait going but never starts one.
            if (previous == Goal.Bait && (threat > Math.Min(law.BaitBelow * aggression, baitBar)
                || now - goalSince < law.BaitHoldSeconds))
                return Goal.Bait;
        }
        return Goal.Press;
    }

    public static bool MayStrike(Goal goal, float aggression)
        => goal == Goal.Press && aggression > 0f;

    // The wait drawn between volleys, divided by aggression. Without aggression it is the whole wait.
    public static float MissPause(float maxSeconds, float aggression, float roll)
    {
        if (!(maxSeconds > 0f)) return 0f;
        if (!(aggression > 0f)) return maxSeconds;
        // Higher aggression shortens the pause. With roll 0.5, a 2 s maximum and aggression 0.5
        // the pause is 2 s, and below aggression 1 it can run past the maximum.
        return roll * maxSeconds / aggression;
    }

    // The roll raised to the aggression; without aggression the roll as it is.
    public static float BandRoll(float roll, float aggression)
        => !(aggression > 0f) ? roll : (float)Math.Pow(Math.Max(0.0, roll), aggression);

    // The range he keeps: the near band while baiting, the drawn one otherwise, the fallback when
    // nothing was drawn, and never under the minimum.
    public static float Keep(Goal goal, float drawn, float bandNear, float fallback, float min)
    {
        // Nothing drawn (0 or less) gives the fallback, even while baiting.
        float near = drawn > 0f ? goal == Goal.Bait ? bandNear : drawn : fallback;
        return Math.Max(min, near);
    }

    // Whether a step rises higher than he may climb and at a steeper angle than the slope allowed.
    public static bool TooSteep(float rise, float horizontal, float mostRise, float slopeDegrees)
    {
        float r = Math.Abs(rise);
        // A rise within the limit passes whatever its slope, and a limit of 0 or less means
        // nothing is too steep.
        if (!(mostRise > 0f) || r <= mostRise) return false;
        if (!(slopeDegrees > 0f)) return true;
        // A negative horizontal counts as zero, so the angle is 90 degrees.
        double angle = Math.Atan2(r, Math.Max(0f, horizontal)) * 180.0 / Math.PI;
        return angle > slopeDegrees;
    }

    // An exponential wait drawn from a roll, averaging the given seconds.
    public static float NextDrawIn(float seconds, float roll)
        => seconds * -(float)Math.Log(1.0 - Math.Max(0f, Math.Min(roll, 0.999f)));
}
