using System;

namespace KelvinFights.Logic
{
    // The math behind the visible speed: limits on how fast a body's own speed chases its wish
    // (sim-tested in KelvinFightGaitTests), and the names of the two game bodies whose arrival
    // guard lowering follows, so every caller spells them the same way.
    internal static class Gait
    {
        // The run's built-in speed for a cannibal, slowest at the end of the run and fastest at
        // the start. Shared with FightSetup's default body speed, so the two cannot drift apart.
        internal const float CannibalRunSlowest = 3.8f, CannibalRunFastest = 5.6f;
        /// <summary>
        /// The default is the run's fastest speed.
        /// </summary>
        internal const float RunDefault = CannibalRunFastest, OldRunDefault = 5.7f;

        // One frame of the speed chasing its wish. While a limit is given (the siblings' own
        // drift top speed, which their OWN ballistics produce from their own input history)
        // "left" is the miss before this frame; aiming happens inside the law, not through a
        // second rule, and the per-frame cap closes a recorded gap that came from slower frames.
        internal static float Speed(float current, float wanted, float full, float left,
            float startSeconds, float stopSeconds, float dt)
        {
            // Zero "full" or "seconds" is no limit at all, never a permanent stop: a leg's full
            // speed still being zero when its turn comes round is no reason to strand a fight.
            float add = startSeconds > 0f && full > 0f ? full / startSeconds : float.PositiveInfinity;
            // Zero seconds makes the rate infinite, so the whole change lands in one frame.
            float sub = stopSeconds > 0f && full > 0f ? full / stopSeconds : float.PositiveInfinity;
            // A negative wish reads as stopping.
            float target = Math.Max(0f, wanted);
            // sqrt(2 * decel * distance) is the fastest speed that can still stop within what is
            // left. Full 4 m/s and a 2 s stop give 2 m/s², so 1 m left caps the speed at 2 m/s.
            if (!float.IsInfinity(sub)) target = Math.Min(target, (float)Math.Sqrt(2f * sub * Math.Max(0f, left)));
            // Moves towards the target by at most one frame of rise or fall, and never past it.
            float ready = target > current ? Math.Min(target, current + add * dt) : Math.Max(target, current - sub * dt);
            // Never covers more than what is left in one frame: 0.05 m left at dt 0.02 caps the
            // speed at 2.5 m/s. A zero dt skips this cap rather than divide by zero.
            return dt > 0f ? Math.Min(ready, Math.Max(0f, left) / dt) : ready;
        }

        // Whether lowering the guard follows this body as a whole: a cannibal always (it runs
        // with her hips), anyone else off his own configured threshold, or above it.
        internal static bool WholeBody(bool cannibalStyle, bool runLikeThem, float speed, float guardDropSpeed)
            => cannibalStyle || (runLikeThem && guardDropSpeed > 0f && speed > guardDropSpeed);

        // How much of a neck snap this much turn is asked to show: none until turning rather
        // than running, all of it on the spot (CannibalRig reads it as its own snap share).
        internal static float TurnShare(float degreesLeft) => Math.Max(0f, 1f - Math.Abs(degreesLeft) / 180f);

        // The fastest speed a curve may be run at given how much of it is left to turn through:
        // a bisector arc turning t through d rests t / 2 off the chord, and `turnDegreesPerSecond`
        // is the fastest this body's picture turns (turnDegreesPerSecond * tan(turn/2))/2 factors
        // out as tan(turn/2) ~ sin(turn).
        internal static float ArcSpeed(float degreesOff, float distance, float turnDegreesPerSecond)
        {
            double s = Math.Sin(Math.Abs(degreesOff) * Math.PI / 180.0);
            // Below 0.001, about 0.06°, the curve counts as straight. The same holds when no turn
            // rate is given: no speed limit.
            if (s < 1e-3 || turnDegreesPerSecond <= 0f) return float.PositiveInfinity;
            // Turning 90°/s with 2 m to go at 30° off gives (π/2) * 2 / (2 * 0.5) ≈ 3.14 m/s.
            return (float)(turnDegreesPerSecond * Math.PI / 180.0 * Math.Max(0f, distance) / (2.0 * s));
        }

        // One frame of the turn's own speed: the asked peak on the spot, reached from a stand
        // still at `accel` while the turn is still that far off, and spun back down by it over
        // the last of the turn.
        internal static float TurnRate(float current, float degreesLeft, float peak, float accel, float dt)
        {
            // With no acceleration the peak applies at once.
            if (accel <= 0f) return peak;
            // Same braking rule as Speed: accel 360°/s² with 45° left caps the rate at sqrt(2 *
            // 360 * 45) = 180°/s.
            float target = Math.Min(peak, (float)Math.Sqrt(2f * accel * Math.Abs(degreesLeft)));
            return target > current ? Math.Min(target, current + accel * dt) : Math.Max(target, current - accel * dt);
        }
    }
}
