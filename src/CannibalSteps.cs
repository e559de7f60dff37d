/*
 * Drives the legs of fighting actors from measured stepping cycles and keeps their feet level with
 * the ground. Fight registers an actor and his bone arrays in a per-actor table. Each frame, Apply
 * turns his horizontal movement into a smoothed speed and local heading and picks a wanted cycle:
 * a guard-step move, a configured travelling clip or a stance. It holds each switch for a delay,
 * advances the phase by the ground covered and slerps the sampled rotations into his bones with
 * eased weights. KeepFeetUp runs as its own pass and moves the hips against the standing reading
 * that SampleStanding stores, and Forget drops the actor's per-actor state.
 */
using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using Il2CppInterop.Runtime;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using UnityEngine;
using Logging = BepInEx.Logging;

namespace KelvinFights
{
    /// <summary>Drives his lower body while he fights: a measured stepping clip or guard-step
    /// move is chosen from his heading and speed, its phase follows the ground he covers, and
    /// it is blended into his leg bones. Also keeps his feet on the ground by lifting or
    /// lowering his hips against the standing height read from his own pose.</summary>
    internal static class CannibalSteps
    {
        /// <summary>
        /// Number of intervals the travel curve is sampled at: Along gets Samples + 1 entries,
        /// entry 0 stays at zero and the last is forced to 1.
        /// </summary>
        private const int Samples = 32;

        /// <summary>The leg bone names, in index order.</summary>
        private static readonly string[] LegBones =
        {
            "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot",
        };

        /// <summary>One actor's standing reading, taken while his feet were on the ground:
        /// the hips' local height, the hips above his root, and the lower foot against his root.</summary>
        private class Stand
        {
            /// <summary>
            /// -1 marks "no reading yet"; every reader treats only LocalY &gt; 0 as a valid
            /// reading.
            /// </summary>
            public float LocalY = -1f;
            public float Hips;
            public float Foot;
        }

        /// <summary>The standing reading per actor.</summary>
        private static readonly Dictionary<nint, Stand> Standing = new Dictionary<nint, Stand>();

        /// <summary>Actors whose hips drop has been logged once.</summary>
        private static readonly HashSet<nint> DropWarned = new HashSet<nint>();
        /// <summary>
        /// Last driver name logged as sunk per actor, so SinkCheck logs again only when the driver
        /// differs from the one logged before.
        /// </summary>
        private static readonly Dictionary<nint, string> SinkWritten = new Dictionary<nint, string>();
        /// <summary>
        /// Tracked actors keyed by actor pointer; entries are added in Fight and removed by Forget
        /// or, through Gone, at the end of Apply.
        /// </summary>
        private static readonly Dictionary<nint, Stepping> On = new Dictionary<nint, Stepping>();
        /// <summary>
        /// Measured game clips keyed by clip name; Measure reuses an entry only while the same clip
        /// object is returned.
        /// </summary>
        private static readonly Dictionary<string, Measured> Clips = new Dictionary<string, Measured>();
        /// <summary>
        /// Scratch list of keys to remove after Apply's loop, because removing from On while
        /// enumerating it throws InvalidOperationException.
        /// </summary>
        private static readonly List<nint> Gone = new List<nint>();
        /// <summary>
        /// The travelling clips MovingClips last built, returned unchanged until the settings or
        /// the retry time call for a rebuild.
        /// </summary>
        private static readonly List<Measured> Moving = new List<Measured>();
        /// <summary>
        /// Actors marked by Whole; in Apply this decides whether arms, upper body or no bones are
        /// left to the game.
        /// </summary>
        private static readonly HashSet<nint> WholeBody = new HashSet<nint>();
        /// <summary>
        /// Stance entries per bank move; they carry only Move, so Share stays 0 and they count as
        /// not travelling.
        /// </summary>
        private static readonly Dictionary<MoveBank.Move, Measured> Footworks = new Dictionary<MoveBank.Move, Measured>();
        /// <summary>
        /// Keyed by the array instance (default reference equality for arrays), so only the same
        /// array hits the cache; a new array with the same moves is measured again.
        /// </summary>
        private static readonly Dictionary<MoveBank.Move[], StepSet> Sets = new Dictionary<MoveBank.Move[], StepSet>();

        /// <summary>How far under the ground a foot has to be before the sink is logged.</summary>
        private const float SinkLogMeters = 0.15f;

        /// <summary>
        /// Kind values written to Stepping.Kind at the end of each Apply pass for the actor and
        /// returned by Posing.
        /// </summary>
        internal const int NoLegs = 0;
        internal const int StanceLegs = 1;
        internal const int OwnFeet = 2;
        internal const int StepClip = 3;

        /// <summary>Travel per cycle, in standing heights, below which a clip counts as not moving.</summary>
        private const float NoTravel = 0.05f;

        /// <summary>
        /// Bone indices in the bank's BonePaths order, null until the bank exists.
        /// </summary>
        private static int[] _leg;
        /// <summary>
        /// The run and move setting strings the Moving list was built from, compared by reference
        /// in MovingClips.
        /// </summary>
        private static string _runFor;
        private static string _moveFor;
        /// <summary>
        /// Time after which missing clips are searched for again; 0 once every named clip was
        /// found.
        /// </summary>
        private static float _retryAt;

        /// <summary>His skeleton's indices for <see cref="LegBones"/>, resolved once.</summary>
        internal static int[] Leg()
        {
            // While the bank is missing this returns null, so callers test for null; once built
            // the array is kept.
            if (_leg != null || MovePlayer.Bank == null)
            {
                return _leg;
            }

            // A bone matches the first path ending in "/" plus its name; a bone without a match
            // keeps index -1, which callers test before use.
            string[] paths = MovePlayer.Bank.BonePaths;
            _leg = new int[LegBones.Length];
            for (int i = 0; i < LegBones.Length; i++)
            {
                _leg[i] = -1;
                for (int j = 0; j < paths.Length; j++)
                {
                    if (paths[j].EndsWith("/" + LegBones[i]))
                    {
                        _leg[i] = j;
                        break;
                    }
                }
            }

            return _leg;
        }

        /// <summary>Whether a standing reading has been taken for this actor.</summary>
        internal static bool HasStanding(VailActor kelvin)
        {
            if (kelvin == null)
            {
                return false;
            }

            // A Stand created by SampleStanding but never filled still has LocalY -1 and so does
            // not count.
            return Standing.TryGetValue(kelvin.Pointer, out Stand stand) && stand.LocalY > 0f;
        }

        /// <summary>Take the standing reading from the current pose when the hips sit higher
        /// than the stored reading and the lower foot is on the ground.</summary>
        internal static void SampleStanding(VailActor kelvin, Transform[] bones, Vector3 root)
        {
            // The first call creates an empty reading with LocalY -1 for later poses to be
            // compared against.
            if (!Standing.TryGetValue(kelvin.Pointer, out Stand stand))
            {
                Standing[kelvin.Pointer] = stand = new Stand();
            }

            // bones[0] is treated as the hips throughout this code.
            float local = bones[0].localPosition.y;
            // Goes on only when FeetFloor.Higher accepts this local hips height against the stored
            // one, so a reading is replaced only under that comparison.
            if (!FeetFloor.Higher(local, stand.LocalY))
            {
                return;
            }

            // Indices 2 and 5 are LeftFoot and RightFoot in LegBones order; a missing foot bone
            // stops the reading.
            int[] leg = Leg();
            if (leg == null || leg[2] < 0 || leg[5] < 0 || leg[5] >= bones.Length)
            {
                return;
            }

            // The lower foot's height over the root, e.g. feet at 0.02 and 0.10 m with the root at
            // 0 gives 0.02.
            float foot = Mathf.Min(bones[leg[2]].position.y, bones[leg[5]].position.y) - root.y;
            // Only a pose whose lower foot FeetFloor.OnGround accepts within the configured
            // tolerance becomes the standing reading.
            if (!FeetFloor.OnGround(foot, Plugin.FeetFloorToleranceMeters.Value))
            {
                return;
            }

            // All three values are written together so they describe one and the same pose.
            stand.LocalY = local;
            stand.Hips = bones[0].position.y - root.y;
            stand.Foot = foot;
        }

        /// <summary>Log, once per actor and driver, a foot this far under the ground
        /// after every writer.</summary>
        private static void SinkCheck(VailActor kelvin, float foot, bool guarded)
        {
            // foot is negative below the root; e.g. -0.20 goes on to log, -0.10 returns, since
            // only depths over SinkLogMeters count.
            if (-foot <= SinkLogMeters)
            {
                return;
            }

            // The driver is the playing move's name, else "step" plus the shown cycle, else
            // "none".
            string driver = MovePlayer.NowName(kelvin)
                ?? (On.TryGetValue(kelvin.Pointer, out Stepping stepping) && stepping.Now != null
                    ? "step " + stepping.Now.Name
                    : "none");
            // The same driver sinking on many frames is logged once; each change of driver logs
            // again.
            if (SinkWritten.TryGetValue(kelvin.Pointer, out string written) && written == driver)
            {
                return;
            }

            SinkWritten[kelvin.Pointer] = driver;
            Plugin.Logger.LogWarning(
                $"{ActionLog.Who(kelvin)}: SUNK after every writer, lower foot {-foot:0.00} m under the ground during '{driver}' " +
                $"(floor guard {(guarded ? "on" : "off: no standing height yet")}, retarget {CannibalPose.RetargetName})");
        }

        /// <summary>While a step or a move drives him, lift his hips when the lower foot is
        /// below its standing height, or lower them when it hangs above it.</summary>
        internal static void KeepFeetUp(VailActor kelvin, Transform[] bones)
        {
            if (kelvin == null)
            {
                return;
            }

            // Works only while a stepping cycle is blended in or MovePlayer plays a move;
            // otherwise other code owns his pose.
            if (!(On.TryGetValue(kelvin.Pointer, out Stepping stepping) && stepping.Weight > 0f)
                && !MovePlayer.IsPlaying(kelvin, false))
            {
                return;
            }

            int[] leg = Leg();
            if (leg == null || leg[2] < 0 || leg[5] < 0 || leg[5] >= bones.Length)
            {
                return;
            }

            // Heights are measured from the actor's transform, not from the rig.
            float root = kelvin.transform.position.y;
            float foot = Mathf.Min(bones[leg[2]].position.y, bones[leg[5]].position.y) - root;
            Stand stand;
            // Without a standing reading there is nothing to correct against, so only the raw foot
            // depth is checked for the log.
            if (!(Standing.TryGetValue(kelvin.Pointer, out stand) && stand.LocalY > 0f))
            {
                SinkCheck(kelvin, foot, false);
                return;
            }

            // Positive raise means the hips go up by that much; zero or less falls through to the
            // drop check.
            float raise = FeetFloor.Raise(foot, stand.Foot, Plugin.FeetFloorToleranceMeters.Value);
            // The depth left after the lift, against the standing foot; e.g. foot -0.30, raise
            // 0.35, standing 0.05 gives 0.00, so nothing is logged.
            SinkCheck(kelvin, foot + Mathf.Max(0f, raise) - stand.Foot, true);
            if (raise <= 0f)
            {
                // No lift needed: bring the hips down where the feet hang above the ground.
                float drop = FeetFloor.Drop(foot, stand.Foot, Plugin.FeetFloorToleranceMeters.Value,
                    MovePlayer.AirAllowed(kelvin));
                if (drop <= 0f)
                {
                    return;
                }

                // Moving the hips in world space carries the whole leg chain with them.
                bones[0].position -= Vector3.up * drop;
                // Only the first drop above 0.1 m per actor is logged.
                if (!DropWarned.Contains(kelvin.Pointer) && drop > 0.1f)
                {
                    DropWarned.Add(kelvin.Pointer);
                    Plugin.Logger.LogWarning(
                        $"{ActionLog.Who(kelvin)}: feet kept on the ground, hips lowered {drop:0.00} m (striking {MovePlayer.IsPlaying(kelvin, false)}, " +
                        $"step '{stepping?.Now?.Name ?? "none"}', standing hips {stand.LocalY:0.00}, lower foot {foot:0.00} m against {stand.Foot:0.00} standing)");
                }

                return;
            }

            // Lifts the hips, and the feet under them, by the computed raise.
            bones[0].position += Vector3.up * raise;
            // stepping is null when only a MovePlayer move drives him, so such lifts are not
            // logged; Apply clears LiftWarned while he is not active.
            if (stepping != null && !stepping.LiftWarned && raise > 0.1f)
            {
                stepping.LiftWarned = true;
                // The ground is probed under whichever foot is lower.
                Vector3 underFoot = bones[leg[2]].position.y < bones[leg[5]].position.y
                    ? bones[leg[2]].position
                    : bones[leg[5]].position;
                float under = FightDriver.GroundUnder(underFoot, kelvin) - root;
                Plugin.Logger.LogWarning(
                    $"{ActionLog.Who(kelvin)}: feet kept above the ground, hips lifted {raise:0.00} m (striking {MovePlayer.IsPlaying(kelvin, false)}, " +
                    $"move '{MovePlayer.NowName(kelvin) ?? "none"}', last step '{stepping.Now?.Name ?? "none"}', standing hips {stand.LocalY:0.00}, " +
                    $"lower foot {foot:0.00} m against {stand.Foot:0.00} standing, ground under it {under:0.00} m from his root; " +
                    $"hips {MovePlayer.ClipHips(kelvin):0.00} m up as the clip wrote them, " +
                    $"{BodyPose.HipsDrop(kelvin):0.00} m held down by his crouch spring)");
            }
        }

        /// <summary>Which kind of stepping writes his lower body now: <see cref="StanceLegs"/>,
        /// <see cref="OwnFeet"/> or <see cref="StepClip"/>; <see cref="NoLegs"/> when none is blended in.</summary>
        internal static int Posing(VailActor kelvin)
        {
            // A tracked actor whose cycle has faded to weight 0 reports NoLegs.
            if (kelvin == null || !(On.TryGetValue(kelvin.Pointer, out Stepping s) && s.Weight > 0f))
            {
                return NoLegs;
            }

            return s.Kind;
        }

        /// <summary>The lower-body cycle shown right now, or null when none is blended in.</summary>
        internal static object StepShown(VailActor kelvin)
        {
            // Measured is private, so the cycle leaves as object and StepName reads it back.
            return kelvin != null && On.TryGetValue(kelvin.Pointer, out Stepping s) && s.Weight > 0f ? s.Now : null;
        }

        /// <summary>The <see cref="StepShown"/> cycle's name, or null.</summary>
        internal static string StepName(object shown)
        {
            // Anything that is not a Measured gives null.
            return (shown as Measured)?.Name;
        }

        /// <summary>The standing foot-to-root offset, or NaN while it is unmeasured.</summary>
        internal static float StandFoot(VailActor kelvin)
        {
            // NaN lets callers tell an unmeasured actor from a zero offset.
            return kelvin != null && Standing.TryGetValue(kelvin.Pointer, out Stand stand) && stand.LocalY > 0f
                ? stand.Foot
                : float.NaN;
        }

        /// <summary>The standing local hips height, -1 when no reading exists.</summary>
        internal static float StandLocalY(VailActor kelvin)
        {
            // An unfilled reading still returns its -1 here.
            return kelvin != null && Standing.TryGetValue(kelvin.Pointer, out Stand stand) ? stand.LocalY : -1f;
        }

        /// <summary>The standing hips height above his root, 0 when no reading exists.</summary>
        internal static float StandHips(VailActor kelvin)
        {
            // A negative stored hips height is reported as 0.
            return kelvin != null && Standing.TryGetValue(kelvin.Pointer, out Stand stand)
                ? Math.Max(0f, stand.Hips)
                : 0f;
        }

        /// <summary>Mark this actor as fighting or not; starts tracking him when a fight begins
        /// and the setting is on.</summary>
        internal static void Fight(VailActor kelvin, bool fighting)
        {
            if (kelvin == null)
            {
                return;
            }

            // An actor already tracked only gets the flag; when the fight ends Apply fades him out
            // and removes him.
            if (On.TryGetValue(kelvin.Pointer, out Stepping existing))
            {
                existing.Fighting = fighting;
                return;
            }

            // New tracking starts only at a fight's start with the setting on, the bank loaded and
            // the pose code ready.
            if (!fighting || !KelvinSettings.Get<bool>(kelvin, Plugin.CannibalSteps) || MovePlayer.Bank == null || !CannibalPose.Ready)
            {
                return;
            }

            Transform rig = kelvin._animator != null ? kelvin._animator.transform : null;
            if (rig == null)
            {
                return;
            }

            HumanRetarget.Know(rig);
            Transform[] bones = MovePlayer.BonesOf(kelvin, rig);
            if (bones == null)
            {
                return;
            }

            // Rotations and Previous hold x, y, z and w per bone; LastPosition starts at his
            // position so the first frame reads no movement.
            On[kelvin.Pointer] = new Stepping
            {
                Kelvin = kelvin, Rig = rig, Bones = bones,
                From = new Quaternion[bones.Length],
                Rotations = new float[4 * bones.Length],
                Previous = new float[4 * bones.Length],
                Fighting = true,
                LastPosition = kelvin.transform.position
            };
            PoseSmoother.Watch(kelvin, bones);
        }

        /// <summary>Mark or unmark him as moving with his whole body.</summary>
        internal static void Whole(VailActor kelvin, bool whole)
        {
            if (kelvin == null)
            {
                return;
            }

            if (whole)
            {
                WholeBody.Add(kelvin.Pointer);
            }
            else
            {
                WholeBody.Remove(kelvin.Pointer);
            }
        }

        /// <summary>He was moved by <paramref name="shift"/> from outside: pass it to the foot
        /// planting and move the speed baseline along, so the jump is not read as walking.</summary>
        internal static void HandedOver(VailActor kelvin, Vector3 shift)
        {
            // The foot planting hears of the shift even when he is not tracked here.
            FootPlant.HandedOver(kelvin, shift);
            if (kelvin != null && On.TryGetValue(kelvin.Pointer, out Stepping s))
            {
                // With the baseline moved along, the next Apply excludes the shift; e.g. shifted 3
                // m and walked 0.05 m reads as 0.05 m.
                s.LastPosition += shift;
            }
        }

        /// <summary>The no-slide lock held him back by <paramref name="shift"/>: the speed baseline moves along, so
        /// the hold is not read as him walking slower than his steps carry him.</summary>
        internal static void Held(VailActor kelvin, Vector3 shift)
        {
            if (kelvin != null && On.TryGetValue(kelvin.Pointer, out Stepping s))
            {
                s.LastPosition += shift;
            }
        }

        /// <summary>Drop everything held for this actor.</summary>
        internal static void Forget(VailActor kelvin)
        {
            if (kelvin != null)
            {
                On.Remove(kelvin.Pointer);
                Standing.Remove(kelvin.Pointer);
                WholeBody.Remove(kelvin.Pointer);
            }
        }

        /// <summary>Measure a game clip by name: its facing, its travel per cycle and the phase
        /// at which each share of that travel is covered. Cached per clip.</summary>
        private static Measured Measure(string name)
        {
            // A clip not found returns null uncached, so MovingClips can retry it later.
            AnimationClip clip = MovePlayer.GameClipOrNull(name);
            if (clip == null)
            {
                return null;
            }

            // A clip object of the same name that is not the cached one is measured again and
            // replaces the entry.
            if (Clips.TryGetValue(clip.name, out Measured measured) && measured.Clip == clip)
            {
                return measured;
            }

            measured = new Measured { Clip = clip };
            measured.Facing = CannibalPose.Facing(clip, out measured.Start);
            float[] rotations = new float[4 * MovePlayer.Bank.BonePaths.Length];
            // Sampling at the full length gives the net right and forward travel over one cycle.
            CannibalPose.Sample(clip, clip.length, measured.Facing, measured.Start, MovePlayer.Bank.BonePaths, rotations,
                out float right, out float forward);
            // e.g. right 0.3 and forward 0.4 give Share 0.5, DirX 0.6, DirZ 0.8.
            measured.Share = Mathf.Sqrt(right * right + forward * forward);
            // Near-zero travel leaves the direction at zero rather than dividing by it.
            if (measured.Share > 0.0001f)
            {
                measured.DirX = right / measured.Share;
                measured.DirZ = forward / measured.Share;
            }

            // Only travelling clips get a travel curve; TimeAt maps phase to time linearly when
            // Along is null.
            if (measured.Share > NoTravel)
            {
                measured.Along = new float[Samples + 1];
                for (int i = 1; i <= Samples; i++)
                {
                    CannibalPose.Sample(clip, clip.length * i / Samples, measured.Facing, measured.Start,
                        MovePlayer.Bank.BonePaths, rotations, out right, out forward);
                    // Each sample is the travel so far projected on the net direction, as a share
                    // of the whole; Math.Max keeps the curve non-decreasing even where the clip
                    // steps back, which TimeAt's search needs.
                    measured.Along[i] = Math.Max(measured.Along[i - 1],
                        (right * measured.DirX + forward * measured.DirZ) / measured.Share);
                }

                // The last point is set to exactly 1 so a full cycle's travel maps to the clip's
                // end.
                measured.Along[Samples] = 1f;
            }

            Clips[clip.name] = measured;
            if (ModLog.Full)
            {
                ModLog.Trace($"Cannibal step '{clip.name}': {clip.length:0.00} s, travel {measured.Share:0.00} x standing height per cycle toward ({measured.DirX:0.00} right, {measured.DirZ:0.00} forward)");
            }

            return measured;
        }

        /// <summary>The stance entry for a move of his bank, cached per move.</summary>
        private static Measured Stance(MoveBank.Move move)
        {
            if (move == null)
            {
                return null;
            }

            // One entry per move, so Show sees the same object each time and does not restart a
            // stance.
            if (!Footworks.TryGetValue(move, out Measured measured))
            {
                measured = new Measured { Move = move };
                Footworks[move] = measured;
            }

            return measured;
        }

        /// <summary>A set of guard-step moves measured together; moves that do not travel are left out.</summary>
        private static StepSet SetOf(MoveBank.Move[] moves)
        {
            if (Sets.TryGetValue(moves, out StepSet set))
            {
                return set;
            }

            List<Measured> steps = new List<Measured>();
            foreach (MoveBank.Move move in moves)
            {
                // GuardSteps.Measure fills Along and the direction and share for this move.
                Measured measured = new Measured { Move = move, Along = new float[Samples + 1] };
                // Only moves that measure and travel more than NoTravel join the set.
                if (GuardSteps.Measure(move, measured.Along, out measured.DirX, out measured.DirZ, out measured.Share)
                    && measured.Share > NoTravel)
                {
                    steps.Add(measured);
                }
                else
                {
                    // Each left-out move is logged once per move id.
                    ModLog.Once("guard-step-still-" + move.Id,
                        $"Guard step '{move.Id}' carries him {measured.Share:0.00} of his hips height per cycle: not a step, left out",
                        Logging.LogLevel.Warning);
                }
            }

            // DirX and DirZ run parallel to Steps, which GuardSteps.Nearest reads by index.
            set = new StepSet { Steps = steps.ToArray(), DirX = new float[steps.Count], DirZ = new float[steps.Count] };
            for (int i = 0; i < steps.Count; i++)
            {
                set.DirX[i] = steps[i].DirX;
                set.DirZ[i] = steps[i].DirZ;
            }

            Sets[moves] = set;
            return set;
        }

        /// <summary>The guard step nearest his heading, if it can show at his speed.</summary>
        private static Measured BestGuardStep(Stepping s, MoveBank.Move[] moves, Vector3 heading, float speed)
        {
            // Guard steps are turned on per actor.
            if (moves == null || moves.Length == 0 || !KelvinSettings.Get<bool>(s.Kelvin, Plugin.GuardStepsOn))
            {
                return null;
            }

            StepSet set = SetOf(moves);
            // A negative index means no step was chosen.
            int best = GuardSteps.Nearest(set.DirX, set.DirZ, set.Steps.Length, heading.x, heading.z);
            if (best < 0)
            {
                return null;
            }

            Measured step = set.Steps[best];
            float upTo = Plugin.GuardStepsUpTo.Value;
            // Share times his standing hips height gives the step's meters per cycle, which
            // GuardSteps.Shows checks against his speed, the step's length and the configured
            // limit.
            if (!GuardSteps.Shows(speed, step.Share * StandHips(s.Kelvin), step.Length, upTo))
            {
                return null;
            }

            // The info line is considered only when the set in use is a different array, and
            // ModLog.Once logs each actor and first move once.
            if (s.StepsSaid != moves)
            {
                s.StepsSaid = moves;
                string key = $"guard-steps-{s.Kelvin.Pointer}-{moves[0].Id}";
                ModLog.Once(key,
                    $"{ActionLog.Who(s.Kelvin)} steps in his guard: {set.Steps.Length} captured guard steps " +
                    $"({string.Join(", ", Array.ConvertAll(set.Steps, x => x.Move.Id))}), each up to {upTo:0.0} times its own speed; faster, he walks",
                    Logging.LogLevel.Info);
            }

            return step;
        }

        private static bool IsGuardStep(Measured m)
        {
            // Guard steps are bank moves that travel; stance entries also have a Move but no
            // travel.
            return m != null && m.Move != null && m.Share > NoTravel;
        }

        /// <summary>The clip time, as a share of its length, at which the given share of its travel is covered.</summary>
        private static float TimeAt(Measured m, float phase)
        {
            // Inverse of the travel curve: given a share of travel, the share of clip time.
            float[] along = m.Along;
            if (along == null)
            {
                return phase;
            }

            // Finds the first sample at or past the phase, stopping at the last one.
            int i = 1;
            while (i < Samples && along[i] < phase)
            {
                i++;
            }

            float span = along[i] - along[i - 1];
            // Interpolates inside that span; e.g. along[4] 0.2, along[5] 0.3, phase 0.25 gives (4
            // + 0.5) / 32 = 0.140625; a flat span returns its start.
            return (i - 1 + (span > 1e-05f ? (phase - along[i - 1]) / span : 0f)) / Samples;
        }

        /// <summary>The configured run and move clips that travel, remeasured when the settings
        /// change or, while a clip was missing, after the search delay.</summary>
        private static List<Measured> MovingClips()
        {
            string run = Plugin.StepRunClip.Value;
            string move = Plugin.StepMoveClips.Value;
            // Strings are compared by reference, so any new string from the settings triggers a
            // rebuild; Measure's cache keeps that cheap.
            if (ReferenceEquals(run, _runFor) && ReferenceEquals(move, _moveFor)
                && (_retryAt <= 0f || Time.time < _retryAt))
            {
                return Moving;
            }

            _runFor = run;
            _moveFor = move;
            Moving.Clear();
            bool allFound = true;
            // Run and move clips are read as one comma list; blanks and "None" are skipped.
            foreach (string entry in (run + "," + move).Split(','))
            {
                string name = entry.Trim();
                if (name.Length == 0 || name.Equals("None", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Measured measured = Measure(name);
                if (measured == null)
                {
                    // One missing clip schedules a full rebuild after the search delay.
                    allFound = false;
                }
                else if (measured.Share > NoTravel)
                {
                    Moving.Add(measured);
                }
            }

            // 0 marks that every named clip was found, so no timed retry is due.
            _retryAt = allFound ? 0f : Time.time + Plugin.ClipSearchSeconds.Value;
            return Moving;
        }

        /// <summary>Of the clips heading within the allowed angle of the best-aligned one,
        /// the one whose own speed is nearest his.</summary>
        private static Measured Best(Stepping s, Vector3 heading, float speed)
        {
            Measured best = null;
            // -2 is below any dot product of two unit directions, so the first clip is taken.
            float bestAlign = -2f;
            List<Measured> clips = MovingClips();
            foreach (Measured m in clips)
            {
                float align = m.DirX * heading.x + m.DirZ * heading.z;
                if (align > bestAlign)
                {
                    bestAlign = align;
                    best = m;
                }
            }

            if (best == null)
            {
                return null;
            }

            // Clips whose dot with the heading is at least this lie within the allowed degrees
            // beyond the best angle; e.g. best at 0° and 30° allowed gives cos 30° ≈ 0.866.
            float within = Mathf.Cos(Mathf.Acos(Mathf.Clamp(bestAlign, -1f, 1f)) + Mathf.Deg2Rad * Plugin.StepDirectionDegrees.Value);
            float closest = float.MaxValue;
            foreach (Measured m in clips)
            {
                if (m.DirX * heading.x + m.DirZ * heading.z < within)
                {
                    continue;
                }

                // A clip's own speed is its travel per cycle in meters over its length; e.g. Share
                // 1.2, hips 1.0, length 0.8 s gives 1.5 m/s, compared with his speed.
                float miss = Math.Abs(m.Share * StandHips(s.Kelvin) / m.Clip.length - speed);
                if (miss < closest)
                {
                    closest = miss;
                    best = m;
                }
            }

            // When no clip passes the angle test, the best-aligned clip from the first pass is
            // returned.
            return best;
        }

        /// <summary>Switch the shown cycle, keeping the old pose to blend from.</summary>
        private static void Show(Stepping s, Measured m)
        {
            // Showing the same cycle again keeps its phase and blend.
            if (m == s.Now)
            {
                return;
            }

            if (s.Now != null)
            {
                // The last sampled rotations become the crossfade source, and Switch restarts from
                // 0 to ramp into the new cycle.
                Array.Copy(s.Rotations, s.Previous, s.Rotations.Length);
                s.Switch = 0f;
            }

            // Phase restarts when either cycle does not travel; between two travelling clips it
            // carries over so the stride continues.
            if (m == null || m.Share <= NoTravel || s.Now == null || s.Now.Share <= NoTravel)
            {
                s.Phase = 0f;
            }

            s.Now = m;
        }

        /// <summary>Per frame: track each actor's speed and heading, pick his cycle, advance it
        /// and blend it into his bones.</summary>
        internal static void Apply(float dt)
        {
            if (On.Count == 0)
            {
                return;
            }

            // The same blend time drives both the weight fade and the crossfade.
            float blend = Plugin.StanceBlendSeconds.Value;
            float now = Time.time;
            foreach (KeyValuePair<nint, Stepping> entry in On)
            {
                Stepping s = entry.Value;
                if (s.Kelvin == null || s.Rig == null)
                {
                    // An actor or rig gone from the scene is removed after the loop.
                    Gone.Add(entry.Key);
                    continue;
                }

                try
                {
                    Vector3 position = s.Kelvin.transform.position;
                    // Only horizontal movement since the last frame counts.
                    Vector3 moved = position - s.LastPosition;
                    moved.y = 0f;
                    s.LastPosition = position;
                    // A jump over the teleport distance is read as no movement.
                    if (moved.magnitude > Plugin.StepTeleportMeters.Value)
                    {
                        moved = Vector3.zero;
                    }

                    float speed = dt > 0f ? moved.magnitude / dt : 0f;
                    float smoothing = Plugin.FootSpeedSmoothingSeconds.Value;
                    // Share of the way to the new value this frame; e.g. dt 0.02 s with 0.2 s
                    // smoothing gives 0.1, and no smoothing snaps.
                    float follow = smoothing > 0f ? Mathf.Clamp01(dt / smoothing) : 1f;
                    s.Speed = Mathf.Lerp(s.Speed, speed, follow);
                    if (moved.sqrMagnitude > 1e-08f)
                    {
                        // The heading is kept in his local space and only updated while he moves,
                        // so it holds its last direction when he stops.
                        s.Heading = Vector3.Lerp(s.Heading, Quaternion.Inverse(s.Kelvin.transform.rotation) * moved.normalized, follow);
                    }

                    // A hips position equal to the one this code wrote is not taken as a standing
                    // reading.
                    if (s.Bones[0].localPosition != s.HipsWritten)
                    {
                        SampleStanding(s.Kelvin, s.Bones, position);
                    }

                    // Nothing is blended until a standing reading exists, and the weight keeps its
                    // value meanwhile.
                    if (!Standing.TryGetValue(s.Kelvin.Pointer, out Stand stand) || stand.LocalY <= 0f)
                    {
                        continue;
                    }

                    // At least 0.5 m, so the meters per cycle cannot shrink toward zero.
                    float height = Math.Max(0.5f, stand.Hips);
                    bool active = s.Fighting && KelvinSettings.Get<bool>(s.Kelvin, Plugin.CannibalSteps)
                        && (FightDriver.Engaged(s.Kelvin) || GuestView.Fights(s.Kelvin));
                    Measured want = null;
                    if (active)
                    {
                        Vector3 heading = s.Heading;
                        heading.y = 0f;
                        // With no run clip configured and his speed over the own-run limit, his
                        // own feet carry him.
                        bool ownFeet = Plugin.StepRunClip.Value.Equals("None", StringComparison.OrdinalIgnoreCase)
                            && s.Speed > Plugin.StepOwnRunAboveMetersPerSecond.Value;
                        // Above run speed he also uses his own feet when BodyRules.StepsAtContact
                        // rejects the enemy distance (stance at least 2 m) or he is at guard-drop
                        // speed.
                        if (s.Speed > Plugin.StepRunAboveMetersPerSecond.Value
                            && (!BodyRules.StepsAtContact(LiveBody.EnemyDistance(s.Kelvin), Math.Max(Plugin.StanceMeters.Value, 2f))
                                || s.Speed >= Plugin.GuardDropMetersPerSecond.Value))
                        {
                            ownFeet = true;
                        }

                        // A fitting guard step is tried first, then the configured travelling
                        // clips.
                        if (!ownFeet && s.Speed > Plugin.StepRunAboveMetersPerSecond.Value && heading.sqrMagnitude > 0.01f)
                        {
                            want = BestGuardStep(s, MovePlayer.GuardSteps(s.Kelvin), heading.normalized, s.Speed)
                                ?? Best(s, heading.normalized, s.Speed);
                        }

                        // Stance falls back from the bank footwork to his stance clip to the
                        // configured stance clip.
                        if (!ownFeet && want == null)
                        {
                            want = Stance(MovePlayer.Footwork(s.Kelvin))
                                ?? Measure(MovePlayer.StanceClip(s.Kelvin))
                                ?? Measure(Plugin.StepStanceClip.Value);
                        }
                    }

                    // While OwnSteps carries him, only a guard step may stay wanted.
                    if (OwnSteps.Carries(s.Kelvin) && !IsGuardStep(want))
                    {
                        want = null;
                    }

                    // WantedSince records when the wish last changed, for the switch delay.
                    if (want != s.Wanted)
                    {
                        s.Wanted = want;
                        s.WantedSince = now;
                    }

                    // A switch happens at once when nothing is shown or travel flips between still
                    // and moving; otherwise only after the wish has held for the switch delay.
                    bool travelChanged = want != null && s.Now != null && (want.Share > NoTravel) != (s.Now.Share > NoTravel);
                    if (want != null && (s.Now == null || travelChanged || now - s.WantedSince >= Plugin.StepSwitchSeconds.Value))
                    {
                        Show(s, want);
                    }

                    // The weight fades out when he is inactive, nothing is wanted (as with his own
                    // feet) or nothing is shown.
                    float target = !active || want == null || s.Now == null ? 0f : 1f;
                    // Moves at 1/blend per second; e.g. blend 0.25 s and dt 0.05 s give 0.2 per
                    // frame.
                    s.Weight = blend <= 0f ? target : Mathf.MoveTowards(s.Weight, target, dt / blend);
                    // A faded-out actor is dropped only when inactive; an active one stays tracked
                    // with weight 0.
                    if (s.Weight <= 0f)
                    {
                        if (!active)
                        {
                            Gone.Add(entry.Key);
                        }

                        continue;
                    }

                    s.Switch = blend <= 0f ? 1f : Mathf.MoveTowards(s.Switch, 1f, dt / blend);
                    Measured shown = s.Now;
                    float cycleMeters = shown.Share * height;
                    // A travelling cycle advances by ground covered: Share 1.2 and height 1.0 give
                    // 1.2 m per cycle, so 0.06 m moved adds 0.05; others advance by time.
                    float advance = shown.Share > NoTravel ? moved.magnitude / cycleMeters : dt / shown.Length;
                    s.Phase = (s.Phase + advance) % 1f;
                    // Guard steps are sampled at the time their travel curve gives, other bank
                    // moves loop on their own, and game clips are sampled the same way as guard
                    // steps; each returns the hips height share.
                    float hipsShare = IsGuardStep(shown)
                        ? MovePlayer.Bank.Sample(shown.Move, TimeAt(shown, s.Phase) * shown.Move.Duration, s.Rotations)
                        : shown.Move != null
                            ? MovePlayer.SampleLoop(shown.Move, s.Rotations)
                            : CannibalPose.Sample(shown.Clip, TimeAt(shown, s.Phase) * shown.Clip.length, shown.Facing, shown.Start,
                                MovePlayer.Bank.BonePaths, s.Rotations, out _, out _);
                    // Smoothstep 3w² - 2w³ eases the linear weight; e.g. 0.25 becomes 0.15625, 0.5
                    // stays 0.5.
                    float weight = s.Weight * s.Weight * (3f - 2f * s.Weight);
                    float switching = s.Switch * s.Switch * (3f - 2f * s.Switch);
                    Quaternion rigRotation = s.Rig.rotation;
                    bool markedWhole = WholeBody.Contains(entry.Key);
                    bool whole = Gait.WholeBody(markedWhole, Plugin.RunLikeCannibals.Value, s.Speed, Plugin.GuardDropMetersPerSecond.Value);
                    if (whole != s.Whole)
                    {
                        s.Whole = whole;
                        PoseSmoother.Mark(s.Kelvin);
                    }

                    // Not whole leaves the upper body to the game, whole but unmarked leaves the
                    // arms, and marked whole leaves no bone.
                    bool[] kept = !whole ? MovePlayer.UpperBody() : markedWhole ? null : MovePlayer.Arms();
                    for (int i = 0; i < s.Bones.Length; i++)
                    {
                        // Every incoming rotation is read before any is written, so each blend
                        // starts from the pose the game set.
                        s.From[i] = s.Bones[i].rotation;
                    }

                    for (int i = 0; i < s.Bones.Length; i++)
                    {
                        if (kept != null && kept[i])
                        {
                            continue;
                        }

                        int at = 4 * i;
                        Quaternion pose = new Quaternion(s.Rotations[at], s.Rotations[at + 1], s.Rotations[at + 2], s.Rotations[at + 3]);
                        // While the crossfade runs, the pose is slerped from the previous cycle's
                        // rotations.
                        if (switching < 1f)
                        {
                            pose = Quaternion.Slerp(
                                new Quaternion(s.Previous[at], s.Previous[at + 1], s.Previous[at + 2], s.Previous[at + 3]),
                                pose, switching);
                        }

                        // Sampled rotations are relative to the rig, so the rig's rotation turns
                        // them into world rotations.
                        s.Bones[i].rotation = Quaternion.Slerp(s.From[i], rigRotation * pose, weight);
                    }

                    bool striking = MovePlayer.IsPlaying(s.Kelvin, false);
                    // Hips height is set only outside strikes and only when something other than
                    // this code wrote the hips, so the lerp is not stacked on its own output.
                    if (!striking && s.Bones[0].localPosition != s.HipsWritten)
                    {
                        Vector3 hips = s.Bones[0].localPosition;
                        // Target height is standing local height times the hips share; e.g. 1.0 ×
                        // 0.9 = 0.9, reached halfway at weight 0.5.
                        hips.y = Mathf.Lerp(hips.y, stand.LocalY * hipsShare, weight);
                        s.Bones[0].localPosition = hips;
                        s.HipsWritten = hips;
                    }

                    // OwnFeet is reported for a still bank move while he does not move; StanceLegs
                    // for other non-travelling cycles.
                    bool standingStill = shown.Move != null && shown.Share <= NoTravel && moved.sqrMagnitude <= 1e-06f;
                    s.Kind = !active ? NoLegs : shown.Share > NoTravel ? StepClip : standingStill ? OwnFeet : StanceLegs;
                    // Feet logging is throttled to one pass per configured interval.
                    bool logNow = now >= s.NextFeetLog;
                    if (logNow)
                    {
                        s.NextFeetLog = now + Plugin.CostLogSeconds.Value;
                    }

                    // Warnings are re-armed while he is inactive, so the next fight can warn
                    // again.
                    if (!active)
                    {
                        s.LiftWarned = false;
                        s.SunkWarned = false;
                    }

                    int[] leg = Leg();
                    if (logNow && leg != null && leg[2] >= 0 && leg[5] >= 0)
                    {
                        float lowest = Math.Min(s.Bones[leg[2]].position.y, s.Bones[leg[5]].position.y);
                        // Depth of the lower foot under the ground at his root, measured before
                        // KeepFeetUp moves the hips.
                        float sunk = FightDriver.GroundUnder(position, s.Kelvin) - lowest;
                        // The first sink is a warning; later ones are only traced, and only with
                        // full logging.
                        if (sunk > SinkLogMeters && (ModLog.Full || !s.SunkWarned))
                        {
                            string line =
                                $"{ActionLog.Who(s.Kelvin)}: SUNK before the floor guard, feet {sunk:0.00} m under the ground (root {position.y - FightDriver.GroundUnder(position, s.Kelvin):0.00} m off it; " +
                                $"clip '{shown.Name}', hips share {hipsShare:0.00}, weight {weight:0.00}, striking {striking}, hips local y {s.Bones[0].localPosition.y:0.00} of {stand.LocalY:0.00} standing)";
                            if (s.SunkWarned)
                            {
                                ModLog.Trace(line);
                            }
                            else
                            {
                                Plugin.Logger.LogWarning(line);
                            }

                            s.SunkWarned = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure stops tracking this actor alone; the others keep going.
                    Plugin.Logger.LogError($"{ActionLog.Who(s.Kelvin)}: cannibal steps stopped: {ex.Message}");
                    Gone.Add(entry.Key);
                }
            }

            // Removals wait until enumeration of On has finished.
            foreach (nint key in Gone)
            {
                On.Remove(key);
            }

            Gone.Clear();
        }

        /// <summary>One measured cycle: a game clip, or a move of his bank.</summary>
        private sealed class Measured
        {
            /// <summary>
            /// Null for bank moves; Name and Length then come from Move.
            /// </summary>
            public AnimationClip Clip;
            public MoveBank.Move Move;
            /// <summary>
            /// Facing and Start from CannibalPose.Facing are passed to every sample of this clip.
            /// </summary>
            public Quaternion Facing;
            public Vector3 Start;
            /// <summary>
            /// Unit travel direction on his right and forward axes, zero when Share is tiny.
            /// </summary>
            public float DirX;
            public float DirZ;
            /// <summary>
            /// Travel per cycle in standing heights; at or below NoTravel the cycle counts as not
            /// moving.
            /// </summary>
            public float Share;
            /// <summary>
            /// Share of travel covered at each of Samples + 1 evenly spaced times, null for cycles
            /// that do not travel.
            /// </summary>
            public float[] Along;

            public string Name => Clip != null ? Clip.name : Move.Id;

            public float Length => Clip != null ? Clip.length : Move.Duration;
        }

        /// <summary>One tracked actor's stepping state.</summary>
        private sealed class Stepping
        {
            public VailActor Kelvin;
            public Transform Rig;
            public Transform[] Bones;
            /// <summary>
            /// The rotations read from his bones this frame, the start of each blend.
            /// </summary>
            public Quaternion[] From;
            /// <summary>
            /// The current cycle's sampled rotations, four floats per bone.
            /// </summary>
            public float[] Rotations;
            /// <summary>
            /// The rotations of the cycle being crossfaded away from.
            /// </summary>
            public float[] Previous;
            public bool Fighting;
            public bool Whole;
            /// <summary>
            /// The cycle shown now; Wanted may differ until the switch delay passes.
            /// </summary>
            public Measured Now;
            public Measured Wanted;
            public float WantedSince;
            /// <summary>
            /// Share of the cycle completed, kept in [0, 1).
            /// </summary>
            public float Phase;
            /// <summary>
            /// Linear blend weight from 0 to 1, eased before use.
            /// </summary>
            public float Weight;
            /// <summary>
            /// Horizontal speed in m/s, smoothed over the configured time.
            /// </summary>
            public float Speed;
            public bool SunkWarned;
            public bool LiftWarned;
            /// <summary>
            /// The guard-step array last logged for him, compared by reference.
            /// </summary>
            public MoveBank.Move[] StepsSaid;
            /// <summary>
            /// Position the next frame's movement is measured from; HandedOver and Held move it
            /// along.
            /// </summary>
            public Vector3 LastPosition;
            /// <summary>
            /// Smoothed movement direction in his local space, not normalized.
            /// </summary>
            public Vector3 Heading;
            /// <summary>
            /// The hips local position this code last wrote, used to tell its own writes from
            /// others.
            /// </summary>
            public Vector3 HipsWritten;
            public float NextFeetLog;
            public int Kind;
            /// <summary>
            /// Starts at 1, meaning no crossfade is running.
            /// </summary>
            public float Switch = 1f;
        }

        /// <summary>A set of guard steps with their directions.</summary>
        private sealed class StepSet
        {
            /// <summary>
            /// Steps with their directions copied into parallel arrays for GuardSteps.Nearest.
            /// </summary>
            public Measured[] Steps;
            public float[] DirX;
            public float[] DirZ;
        }
    }
}
