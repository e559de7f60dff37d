/*
 * Turns the animated hips and ankles into the shown ones each frame, with ShownLaw read on every
 * call. Step measures each foot's clearance above standing and picks how far the hips should drop.
 * On the first call, a teleport or a lasting desync it snaps everything; otherwise it eases the
 * drop and adds the level from Ground. Body then springs the shown hips toward that target, and
 * each foot moves through Feet among planted, stepping, releasing and free. State carries over
 * between calls, so Step expects one call per frame with a positive dt.
 */
namespace KelvinFights.Logic;

using System;

/// <summary>Tuning for <see cref="ShownBody"/>.</summary>
public sealed class ShownLaw
{
    /// <summary>
    /// When true, a foot counts as touching only while its ankle and toe also move vertically
    /// slower than StillMps.
    /// </summary>
    public bool StillForContact;
    public float BodyAccel = 40f;
    /// <summary>
    /// With the defaults, 0.1 m of error asks for about 0.67 m/s of catch-up in Body.
    /// </summary>
    public float BodyCatchSeconds = 0.15f;
    /// <summary>
    /// Both the hard cap on how far the spring trails its target and the distance at which Step
    /// calls the body out of sync.
    /// </summary>
    public float BodyMaxLag = 2.5f;
    public float TeleportMeters = 3f;
    public float ContactMeters = 0.04f;
    public float StillMps = 0.25f;
    public float OwnJoinMeters = 0.02f;
    public float StepMeters = 0.25f;
    public float StepSeconds = 0.3f;
    public float LetGoMeters = 0.02f;
    public float ReleaseHalfLife = 0.05f;
    public float ReleaseLiftPerMeter = 0.3f;
    public float StepLiftMin = 0.04f;
    public float StepLiftMax = 0.1f;
    public float StepLiftPerMeter = 0.4f;
    public float AirMeters = 0.04f;
    public float UprightMeters = 0.75f;
    public float RunMps = 2.5f;
    public float DropMps = 1.5f;
    public float GroundMaxMeters = 0.2f;
    public float GroundHalfLife = 0.06f;
    /// <summary>
    /// Blends the hips' level from the lower side's ground (0) to the contact-weighted average of
    /// both sides (1).
    /// </summary>
    public float GroundHipsShare = 1f;
    public bool GroundLegs = true;
    public float GroundLiftMaxMeters = 0.04f;
    public float GroundLiftRestShare = 1f;
    public float GroundFadeMeters = 0.15f;
}

/// <summary>The shown body: hips that follow the animated ones through a spring, dropped toward the feet and the ground under them,
/// and feet that plant, step and release.</summary>
public sealed class ShownBody
{
    /// <summary>
    /// HX/HZ is the planted anchor, Off/Ov the releasing offset and its velocity,
    /// From/Progress/Seconds/Lift the current step, Last* the previous inputs for speeds, and X/Y/Z
    /// what is shown.
    /// </summary>
    private sealed class Foot
    {
        public bool Held, Stepping, Releasing, HasLast;
        public float OffX, OffY, OffZ, OvX, OvY, OvZ;
        public float HX, HZ;
        public float FromX, FromY, FromZ, Progress, Seconds, Lift;
        public float LastAnkleY, LastToeY, LastX, LastY, LastZ, X, Y, Z;
        public char Why;
    }

    private readonly Foot[] _feet = { new Foot(), new Foot() };
    private readonly float[] _ground = new float[2];
    private readonly float[] _groundLift = new float[2];
    private readonly float[] _down = new float[2];
    /// <summary>
    /// _jumpHeld marks a frame whose target was frozen after a first desync.
    /// </summary>
    private bool _has, _jumpHeld;
    /// <summary>
    /// Shown hips (_s), their velocity (_v) and last frame's target (_t), which includes drop and
    /// ground level.
    /// </summary>
    private float _sx, _sy, _sz, _vx, _vy, _vz, _tx, _ty, _tz;
    private float _drop;

    /// <summary>Where the shown hips are relative to the animated ones.</summary>
    public float BodyX, BodyY, BodyZ;

    /// <summary>How far the hips are dropped toward the feet.</summary>
    public float Drop;

    /// <summary>Planted steps the body took — diagnostics.</summary>
    public int Steps;

    /// <summary>From one up, held feet follow the animation instead of staying planted; between zero and one the drop may not grow.</summary>
    public float Own;

    /// <summary>The world's ground height under each side this frame; NaN where unknown.</summary>
    public float GroundLeft = float.NaN;
    public float GroundRight = float.NaN;

    /// <summary>How far the drop may go at most, and how far a body that is not upright may sink; NaN for no limit.</summary>
    public float FloorRoom = float.NaN;

    /// <summary>How much of the ground under this side the hips did not take up, in metres, never negative.</summary>
    public float GroundLift(int side) => _groundLift[side];

    /// <summary>
    /// A NaN FloorRoom leaves the drop alone; a negative one caps it at zero.
    /// </summary>
    private float Floored(float drop) => float.IsNaN(FloorRoom) ? drop : Math.Min(drop, Math.Max(0f, FloorRoom));

    /// <summary>
    /// Leaves the spring position, velocity and Steps alone; Step sets the spring right after
    /// calling this.
    /// </summary>
    public void Reset()
    {
        _has = _jumpHeld = false;
        _drop = 0;
        foreach (Foot foot in _feet)
        {
            foot.Held = foot.Stepping = foot.Releasing = foot.HasLast = false;
        }
        _ground[0] = _ground[1] = _groundLift[0] = _groundLift[1] = _down[0] = _down[1] = 0;
    }

    /// <summary>Whether this side's foot is planted: not mid-step or mid-release.</summary>
    public bool Held(int side) => _feet[side].Held && !_feet[side].Stepping;

    /// <summary>Whether this side's foot is planted, stepping or releasing.</summary>
    public bool Moved(int side) => _feet[side].Held || _feet[side].Stepping || _feet[side].Releasing;

    /// <summary>Why the last step called this foot free — for diagnostics only: h hover, v moving, c contact.</summary>
    public char Why(int side) => _feet[side].Why;

    /// <summary>Where the foot is shown this instant.</summary>
    public void FootAt(int side, out float x, out float y, out float z)
    {
        Foot foot = _feet[side];
        x = foot.X;
        y = foot.Y;
        z = foot.Z;
    }

    public void Step(float dt, float rootY, float hipsX, float hipsY, float hipsZ,
        float lAnkleX, float lAnkleY, float lAnkleZ, float lToeY,
        float rAnkleX, float rAnkleY, float rAnkleZ, float rToeY,
        Standing stand, bool air, ShownLaw law)
    {
        // Body and Feet divide by dt, so such frames change nothing.
        if (dt <= 0) return;
        // leftLow and rightLow are the left and right feet's clearance above standing, each the
        // lower of ankle and toe.
        float leftLow = Math.Min(lAnkleY - rootY - stand.Ankle, lToeY - rootY - stand.Toe);
        float rightLow = Math.Min(rAnkleY - rootY - stand.Ankle, rToeY - rootY - stand.Toe);
        float lowest = Math.Min(leftLow, rightLow);
        bool upright = hipsY - rootY > law.UprightMeters;
        bool running = Len(_vx, _vz) > law.RunMps;
        // Example with defaults: clearances 0.05 and 0.08 give a target of 0.05; once dropped, the
        // feet's shifted clearances are about 0 and 0.03, both under ContactMeters.
        float target = upright && !running && !air && lowest > law.AirMeters ? lowest : 0f;
        // Between zero and one Own only lets the drop shrink.
        if (Own > 0 && Own < 1) target = Math.Min(target, _drop);
        float originalY = hipsY, originalX = hipsX, originalZ = hipsZ;
        // Compared against last frame's target, which also holds the ground level, so a large
        // ground change counts too.
        bool desync = _has && Len3(hipsX - _tx, hipsY - _drop - _ty, hipsZ - _tz) > law.BodyMaxLag;
        float jump = Len(hipsX - _tx, hipsZ - _tz);
        // A first desync frame only freezes the target; the next frame snaps if the desync lasts.
        bool jumped = !_has || jump > law.TeleportMeters || (desync && _jumpHeld);
        _jumpHeld = desync && !jumped;
        float ty;
        // The target then stays put for one frame, while the original hips still give the offsets
        // below.
        if (_jumpHeld) { hipsX = _tx; hipsY = _ty + _drop; hipsZ = _tz; }
        if (jumped)
        {
            Reset();
            _has = true;
            _drop = Floored(target);
            // With dt zero Ground blends wholly, so the ground snaps along with the spring.
            ty = hipsY - _drop + Ground(0, rootY, leftLow, rightLow, law);
            _sx = _tx = hipsX;
            _sy = _ty = ty;
            _sz = _tz = hipsZ;
            _vx = _vy = _vz = 0f;
        }
        else
        {
            _drop = Floored(Toward(_drop, target, law.DropMps * dt));
            ty = hipsY - _drop + Ground(dt, rootY, leftLow, rightLow, law);
        }

        Body(dt, hipsX, ty, hipsZ, law);
        // A body that is not upright may not sink more than FloorRoom below the animated hips;
        // downward speed is cleared so it stops pressing.
        if (!upright && !float.IsNaN(FloorRoom) && _sy < originalY - Math.Max(0, FloorRoom))
        {
            _sy = originalY - Math.Max(0, FloorRoom);
            if (_vy < 0) _vy = 0;
        }
        BodyX = _sx - originalX;
        BodyY = _sy - originalY;
        BodyZ = _sz - originalZ;
        Drop = _drop;
        // Clearances are shifted by the same height as the ankles, so dropped hips bring the
        // lowest foot toward contact.
        Feet(0, dt, lAnkleX + BodyX, lAnkleY + BodyY, lAnkleZ + BodyZ, leftLow + BodyY, lAnkleY, lToeY, law);
        Feet(1, dt, rAnkleX + BodyX, rAnkleY + BodyY, rAnkleZ + BodyZ, rightLow + BodyY, rAnkleY, rToeY, law);
    }

    /// <summary>Eases each side's ground toward the reported height, weighted by how near its foot is to contact, and returns the
    /// level the hips take; what each foot needs beyond that, up to its maximum, goes to <see cref="GroundLift"/>.</summary>
    private float Ground(float dt, float rootY, float lLow, float rLow, ShownLaw law)
    {
        // exp(-ln2 * dt / halfLife) is the per-frame fraction; with no time step the blend is whole.
        float a = dt > 0 ? 1f - (float)Math.Exp(-0.6931472f * dt / Math.Max(law.GroundHalfLife, 1e-4f)) : 1f;
        for (int s = 0; s < 2; s++)
        {
            float g = (s == 0 ? GroundLeft : GroundRight) - rootY;
            float low = s == 0 ? lLow : rLow;
            // Unknown heights, or ones more than GroundMaxMeters from the root, count as flat.
            if (float.IsNaN(g) || Math.Abs(g) > law.GroundMaxMeters) g = 0f;
            // Weight 1 at ContactMeters or lower, 0 at GroundFadeMeters above that, linear
            // between; with defaults a clearance of 0.115 gives 0.5.
            float down = Math.Max(0f, Math.Min(1f, 1f - (low - law.ContactMeters) / Math.Max(law.GroundFadeMeters, 1e-4f)));
            _ground[s] += (g * down - _ground[s]) * a;
            _down[s] += (down - _down[s]) * a;
        }
        float minimum = Math.Min(_ground[0], _ground[1]);
        float pair = _down[0] + _down[1];
        // Summed weighted heights over summed weights give the contact-weighted average; zero when
        // no foot is near contact.
        float hipsGround = pair > 1e-3f ? (_ground[0] + _ground[1]) / pair : 0f;
        float level = minimum + (hipsGround - minimum) * law.GroundHipsShare;
        // Whatever the neediest foot wants beyond GroundLiftMaxMeters is handed to the hips.
        // Example: grounds 0.1 and 0, full contact, share 1: level 0.05, need 0.05 is 0.01 past
        // 0.04, so level becomes 0.06 and lifts 0.04 and 0.
        if (law.GroundLegs) level += law.GroundLiftRestShare * Math.Max(0f, Math.Max(_ground[0] - level * _down[0], _ground[1] - level * _down[1]) - law.GroundLiftMaxMeters);
        for (int s = 0; s < 2; s++) _groundLift[s] = law.GroundLegs ? Math.Min(law.GroundLiftMaxMeters, Math.Max(0f, _ground[s] - level * _down[s])) : 0f;
        return level;
    }

    private void Body(float dt, float tx, float ty, float tz, ShownLaw law)
    {
        float vx = (tx - _tx) / dt, vy = (ty - _ty) / dt, vz = (tz - _tz) / dt;
        _tx = tx; _ty = ty; _tz = tz;
        float ex = tx - _sx, ey = ty - _sy, ez = tz - _sz;
        float distance = Len3(ex, ey, ez);
        // The smaller of distance over BodyCatchSeconds and sqrt(2·BodyAccel·distance), the speed
        // BodyAccel can still brake over that distance; dividing by distance makes it a factor on
        // the error.
        float catchUp = distance > 1e-5f
            ? (float)Math.Min(distance / Math.Max(law.BodyCatchSeconds, 1e-3f), Math.Sqrt(2f * law.BodyAccel * distance)) / distance : 0f;
        float cx = vx + ex * catchUp - _vx, cy = vy + ey * catchUp - _vy, cz = vz + ez * catchUp - _vz;
        float allowed = law.BodyAccel * dt, length = Len3(cx, cy, cz);
        // The velocity change toward target velocity plus catch-up is capped at BodyAccel·dt.
        if (length > allowed) { float k = allowed / length; cx *= k; cy *= k; cz *= k; }
        _vx += cx; _vy += cy; _vz += cz;
        _sx += _vx * dt; _sy += _vy * dt; _sz += _vz * dt;
        float lag = Len3(tx - _sx, ty - _sy, tz - _sz);
        // Pulled onto the BodyMaxLag sphere around the target, keeping direction.
        if (lag > law.BodyMaxLag)
        {
            float k = law.BodyMaxLag / lag;
            _sx = tx - (tx - _sx) * k;
            _sy = ty - (ty - _sy) * k;
            _sz = tz - (tz - _sz) * k;
        }
    }

    /// <summary>One foot's plant state: <i>low</i> is how far the foot is above its standing height.</summary>
    private void Feet(int side, float dt, float x, float y, float z, float low, float ankleY, float toeY, ShownLaw law)
    {
        Foot foot = _feet[side];
        // From the raw ankle and toe heights; zero on the first frame after Reset.
        float toeSpeed = foot.HasLast ? Math.Max(Math.Abs(ankleY - foot.LastAnkleY), Math.Abs(toeY - foot.LastToeY)) / dt : 0f;
        float vx = foot.HasLast ? (x - foot.LastX) / dt : 0f;
        float vy = foot.HasLast ? (y - foot.LastY) / dt : 0f;
        float vz = foot.HasLast ? (z - foot.LastZ) / dt : 0f;
        foot.LastAnkleY = ankleY;
        foot.LastToeY = toeY;
        foot.LastX = x; foot.LastY = y; foot.LastZ = z;
        foot.HasLast = true;
        bool grounded = low < law.ContactMeters && (!law.StillForContact || toeSpeed < law.StillMps);
        foot.Why = low >= law.ContactMeters ? 'h' : toeSpeed >= law.StillMps ? 'v' : 'c';
        // The offset decays to zero, so the shown foot glides from its anchor into the animation.
        if (foot.Releasing)
        {
            Decay(ref foot.OffX, ref foot.OvX, law.ReleaseHalfLife, dt);
            Decay(ref foot.OffY, ref foot.OvY, law.ReleaseHalfLife, dt);
            Decay(ref foot.OffZ, ref foot.OvZ, law.ReleaseHalfLife, dt);
            foot.X = x + foot.OffX;
            foot.Y = y + foot.OffY;
            foot.Z = z + foot.OffZ;
            if (Len(foot.OffX, foot.OffZ) + Math.Abs(foot.OffY) < 0.002f) foot.Releasing = false;
            // A grounded foot back within ContactMeters of its target plants where it is shown.
            if (grounded && foot.Y - y < law.ContactMeters)
            {
                foot.Releasing = false;
                foot.Held = true;
                foot.HX = foot.X;
                foot.HZ = foot.Z;
            }
            return;
        }
        if (foot.Stepping)
        {
            foot.Progress += dt / Math.Max(foot.Seconds, 1e-3f);
            float u = Math.Min(1f, foot.Progress);
            // Smoothstep 3u²−2u³ starts and ends the horizontal move at zero speed; the lerp
            // follows a moving target.
            float t = u * u * (3f - 2f * u);
            foot.X = foot.FromX + (x - foot.FromX) * t;
            foot.Z = foot.FromZ + (z - foot.FromZ) * t;
            // Height arcs Lift above the target, peaking at half the step.
            foot.Y = y + foot.Lift * (float)Math.Sin(Math.PI * u);
            if (u >= 1f)
            {
                foot.Stepping = false;
                foot.Held = grounded;
                foot.HX = x;
                foot.HZ = z;
            }
            return;
        }
        if (foot.Held)
        {
            if (Own >= 1f)
            {
                foot.HX = x;
                foot.HZ = z;
                foot.X = x;
                foot.Y = y;
                foot.Z = z;
                return;
            }
            float distance = Len(x - foot.HX, z - foot.HZ);
            // Never over half a second and shorter as the body speeds up: at 2 m/s it is 0.25 s,
            // under the default 0.3.
            float seconds = Math.Min(law.StepSeconds, 1f / Math.Max(2f, Len(_vx, _vz) * 1.5f + 1f));
            // Example: 0.3 m times 0.4 gives 0.12, capped to the default 0.1.
            float lift = Math.Max(law.StepLiftMin, Math.Min(law.StepLiftMax, distance * law.StepLiftPerMeter));
            if (low >= law.ContactMeters + law.LetGoMeters)
            {
                foot.OffX = foot.HX - x;
                foot.OffY = foot.Y - y;
                foot.OffZ = foot.HZ - z;
                // Cancelling the foot's velocity starts the shown foot at rest on its anchor.
                foot.OvX = -vx;
                // A critically damped offset from zero with speed v peaks at v/(e·k), k being
                // Decay's 2·ln2/ReleaseHalfLife, so this term alone lifts by
                // distance·ReleaseLiftPerMeter: 0.1 m gives 0.03 m.
                foot.OvY = -vy + distance * law.ReleaseLiftPerMeter * 2.7183f * 2f * 0.6931472f / law.ReleaseHalfLife;
                foot.OvZ = -vz;
                foot.Held = false;
                foot.Releasing = true;
                foot.X = foot.HX;
                foot.Z = foot.HZ;
            }
            else
            {
                Foot other = _feet[1 - side];
                // Waits while the other foot steps unless twice StepMeters away, so steps
                // alternate.
                if (distance > law.StepMeters && (!other.Stepping || distance > 2f * law.StepMeters))
                {
                    Start(ref foot, x, y, z, seconds, lift);
                    foot.Held = true;
                    Steps++;
                }
                else
                {
                    foot.X = foot.HX;
                    foot.Y = y;
                    foot.Z = foot.HZ;
                }
            }
        }
        else
        {
            // A free foot follows the animation and plants where it first touches.
            if (grounded)
            {
                foot.Held = true;
                foot.HX = x;
                foot.HZ = z;
            }
            foot.X = x;
            foot.Y = y;
            foot.Z = z;
        }
    }

    private static void Start(ref Foot foot, float x, float y, float z, float seconds, float lift)
    {
        foot.FromX = foot.Held ? foot.HX : foot.X;
        foot.FromY = y;
        foot.FromZ = foot.Held ? foot.HZ : foot.Z;
        foot.Progress = 0f;
        foot.Seconds = seconds;
        foot.Lift = lift;
        foot.Stepping = true;
        foot.X = foot.FromX;
        foot.Y = y;
        foot.Z = foot.FromZ;
    }

    /// <summary>
    /// Exact one-frame step of a critically damped spring with rate 2·ln2/halfLife; the small
    /// addend keeps a zero half-life finite.
    /// </summary>
    private static void Decay(ref float x, ref float v, float halfLife, float dt)
    {
        float k = 1.3862944f / (halfLife + 1e-5f);
        float target = v + x * k;
        float a = (float)Math.Exp(-k * dt);
        x = a * (x + target * dt);
        v = a * (v - target * k * dt);
    }

    private static float Toward(float v, float target, float most)
    {
        if (Math.Abs(target - v) <= most) return target;
        return v + Math.Sign(target - v) * most;
    }

    private static float Len(float x, float z) => (float)Math.Sqrt(x * x + z * z);
    private static float Len3(float x, float y, float z) => (float)Math.Sqrt(x * x + y * y + z * z);
}
