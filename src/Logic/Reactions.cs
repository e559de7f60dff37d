namespace KelvinFights.Logic;

using System;

/// <summary>How a hit shows on the body: the direction it pushes, the side it comes from, the flinch, and whether it counts at all.</summary>
public static class Reactions
{
    /// <summary>A blow that is not critical and weighs less than the threshold. Zero or less keeps every blow.</summary>
    public static bool Light(float weight, bool critical, float lightBelowWeight) =>
        !critical && lightBelowWeight > 0 && weight < lightBelowWeight;

    /// <summary>The direction a blow pushes the body, in the body's own frame: sideways by the limb named "right" or "left", by the
    /// share <paramref name="side"/>, and straight on for a straight or vertical blow or a limb with no side.</summary>
    public static (float Side, float Height) ImpactDir(string? limb, BlowKind kind, float side)
    {
        // Clamped so the height share below never takes the root of a negative number.
        side = Math.Max(0, Math.Min(1, side));
        string name = (limb ?? "").ToLowerInvariant();
        // A name holding both words counts as right, and a right limb pushes toward the negative
        // side.
        int direction = name.Contains("right") ? -1 : name.Contains("left") ? 1 : 0;
        if (direction == 0 || kind == BlowKind.Straight || kind == BlowKind.Vertical) return (0, 1);
        // The pair has unit length: side 0.6 on a right limb gives (-0.6, 0.8).
        return (direction * side, (float)Math.Sqrt(1 - side * side));
    }

    /// <summary>A body-frame direction turned into a normalised world direction on the ground, through the body's right and front.
    /// With no horizontal length left it falls back to the front, or to nothing.</summary>
    public static (float X, float Z) World(float ix, float iz, float rightX, float rightZ, float frontX, float frontZ)
    {
        float x = ix * rightX + iz * frontX, z = ix * rightZ + iz * frontZ;
        float length = (float)Math.Sqrt(x * x + z * z);
        if (length < 1e-5f)
        {
            length = (float)Math.Sqrt(frontX * frontX + frontZ * frontZ);
            return length < 1e-5f ? (0, 0) : (frontX / length, frontZ / length);
        }
        return (x / length, z / length);
    }

    /// <summary>Which side of the body a blow comes from.</summary>
    public enum Side
    {
        Front,
        Right,
        Left,
        Back,
    }

    /// <summary>A direction from animal to striker classified in the body's own frame: right or left when its sideways share reaches
    /// 0.5, otherwise front or back.</summary>
    public static Side SideOf(float dx, float dz, float rightX, float rightZ, float frontX, float frontZ)
    {
        float right = dx * rightX + dz * rightZ, front = dx * frontX + dz * frontZ;
        // For unit-length inputs, a share of 0.5 is 30° off the front-back line. Exactly 0.5
        // counts as a side.
        if (Math.Abs(right) >= 0.5f) return right > 0 ? Side.Right : Side.Left;
        return front >= 0 ? Side.Front : Side.Back;
    }

    /// <summary>The flinch for a hit: low blows tilt the other way.</summary>
    public static float Tilt(BlowKind kind, float degrees) => kind == BlowKind.Low ? -degrees : degrees;

    /// <summary>Whether a level lies in the window from <paramref name="fromShare"/> of <paramref name="amount"/> up to, but not
    /// including, the amount itself.</summary>
    public static bool Reels(float level, float amount, float fromShare) =>
        amount > 0f && fromShare > 0f && level < amount && level >= amount * fromShare;

    /// <summary>How much recoil applies this frame at a given speed; a negative speed or time is none.</summary>
    public static float RecoilPerFrame(float speed, float dt) => Math.Max(0f, speed) * Math.Max(0f, dt);
}

/// <summary>A blow's impact as a damped spring on the body's lean, stepped in fixed ticks and read between the last two.</summary>
public sealed class ImpactSpring
{
    /// <summary>
    /// Fixed 60 Hz ticks keep the spring's motion the same at any frame rate.
    /// </summary>
    private const float Frame = 1f / 60f;
    private readonly float[] _starts = new float[8];

    /// <summary>The lean in degrees, in the caller's frame.</summary>
    public float X, Z;

    private float _x, _z, _px, _pz, _vx, _vz;
    private LiveLayers.Clock _clock;

    /// <summary>Already still, and asking for nothing.</summary>
    public bool Resting => Math.Abs(_x) + Math.Abs(_z) + Math.Abs(_vx) + Math.Abs(_vz) +
        Math.Abs(X) + Math.Abs(Z) < 1e-3f;

    /// <summary>Degrees of lean this spring is holding right now.</summary>
    public float Degrees => (float)Math.Sqrt(X * X + Z * Z);

    /// <summary>Back at rest.</summary>
    public void Reset()
    {
        X = Z = _x = _z = _px = _pz = _vx = _vz = 0;
        _clock = default;
    }

    /// <summary>The spring's peak for a unit kick with nothing limiting it, measured by running its own law until it turns back.</summary>
    public static float PeakPerSpeed(ImpactLaw law)
    {
        // Inertia is clamped to 0 to 1 so the per-tick damping never adds speed.
        float x = 0, v = 1, peak = 0, inertia = Math.Max(0, Math.Min(1, law.Inertia));
        // 600 ticks bound the run at ten seconds of spring time when the velocity never turns.
        for (int i = 0; i < 600; i++)
        {
            v += -x * law.Accel * Frame;
            v *= inertia;
            x += v * Frame;
            if (x > peak) peak = x;
            // Stops at the first turn back, so the peak is the first swing's.
            if (v <= 0) break;
        }
        return peak;
    }

    /// <summary>Takes the blow: an impulse onto the spring's velocity, sized so the lean peaks at <paramref name="degrees"/>.</summary>
    public void Kick(float dx, float dz, float degrees, ImpactLaw law)
    {
        float peak = PeakPerSpeed(law);
        // Inertia 0 leaves the spring unmoved and the peak at 0, so the kick is dropped rather
        // than divided by it.
        if (peak <= 1e-6f || degrees == 0) return;
        // A peak of 0.1 per unit speed and 15 degrees give a speed of 150. A unit-length dx, dz is
        // what makes the lean peak there.
        float per = degrees / peak;
        _vx += dx * per;
        _vz += dz * per;
    }

    /// <summary>Advances the spring by the ticks the clock hands out, damping the velocity each tick and capping the lean's length
    /// at its maximum, then reads the lean between the last two ticks.</summary>
    public void Step(float dt, ImpactLaw law)
    {
        if (dt <= 0) return;
        int n = _clock.Advance(dt, _starts);
        float inertia = Math.Max(0f, Math.Min(1f, law.Inertia)), maxAngle = Math.Max(0f, law.MaxDegrees);
        for (int i = 0; i < n; i++)
        {
            _px = _x;
            _pz = _z;
            // Pull, then damping, then move: the same order as PeakPerSpeed, or kicks would no
            // longer peak at their degrees.
            _vx += -_x * law.Accel * Frame;
            _vz += -_z * law.Accel * Frame;
            _vx *= inertia;
            _vz *= inertia;
            _x += _vx * Frame;
            _z += _vz * Frame;
            float mag = (float)Math.Sqrt(_x * _x + _z * _z);
            if (mag > maxAngle)
            {
                // only the length is capped, so the lean keeps its direction.
                float k = mag > 0 ? maxAngle / mag : 0f;
                _x *= k;
                _z *= k;
            }
        }

        float share = _clock.Share;
        X = _px + (_x - _px) * share;
        Z = _pz + (_z - _pz) * share;
    }
}
