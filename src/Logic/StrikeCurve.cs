namespace KelvinFights.Logic;

/// <summary>
/// The movement a strike's curve adds on top of its positions: the time warp toward the blow, the spring overshoot after it, and the
/// contact fraction around it.
/// </summary>
public static class StrikeCurve
{
    const float Frame = 1f / 60f;

    /// <summary>The most frames the spring is simulated, so a corrupt length cannot make the loop unbounded.</summary>
    const int MaxFrames = 120;

    /// <summary>
    /// When the wind-up movement reaches the blow, given how far into the clip it is (<paramref name="t"/>, clip seconds) and where the
    /// move's own peak falls (<paramref name="impact"/>): <c>impact × (t / impact)^(1 + intensity)</c> before the impact, unchanged
    /// from it on.
    /// </summary>
    public static float Warp(float t, float impact, float intensity)
    {
        // Outside (0, impact) the time passes unchanged, and at t = impact the warp gives impact,
        // so the curve joins smoothly. Example: impact 0.4, t 0.2, intensity 1 gives 0.1, so the
        // early motion is slower and catches up at the blow.
        if (intensity <= 0f || impact <= 0f || t <= 0f || t >= impact) return t;

        float f = t / impact;

        return impact * (float)Math.Pow(f, 1f + intensity);
    }

    /// <summary>
    /// The spring overshoot <paramref name="since"/> seconds after the blow began: a spring released toward zero is simulated frame by
    /// frame over the law's seconds, its value at that moment is read against its peak, scaled by the law's intensity and tapered over
    /// the last third of the window.
    /// </summary>
    public static float Overshoot(float since, StrikeCurveLaw law)
    {
        if (law.Intensity <= 0f || since <= 0f || since >= law.Seconds || law.SpringAccel <= 0f) return 0f;

        // The cap of 120 frames is two seconds at 60 Hz. A `since` beyond the capped frames never
        // crosses, so it returns 0.
        int frames = Math.Min(MaxFrames, (int)Math.Ceiling(law.Seconds / Frame));
        var hold = 0f;
        // The spring starts at rest position with unit velocity, an impulse that swings out and
        // rings back.
        var velocity = 1f;
        var previous = 0f;
        var lastBefore = 0f;
        var peak = 0f;
        var crossed = false;

        for (int f = 1; f <= frames; f++)
        {
            // A fixed 1/60 step makes the result independent of the game's frame rate.
            StepEngine.Spring(ref hold, ref velocity, 0f, law.SpringAccel, law.SpringInertia, Frame);

            if (hold > peak) peak = hold;

            if (!crossed && f * Frame >= since)
            {
                // The value is interpolated linearly between the previous frame and this one at
                // `since`.
                lastBefore = previous + (hold - previous) * ((since - (f - 1) * Frame) / Frame);
                crossed = true;
            }

            previous = hold;
        }

        // If the spring never went positive, there is no peak to divide by.
        if (peak <= 0f || !crossed) return 0f;

        // The taper is 1 until the last third of the window. Example: Seconds 0.6 and since 0.5
        // give 0.1 / 0.2 = 0.5.
        float taper = Math.Min(1f, (law.Seconds - since) / (law.Seconds / 3f));

        return law.Intensity * lastBefore / peak * taper;
    }

    /// <summary>
    /// How much of the contact holds at this moment: rising to 1 over <paramref name="inSeconds"/> before the impact, then easing to
    /// none over <paramref name="outSeconds"/> after it, smoothstepped.
    /// </summary>
    public static float Contact(float t, float impact, float inSeconds, float outSeconds)
    {
        // A zero rise time makes contact a step at the impact. A zero fall time drops it to none
        // just after.
        float u = t <= impact
            ? (inSeconds <= 0f ? (t >= impact ? 1f : 0f) : 1f - (impact - t) / inSeconds)
            : (outSeconds <= 0f ? 0f : 1f - (t - impact) / outSeconds);

        float c = Math.Max(0f, Math.Min(1f, u));

        // Smoothstep 3c² − 2c³ has zero slope at both ends, so contact starts and ends without a
        // jolt.
        return c * c * (3f - 2f * c);
    }

    /// <summary>The nearest contact time to this moment, or -1 when there is none.</summary>
    public static float Nearest(IReadOnlyList<float> hits, float t)
    {
        float pick = -1f;
        var best = float.MaxValue;

        if (hits == null) return pick;

        for (int i = 0; i < hits.Count; i++)
        {
            float d = Math.Abs(hits[i] - t);
            // The strict comparison keeps the earliest of equally near hits. An empty list returns
            // -1.
            if (d < best) { best = d; pick = hits[i]; }
        }

        return pick;
    }
}
