/*
 * Drives Kelvin's movement from the mod's own animation clips, each played in its own
 * PlayableGraph on his Animator, while the game's own movement code still moves his body. Take (or
 * Remote on a guest) stores each frame's wish, and Apply runs Step once per frame for every Carry
 * in On. Step springs his speed toward the asked one, picks a way, blends the loop weights and
 * leaves a step in Pending. The OnAnimatorMove postfix swaps the clips' root motion for that step,
 * and the TickActorMovementServer patch measures what the mover then did or holds a body a Move
 * Player owns. If no step is taken for a few frames the mod writes his position itself, and each
 * finished move is checked and may be written to a frame record file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelneTro.SotfCommon;
using Sons.Ai.Vail;
using KelvinFights.Logic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using BepInEx;
using BepInEx.Logging;

namespace KelvinFights;

/// <summary>
/// Moves Kelvin by the mod's own animation loops: his step is handed to the game's mover,
/// and the loops' root motion is taken out of it.
/// </summary>
internal static class OwnSteps
{
    /// <summary>
    /// Frames a handed step may go untaken by OnAnimatorMove before MoveBody writes his body
    /// itself; MoveBody checks HandedFrame against this count.
    /// </summary>
    private const int FellBackFrames = 3;
    /// <summary>
    /// A speed drop of at least this much counts as a dip for both Swings and Dominants.
    /// </summary>
    private const float SpeedDipMetersPerSecond = 0.5f;
    /// <summary>
    /// Measured warns once Swings has seen this many dips in one move.
    /// </summary>
    private const int SpeedDipsWarn = 3;
    /// <summary>
    /// Moves written to the record file per session, counted by _recordedMoves.
    /// </summary>
    private const int RecordMovesMax = 20;
    /// <summary>
    /// Length of each Carry's frame record buffer.
    /// </summary>
    private const int RecordFrames = 600;
    /// <summary>
    /// Written under the BepInEx root folder; the first write of a session replaces the file and
    /// later ones append to it.
    /// </summary>
    private const string RecordFile = "KelvinFights-steps.tsv";

    /// <summary>
    /// Set in MoverTick's Prefix and cleared in its Postfix of the same tick, so one static set of
    /// fields serves every actor; _heldPos and _heldRot are the pose to restore.
    /// </summary>
    private static bool _held;
    private static Vector3 _heldPos;
    private static Quaternion _heldRot;
    /// <summary>
    /// Moves WriteRecord has written this session, shared by all Carries.
    /// </summary>
    private static int _recordedMoves;

    /// <summary>
    /// One looping clip on its own PlayableGraph: Speed is the ground speed from OwnLoopSpeeds,
    /// Length the clip length in seconds, and Weight eases toward Target each frame.
    /// </summary>
    private sealed class Loop
    {
        public StepRole Role;
        public string Name;
        public float Speed;
        public float Length;

        /// <summary>The metres he travels per stride of this loop.</summary>
        public float Travel => Speed * Length / Cycles;

        /// <summary>
        /// Cycles stays 1 and Lead 0 when OwnLoopCycles has no entry for the loop. Travel example:
        /// Speed 2.24 m/s, Length 1.0 s, Cycles 2 gives 1.12 m per stride.
        /// </summary>
        public int Cycles = 1;
        /// <summary>The point of the loop, 0-1, at which the left foot leads.</summary>
        public float Lead;
        /// <summary>
        /// Each loop owns its graph, output and clip handle; Destroy frees the graph.
        /// </summary>
        public PlayableGraph Graph;
        public PlayableOutput Out;
        public PlayableHandle Clip;
        /// <summary>
        /// Has is true while the graph lives. Timed is true when the clip's speed was set to 0 and
        /// its time is written from his gait; otherwise the clip runs on its own clock.
        /// </summary>
        public bool Has, Timed;
        public float Weight, Target;
    }

    /// <summary>
    /// A one-shot clip for a sprint's start or stop, timed from his speed rather than played;
    /// unlike a Loop it is dropped entirely when its time cannot be set.
    /// </summary>
    private sealed class Shot
    {
        public string Name;
        public float Length;
        public float Weight, Target;
        public PlayableGraph Graph;
        public PlayableOutput Out;
        public PlayableHandle Clip;
        public bool Has, Timed;
    }

    /// <summary>
    /// Everything kept per Kelvin between frames: the latest wish, spring state, built loops, the
    /// turn graph, per-move measurements and the frame record. Kept in On, keyed by the actor's
    /// pointer.
    /// </summary>
    private sealed class Carry
    {
        public VailActor Kelvin;
        /// <summary>
        /// Wish is the horizontal offset to the asked spot; Dir keeps the last non-zero direction,
        /// so he keeps his heading while the spring slows him.
        /// </summary>
        public Vector3 Wish, Dir = Vector3.forward;
        public Quaternion Face, Look;
        public float WishDt;
        /// <summary>
        /// Starts below any frame count, so the first Step treats him as unwished.
        /// </summary>
        public int WishFrame = -10;
        public float Speed, SpeedVel;
        public Way Way;
        /// <summary>
        /// Gait is shared by all forward loops, SideGait by whichever of Back, Left or Right he is
        /// on.
        /// </summary>
        public double Gait, SideGait;
        public bool Built;
        /// <summary>The metres he travels this frame, handed to the mover at OnAnimatorMove.</summary>
        public Vector3 Pending;
        /// <summary>The metres handed this frame.</summary>
        public Vector3 Handed;
        /// <summary>The metres handed since his steps were last applied.</summary>
        public Vector3 HandedSinceApply;
        /// <summary>He stands still, but a step is still blending out.</summary>
        public bool Fading;
        /// <summary>
        /// Set once the mover stops taking handed steps; cleared when a new move begins.
        /// </summary>
        public bool FellBack;
        /// <summary>
        /// Frame numbers of the last handed step and the last mover tick; -10 keeps both stale
        /// until first set.
        /// </summary>
        public int HandedFrame = -10, MoverFrame = -10;
        /// <summary>
        /// LastSeen is his position after the mod's own last known write or the last mover tick;
        /// PreTick is where he stood when the mover tick began.
        /// </summary>
        public Vector3 LastSeen;
        public Vector3 PreTick;
        public bool HasSeen;
        /// <summary>
        /// Previous height and height change, used by Audit to sum jitter into Bob.
        /// </summary>
        public float PrevY;
        public float PrevDy;
        public bool HasPrevY, HasPrevDy;
        /// <summary>
        /// Per-move totals in metres: Mover and MoverOff from MoverTick, Other from moves nothing
        /// here explains, Bob from height jitter; all zeroed by Done.
        /// </summary>
        public float Mover, MoverOff, MoverY, Other, OtherMax, OtherY, Bob;
        /// <summary>
        /// Why and Corner are whatever the caller of Take passed, kept only for the frame record.
        /// </summary>
        public string Why = "";
        public int Corner = -1;
        /// <summary>The metres this frame moved, and how far of it the mover moved him.</summary>
        public float FrameOther, FrameOtherY, FrameMover, FrameMoverY, LastStep;
        /// <summary>
        /// Filled by StepRecord.Add while a local move runs; Recorded counts frames added and is
        /// reset by Done.
        /// </summary>
        public StepRecord.Frame[] Record = new StepRecord.Frame[RecordFrames];
        public int Recorded;
        /// <summary>
        /// Forward holds those of Walk, Run and Sprint that were built, sorted by Speed; Weights,
        /// Travels and Speeds are parallel arrays of the same length.
        /// </summary>
        public Loop[] Forward = Array.Empty<Loop>();
        public float[] Weights = Array.Empty<float>(), Travels = Array.Empty<float>(), Speeds = Array.Empty<float>();
        /// <summary>
        /// Last frame a step was refused; Step forces the asked speed to 0 in that frame and the
        /// next.
        /// </summary>
        public int BlockedFrame = -10;

        /// <summary>The loop he turns on the spot with.</summary>
        public StepRole Turn = StepRole.None;
        /// <summary>
        /// Turn clip graph, built by StartTurn and destroyed by EndTurn; TurnWeight ramps up by the
        /// fade rate.
        /// </summary>
        public PlayableGraph TurnGraph;
        public PlayableOutput TurnOut;
        public float TurnSince, TurnLength, TurnWeight;
        public bool HasTurn;

        public Loop Back, Left, Right;

        /// <summary>
        /// Null when SprintTransitions is off or the clip is missing. Starting and Stopping say
        /// which shot currently takes weight from the forward loops.
        /// </summary>
        public Shot SprintStart, SprintStop;
        public bool Starting, Stopping;
        /// <summary>the stop has already been said out loud</summary>
        public bool StopSaid;
        /// <summary>
        /// StopFrom is his speed when the stop began; Peak is the highest speed this move, reset by
        /// Done.
        /// </summary>
        public float StopFrom, Peak;

        public bool Moving;
        /// <summary>
        /// Per-move totals: Seconds, Body (metres stepped), Root (root motion removed), Lift
        /// (height change with the ground) and Refused (metres refused).
        /// </summary>
        public float Seconds, Body, Root, Lift, Refused;
        /// <summary>The most he was asked for in this move.</summary>
        public float Asked;
        /// <summary>
        /// Trackers of dominant-loop changes and speed dips over one move, read by Done and
        /// Measured.
        /// </summary>
        public readonly StepEngine.DominantTrack Dominants = new();
        public readonly StepEngine.SwingTrack Swings = new();
        /// <summary>
        /// Sequence lists dominant loops joined by '&gt;', and Clips lists loops and shots that
        /// reached a weight above 0.05; both are for logging.
        /// </summary>
        public string Sequence = "", Clips = "";

        /// <summary>He replays the host's steps on this machine.</summary>
        public bool Remote;
        /// <summary>
        /// Guest side: the host's speed and turn as last received by Remote.
        /// </summary>
        public float RemoteSpeed;
        public StepRole RemoteTurn = StepRole.None;
        /// <summary>
        /// Last values sent to guests, compared by StepShare.Due.
        /// </summary>
        public StepShare.Sent Sent;
    }

    /// <summary>
    /// One Carry per actor pointer. Gone collects pointers to drop after the iteration in Apply,
    /// since On cannot change inside its own foreach.
    /// </summary>
    private static readonly Dictionary<IntPtr, Carry> On = new();
    private static readonly List<IntPtr> Gone = new();

    /// <summary>
    /// Adds a move his own step does not explain: horizontal length to Other, FrameOther and the
    /// largest-frame OtherMax, vertical to OtherY. Example: moved (0.3, 0.1, 0.4) adds 0.5 m
    /// sideways and 0.1 m up.
    /// </summary>
    private static void Other(Carry c, Vector3 moved)
    {
        float d = new Vector2(moved.x, moved.z).magnitude;
        c.Other += d;
        c.OtherMax = Math.Max(c.OtherMax, d);
        c.OtherY += Math.Abs(moved.y);
        c.FrameOther += d;
        c.FrameOtherY += moved.y;
    }

    /// <summary>
    /// Lets another writer shift him without Audit counting it: LastSeen moves along with him, so
    /// the next difference leaves the shift out.
    /// </summary>
    internal static void Shifted(VailActor kelvin, Vector3 shift)
    {
        if (kelvin != null && On.TryGetValue(kelvin.Pointer, out Carry c) && c.HasSeen)
        {
            c.LastSeen += shift;
        }
    }

    /// <summary>
    /// Parsed OwnStepClips; _clipsFor is the exact string object that was parsed.
    /// </summary>
    private static Dictionary<StepRole, string> _clips;
    private static string _clipsFor;

    /// <summary>
    /// Reparses only when the config value is a different string object (a reference check),
    /// logging each entry that could not be parsed once per reparse; otherwise the cached map is
    /// returned.
    /// </summary>
    private static Dictionary<StepRole, string> Clips()
    {
        string spec = Plugin.OwnStepClips.Value;
        if (ReferenceEquals(spec, _clipsFor) && _clips != null)
        {
            return _clips;
        }

        _clipsFor = spec;
        var notes = new List<string>();
        _clips = OwnStepPlan.Parse(spec, notes);
        foreach (string note in notes)
        {
            Plugin.Logger.LogWarning($"OwnStepClips: '{note}' not understood (role=clip; roles: Run, Walk, Sprint, Back, Left, Right, TurnLeft…): ignored");
        }

        return _clips;
    }

    private static Dictionary<string, float> _speeds;
    private static string _speedsFor;

    /// <summary>
    /// Same reference-checked cache as Clips, for OwnLoopSpeeds; Make looks entries up by
    /// StepRole.ToString.
    /// </summary>
    private static Dictionary<string, float> Speeds()
    {
        string spec = Plugin.OwnLoopSpeeds.Value;
        if (ReferenceEquals(spec, _speedsFor) && _speeds != null)
        {
            return _speeds;
        }

        _speedsFor = spec;
        var notes = new List<string>();
        _speeds = StepEngine.ParseSpeeds(spec, notes);
        foreach (string note in notes)
        {
            Plugin.Logger.LogWarning($"OwnLoopSpeeds: '{note}' not understood (loop=metres per second, e.g. Run=2.24): ignored");
        }

        return _speeds;
    }

    private static Dictionary<string, (int Cycles, float Lead)> _cycles;
    private static string _cyclesFor;

    /// <summary>
    /// Same cache for OwnLoopCycles: per loop, its stride count and the 0-1 point where the left
    /// foot leads.
    /// </summary>
    private static Dictionary<string, (int Cycles, float Lead)> Cycles()
    {
        string spec = Plugin.OwnLoopCycles.Value;
        if (ReferenceEquals(spec, _cyclesFor) && _cycles != null)
        {
            return _cycles;
        }

        _cyclesFor = spec;
        var notes = new List<string>();
        _cycles = StepEngine.ParseCycles(spec, notes);
        foreach (string note in notes)
        {
            Plugin.Logger.LogWarning($"OwnLoopCycles: '{note}' not understood (loop=strides@share of the clip where the left foot leads, e.g. Sprint=2@0.20): ignored");
        }

        return _cycles;
    }

    /// <summary>
    /// Null when OwnStepClips names no clip for the role or MovePlayer finds no game clip by that
    /// name.
    /// </summary>
    private static AnimationClip ClipOf(StepRole role)
    {
        return Clips().TryGetValue(role, out string name) ? MovePlayer.GameClipOrNull(name) : null;
    }

    /// <summary>Whether his own loops carry him now, moving or turning.</summary>
    internal static bool Carries(VailActor kelvin) =>
        kelvin != null && On.TryGetValue(kelvin.Pointer, out Carry c) && (c.Moving || c.HasTurn);

    /// <summary>Whether he is turning on the spot rather than moving.</summary>
    internal static bool Turning(VailActor kelvin) =>
        kelvin != null && On.TryGetValue(kelvin.Pointer, out Carry c) && c.HasTurn && !c.Moving;

    /// <summary>His Run's share of his stride, or none when he is not moving by his own loops.</summary>
    internal static float? RunShare(VailActor kelvin)
    {
        // Only while moving; the last argument tells StepEngine whether his enemy is within
        // StanceMeters.
        if (kelvin == null || !On.TryGetValue(kelvin.Pointer, out Carry c) || !c.Moving)
        {
            return null;
        }

        return StepEngine.RunShare(Math.Abs(c.Speed), Plugin.GuardDropMetersPerSecond.Value,
            LiveBody.EnemyDistance(kelvin) <= Plugin.StanceMeters.Value);
    }

    /// <summary>The speed and direction his own loops move him at now.</summary>
    internal static Vector3? Velocity(VailActor kelvin)
    {
        if (kelvin == null || !On.TryGetValue(kelvin.Pointer, out Carry c) || !c.Moving)
        {
            return null;
        }

        // Dir is a unit vector and Speed is kept non-negative by Step, so the length of the result
        // is his current speed.
        return c.Dir * c.Speed;
    }

    /// <summary>Where he is in his forward loops. Moving forward only.</summary>
    internal static bool Gait(VailActor kelvin, out double gait, out float speed, out float stride, out float moving)
    {
        // All outs are zeroed first, so a false return leaves them at 0. moving is the sum of the
        // forward weights, which stays below 1 while a sprint shot takes weight or the loops blend
        // in.
        gait = 0;
        speed = stride = moving = 0;
        if (kelvin == null || !On.TryGetValue(kelvin.Pointer, out Carry c) || !c.Moving || c.Way != Way.Forward)
        {
            return false;
        }

        gait = c.Gait;
        speed = Math.Abs(c.Speed);
        stride = StepEngine.Stride(c.Weights, c.Travels);
        for (int i = 0; i < c.Weights.Length; i++)
        {
            moving += c.Weights[i];
        }

        // False also when the forward weights give no stride.
        return stride > 0;
    }

    /// <summary>
    /// Takes what this frame asks of him: where he should be, which way he faces and looks.
    /// </summary>
    internal static bool Take(VailActor kelvin, Vector3 next, Quaternion face, Quaternion look, float dt, string why, int corner)
    {
        // Returns false, leaving him to the game's movement, when OwnSteps is off, he has no
        // animator, dt is not positive, or no Run clip resolves; Run is the only clip required
        // here.
        if (!Plugin.OwnSteps.Value || kelvin == null || kelvin._animator == null || dt <= 0f || ClipOf(StepRole.Run) == null)
        {
            return false;
        }

        if (!On.TryGetValue(kelvin.Pointer, out Carry c))
        {
            // A Carry is made on first use; its loops are built later, on its first Step.
            On[kelvin.Pointer] = c = new Carry { Kelvin = kelvin };
        }

        // Only the horizontal offset counts. Example: a spot 0.05 m ahead with dt 0.02 s makes
        // Step ask 2.5 m/s.
        c.Wish = next - kelvin.transform.position;
        c.Wish.y = 0;
        c.Face = face;
        c.Look = look;
        c.WishDt = dt;
        // Step treats this wish as current through the next frame only.
        c.WishFrame = Time.frameCount;
        c.Why = why;
        c.Corner = corner;
        return true;
    }

    /// <summary>
    /// The host's Kelvin walks through his own loops here too, from how fast and which way
    /// the host was going.
    /// </summary>
    internal static void Remote(VailActor kelvin, float speed, float dx, float dz, StepRole turn)
    {
        // On a guest with OwnSteps off or without the Run clip, the game's animation stays.
        if (!Plugin.OwnSteps.Value || kelvin == null || kelvin._animator == null || ClipOf(StepRole.Run) == null)
        {
            ModLog.Once("own steps remote off", "The host's own steps of Kelvin are not replayed here: OwnSteps is off on this machine or his Run clip (OwnStepClips) is not found; the game's animation shows (logged once)", LogLevel.Warning);
            return;
        }

        if (!On.TryGetValue(kelvin.Pointer, out Carry c))
        {
            On[kelvin.Pointer] = c = new Carry { Kelvin = kelvin, Remote = true };
        }

        var dir = new Vector3(dx, 0f, dz);
        // A near-zero direction means he stands. WishDt of 1 makes Step's asked speed equal the
        // Wish length: speed 3 with dx 0.6, dz 0.8 gives Wish (1.8, 0, 2.4) and asks 3 m/s.
        c.RemoteSpeed = dir.sqrMagnitude > 1e-6f ? speed : 0f;
        c.Wish = c.RemoteSpeed > 0f ? dir.normalized * c.RemoteSpeed : Vector3.zero;
        c.WishDt = 1f;
        c.RemoteTurn = turn;
        if (ModLog.Changed(kelvin.GetInstanceID(), "own steps remote", 1) && ModLog.Full)
        {
            ModLog.Trace($"Multiplayer: {ActionLog.Who(kelvin)} replays the host's own steps here (speed {c.RemoteSpeed:0.0} m/s{(turn == StepRole.None ? "" : $", {turn}")}; written once per fight)");
        }
    }

    internal static void Stop(VailActor kelvin, string why)
    {
        if (kelvin != null && On.TryGetValue(kelvin.Pointer, out Carry c))
        {
            End(c, why);
        }
    }

    /// <summary>
    /// Once per frame: steps every tracked Kelvin and drops those whose actor or animator is gone,
    /// or whose step threw; a throw ends his loops so the mod's older movement takes over.
    /// </summary>
    internal static void Apply(float dt)
    {
        if (On.Count == 0)
        {
            return;
        }

        foreach (KeyValuePair<IntPtr, Carry> kv in On)
        {
            Carry c = kv.Value;
            if (c.Kelvin == null || c.Kelvin._animator == null)
            {
                Gone.Add(kv.Key);
                continue;
            }
            try
            {
                Step(c, dt);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"{ActionLog.Who(c.Kelvin)}: his own steps failed, the mod moves him as before: {e.Message}");
                End(c, "error");
                Gone.Add(kv.Key);
            }
        }

        // Removal happens after the loop; Destroy frees each Carry's graphs before it leaves On.
        foreach (IntPtr p in Gone)
        {
            if (On.TryGetValue(p, out Carry c))
            {
                Destroy(c);
            }

            On.Remove(p);
        }

        Gone.Clear();
    }

    /// <summary>
    /// One frame for one Kelvin in a fixed order: build, audit, ask, spring, decide moving and
    /// turning, share, move, then ease weights and record. Each later stage reads what the earlier
    /// ones set this frame.
    /// </summary>
    private static void Step(Carry c, float dt)
    {
        VailActor kelvin = c.Kelvin;
        var anim = kelvin._animator;

        // A remote Carry always counts as wished; a local one only if Take ran this frame or the
        // last.
        bool wished = c.Remote || c.WishFrame >= Time.frameCount - 1;
        if (!c.Built)
        {
            Build(c);
        }

        if (c.Moving && !c.Remote)
        {
            // Audit runs before HandedSinceApply is cleared, because it subtracts the steps handed
            // since the last Apply.
            Audit(c, kelvin.transform.position);
        }

        c.HandedSinceApply = Vector3.zero;

        // Asked speed in m/s is the wish distance over its dt; a refusal this frame or the last
        // forces it to 0.
        float asked = wished && c.WishDt > 0f ? c.Wish.magnitude / c.WishDt : 0f;
        if (c.BlockedFrame >= Time.frameCount - 1)
        {
            asked = 0;
        }

        Vector3 facing = kelvin.transform.forward;
        facing.y = 0;
        // Dir and Way change only while something is asked, so a slowing Kelvin keeps his last
        // heading and way.
        if (asked > 0f && c.Wish.sqrMagnitude > 1e-8f)
        {
            c.Dir = c.Wish / c.Wish.magnitude;
            float askAngle = facing.sqrMagnitude > 1e-6f ? Vector3.SignedAngle(facing, c.Wish, Vector3.up) : 0f;
            c.Way = StepEngine.WayOf(askAngle);
        }

        c.Asked = Math.Max(c.Asked, asked);
        // Speed follows the ask through a spring set by OwnStepSpringAccel and
        // OwnStepSpringInertia; a negative overshoot is clamped to 0 together with its velocity.
        StepEngine.Spring(ref c.Speed, ref c.SpeedVel, asked, Plugin.OwnStepSpringAccel.Value, Plugin.OwnStepSpringInertia.Value, dt);
        if (c.Speed < 0f)
        {
            c.Speed = 0f;
            c.SpeedVel = 0f;
        }

        float still = Plugin.OwnStepStillBelow.Value;
        // StepEngine.Moves decides from his speed, the ask, the OwnStepStillBelow threshold and
        // whether he already moves or turns.
        bool moving = StepEngine.Moves(c.Speed, asked, still, c.Moving, c.HasTurn);

        Vector3 ahead = c.Look * Vector3.forward;
        ahead.y = 0;
        // Signed angle about up from where his body faces to where he should look; 0 when unwished
        // or either vector is flat.
        float lookAngle = wished && ahead.sqrMagnitude > 1e-6f && facing.sqrMagnitude > 1e-6f
            ? Vector3.SignedAngle(facing, ahead, Vector3.up) : 0f;
        // He counts as facing his look within half of FaceToleranceDegrees: a tolerance of 30
        // gives 15 degrees either side.
        bool toward = Math.Abs(lookAngle) < Plugin.FaceToleranceDegrees.Value * 0.5f;

        // A turn ends after one clip length, when he starts moving, or when done: on a guest when
        // the host's turn has changed, locally when he faces his look.
        if (c.HasTurn)
        {
            bool expired = Time.time - c.TurnSince >= c.TurnLength;
            bool done = c.Remote ? c.RemoteTurn != c.Turn : toward;
            if (expired || moving || done)
            {
                EndTurn(c);
            }
        }
        else if (!moving && asked < still && wished)
        {
            // A turn starts only while he stands, asks less than the still speed and is wished; a
            // guest takes the host's turn, a local Kelvin one chosen from the look angle.
            StepRole idle = c.Remote ? c.RemoteTurn : OwnStepPlan.Turn(lookAngle, Plugin.FaceToleranceDegrees.Value);
            if (idle != StepRole.None)
            {
                StartTurn(c, idle);
            }
        }

        if (!c.Remote)
        {
            // Local Kelvins send what is asked to guests; Share returns at once on a guest.
            Share(c, asked);
        }

        if (c.HasTurn)
        {
            if (!c.Remote)
            {
                // While turning, his yaw comes from the animator's own rotation delta; on a guest
                // nothing here rotates him.
                MoveTurning(c, anim.deltaRotation);
            }
        }
        else if (moving)
        {
            MoveBody(c, dt, wished);
        }
        else if (c.Moving)
        {
            // When he stops moving, Done reports the move and resets its totals.
            Done(c);
        }

        // The step lets go over OwnStepFadeSeconds; <=0 reaches zero at once.
        float fade = Plugin.OwnStepFadeSeconds.Value;
        // Example: fade 0.25 s at dt 0.02 s gives 0.08 per frame, so a weight goes from 0 to 1 in
        // about 13 frames.
        float rate = fade <= 0f ? 1f : dt / fade;

        if (moving && !c.HasTurn)
        {
            if (c.Way == Way.Forward)
            {
                // Forward weights come from his speed against the sorted loop speeds; moving back
                // or sideways clears them.
                StepEngine.BlendWeights(c.Speed, c.Speeds, c.Weights, still);
            }
            else
            {
                Array.Clear(c.Weights, 0, c.Weights.Length);
            }

            // A sprint shot's weight is taken from every forward loop: shot weight 0.4 leaves each
            // loop 60 percent of its share.
            float shotWeight = SprintEnds(c, asked, still);
            for (int i = 0; i < c.Forward.Length; i++)
            {
                c.Forward[i].Target = c.Weights[i] * (1f - shotWeight);
            }

            Loop side = WayLoop(c);
            if (c.Back != null)
            {
                // The side loop in use gets its speed ratio, capped at 1: a Back loop of 1.5 m/s
                // walked at 0.75 m/s targets 0.5. The others target 0.
                c.Back.Target = ReferenceEquals(side, c.Back) ? Math.Min(1f, c.Speed / c.Back.Speed) : 0f;
            }
            if (c.Left != null)
            {
                c.Left.Target = ReferenceEquals(side, c.Left) ? Math.Min(1f, c.Speed / c.Left.Speed) : 0f;
            }
            if (c.Right != null)
            {
                c.Right.Target = ReferenceEquals(side, c.Right) ? Math.Min(1f, c.Speed / c.Right.Speed) : 0f;
            }

            // Dominant is the index of the heaviest forward loop, or 10 plus the StepRole of the
            // side loop in use; LoopLetter reads either back.
            int dominant = StepEngine.Dominant(c.Weights);
            if (side != null)
            {
                dominant = 10 + (int)side.Role;
            }

            if (c.Moving)
            {
                c.Swings.See(c.Speed, SpeedDipMetersPerSecond);
            }

            if (c.Moving && dominant >= 0)
            {
                int before = c.Dominants.Changes;
                c.Dominants.See(dominant, c.Speed, SpeedDipMetersPerSecond);
                // A letter is appended on each change, and for the first loop of the move.
                if (c.Dominants.Changes != before || c.Sequence.Length == 0)
                {
                    c.Sequence += (c.Sequence.Length > 0 ? ">" : "") + LoopLetter(c, dominant);
                }
            }
        }
        else
        {
            // Standing, every loop and shot fades out, and no sprint start or stop stays active.
            foreach (Loop l in All(c))
            {
                l.Target = 0f;
            }
            if (c.SprintStart != null)
            {
                c.SprintStart.Target = 0f;
            }
            if (c.SprintStop != null)
            {
                c.SprintStop.Target = 0f;
            }
            c.Starting = c.Stopping = false;
        }

        foreach (Loop l in All(c))
        {
            // Weights ease by the fade rate; a loop already resting at 0 is not written again.
            float next = Mathf.MoveTowards(l.Weight, l.Target, rate);
            if (next != l.Weight || next > 0f)
            {
                SetWeight(l, next);
            }
            if (next > 0.05f && c.Clips.IndexOf(l.Name, StringComparison.Ordinal) < 0)
            {
                c.Clips += (c.Clips.Length > 0 ? " + " : "") + l.Name;
            }
        }

        WeighShot(c, c.SprintStart, rate);
        WeighShot(c, c.SprintStop, rate);

        if (c.HasTurn)
        {
            c.TurnWeight = Math.Min(1f, c.TurnWeight + rate);
            c.TurnOut.SetWeight(c.TurnWeight);
        }

        // True while any loop or shot still has weight; with Moving off this keeps RootMotionTaken
        // removing their root motion while they blend out.
        bool fading = false;
        if (c.SprintStart is { Weight: > 0f } || c.SprintStop is { Weight: > 0f })
        {
            fading = true;
        }

        if (!fading)
        {
            foreach (Loop l in All(c))
            {
                if (l.Weight > 0f)
                {
                    fading = true;
                    break;
                }
            }
        }

        c.Fading = !c.Moving && fading;

        // Only local moves are recorded; the loop code is the side loop's when one is in use.
        if (c.Moving && !c.Remote)
        {
            int dom = StepEngine.Dominant(c.Weights);
            Loop side = WayLoop(c);
            StepRecord.Add(c.Record, c.Recorded++, new StepRecord.Frame
            {
                Seconds = c.Seconds,
                Asked = asked,
                Speed = c.Speed,
                Why = c.Why,
                Corner = c.Corner,
                Loop = side != null ? 10 + (int)side.Role : dom,
                Step = c.LastStep,
                Mover = c.FrameMover,
                MoverY = c.FrameMoverY,
                Other = c.FrameOther,
                OtherY = c.FrameOtherY,
                Height = kelvin.transform.position.y,
                Refused = c.BlockedFrame == Time.frameCount,
                FellBack = c.FellBack,
            });
        }

        // Per-frame measurements start fresh for the next frame; MoverTick and Audit add to them.
        c.FrameMover = c.FrameMoverY = c.FrameOther = c.FrameOtherY = 0f;
    }

    /// <summary>
    /// Makes this frame's step, Dir times speed times dt. It is normally left in Pending for
    /// OnAnimatorMove; once that has taken no step for more than FellBackFrames frames, the body is
    /// placed directly and set on the ground.
    /// </summary>
    private static void MoveBody(Carry c, float dt, bool wished)
    {
        VailActor kelvin = c.Kelvin;

        // His own host moves him: only his loops' place in the stride is kept here.
        if (c.Remote)
        {
            c.Moving = true;
            c.Seconds += dt;
            Advance(c, c.Speed * dt);
            return;
        }

        Vector3 before = kelvin.transform.position;

        if (!c.Moving)
        {
            // A new move clears FellBack and counts the current frame as handed, giving the mover
            // FellBackFrames frames to take the first step.
            c.Moving = true;
            c.FellBack = false;
            c.HandedFrame = Time.frameCount;
            if (ModLog.Changed(kelvin.GetInstanceID(), "own step", 1))
            {
                ModLog.Trace($"{ActionLog.Who(kelvin)} moves by his own loops (speed asked {c.Asked:0.0} m/s)");
            }
        }

        c.Seconds += dt;
        c.LastStep = 0f;

        // Without a current wish he keeps his own rotation.
        Quaternion face = wished ? c.Face : kelvin.transform.rotation;

        // Nobody took the handed step for a few frames: the body takes the step itself.
        if (!c.FellBack && Time.frameCount - c.HandedFrame > FellBackFrames)
        {
            // Stays set until the next move begins; the warning is logged once.
            c.FellBack = true;
            ModLog.Once("own step not handed", $"{ActionLog.Who(kelvin)}'s step was not taken by the game's mover for {FellBackFrames} frames: the mod moves his body itself (logged once)", LogLevel.Warning);
        }

        Vector3 step = c.Dir * (c.Speed * dt);
        // A near-zero step only sets his facing; the gait does not advance.
        if (step.sqrMagnitude <= 1e-10f)
        {
            Face(c, before, face);
            return;
        }

        // A refusal names what blocks the way; his speed drops to 0 and the next frame asks
        // nothing, so he stays and only turns.
        string refused = FightDriver.WayRefused(kelvin, before, step);
        if (refused != null)
        {
            c.Refused += step.magnitude;
            c.BlockedFrame = Time.frameCount;
            c.Speed = 0f;
            c.SpeedVel = 0f;
            // Logged again only when the hash of the refusing name changes.
            if (ModLog.Changed(kelvin.GetInstanceID(), "own step refused", refused.GetHashCode()) && ModLog.Full)
            {
                ModLog.Trace($"{ActionLog.Who(kelvin)}'s own step toward {refused}: he stays (written again when it changes)");
            }
            Face(c, before, face);
            return;
        }

        float length = step.magnitude;
        c.Body += length;
        c.LastStep = length;
        // The gait advances by the metres actually stepped, so the clips' feet follow the ground
        // distance.
        Advance(c, length);

        if (c.FellBack)
        {
            // Fell back: the body moves, carried along the ground.
            Vector3 onto = before + step;
            // Height comes from the ground under the new spot, and its change adds to Lift.
            onto.y = FightDriver.GroundUnder(onto, kelvin, null);
            c.Lift += Math.Abs(onto.y - before.y);
            kelvin.SetPositionAndRotation(onto, face, false);
            c.LastSeen = onto;
            c.HasSeen = true;
            FightDriver.HandedOver(kelvin, onto - before);
            return;
        }

        // The mover moves him this tick; OnAnimatorMove hands him the metres.
        c.Pending = step;
        // Rotation is written now; position waits for the mover to apply Pending.
        Face(c, before, face);
    }

    /// <summary>His place in his stride, by the distance he has walked.</summary>
    private static void Advance(Carry c, float metres)
    {
        // All forward loops share Gait so their strides line up, with Stride blending their
        // travels by weight; a side loop uses SideGait and its own Travel. With no loop for his
        // way nothing advances.
        if (c.Way == Way.Forward)
        {
            c.Gait = StepEngine.AdvanceGait(c.Gait, metres, StepEngine.Stride(c.Weights, c.Travels));
            foreach (Loop l in c.Forward)
            {
                SetTime(l, c.Gait);
            }
            return;
        }

        Loop side = WayLoop(c);
        if (side != null)
        {
            c.SideGait = StepEngine.AdvanceGait(c.SideGait, metres, side.Travel);
            SetTime(side, c.SideGait);
        }
    }

    /// <summary>Sends what this host asks of him to the guests, when it is due.</summary>
    private static void Share(Carry c, float asked)
    {
        // Only the host sends; StepShare.Due decides from the last Sent whether a new send is due.
        if (Plugin.IsGuest)
        {
            return;
        }

        float now = Time.time;
        if (!StepShare.Due(c.Sent, asked, c.Dir.x, c.Dir.z, c.Turn, now))
        {
            return;
        }

        c.Sent = new StepShare.Sent { Speed = asked, DirX = c.Dir.x, DirZ = c.Dir.z, Turn = c.Turn, At = now, Any = true };
        GuestView.Own(c.Kelvin, asked, c.Dir.x, c.Dir.z, c.Turn);
    }

    private static void Face(Carry c, Vector3 pos, Quaternion rot)
    {
        // Writes position and rotation together and records the position as his last known, so
        // Audit does not count it as another writer.
        c.Kelvin.SetPositionAndRotation(pos, rot, false);
        c.LastSeen = pos;
        c.HasSeen = true;
    }

    /// <summary>What moved him since he was last seen, and how his height jittered.</summary>
    private static void Audit(Carry c, Vector3 now)
    {
        // Anything that moved him since LastSeen is charged to another writer. When the mover did
        // not tick last frame, the steps OnAnimatorMove handed since the last Apply are subtracted
        // as his own.
        if (c.HasSeen)
        {
            Vector3 moved = now - c.LastSeen;
            if (Time.frameCount - c.MoverFrame > 1)
            {
                moved -= c.HandedSinceApply;
            }
            Other(c, moved);
        }

        c.LastSeen = now;
        c.HasSeen = true;
        if (c.HasPrevY)
        {
            // Bob sums changes in the height change: heights 0, 0.02, 0.02 give dy 0.02 then 0,
            // adding 0.02 m.
            float dy = now.y - c.PrevY;
            if (c.HasPrevDy)
            {
                c.Bob += Math.Abs(dy - c.PrevDy);
            }
            c.PrevDy = dy;
            c.HasPrevDy = true;
            // With FellBack, MoveBody adds the ground lift itself.
            if (!c.FellBack)
            {
                c.Lift += Math.Abs(dy);
            }
        }

        c.PrevY = now.y;
        c.HasPrevY = true;
    }

    /// <summary>The loop he is walking on, by name.</summary>
    private static string LoopLetter(Carry c, int dominant)
    {
        // Codes of 10 and up are a side loop's StepRole plus 10; negative codes show as '-' and
        // indexes past Forward as '?'.
        if (dominant >= 10)
        {
            return ((StepRole)(dominant - 10)).ToString();
        }
        if (dominant < 0)
        {
            return "-";
        }
        if (dominant >= c.Forward.Length)
        {
            return "?";
        }

        return c.Forward[dominant].Role.ToString();
    }

    private static void MoveTurning(Carry c, Quaternion turn)
    {
        VailActor kelvin = c.Kelvin;
        // Only the yaw of the given rotation delta is applied, on top of his current rotation;
        // pitch and roll are dropped and his position is rewritten unchanged.
        Quaternion at = Quaternion.Euler(0f, turn.eulerAngles.y, 0f) * kelvin.transform.rotation;
        kelvin.SetPositionAndRotation(kelvin.transform.position, at, false);
    }

    /// <summary>
    /// His sprint's start and stop. The shot's time follows his speed; returns the weight
    /// the shot takes from his loops.
    /// </summary>
    private static float SprintEnds(Carry c, float asked, float still)
    {
        // Shots are used only on a forward move with a start or stop clip and a Sprint loop faster
        // than a Run loop; otherwise 0 comes back and the loops keep full weight.
        if (c.SprintStart == null && c.SprintStop == null || c.Way != Way.Forward)
        {
            c.Starting = c.Stopping = false;
            return 0f;
        }

        float run = 0f, sprint = 0f;
        foreach (Loop l in c.Forward)
        {
            if (l.Role == StepRole.Run)
            {
                run = l.Speed;
            }
            else if (l.Role == StepRole.Sprint)
            {
                sprint = l.Speed;
            }
        }

        if (sprint <= run || run <= 0f)
        {
            return 0f;
        }

        // The threshold lies halfway between Run and Sprint: Run 2.24 and Sprint 5.0 give 3.62
        // m/s.
        float from = (run + sprint) * 0.5f;
        c.Peak = Math.Max(c.Peak, c.Speed);

        // A start begins only in the first tenth of a second of a move, from near standstill (at
        // most twice the still speed), when at least the threshold is asked.
        if (!c.Starting && !c.Stopping && c.SprintStart != null && asked >= from && c.Speed <= still * 2f && c.Seconds <= 0.1f)
        {
            c.Starting = true;
            if (ModLog.Full)
            {
                ModLog.Trace($"{ActionLog.Who(c.Kelvin)} sprints from a standstill ({c.SprintStart.Name}, {c.Why}): his start follows his speed up to {sprint:0.0} m/s");
            }
        }

        // The start ends at 98 percent of sprint speed (4.9 m/s for 5.0) or when the ask drops
        // below the threshold.
        if (c.Starting && (c.Speed >= sprint * 0.98f || asked < from))
        {
            c.Starting = false;
        }

        if (!c.Stopping && c.SprintStop != null)
        {
            // A stop begins when nothing is asked after a move that peaked at or above the
            // threshold; it ends as soon as anything is asked again.
            if (asked <= 0f && c.Peak >= from)
            {
                c.Stopping = true;
                c.Starting = false;
                // StopFrom is at least the still speed, so Transition never gets 0 as its top
                // speed.
                c.StopFrom = Math.Max(c.Speed, still);
                c.StopSaid = false;
            }
        }

        if (c.Stopping && asked > 0f)
        {
            c.Stopping = false;
        }

        if (c.Starting)
        {
            // StepEngine.Transition turns his speed against the top speed into a 0-1 clip time and
            // a weight; the stop passes true and its starting speed.
            StepEngine.Transition(c.Speed, sprint, false, out double time, out float weight);
            SetShotTime(c.SprintStart, time);
            c.SprintStart.Target = weight;
            if (c.SprintStop != null)
            {
                c.SprintStop.Target = 0f;
            }
            return weight;
        }

        if (c.Stopping)
        {
            StepEngine.Transition(c.Speed, c.StopFrom, true, out double time, out float weight);
            SetShotTime(c.SprintStop, time);
            c.SprintStop.Target = weight;
            if (c.SprintStart != null)
            {
                c.SprintStart.Target = 0f;
            }
            // Logged once per stop, when its weight first reaches a quarter.
            if (!c.StopSaid && weight >= 0.25f)
            {
                c.StopSaid = true;
                if (ModLog.Full)
                {
                    ModLog.Trace($"{ActionLog.Who(c.Kelvin)} stops ({c.SprintStop.Name}) from {c.StopFrom:0.0} m/s, his stop following his speed");
                }
            }
            return weight;
        }

        // Neither start nor stop active: both shots fade out.
        if (c.SprintStart != null)
        {
            c.SprintStart.Target = 0f;
        }
        if (c.SprintStop != null)
        {
            c.SprintStop.Target = 0f;
        }
        return 0f;
    }

    private static void SetShotTime(Shot s, double time01)
    {
        if (s == null || !s.Has || !s.Timed)
        {
            return;
        }

        // Time is clamped to 0-1 and scaled by the clip length: 0.5 on a 1.2 s clip is 0.6 s.
        s.Clip.SetTime(Math.Max(0, Math.Min(1, time01)) * s.Length);
    }

    private static void WeighShot(Carry c, Shot s, float rate)
    {
        if (s == null || !s.Has)
        {
            return;
        }

        // Same easing as the loops; a shot resting at 0 is left untouched.
        float next = Mathf.MoveTowards(s.Weight, s.Target, rate);
        if (next == s.Weight && next <= 0f)
        {
            return;
        }
        s.Weight = next;
        s.Out.SetWeight(next);
        if (next > 0.05f && c.Clips.IndexOf(s.Name, StringComparison.Ordinal) < 0)
        {
            c.Clips += (c.Clips.Length > 0 ? " + " : "") + s.Name;
        }
    }

    private static Shot MakeShot(Carry c, StepRole role)
    {
        // Off with SprintTransitions; a missing clip is logged once and the loops carry the sprint
        // alone.
        if (!Plugin.SprintTransitions.Value)
        {
            return null;
        }

        AnimationClip clip = ClipOf(role);
        if (clip == null)
        {
            ModLog.Once($"own shot {role}", $"OwnStepClips gives no {role} clip found on him: his sprint {(role == StepRole.SprintStart ? "starts" : "stops")} by his loops alone (logged once)", LogLevel.Info);
            return null;
        }

        var shot = new Shot
        {
            Name = clip.name,
            Length = clip.length,
            Graph = PlayableGraph.Create("KelvinFightsOwnShot"),
        };
        var output = AnimationPlayableOutput.Create(shot.Graph, "KelvinFightsOwnShot", c.Kelvin._animator);
        var graphClip = AnimationClipPlayable.Create(shot.Graph, clip);
        var weightable = (PlayableOutput)output;
        weightable.SetSourcePlayable((Playable)graphClip, 0);
        weightable.SetWeight(0f);
        shot.Out = weightable;
        shot.Clip = graphClip.GetHandle();

        // The shot's time is written from his speed, so it does not run on its own.
        try
        {
            // When the time cannot be pinned, the graph is destroyed and null returned, so a shot
            // never plays on its own clock.
            shot.Clip.SetSpeed(0d);
            shot.Clip.SetTime(0d);
            shot.Timed = true;
        }
        catch (Exception e)
        {
            ModLog.Once("own shot time", $"The time of his sprint's start and stop cannot be set ({e.Message}): they are left out (logged once)", LogLevel.Warning);
            shot.Graph.Destroy();
            return null;
        }

        // The graph plays with output weight 0; SprintEnds and WeighShot bring it in.
        shot.Graph.Play();
        shot.Has = true;
        return shot;
    }

    private static void DestroyShot(Shot s)
    {
        if (s != null && s.Has)
        {
            s.Graph.Destroy();
            s.Has = false;
        }
    }

    /// <summary>His Back, left or right loop.</summary>
    private static Loop WayLoop(Carry c) => c.Way switch
    {
        Way.Back => c.Back,
        Way.Left => c.Left,
        Way.Right => c.Right,
        _ => null,
    };

    /// <summary>
    /// Forward loops first, then Back, Left and Right; missing ones are skipped.
    /// </summary>
    private static IEnumerable<Loop> All(Carry c)
    {
        for (int i = 0; i < c.Forward.Length; i++)
        {
            yield return c.Forward[i];
        }

        if (c.Back != null)
        {
            yield return c.Back;
        }
        if (c.Left != null)
        {
            yield return c.Left;
        }
        if (c.Right != null)
        {
            yield return c.Right;
        }
    }

    private static void Build(Carry c)
    {
        // Marked built first; Destroy clears the mark so a later Step rebuilds.
        c.Built = true;
        Dictionary<string, float> speeds = Speeds();

        // Forwards, in order of their speeds, so StepEngine can say which two his speed is between.
        var forward = new List<Loop>();
        foreach (StepRole role in new[] { StepRole.Walk, StepRole.Run, StepRole.Sprint })
        {
            Loop l = Make(c, role, speeds);
            if (l != null)
            {
                forward.Add(l);
            }
        }

        // Sorted by configured speed, not by role, so a Walk given a higher speed than Run comes
        // after it.
        forward.Sort((a, b) => a.Speed.CompareTo(b.Speed));
        c.Forward = forward.ToArray();
        c.Weights = new float[c.Forward.Length];
        c.Travels = new float[c.Forward.Length];
        c.Speeds = new float[c.Forward.Length];
        // Travels and Speeds copy each loop's values so StepEngine works on plain arrays.
        for (int i = 0; i < c.Forward.Length; i++)
        {
            c.Travels[i] = c.Forward[i].Travel;
            c.Speeds[i] = c.Forward[i].Speed;
        }

        c.Back = Make(c, StepRole.Back, speeds);
        c.Left = Make(c, StepRole.Left, speeds);
        c.Right = Make(c, StepRole.Right, speeds);

        c.SprintStart = MakeShot(c, StepRole.SprintStart);
        c.SprintStop = MakeShot(c, StepRole.SprintStop);

        if (ModLog.Changed(c.Kelvin.GetInstanceID(), "own loops", c.Forward.Length) && ModLog.Full)
        {
            ModLog.Trace($"{ActionLog.Who(c.Kelvin)}'s own loops: {string.Join(", ", Array.ConvertAll(c.Forward, l => $"{l.Name} {l.Speed:0.00} m/s"))}{(c.Back != null ? ", back " + c.Back.Name : "")}{(c.Left != null ? ", side " + c.Left.Name + "/" + c.Right?.Name : "")}");
        }
    }

    private static Loop Make(Carry c, StepRole role, Dictionary<string, float> speeds)
    {
        AnimationClip clip = ClipOf(role);
        if (clip == null)
        {
            return null;
        }

        // A loop with a clip but no configured speed is left out, logged once.
        if (!speeds.TryGetValue(role.ToString(), out float speed))
        {
            ModLog.Once($"own loop speed {role}", $"OwnLoopSpeeds gives no speed for {role} ({clip.name}): this loop is left out of his steps (logged once)", LogLevel.Warning);
            return null;
        }

        var loop = new Loop { Role = role, Name = clip.name, Speed = speed, Length = clip.length };
        if (Cycles().TryGetValue(role.ToString(), out (int Cycles, float Lead) cycles))
        {
            loop.Cycles = cycles.Cycles;
            loop.Lead = cycles.Lead;
        }
        else
        {
            ModLog.Once($"own loop cycles {role}", $"OwnLoopCycles gives no strides for {role} ({clip.name}): taken as one stride from its start, its feet may not match the other loops (logged once)", LogLevel.Warning);
        }

        loop.Graph = PlayableGraph.Create("KelvinFightsOwnLoop");
        var output = AnimationPlayableOutput.Create(loop.Graph, "KelvinFightsOwnLoop", c.Kelvin._animator);
        var graphClip = AnimationClipPlayable.Create(loop.Graph, clip);
        var weightable = (PlayableOutput)output;
        weightable.SetSourcePlayable((Playable)graphClip, 0);
        // Starts silent; Step eases the weight in.
        weightable.SetWeight(0f);
        loop.Out = weightable;
        loop.Clip = graphClip.GetHandle();

        // His place in his stride sets the clip's time; the speed is kept at 0 so nothing else moves it.
        try
        {
            loop.Clip.SetSpeed(0d);
            // The clip is pinned at the time StepEngine gives for gait 0, shaped by Cycles and
            // Lead.
            loop.Clip.SetTime(StepEngine.ClipTime(0d, loop.Cycles, loop.Lead, loop.Length));
            loop.Timed = true;
        }
        catch (Exception e)
        {
            loop.Timed = false;
            ModLog.Once("own loop time", $"The time of his loops cannot be set ({e.Message}): they run on their own clock, feet may not match the ground (logged once)", LogLevel.Warning);
        }

        loop.Graph.Play();
        loop.Has = true;
        return loop;
    }

    /// <summary>
    /// Loops whose time could not be set keep their own clock and are left alone here.
    /// </summary>
    private static void SetTime(Loop l, double gait)
    {
        if (!l.Has || !l.Timed)
        {
            return;
        }

        l.Clip.SetTime(StepEngine.ClipTime(gait, l.Cycles, l.Lead, l.Length));
    }

    private static void SetWeight(Loop l, float w)
    {
        if (!l.Has)
        {
            return;
        }

        l.Weight = w;
        l.Out.SetWeight(w);
    }

    private static void StartTurn(Carry c, StepRole role)
    {
        // With no clip for the role no turn starts; Step checks again on later frames.
        AnimationClip clip = ClipOf(role);
        if (clip == null)
        {
            return;
        }

        // Unlike the loops, the turn clip keeps its normal speed and plays from its start; Step
        // ends it after TurnLength seconds.
        c.TurnGraph = PlayableGraph.Create("KelvinFightsOwnTurn");
        var output = (PlayableOutput)AnimationPlayableOutput.Create(c.TurnGraph, "KelvinFightsOwnTurn", c.Kelvin._animator);
        var graphClip = AnimationClipPlayable.Create(c.TurnGraph, clip);
        output.SetSourcePlayable((Playable)graphClip, 0);
        output.SetWeight(0f);
        c.TurnOut = output;
        c.TurnGraph.Play();
        c.HasTurn = true;
        c.Turn = role;
        c.TurnSince = Time.time;
        c.TurnLength = clip.length;
        c.TurnWeight = 0f;

        if (ModLog.Changed(c.Kelvin.GetInstanceID(), "own turn", (int)role) && ModLog.Full)
        {
            ModLog.Trace($"{ActionLog.Who(c.Kelvin)} turns on the spot with his own {clip.name} ({clip.length:0.00} s)");
        }
    }

    private static void EndTurn(Carry c)
    {
        if (!c.HasTurn)
        {
            return;
        }

        c.TurnGraph.Destroy();
        c.HasTurn = false;
        c.Turn = StepRole.None;

        // PoseSmoother.Mark is called for him whenever the turn graph goes.
        PoseSmoother.Mark(c.Kelvin);
    }

    /// <summary>
    /// Closes one move: logs or measures it, then zeroes every per-move total so the next move
    /// starts clean. Gait and FellBack are not reset here.
    /// </summary>
    private static void Done(Carry c)
    {
        if (!c.Moving)
        {
            return;
        }

        c.Moving = false;
        // Sets ModLog's state back to 0 so the next move start is traced again.
        ModLog.Changed(c.Kelvin.GetInstanceID(), "own step", 0);

        if (c.Remote)
        {
            if (ModLog.Full)
            {
                ModLog.Trace($"Multiplayer: {ActionLog.Who(c.Kelvin)} replayed the host's steps with his own loops ({c.Clips}): {c.Seconds:0.00} s, asked up to {c.Asked:0.0} m/s, dominant loop changed {c.Dominants.Changes} times ({c.Sequence}, {c.Dominants.Reversals} back-and-forth)");
            }
            if (c.Dominants.Flickers)
            {
                Plugin.Logger.LogWarning($"{ActionLog.Who(c.Kelvin)} changed his loop {c.Dominants.Changes} times in one move, back and forth {c.Dominants.Reversals} times ({c.Sequence}) (guest replay)");
            }
        }
        else
        {
            Measured(c);
        }

        c.Clips = "";
        c.Sequence = "";
        c.Seconds = c.Body = c.Root = c.Lift = c.Refused = c.Asked = 0f;
        c.Other = c.OtherMax = c.OtherY = c.Bob = 0f;
        c.Mover = c.MoverOff = c.MoverY = 0f;
        c.Recorded = 0;
        c.Peak = 0f;
        c.Dominants.Reset();
        c.Swings.Reset();
        c.Pending = Vector3.zero;
        c.HasSeen = c.HasPrevY = c.HasPrevDy = false;
    }

    /// <summary>
    /// Average speed is Body over Seconds: 6 m in 2.5 s is 2.4 m/s. Each check below may warn, and
    /// any warning writes the move's frame record.
    /// </summary>
    private static void Measured(Carry c)
    {
        float moveSpeed = c.Seconds > 0f ? c.Body / c.Seconds : 0f;
        float rootSpeed = c.Seconds > 0f ? c.Root / c.Seconds : 0f;
        string mover = c.FellBack
            ? "not taken by the game's mover, written by the mod"
            : $"handed to the game's mover, which moved him {c.Mover:0.00} m ({c.MoverOff:0.00} m off his steps, {c.MoverY:0.00} m up and down)";
        if (ModLog.Full)
        {
            ModLog.Trace($"{ActionLog.Who(c.Kelvin)} moved by his own loops ({c.Clips}): body {c.Body:0.00} m in {c.Seconds:0.00} s ({moveSpeed:0.0} m/s, asked up to {c.Asked:0.0}), the mix's root motion {rootSpeed:0.0} m/s (taken from the game's mover), his steps {mover}, dominant loop changed {c.Dominants.Changes} times ({c.Sequence}, {c.Dominants.Reversals} back-and-forth), {c.Lift:0.00} m up and down with the ground, {c.Bob:0.00} m of jitter in his height, moved {c.Other:0.00} m by another writer (largest {c.OtherMax:0.00} m in a frame, {c.OtherY:0.00} m up and down), refused {c.Refused:0.00} m");
        }

        bool warned = false;

        // Faster than asked by over 20 percent after more than 1 m: asked 2.0 warns above 2.4 m/s.
        if (c.Asked > 0f && moveSpeed > c.Asked * 1.2f && c.Body > 1f)
        {
            warned = true;
            Plugin.Logger.LogWarning($"{ActionLog.Who(c.Kelvin)} moved faster than asked: {moveSpeed:0.0} m/s for {c.Asked:0.0} asked");
        }

        if (c.Dominants.Flickers)
        {
            warned = true;
            Plugin.Logger.LogWarning($"{ActionLog.Who(c.Kelvin)} changed his loop {c.Dominants.Changes} times in one move, back and forth {c.Dominants.Reversals} times ({c.Sequence})");
        }

        if (c.Swings.Dips >= SpeedDipsWarn)
        {
            warned = true;
            Plugin.Logger.LogWarning($"{ActionLog.Who(c.Kelvin)}'s speed dipped {c.Swings.Dips} times by {SpeedDipMetersPerSecond:0.0} m/s or more in one move ({c.Swings.Lowest:0.0} to {c.Swings.Highest:0.0} m/s)");
        }

        // Over 2 m of travel, jitter above a tenth of the distance warns: 5 m moved allows 0.5 m
        // of bob.
        if (c.Body > 2f && c.Bob > c.Body * 0.10f)
        {
            warned = true;
            Plugin.Logger.LogWarning($"{ActionLog.Who(c.Kelvin)} bobbed up and down {c.Bob:0.00} m over {c.Body:0.00} m above the ground he was set on");
        }

        // Another writer moved him more than 0.25 m in a single frame.
        if (c.OtherMax > 0.25f)
        {
            warned = true;
            Plugin.Logger.LogWarning($"{ActionLog.Who(c.Kelvin)} was moved {c.Other:0.00} m by another writer during his own steps (largest {c.OtherMax:0.00} m in one frame)");
        }

        // Less root motion removed than a tenth of the body distance means the clips gave little
        // or no root motion.
        if (c.Body > 2f && c.Root < c.Body * 0.10f)
        {
            warned = true;
            Plugin.Logger.LogWarning($"{ActionLog.Who(c.Kelvin)}'s own loops ({c.Clips}) gave no root motion: {c.Root:0.00} m for {c.Body:0.00} m of body");
        }

        if (warned)
        {
            WriteRecord(c);
        }
    }

    /// <summary>Writes a warned move frame by frame, up to <see cref="RecordMovesMax"/> moves.</summary>
    private static void WriteRecord(Carry c)
    {
        // Nothing is written after RecordMovesMax moves or for an empty record.
        if (_recordedMoves >= RecordMovesMax || c.Recorded <= 0)
        {
            return;
        }

        string path = Path.Combine(Paths.BepInExRootPath, RecordFile);
        try
        {
            string who = ActionLog.Who(c.Kelvin);
            string text = StepRecord.Format(who, c.Record, c.Recorded, code => LoopLetter(c, code));
            // The first record of a session replaces the file and writes the tab-separated header;
            // later ones append.
            if (_recordedMoves == 0)
            {
                File.WriteAllText(path, "who\tframe\ts\tasked\tspeed\twhy\tcorner\tloop\tstep\tmover\tmover_y\tother\tother_y\theight\trefused\tfell_back\n");
            }

            File.AppendAllText(path, text);
            _recordedMoves++;
            Plugin.Logger.LogInfo($"{who}: this move written frame by frame to {RecordFile} ({Math.Min(c.Recorded, RecordFrames)} frames, move {_recordedMoves} of {RecordMovesMax} at most)");
        }
        catch (Exception e)
        {
            // The failure's type and message form the log key, so each distinct failure is logged
            // once.
            ModLog.Once("own steps record " + e.GetType().Name + " " + e.Message, $"The frame record of his steps could not be written to {path}: {e.GetType().Name}: {e.Message} (written again for another failure)", LogLevel.Warning);
        }
    }

    /// <summary>
    /// Stops everything at once: the turn ends, the move closes with a 'cut' note, speed is zeroed
    /// and every weight drops to 0 without fading. The graphs stay alive for reuse.
    /// </summary>
    private static void End(Carry c, string why)
    {
        bool carried = c.Moving || c.HasTurn;
        EndTurn(c);
        if (c.Moving)
        {
            // Added before Done so the note appears in the logged clip list.
            c.Clips += " (cut: " + why + ")";
            Done(c);
        }

        c.Speed = 0f;
        c.SpeedVel = 0f;

        foreach (Loop l in All(c))
        {
            l.Target = 0f;
            if (l.Has)
            {
                SetWeight(l, 0f);
            }
        }

        foreach (Shot s in new[] { c.SprintStart, c.SprintStop })
        {
            if (s is { Has: true })
            {
                s.Target = s.Weight = 0f;
                s.Out.SetWeight(0f);
            }
        }
        c.Starting = c.Stopping = false;

        // PoseSmoother is marked only if he was moving or turning.
        if (carried)
        {
            PoseSmoother.Mark(c.Kelvin);
        }

        // A guest's wish is cleared; guests do not send.
        if (c.Remote)
        {
            c.RemoteSpeed = 0f;
            c.Wish = Vector3.zero;
            c.RemoteTurn = StepRole.None;
            return;
        }

        // The guests are told he stands.
        if (c.Sent.Any && (c.Sent.Speed > 0f || c.Sent.Turn != StepRole.None) && !Plugin.IsGuest)
        {
            // Guests get speed 0 facing +z only if the last send had him moving or turning; Sent
            // is updated so Share compares against the standstill.
            c.Sent = new StepShare.Sent { DirZ = 1f, At = Time.time, Any = true };
            GuestView.Own(c.Kelvin, 0f, 0f, 1f, StepRole.None);
        }
    }

    /// <summary>
    /// Frees every graph and clears Built so a later Step rebuilds the loops from the current
    /// config.
    /// </summary>
    private static void Destroy(Carry c)
    {
        foreach (Loop l in All(c))
        {
            if (l.Has)
            {
                l.Graph.Destroy();
                l.Has = false;
            }
        }

        c.Forward = Array.Empty<Loop>();
        c.Back = c.Left = c.Right = null;
        DestroyShot(c.SprintStart);
        DestroyShot(c.SprintStop);
        c.SprintStart = c.SprintStop = null;
        c.Built = false;
        if (c.HasTurn)
        {
            c.TurnGraph.Destroy();
            c.HasTurn = false;
        }
    }

    /// <summary>Forgets a fight's Kelvin.</summary>
    internal static void Forget(VailActor kelvin)
    {
        if (kelvin == null || !On.TryGetValue(kelvin.Pointer, out Carry c))
        {
            return;
        }

        // End first so the move is logged and guests are told, then the graphs are freed and the
        // Carry dropped.
        End(c, "fight over");
        if (c.Remote)
        {
            ModLog.Changed(kelvin.GetInstanceID(), "own steps remote", 0);
        }
        Destroy(c);
        On.Remove(kelvin.Pointer);
    }

    /// <summary>
    /// Takes his loops' root motion out of the game's mover and hands it his own step instead.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(VailActor), "OnAnimatorMove")]
    internal static class RootMotionTaken
    {
        /// <summary>
        /// Runs after the game's OnAnimatorMove has written the animator's move delta.
        /// </summary>
        private static void Postfix(VailActor __instance)
        {
            if (On.Count == 0 || __instance == null || !On.TryGetValue(__instance.Pointer, out Carry c))
            {
                return;
            }

            if (c.Moving || c.Fading)
            {
                // Root adds the horizontal length of the root motion being removed, for Measured's
                // root-motion check.
                Vector3 animation = __instance._animatorMoveDelta;
                animation.y = 0f;
                if (c.Moving)
                {
                    c.Root += animation.magnitude;
                }

                // A step unused this frame is not carried on into the next one.
                Vector3 step = c.Moving && !c.FellBack ? c.Pending : Vector3.zero;
                // While fading or fallen back the delta becomes zero, so blending-out clips or a
                // direct write add no motion; the rotation delta is always removed, as Face sets
                // his facing.
                __instance._animatorMoveDelta = step;
                __instance._animatorRotationDelta = Quaternion.identity;
                c.Pending = Vector3.zero;

                c.Handed = step;
                c.HandedSinceApply += step;
                if (c.Moving)
                {
                    // A taken step refreshes HandedFrame, keeping MoveBody from falling back.
                    c.HandedFrame = Time.frameCount;
                }
                if (step.sqrMagnitude > 0f)
                {
                    FightDriver.HandedOver(__instance, step);
                }

                ModLog.Once("own loops root taken", ActionLog.Who(__instance) + "'s own loops: their root motion is taken out of the game's mover, his own step handed to it instead (one writer of his body; logged once)", LogLevel.Info);
                return;
            }

            // During a turn only the rotation delta is removed; MoveTurning applies the yaw.
            if (c.HasTurn)
            {
                __instance._animatorRotationDelta = Quaternion.identity;
            }
        }
    }

    /// <summary>
    /// Around the game's mover tick: holds a body a Move Player owns in place, and measures
    /// how far the mover moved him while his own loops carry him.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(VailActor), "TickActorMovementServer")]
    internal static class MoverTick
    {
        /// <summary>
        /// Records the pose of a body a Move Player owns on the host, and the position before the
        /// tick so Postfix can measure what the mover did.
        /// </summary>
        private static void Prefix(VailActor __instance)
        {
            _held = __instance != null && MovePlayer.PlayingCount > 0 && !Plugin.IsGuest && MovePlayer.OwnsBody(__instance);
            if (_held)
            {
                Transform t = __instance.transform;
                _heldPos = t.position;
                _heldRot = t.rotation;
            }

            if (On.Count == 0 || __instance == null || !On.TryGetValue(__instance.Pointer, out Carry c) || !c.Moving)
            {
                return;
            }

            Vector3 now = __instance.transform.position;

            // What moved him between his own last step and this one.
            if (c.HasSeen)
            {
                // Moves between his last known position and this tick are charged to other
                // writers.
                Other(c, now - c.LastSeen);
            }

            c.PreTick = now;
        }

        /// <summary>
        /// Restores a held body sideways while keeping the mover's height, and for a carried Kelvin
        /// splits the tick's move into what matches the handed step and what is off it.
        /// </summary>
        private static void Postfix(VailActor __instance)
        {
            if (__instance != null && !Kelvins.Is(__instance))
            {
                // Every actor that is not a Kelvin goes through HoldApart after its tick.
                FightDriver.HoldApart(__instance);
            }

            if (_held && __instance != null)
            {
                _held = false;

                // Whatever the mover did to a held body sideways is taken back.
                Transform t = __instance.transform;
                Vector3 now = t.position;
                float sideways = new Vector2(now.x - _heldPos.x, now.z - _heldPos.z).magnitude;
                if (sideways > 1e-5f || t.rotation != _heldRot)
                {
                    // The mover's height is kept; only x, z and rotation return to the held pose.
                    __instance.SetPositionAndRotation(new Vector3(_heldPos.x, now.y, _heldPos.z), _heldRot, false);
                    MovePlayer.MoverRefused(__instance, sideways);
                }
            }
            if (On.Count == 0 || __instance == null || !On.TryGetValue(__instance.Pointer, out Carry c) || !c.Moving)
            {
                return;
            }

            Vector3 after = __instance.transform.position;
            Vector3 moved = after - c.PreTick;
            // The handed step counts only if it was handed this frame. Example: moved (0.05, 0, 0)
            // with handed (0.04, 0, 0) gives total 0.05 m and off 0.01 m.
            Vector3 handed = c.HandedFrame == Time.frameCount ? c.Handed : Vector3.zero;
            float total = new Vector2(moved.x, moved.z).magnitude;
            Vector3 off = moved - handed;
            float away = new Vector2(off.x, off.z).magnitude;

            c.Mover += total;
            c.MoverOff += away;
            c.MoverY += Math.Abs(moved.y);
            c.FrameMover += total;
            c.FrameMoverY += moved.y;

            c.LastSeen = after;
            c.HasSeen = true;
            c.MoverFrame = Time.frameCount;
            // LastSeen now includes the mover's work, so Audit must not subtract the handed steps
            // again.
            c.HandedSinceApply = Vector3.zero;

            ModLog.Once("own loops mover seen", ActionLog.Who(__instance) + ": the game's mover ticks him while his own loops carry him (each writer of his body is measured; logged once)", LogLevel.Info);
        }
    }
}
