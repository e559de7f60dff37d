namespace KelvinFights.Logic;

using System;

/// <summary>Which part of the target a strike at a given height lands on.</summary>
public static class PartFit
{
    /// <summary>Four height bands — head, chest, belly, legs — from the heights of head, chest, hips, knees and ground.</summary>
    public static Body Spans(float head, float chest, float hips, float knees, float ground) =>
        Spans(head, chest, hips, knees, ground, new Body());

    /// <summary>Fills <paramref name="into"/> with the bands and marks every band free.</summary>
    public static Body Spans(float head, float chest, float hips, float knees, float ground, Body into)
    {
        float neck = (head + chest) / 2f;
        float belly = (chest + hips) / 2f;
        float thigh = (hips + knees) / 2f;
        float[] floor = { neck, belly, thigh, ground };
        // The head band reaches half the head-to-chest distance above the head. Head 1.7 and chest
        // 1.3 give a neck of 1.5 and a head band of 1.5 to 1.9.
        float[] ceiling = { head + (head - chest) / 2f, neck, belly, thigh };
        for (int i = 0; i < 4; i++)
        {
            into.Lo[i] = floor[i];
            into.Hi[i] = ceiling[i];
            into.Free[i] = true;
        }
        return into;
    }

    /// <summary>How far the height is below its band, or above it, metres: nothing inside it.</summary>
    public static float Gap(float y, float lo, float hi)
    {
        if (y < lo) return lo - y;
        if (y > hi) return y - hi;
        return 0;
    }

    /// <summary>The part whose band is nearest the height, among the free bands when any is free; Auto when none lies within
    /// <paramref name="fit"/>.</summary>
    public static StrikeTarget PartOf(float y, Body body, float fit, out float gap)
    {
        // With no band free, every band is searched instead.
        bool any = body.Free[0] || body.Free[1] || body.Free[2] || body.Free[3];
        int best = -1;
        gap = float.MaxValue;
        for (int i = 0; i < 4; i++)
        {
            if (any && !body.Free[i]) continue;
            float g = Gap(y, body.Lo[i], body.Hi[i]);
            // Strictly less, so on a tie the higher part wins.
            if (g < gap)
            {
                gap = g;
                best = i;
            }
        }
        if (best < 0 || gap > fit)
        {
            // Best stays unset only when no gap compares below the maximum, as with an infinite
            // height.
            gap = best < 0 ? float.MaxValue : gap;
            return StrikeTarget.Auto;
        }
        // Band index 0 to 3 becomes StrikeTarget 1 to 4, so the enum must list head, chest, belly
        // and legs in that order.
        return (StrikeTarget)(best + 1);
    }

    /// <summary>Whether every blow height lands on some part of the body.</summary>
    public static bool Fits(float[] blowHeights, Body body, float fit)
    {
        foreach (float y in blowHeights)
            if (PartOf(y, body, fit, out _) == StrikeTarget.Auto) return false;
        return true;
    }

    /// <summary>A kick or a knee, or a move named after a leg bone.</summary>
    public static bool LegMove(string move) => move.Contains("_kick_") || move.Contains("_knee_")
        || move.EndsWith("Foot", StringComparison.Ordinal) || move.EndsWith("Leg", StringComparison.Ordinal)
        || move.EndsWith("ToeBase", StringComparison.Ordinal);

    /// <summary>The height inside the part's band nearest the strike's own height; the height itself for a part with no band.</summary>
    public static float AimHeight(float y, StrikeTarget part, Body body)
    {
        int slot = (int)part - 1;
        // Auto and any value outside 1 to 4 have no band.
        if (slot < 0 || slot > 3) return y;
        return Math.Max(body.Lo[slot], Math.Min(body.Hi[slot], y));
    }

    public sealed class Body
    {
        public readonly float[] Lo = new float[4];
        public readonly float[] Hi = new float[4];
        public readonly bool[] Free = { true, true, true, true };
    }
}
