using System;

namespace KelvinFights.Logic;

public static class KeyTiers
{
    // The nearest of the tuned strengths; on a tie the higher one.
    public static float Snap(float strength, float[] tiers)
    {
        // With no tiers the strength passes through unchanged.
        if (tiers == null || tiers.Length == 0) return strength;
        float best = tiers[0];
        foreach (float t in tiers)
        {
            float d = Math.Abs(t - strength), b = Math.Abs(best - strength);
            // Example: tiers {0.5, 1} and strength 0.75 are a tie, and 1 wins.
            if (d < b || (d == b && t > best)) best = t;
        }
        return best;
    }

    // Where the fade starts: at the transition, but no later than half a window before the first
    // blow, and never before one frame.
    public static float StartFade(float transition, float firstBlow, float halfWindow, float frame)
        => Math.Max(frame, Math.Min(transition, firstBlow - halfWindow));
}
