namespace KelvinFights.Logic;

/// Defensive crouch and lean, and the springs that ease them.
public static class BodyShape
{
    /// <summary>
    /// This is ω·t at which a critically damped unit step reaches 90%. Omega divides it by the
    /// measured 90% time.
    /// </summary>
    const float NinetyPercent = 3.8897f;
    /// <summary>
    /// Only one accel and inertia pair is cached. The NaN start never compares equal, so the first
    /// call always measures.
    /// </summary>
    static float _accel = float.NaN, _inertia = float.NaN, _omega;

    /// Splits a height offset into a hips drop and a spine pitch, then adds the crouch.
    public static void Split(float height, float ahead, float crouch, BodyLaw law,
        out float hipsDrop, out float spinePitch, bool legs = false)
    {
        hipsDrop = 0f;
        spinePitch = 0f;
        // Zero ground distance would demand infinite tilt; a stance arrives closer than this.
        var run = Math.Max(law.LeverMinMeters, ahead);
        // Low blows aimed at the legs leave hips and spine to the crouch alone.
        if (!(height < 0f && legs))
        {
            if (height < 0f)
            {
                // With a height of -0.5, a share of 0.4, a max of 0.15 and a run of 0.7: the drop
                // is 0.15, the bend 0.35 and the pitch about 26.6°.
                hipsDrop = Math.Min(law.HipsMaxMeters, -height * law.HipsShare);
                var bend = -height - hipsDrop;
                spinePitch = Math.Min(law.SpineMaxDegrees, Deg(Math.Atan2(bend, run)));
            }
            else if (height > 0f)
            {
                // A blow above leans the spine back, so the pitch is negative.
                spinePitch = -Math.Min(law.BackMaxDegrees, Deg(Math.Atan2(height, run)));
            }
        }

        // Crouch is clamped to 0..1 and added after the limits, so totals can pass the Max values.
        var strength = Math.Max(0f, Math.Min(1f, crouch));
        hipsDrop += strength * law.CrouchMeters;
        spinePitch += strength * law.CrouchDegrees;
    }

    static float Deg(double rad)
    {
        return (float)(rad * 180.0 / Math.PI);
    }

    /// One damped-spring step toward target.
    public static void Settle(ref float value, ref float velocity, float target, float accel, float inertia, float dt)
    {
        // A zero or negative dt leaves value and velocity untouched.
        if (dt <= 0f)
        {
            return;
        }
        var omega = Omega(accel, inertia);
        var gap = value - target;
        // These steps are the closed-form critically damped solution, so they stay stable at any
        // dt.
        var vel = velocity + gap * omega;
        var decay = (float)Math.Exp(-omega * dt);
        value = target + decay * (gap + vel * dt);
        velocity = decay * (velocity - vel * omega * dt);
    }

    /// Angular frequency from the time a unit step takes to cross 90%, cached per accel and inertia.
    public static float Omega(float accel, float inertia)
    {
        if (accel == _accel && inertia == _inertia)
        {
            return _omega;
        }
        var value = 0f;
        var velocity = 0f;
        var t = 0f;
        // This simulates StepEngine.Spring in 1 ms steps. A spring that never reaches 90% stops at
        // 5 s, giving ω ≈ 0.78.
        for (; value < 0.9f && t < 5f; t += 0.001f)
        {
            StepEngine.Spring(ref value, ref velocity, 1f, accel, inertia, 0.001f);
        }
        _accel = accel;
        _inertia = inertia;
        return _omega = NinetyPercent / Math.Max(t, 0.001f);
    }

    /// Exponential follow, 60 Hz baseline.
    public static float Follow(float inertia, float dt)
    {
        // The fraction to move this frame does not depend on frame rate. An inertia of 0.9 gives
        // 0.1 at 60 Hz and 0.19 at 30 Hz.
        return inertia <= 0f ? 1f : inertia >= 1f ? 0f : 1f - (float)Math.Pow(inertia, dt * 60f);
    }

    /// Decay toward zero without ever crossing it.
    public static float Brake(float speed, float inertia, float dt, float stop)
    {
        // The multiplier is never negative, so the sign holds. A speed of 2 with an inertia of 0.5
        // at 60 Hz gives 1. Anything under stop snaps to 0.
        var s = speed * (inertia <= 0f ? 0f : inertia >= 1f ? 1f : (float)Math.Pow(inertia, dt * 60f));
        return Math.Abs(s) < stop ? 0f : s;
    }
}
