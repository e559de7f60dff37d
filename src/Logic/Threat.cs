namespace KelvinFights.Logic;

public sealed class Threat
{
    const float Tick = 1f / 60f;
    const int MostTicks = 30;

    public float Value;
    public float Velocity;
    float _left;

    // Coming wakes it at the rise rate, going lets it glide at the fall rate, stepped on fixed
    // ticks so the frame rate does not change it.
    public void Step(bool coming, float dt, ThreatLaw law)
    {
        // Written as !(dt > 0f) so that a NaN dt is turned away along with zero and negatives.
        if (!(dt > 0f))
            return;
        // The backlog is capped at 30 ticks (half a second), so after a long stall it never
        // replays more than that at once.
        _left = System.Math.Min(_left + dt, Tick * MostTicks);
        // A damp of 1 keeps all the velocity each tick and 0 wipes it out; anything outside that
        // range is clamped.
        float damp = Clamp01(law.Inertia);
        float target = coming ? 1f : 0f;
        while (_left >= Tick - FrameFloor)
        {
            _left -= Tick;
            Velocity += (target - Value) * Tick * (coming ? law.RiseAccel : law.Accel);
            Velocity *= damp;
            Value += Velocity * Tick;
        }
    }

    public void Reset()
    {
        Value = 0f;
        Velocity = 0f;
        _left = 0f;
    }

    // A tick that falls just short through rounding still counts.
    const float FrameFloor = 1e-5f;

    static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
