using System;

namespace KelvinFights.Logic;

// The layers laid over the live animation: lean, bob, loose arms, knee give on landing and the
// head's look, each stepped on fixed ticks so the game's frame rate does not change them.
public static class LiveLayers
{
    public const int Count = 15;

    public const float Gravity = 9.81f;

    const float Frame = 1f / 60f;

    /// <summary>
    /// Per frame at most 8 ticks run, and the _starts arrays are sized to match.
    /// </summary>
    const int MostSteps = 8;

    public const int MostTicks = MostSteps;

    // A tick that falls just short through rounding still counts.
    const float FrameFloor = 1e-6f;

    // Carries the part of a tick one frame did not use over to the next.
    public struct Clock
    {
        public float Left;

        // How many ticks this frame crosses, and where each falls as a share of the frame.
        public int Advance(float dt, float[] starts)
        {
            if (dt <= 0f) return 0;
            float from = Left;
            Left += dt;
            int t = 0;
            // The floor lets a tick that is short only through rounding still run. Ticks past the
            // cap are not run this frame.
            for (; Left >= Frame - FrameFloor && t < MostSteps; t++)
            {
                Left -= Frame;
                if (t < starts.Length)
                    starts[t] = Math.Max(0f, Math.Min(1f, ((t + 1) * Frame - from) / dt));
            }
            // When the cap is hit with a whole tick still owed, the backlog is dropped rather than
            // carried.
            if (Left >= Frame) Left = 0f;
            // Counting a tick under the floor can leave Left a hair below zero.
            if (Left < 0f) Left = 0f;
            return t;
        }

        // How far through the next tick the game has got.
        public float Share => Math.Max(0f, Math.Min(1f, Left / Frame));
    }

    // What a per-tick share leaves after dt seconds.
    static float Keep(float share, float dt) => (float)Math.Pow(Math.Max(0f, Math.Min(1f, share)), dt * 60.0);

    static void Clamp(ref float x, ref float z, float max)
    {
        float length = (float)Math.Sqrt(x * x + z * z);
        // A cap of 0 or less zeroes the vector, so a negative cap switches the layer off.
        if (max <= 0f)
        {
            x = z = 0f;
        }
        else if (length > max)
        {
            x *= max / length;
            z *= max / length;
        }
    }

    public struct BobLaw
    {
        public float Share, MaxMeters, Phase, Intensity;
    }

    public static float BobDrop(double gait, float speed, float stride, float moving, BobLaw law)
    {
        // These guards come before stride / speed is divided.
        if (speed <= 0.001f || stride <= 0.001f || moving <= 0f || law.Intensity <= 0f) return 0f;
        // half is the time for half a stride. With stride 1.4 m and speed 1.4 m/s it is 0.5 s, and
        // the quarter stride fall is 0.5*9.81*0.25² ≈ 0.31 m before Share.
        float half = 0.5f * stride / speed;
        // A share of the free fall over a quarter stride, capped, and scaled by how much he moves.
        float depth = Math.Min(0.5f * Gravity * (half * 0.5f) * (half * 0.5f) * law.Share, law.MaxMeters)
            * Math.Min(1f, moving) * law.Intensity;
        if (depth <= 0f) return 0f;
        // 2*gait gives two dips per gait cycle. The drop is full at whole c and zero at half c.
        double c = 2.0 * gait - law.Phase;
        return depth * 0.5f * (1f + (float)Math.Cos(2.0 * Math.PI * c));
    }

    public struct AbsorbLaw
    {
        public float LandFromSpeed, LandShare, MaxPerSecond, Intensity;
    }

    // The knee kick a landing gives, capped and scaled by the intensity.
    public static float Kick(float perSecond, AbsorbLaw law)
    {
        // The cap comes before the intensity, so an intensity above 1 can push past MaxPerSecond.
        if (law.Intensity <= 0f || perSecond <= 0f) return 0f;
        return Math.Min(perSecond, law.MaxPerSecond) * law.Intensity;
    }

    // Clamps to the range, but a value flipping past the far side is held at the side it was on.
    public static float Hold(float raw, float last, float range, float flip)
    {
        // Example: a yaw pinned at -range that jumps to above +flip (as an angle wraps) stays at
        // -range instead of swinging across.
        if (raw > flip && last <= -range) return -range;
        if (raw < -flip && last >= range) return range;
        return Math.Max(-range, Math.Min(range, raw));
    }

    public struct ArmLaw
    {
        public float Accel, Inertia, MaxSpeed, MaxLagRadians, Intensity;
    }

    // One tick of the loose arms: accelerated by the body's extra speed, damped and capped.
    public static void ArmTick(ref float vx, ref float vy, ref float vz, float ex, float ey,
        float ez, ArmLaw law, out float sx, out float sy, out float sz)
    {
        // This is a fixed 1/60 s tick, so the caller runs it once per tick and not once per frame.
        vx += ex * Frame * law.Accel;
        vy += ey * Frame * law.Accel;
        vz += ez * Frame * law.Accel;
        // Here inertia is clamped, whereas Look.Axis takes its Inertia unclamped.
        float damp = Math.Max(0f, Math.Min(1f, law.Inertia));
        vx *= damp;
        vy *= damp;
        vz *= damp;
        float speed = (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
        // The cap keeps the direction and only shortens the velocity.
        if (speed > law.MaxSpeed && speed > 0f)
        {
            float k = law.MaxSpeed / speed;
            vx *= k;
            vy *= k;
            vz *= k;
        }
        // The returned offsets are this tick's displacement, not the velocity.
        sx = vx * Frame;
        sy = vy * Frame;
        sz = vz * Frame;
    }

    public struct LeanLaw
    {
        public float PerSpeed, PerAccel, AccelKeep, Inertia, MaxDegrees, Intensity;
    }

    // The lean from his speed and acceleration, eased and capped.
    public sealed class Lean
    {
        readonly float[] _starts = new float[MostSteps];
        float _x, _z, _px, _pz, _vx, _vz;
        bool _has;
        Clock _clock;

        public float X, Z, AccX, AccZ;

        public void Reset()
        {
            X = Z = AccX = AccZ = _x = _z = _px = _pz = _vx = _vz = 0f;
            _has = false;
            _clock = default;
        }

        public void Step(float vx, float vz, float dt, LeanLaw law)
        {
            if (dt <= 0f) return;
            // The first step seeds the last velocity, so the first acceleration is 0 rather than a
            // spike up from rest.
            if (!_has)
            {
                _vx = vx;
                _vz = vz;
                _has = true;
            }
            // Acceleration is measured over the whole frame, and every tick in the frame uses the
            // same value.
            float ax = (vx - _vx) / dt;
            float az = (vz - _vz) / dt;
            int passes = _clock.Advance(dt, _starts);
            // Keep at one tick is just the clamped share, since dt*60 is 1.
            float accelKeep = Keep(law.AccelKeep, Frame);
            float keep = Keep(law.Inertia, Frame);
            for (int t = 0; t < passes; t++)
            {
                float start = _starts[t];
                AccX = ax * (1f - accelKeep) + AccX * accelKeep;
                AccZ = az * (1f - accelKeep) + AccZ * accelKeep;
                // The velocity is taken where this tick falls in the frame, not at its end.
                float tx = ((_vx + (vx - _vx) * start) * law.PerSpeed + AccX * law.PerAccel) * law.Intensity;
                float tz = ((_vz + (vz - _vz) * start) * law.PerSpeed + AccZ * law.PerAccel) * law.Intensity;
                // The cap uses |Intensity|, so a negative intensity leans the other way under the
                // same cap.
                Clamp(ref tx, ref tz, law.MaxDegrees * Math.Abs(law.Intensity));
                // The last two ticks are kept so the output can blend between them by Share. This
                // lags by up to one tick but is smooth at any frame rate.
                _px = _x;
                _pz = _z;
                _x = _x * keep + tx * (1f - keep);
                _z = _z * keep + tz * (1f - keep);
            }
            _vx = vx;
            _vz = vz;
            float f = _clock.Share;
            X = _px + (_x - _px) * f;
            Z = _pz + (_z - _pz) * f;
        }

        public float Degrees => (float)Math.Sqrt(X * X + Z * Z);
    }

    public sealed class Landing
    {
        float _y, _fall;
        bool _has;

        public void Reset()
        {
            _has = false;
            _fall = 0f;
        }

        // Remembers how fast the body fell, and once it has stopped falling turns that speed
        // into a kick.
        public float Step(float y, float dt, AbsorbLaw law)
        {
            if (dt <= 0f) return 0f;
            // The first sample only seeds the height, since there is no speed yet.
            if (!_has)
            {
                _y = y;
                _has = true;
                return 0f;
            }
            float vy = (y - _y) / dt;
            _y = y;
            // While falling faster than LandFromSpeed it keeps only the fastest fall.
            if (vy < -law.LandFromSpeed)
            {
                _fall = Math.Max(_fall, -vy);
                return 0f;
            }
            // The kick waits until the fall slows to under half the threshold. With LandFromSpeed
            // 2, a fall faster than 2 m/s arms it and a kick comes once the fall is slower than 1
            // m/s.
            if (_fall <= 0f || vy < -law.LandFromSpeed * 0.5f) return 0f;
            // A kick spends the stored fall, so one landing gives one kick.
            float kick = Kick(_fall * law.LandShare, law);
            _fall = 0f;
            return kick;
        }
    }

    public struct LookLaw
    {
        public float Accel, Inertia, AccelKeep, AccelDamping, MaxRadians, PitchMaxRadians, FlipRadians, MaxSpeed, Intensity;
    }

    // The head's look toward a yaw and pitch, held in its range and eased on fixed ticks.
    public sealed class Look
    {
        readonly float[] _starts = new float[MostSteps];
        float _yaw, _pitch, _py, _pp, _yawVel, _pitchVel, _yawAcc, _pitchAcc, _held, _lastYaw, _lastPitch;
        bool _has;
        Clock _clock;

        public float Yaw, Pitch;

        public void Reset()
        {
            Yaw = Pitch = _yaw = _pitch = _py = _pp = _yawVel = _pitchVel = _yawAcc = _pitchAcc = _held = _lastYaw = _lastPitch = 0f;
            _has = false;
            _clock = default;
        }

        public void Step(float yaw, float pitch, float dt, LookLaw law)
        {
            if (dt <= 0f) return;
            // The hold is applied to the raw yaw against the last held value, before intensity
            // scales it.
            _held = Hold(yaw, _held, law.MaxRadians, law.FlipRadians);
            float yawBound = law.MaxRadians * Math.Abs(law.Intensity);
            float pitchBound = law.PitchMaxRadians * Math.Abs(law.Intensity);
            float yawTarget = _held * law.Intensity;
            // Pitch is only clamped, with no flip hold.
            float pitchTarget = Math.Max(-law.PitchMaxRadians, Math.Min(law.PitchMaxRadians, pitch)) * law.Intensity;
            // The first step seeds the last targets, so the first ticks do not sweep in from zero.
            if (!_has)
            {
                _lastYaw = yawTarget;
                _lastPitch = pitchTarget;
                _has = true;
            }
            int passes = _clock.Advance(dt, _starts);
            for (int t = 0; t < passes; t++)
            {
                float start = _starts[t];
                _py = _yaw;
                _pp = _pitch;
                // The target is interpolated to where this tick falls in the frame.
                Axis(ref _yaw, ref _yawVel, ref _yawAcc, _lastYaw + (yawTarget - _lastYaw) * start, yawBound, law);
                Axis(ref _pitch, ref _pitchVel, ref _pitchAcc, _lastPitch + (pitchTarget - _lastPitch) * start, pitchBound, law);
            }
            _lastYaw = yawTarget;
            _lastPitch = pitchTarget;
            float f = _clock.Share;
            Yaw = _py + (_yaw - _py) * f;
            Pitch = _pp + (_pitch - _pp) * f;
        }

        // One tick: acceleration and velocity toward the target, capped, and held at the bound.
        static void Axis(ref float angle, ref float vel, ref float acc, float target, float bound, LookLaw law)
        {
            vel *= law.Inertia;
            acc *= law.AccelDamping;
            // The old acceleration is damped, then blended with the new pull by AccelKeep.
            acc = (target - angle) * law.Accel * (1f - law.AccelKeep) + acc * law.AccelKeep;
            vel += acc * Frame;
            vel = Math.Max(-law.MaxSpeed, Math.Min(law.MaxSpeed, vel));
            angle += vel * Frame;
            // At the bound only outward velocity is cut, so the head can still move back inward.
            if (angle > bound) { angle = bound; vel = Math.Min(0f, vel); }
            else if (angle < -bound) { angle = -bound; vel = Math.Max(0f, vel); }
        }
    }
}
