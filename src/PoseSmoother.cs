using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using BepInEx.Logging;
using Sons.Ai.Vail;
using KelvinFights.Logic;
using UnityEngine;

namespace KelvinFights
{
    // A smoothing of changes in Kelvin's body. When a writer marks a change (a new move), the
    // body fades from the pose shown last frame toward what the writers ask now, weighted by
    // 6t^5-15t^4+10t^3 of the fade's time left (zero speed at both ends), in two stages:
    //
    //   - the rotations: each bone's gap to the pose before, put on top of what is asked;
    //   - the hips' height above his root (HipsFade), after the rotations.
    //
    // After the fade the hips are held at the capture's height (HoldHips), the feet kept up
    // (CannibalSteps) and planted (FootPlant), the shown pose grounds the body (ShownPose), a
    // body shown far from him is put back over his root, and what is applied is measured
    // (ShownMeter) and, with FullLogging, recorded (PoseRecorder).

    internal static class PoseSmoother
    {
        // The probe's stages, in the order their writers run: each records the hips' height
        // above his root after that writer.
        internal const int StageMove = 0;   // MovePlayer: the move's own writers, clip, travel, attack height
        /// <summary>
        /// These values index Stage, StageSeen and StageNames, so all three must keep this order,
        /// and Stages must stay their count.
        /// </summary>
        internal const int StageRest = 1;   // BodyPose: his crouch
        internal const int StageLive = 2;   // LiveBody: his living body
        internal const int StageParry = 3;  // a parry pose
        internal const int StageShove = 4;  // a shove tilt
        internal const int StageGrip = 5;   // his grip
        internal const int StageFade = 6;   // the fade from the pose before
        internal const int Stages = 7;

        // The least hold on the hips that is logged.
        private const float FloorLogMeters = 0.1f;
        // A fade is traced when it kept the hips off or moved them this far, or turned a bone this much.
        private const float ProbeMeters = 0.1f;
        private const float ProbeDegrees = 90f;

        private sealed class Track
        {
            public VailActor Kelvin;
            public Transform[] Bones;     // bones[0] is his hips
            public Quaternion[] Shown;    // each bone's local rotation last frame
            public Quaternion[] Gap;      // this change's correction of each bone toward Shown
            public Vector3 HipsShown;     // the hips' local position last frame
            public float ShownAbove;      // the hips' height above Kelvin's root last frame
            public float BeforeAbove;     // the same, at the change's mark
            public float AskedAtMark;     // what the sources asked for that height, at the mark
            public float HipsAddedY;      // what the fade put on the hips above what was asked
            public float LocalGap;        // the hips' local height gap to the pose before, at the mark
            public float KeptOff;         // the most the hips' fade departed from the plain blend
            public float TurnAtMark;      // the most any bone's gap turns at the mark
            public bool HasShown;
            public bool Marked;
            public float Left;            // seconds of fade left
            public float Total;           // this fade's full length
            public float MarkSeconds;     // a length given with the mark, capped by the setting
            public string FloorWritten;   // the move the hips' hold was last logged for
            public ShownPose Pose;        // the shown pose: his bones, the feet held to the floor
            public float[] At;            // this frame's bones' positions, 3 per bone
            /// <summary>
            /// frameCount is never negative, so a new track never matches the current frame before
            /// its first Record.
            /// </summary>
            public int StageFrame = -10;  // the frame Stage holds this frame's heights for
            public readonly float[] Stage = new float[Stages]; // per stage, the hips' height above his root
            public readonly bool[] StageSeen = new bool[Stages];
            public string AskedBy = "";   // who asked for the hips at the mark (ModLog.Full only)
        }

        /// <summary>
        /// Indexed by the stage constants; the length must equal Stages.
        /// </summary>
        private static readonly string[] StageNames =
        {
            "the move's own writers (clip, travel, attack height)",
            "his crouch (BodyPose)",
            "his living body (LiveBody)",
            "a parry pose",
            "a shove tilt",
            "his grip",
            "the fade from the pose before (PoseSmoother)",
        };

        /// <summary>
        /// Keyed by the native object's pointer, so each watched Kelvin has one track.
        /// </summary>
        private static readonly Dictionary<IntPtr, Track> Of = new Dictionary<IntPtr, Track>();
        /// <summary>
        /// Removal is deferred because removing from Of while enumerating it throws.
        /// </summary>
        private static readonly List<IntPtr> Gone = new List<IntPtr>();
        private static readonly HashSet<IntPtr> AwayWritten = new HashSet<IntPtr>();

        // Starts smoothing a Kelvin over the bones given; one already watched keeps his track.
        internal static void Watch(VailActor kelvin, Transform[] bones)
        {
            if (kelvin == null || bones == null || bones.Length == 0
                || Of.ContainsKey(kelvin.Pointer))
            {
                return;
            }

            // Shown and Gap start as all-zero quaternions, not identity. HasShown keeps them
            // unread until Apply fills them.
            Of[kelvin.Pointer] = new Track
            {
                Kelvin = kelvin,
                Bones = bones,
                Shown = new Quaternion[bones.Length],
                Gap = new Quaternion[bones.Length],
            };
        }

        // A writer has changed what it asks of his body: the next Apply fades from the pose
        // shown toward it.
        internal static void Mark(VailActor kelvin)
        {
            // A Kelvin who isn't watched is ignored. MarkSeconds is left as it is, so an earlier
            // Mark(seconds) in the same frame still sets the length.
            if (kelvin != null && Of.TryGetValue(kelvin.Pointer, out Track track))
            {
                track.Marked = true;
            }
        }

        // The same, with the fade's own length (no longer than TransitionSeconds).
        internal static void Mark(VailActor kelvin, float seconds)
        {
            if (kelvin == null || !Of.TryGetValue(kelvin.Pointer, out Track track))
            {
                return;
            }

            track.Marked = true;
            // Zero or less means the setting's full length. Apply clears this every frame, marked
            // or not.
            track.MarkSeconds = seconds;
        }

        // A facing has just turned Kelvin's whole body by `turn`: the hips' shown rotation
        // (bones[0]) turns with him, so the fade doesn't turn him back the way he had been
        // facing. No-op without a pose shown yet, and with nothing turning him.
        internal static void Rebase(VailActor kelvin, Quaternion turn)
        {
            if (kelvin == null || !Of.TryGetValue(kelvin.Pointer, out Track track)
                || !track.HasShown || Quaternion.Angle(turn, Quaternion.identity) < 0.01f)
            {
                return;
            }

            // Only the hips are rebased. The other bones' local rotations are relative to their
            // parents, so the turn doesn't change them.
            Quaternion back = Quaternion.Inverse(turn);
            track.Shown[0] = back * track.Shown[0];
        }

        // Whether a bone still holds the rotation the smoothing left on it last frame, so no
        // writer has set it since. False before the first pose shown.
        internal static bool Stale(VailActor kelvin, int bone)
        {
            // Unity's Quaternion == compares approximately, so a rewrite within its tolerance
            // still counts as stale.
            return kelvin != null
                && bone >= 0
                && Of.TryGetValue(kelvin.Pointer, out Track track)
                && track.HasShown
                && bone < track.Bones.Length
                && track.Bones[bone] != null
                && track.Bones[bone].localRotation == track.Shown[bone];
        }

        internal static bool StaleHips(VailActor kelvin)
        {
            return kelvin != null
                && Of.TryGetValue(kelvin.Pointer, out Track track)
                && track.HasShown
                && track.Bones[0] != null
                && track.Bones[0].localPosition == track.HipsShown;
        }

        internal static void Forget(VailActor kelvin)
        {
            if (kelvin != null)
            {
                Of.Remove(kelvin.Pointer);
                FootPlant.Forget(kelvin);
                ShownMeter.Forget(kelvin);
            }
        }

        // Where the body is now, after the given stage's writer, for every Kelvin playing a move:
        // the hips' height above his root.
        internal static void Probe(int stage)
        {
            if (Of.Count == 0 || MovePlayer.PlayingCount == 0)
            {
                return;
            }

            int frame = Time.frameCount;
            foreach (Track track in Of.Values)
            {
                if (track.Kelvin != null && track.Bones[0] != null
                    && MovePlayer.IsPlaying(track.Kelvin, false))
                {
                    Record(track, stage, frame);
                }
            }
        }

        private static void Record(Track t, int stage, int frame)
        {
            // A new frame starts the stages afresh: what was seen before belongs to an earlier frame.
            if (t.StageFrame != frame)
            {
                Array.Clear(t.StageSeen, 0, Stages);
                t.StageFrame = frame;
            }

            t.Stage[stage] = t.Bones[0].position.y - t.Kelvin.transform.position.y;
            t.StageSeen[stage] = true;
        }

        // Holds the hips up at the height the move's capture has them, when the writers left them
        // lower than BodyRules.HipsFloor allows, and puts back in its place each foot that stood at
        // its standing height or higher. No-op without a move playing or with a leg bone missing.
        private static void HoldHips(Track t, Transform[] bones, float fadeDrop)
        {
            VailActor kelvin = t.Kelvin;
            // Zero or less means no capture height to hold to.
            float capture = MovePlayer.ClipHips(kelvin);
            if (capture <= 0f || !MovePlayer.IsPlaying(kelvin, false))
            {
                return;
            }

            int[] leg = CannibalSteps.Leg();
            if (leg == null)
            {
                return;
            }

            for (int i = 0; i < leg.Length; i++)
            {
                if (leg[i] < 0 || leg[i] >= bones.Length || bones[leg[i]] == null)
                {
                    return;
                }
            }

            float rootY = kelvin.transform.position.y;
            float above = bones[0].position.y - rootY;
            // The plant's own tolerance: one measurement toed to the other.
            float tol = Plugin.FeetFloorToleranceMeters.Value;
            // A negative tolerance turns the hold off.
            if (tol < 0f)
            {
                return;
            }

            float shownDrop = BodyPose.HipsDrop(kelvin);
            float target = BodyRules.HipsFloor(capture, shownDrop, fadeDrop, tol);
            if (above >= target)
            {
                return;
            }

            // For example, with a target of 0.95 and hips at 0.80 above his root, the hips go up
            // 0.15 m.
            float raise = target - above;
            float standFoot = CannibalSteps.StandFoot(kelvin);
            Transform footL = bones[leg[2]];
            Transform footR = bones[leg[5]];
            Vector3 footAtL = footL.position;
            Vector3 footAtR = footR.position;
            Quaternion footLRot = footL.rotation;
            Quaternion footRRot = footR.rotation;
            // A world-space raise carries every bone under the hips with it.
            bones[0].position += Vector3.up * raise;
            // A NaN stance height puts neither leg back. With a stance of 0.90 and tol 0.05, a foot
            // at 0.86 is refit and one at 0.84 is not.
            if (!float.IsNaN(standFoot) && footAtL.y - rootY >= standFoot - tol)
            {
                StrikeAim.TwoBone(bones[leg[0]], bones[leg[1]], footL, footAtL, 1f);
                // The foot keeps the world rotation it had before the raise.
                footL.rotation = footLRot;
            }

            if (!float.IsNaN(standFoot) && footAtR.y - rootY >= standFoot - tol)
            {
                StrikeAim.TwoBone(bones[leg[3]], bones[leg[4]], footR, footAtR, 1f);
                footR.rotation = footRRot;
            }

            // Logged once per move, when the hold is 10 cm or more, with the stage that lowered
            // the hips most this frame.
            string step = MovePlayer.NowName(kelvin) ?? "?";
            // Keyed on the move's name, so a repeat of the same move stays quiet until another
            // move has been logged.
            if (raise < 0.1f || t.FloorWritten == step)
            {
                return;
            }

            t.FloorWritten = step;
            float lowest = 0f;
            // Stage heights count only if the probes ran this frame; otherwise they belong to an
            // earlier frame.
            int dropper = t.StageFrame == Time.frameCount
                ? PoseStages.Worst(t.Stage, t.StageSeen, Stages, true, out lowest)
                : -1;
            Plugin.Logger.LogWarning(
                ActionLog.Who(kelvin) +
                $": hips held at the capture's height, {raise:0.00} m put back during '{step}' " +
                $"(capture {capture:0.00} m, declared {shownDrop:0.00} m attack height and bounce, " +
                $"{fadeDrop:0.00} m fade; lowered most by " +
                (dropper >= 0 ? $"{StageNames[dropper]}, {-lowest:0.00} m)" : "a writer before the probe's first stage)"));
        }

        internal static string StageName(int stage)
        {
            return stage >= 0 && stage < Stages ? StageNames[stage] : "?";
        }

        // The stage that lowered the hips most, by PoseStages.Worst; the move's own writers when
        // their height, measured from the capture's, is lower still.
        private static int LoweredMost(Track t, float capture)
        {
            float lowest;
            int stage = PoseStages.Worst(t.Stage, t.StageSeen, Stages, true, out lowest);
            // The 1 mm margin leaves near-ties to Worst. For example, with capture 0.95, move
            // stage 0.80 (-0.15) and lowest -0.10, the move's writers are chosen.
            return t.StageSeen[StageMove] && t.Stage[StageMove] - capture
                   < lowest - 0.001f
                ? StageMove
                : stage;
        }

        // Ends a fade. With FullLogging on, it is traced when it kept the hips off the plain
        // blend, moved their own position or turned a bone past the probe's limits.
        private static void Report(Track t)
        {
            // Positive when the hips were asked lower than they were shown.
            float hipsLost = t.BeforeAbove - t.AskedAtMark;
            // For example, hipsLost 0.20 and LocalGap 0.05 differ by 0.15, which is traced: the
            // bone's own move didn't match the height seen.
            bool significant = t.KeptOff >= ProbeMeters
                || Math.Abs(t.LocalGap - hipsLost) >= ProbeMeters
                || t.TurnAtMark >= ProbeDegrees;
            if (ModLog.Full && significant)
            {
                ModLog.Trace(
                    $"{ActionLog.Who(t.Kelvin)}: fade from the pose before ({MovePlayer.NowName(t.Kelvin) ?? "no move"}): " +
                    $"hips {t.BeforeAbove:0.00} m above his root shown, {t.AskedAtMark:0.00} m asked at the change " +
                    $"({hipsLost:+0.00;-0.00} m seen, {t.LocalGap:+0.00;-0.00} m on the bone's own position), " +
                    $"{t.KeptOff:0.00} m kept off by its bounds, a bone turned up to {t.TurnAtMark:0} deg{t.AskedBy}");
            }

            // Total at zero means no fade is left to report, so a fade is reported once.
            t.Total = 0f;
        }

        // The shown pose (NoSlide on): the bones' positions go into ShownPose, and its ops come
        // back onto the body, the grounding shift on the hips between them; the ankles keep the
        // rotation they had before the last ops.
        private static void Shown(Track t, Transform[] bones, float dt)
        {
            // With NoSlide off, the pose is reset so it starts fresh when NoSlide is turned back
            // on.
            if (!Plugin.NoSlide.Value)
            {
                t.Pose?.Reset();
                return;
            }

            if (t.Pose == null)
            {
                string[] names = new string[bones.Length];
                int[] parents = new int[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    names[i] = bones[i] != null ? bones[i].name : "";
                    parents[i] = -1;
                    Transform p = bones[i] != null ? bones[i].parent : null;
                    for (int j = 0; p != null && j < bones.Length; j++)
                    {
                        if (bones[j] == p)
                        {
                            parents[i] = j;
                            break;
                        }
                    }
                }

                // Built once per track. A pose that isn't Ready stays off for this track and is
                // never rebuilt.
                t.Pose = new ShownPose(names, parents);
                t.At = new float[bones.Length * 3];
                if (!t.Pose.Ready)
                {
                    ModLog.Once("shown pose", ActionLog.Who(t.Kelvin) +
                        ": a bone of his hips, legs or feet was not found: what is shown of his body is left to the writers (feet may slide)", LogLevel.Warning);
                }
            }

            if (!t.Pose.Ready)
            {
                return;
            }

            for (int i = 0; i < bones.Length; i++)
            {
                // A missing bone reads the hips' position; Apply has already checked that the hips
                // exist.
                Vector3 p = bones[i] != null ? bones[i].position : bones[0].position;
                t.At[3 * i] = p.x;
                t.At[3 * i + 1] = p.y;
                t.At[3 * i + 2] = p.z;
            }

            Transform root = t.Kelvin.transform;
            Vector3 forward = root.forward;
            ShownPose pose = t.Pose;
            // Own runs from 0 at the mark to 1 at the fade's end, and is 1 with no fade. For
            // example, a quarter of the fade left gives 1 − 0.104 ≈ 0.90. It is 0 with no move
            // playing.
            float progress = t.Total > 0f ? Mathf.Clamp01(t.Left / t.Total) : 0f;
            float p3 = progress * progress * progress;
            pose.Own = MovePlayer.IsPlaying(t.Kelvin, false)
                ? 1f - p3 * (progress * (progress * 6f - 15f) + 10f)
                : 0f;
            // The ground under each foot, for the shown pose's grounding; none when it is off.
            if (Plugin.FootGround.Value)
            {
                pose.Law.GroundMaxMeters = Plugin.FootGroundMaxMeters.Value;
                pose.GroundLeft = FootGroundAt(t, pose.Ankle(0), pose.Toe(0), root.position.y);
                pose.GroundRight = FootGroundAt(t, pose.Ankle(1), pose.Toe(1), root.position.y);
            }
            else
                pose.GroundLeft = pose.GroundRight = float.NaN;
            pose.Frame(dt, t.At, root.position.y, forward.x, forward.z,
                MovePlayer.AirAllowed(t.Kelvin) > 0f);

            // Order matters: the ops from ShiftAt on were worked out with the shift already on the
            // hips.
            for (int o = 0; o < pose.ShiftAt; o++)
            {
                Op(pose, o, bones);
            }

            // The grounding shift goes on the hips before the last ops.
            bones[0].position += new Vector3(pose.ShiftX, pose.ShiftY, pose.ShiftZ);
            Transform ankL = bones[pose.Ankle(0)];
            Transform ankR = bones[pose.Ankle(1)];
            // Taken after the shift, so the last ops can move the feet but not turn them.
            Quaternion ankLRot = ankL.rotation;
            Quaternion ankRRot = ankR.rotation;
            for (int o = pose.ShiftAt; o < pose.Ops; o++)
            {
                Op(pose, o, bones);
            }

            // The shown pose sets where the body goes, never the feet's own facing.
            ankL.rotation = ankLRot;
            ankR.rotation = ankRRot;
        }

        // The ground under the middle of one foot (between ankle and toe), from his root's height.
        private static float FootGroundAt(Track t, int ankle, int toe, float rootY)
        {
            // The middle of the foot in x and z, at his root's height, for the ground lookup.
            Vector3 foot = new Vector3((t.At[3 * ankle] + t.At[3 * toe]) * 0.5f, rootY,
                (t.At[3 * ankle + 2] + t.At[3 * toe + 2]) * 0.5f);
            return FightDriver.GroundUnder(foot, t.Kelvin, null);
        }

        // One of the shown pose's ops: a bone placed at a world position, or turned by a
        // world-space rotation.
        private static void Op(ShownPose pose, int o, Transform[] bones)
        {
            Transform part = bones[pose.OpBone[o]];
            if (part == null)
            {
                return;
            }

            // Each op has four floats. A move uses the first three as a world position; a turn is
            // applied in world space, before the bone's rotation.
            float a = pose.OpRot[4 * o], b = pose.OpRot[4 * o + 1];
            float c = pose.OpRot[4 * o + 2];
            if (pose.OpMove[o])
            {
                part.position = new Vector3(a, b, c);
                return;
            }

            part.rotation = new Quaternion(a, b, c, pose.OpRot[4 * o + 3]) * part.rotation;
        }

        // A body shown away from Kelvin (BodyRules.BodyAway) is put back standing over his root,
        // at the bind pose's hips height. Logged once per Kelvin.
        private static void PutBack(Track t, Transform[] bones)
        {
            Vector3 root = t.Kelvin.transform.position;
            Vector3 hips = bones[0].position;
            float above = hips.y - root.y;
            float beside = new Vector2(hips.x - root.x, hips.z - root.z).magnitude;
            if (!BodyRules.BodyAway(above, beside, Plugin.BodyUnderRootMeters.Value,
                    Plugin.BodyAwayMeters.Value))
            {
                return;
            }

            // Too far beside him (BodyAwayMeters, negative for off): over his root; otherwise
            // only his height is put back.
            Vector3 to = new Vector3(
                beside > Plugin.BodyAwayMeters.Value && Plugin.BodyAwayMeters.Value >= 0f
                    ? root.x : hips.x,
                root.y + ShownPose.Bind.Hips,
                beside > Plugin.BodyAwayMeters.Value && Plugin.BodyAwayMeters.Value >= 0f
                    ? root.z : hips.z);
            bones[0].position = to;
            // The reset stops the grounding from carrying over from the body shown away.
            t.Pose?.Reset();
            // Keyed by pointer, so each Kelvin logs this once.
            if (!AwayWritten.Add(t.Kelvin.Pointer))
            {
                return;
            }

            Transform rig = t.Kelvin._animator != null
                ? t.Kelvin._animator.transform : null;
            Plugin.Logger.LogWarning(
                ActionLog.Who(t.Kelvin) +
                $": body shown away from him, hips {above:0.00} m above his root and {beside:0.00} m beside it: put back standing over him " +
                $"({(Plugin.IsGuest ? "guest" : "host")}, move '{MovePlayer.NowName(t.Kelvin) ?? "none"}', step '{CannibalSteps.StepName(CannibalSteps.StepShown(t.Kelvin)) ?? "none"}', " +
                $"hips local {bones[0].localPosition}, rig {(rig != null ? (rig.position - root).ToString() : "none")} from his root; written once per Kelvin)");
        }

        internal static void Apply(float dt)
        {
            if (Of.Count == 0)
            {
                return;
            }

            // Read once per Apply, so every Kelvin this frame uses the same setting.
            float seconds = Plugin.TransitionSeconds.Value;
            foreach (var pair in Of)
            {
                Track t = pair.Value;
                if (t.Kelvin == null || t.Bones[0] == null)
                {
                    Gone.Add(pair.Key);
                    continue;
                }

                try
                {
                    Transform[] bones = t.Bones;

                    // Take last frame's fade rise off the hips first, when nothing has moved them
                    // since, so every read below sees what the frame asked.
                    if (t.HasShown && bones[0].localPosition == t.HipsShown)
                    {
                        bones[0].position -= Vector3.up * t.HipsAddedY;
                    }

                    t.HipsAddedY = 0f;
                    float rootY = t.Kelvin.transform.position.y;
                    // A Mark with no pose shown yet, or with TransitionSeconds at zero or less, is
                    // consumed below without a fade.
                    if (t.Marked && t.HasShown && seconds > 0f)
                    {
                        // An unfinished fade is reported before the new one replaces its numbers.
                        if (t.Total > 0f)
                        {
                            Report(t);
                        }

                        t.TurnAtMark = 0f;
                        for (int i = 0; i < bones.Length; i++)
                        {
                            // Gap · asked = Shown, so at weight 1 the bone shows exactly last
                            // frame's rotation.
                            t.Gap[i] = t.Shown[i] * Quaternion.Inverse(bones[i].localRotation);
                            t.TurnAtMark = Math.Max(t.TurnAtMark,
                                Quaternion.Angle(t.Gap[i], Quaternion.identity));
                        }

                        t.BeforeAbove = t.ShownAbove;
                        t.AskedAtMark = bones[0].position.y - rootY;
                        t.AskedBy = ModLog.Full ? MovePlayer.HipsAsked(t.Kelvin) : "";
                        t.LocalGap = t.HipsShown.y - bones[0].localPosition.y;
                        t.KeptOff = 0f;
                        // A length given with the mark, no longer than the setting's.
                        t.Left = t.Total = t.MarkSeconds > 0f
                            ? Math.Min(seconds, t.MarkSeconds)
                            : seconds;
                    }

                    t.Marked = false;
                    t.MarkSeconds = 0f;

                    // Something moved since the shown pose (not a hold).
                    bool live = !t.HasShown
                        || bones[bones.Length - 1].localRotation != t.Shown[bones.Length - 1]
                        || bones[0].localRotation != t.Shown[0];
                    if (t.Left > 0f && live)
                    {
                        // Left is reduced before weighting, so even the first frame is weighted
                        // below 1.
                        t.Left -= dt;
                        // Weighted by the time left, zero speed at both ends.
                        float progress = Mathf.Clamp01(t.Left / t.Total);
                        float p3 = progress * progress * progress;
                        // 6p⁵−15p⁴+10p³: p = 1 gives 1, p = 0.5 gives 0.5, p = 0 gives 0.
                        float f = p3 * (progress * (progress * 6f - 15f) + 10f);
                        for (int i = 0; i < bones.Length; i++)
                        {
                            bones[i].localRotation = Quaternion.Slerp(Quaternion.identity,
                                t.Gap[i], f) * bones[i].localRotation;
                        }
                    }

                    // The hips' height above his root fades from where they were shown to what is
                    // asked (HipsFade).
                    float hipsDrop = 0f;
                    if (t.Left > 0f)
                    {
                        float p = Mathf.Clamp01(t.Left / t.Total);
                        float p3 = p * p * p;
                        float f = p3 * (p * (p * 6f - 15f) + 10f);
                        float up = bones[0].position.y - rootY;
                        // KeptOff measures against the plain blend. For example, before 0.9, asked
                        // 0.7, up 0.7 and f 0.5 give a plain 0.8.
                        float offered = HipsFade.Shown(t.BeforeAbove, t.AskedAtMark, up, f);
                        t.KeptOff = Math.Max(t.KeptOff, Math.Abs(
                            up + (t.BeforeAbove - t.AskedAtMark) * f - offered));
                        // Kept so the next frame can take this rise off before anything reads the
                        // hips.
                        t.HipsAddedY = offered - up;
                        bones[0].position += Vector3.up * t.HipsAddedY;
                        // Positive when the fade left the hips lower than asked.
                        hipsDrop = -t.HipsAddedY;
                    }
                    else if (t.Total > 0f)
                    {
                        Report(t);
                    }

                    // True only if the probes recorded stages this frame.
                    bool probedThisFrame = t.StageFrame == Time.frameCount;
                    if (probedThisFrame)
                    {
                        // The probe's last stage: the body as the fade leaves it.
                        Record(t, StageFade, t.StageFrame);
                    }

                    float capture = MovePlayer.ClipHips(t.Kelvin);
                    // The height and foot are read after the fade, before the hold, the feet and
                    // the shown pose change them.
                    float writersHips = bones[0].position.y - rootY;
                    float lowFoot = ShownMeter.LowerFoot(bones) - rootY;
                    int dropper = probedThisFrame && capture > 0f ? LoweredMost(t, capture) : -1;

                    // The hips held at the capture's height, the feet kept off the floor, then planted.
                    HoldHips(t, bones, hipsDrop);
                    CannibalSteps.KeepFeetUp(t.Kelvin, bones);
                    FootPlant.Apply(t.Kelvin, bones, dt);
                    // The shown pose, when the body moved since last frame.
                    if (live || bones[0].localPosition != t.HipsShown)
                    {
                        Shown(t, bones, dt);
                    }

                    // Runs after the shown pose, so its reset and placement have the last word.
                    PutBack(t, bones);

                    // What is applied, measured and recorded after the body is finished.
                    ShownMeter.Frame(t.Kelvin, bones, capture, writersHips, probedThisFrame ? dropper : -1, lowFoot);
                    // Recorded after every writer, so the file matches what is drawn.
                    PoseRecorder.Frame(t.Kelvin, bones);

                    // What was applied is what the next frame fades from.
                    for (int i = 0; i < bones.Length; i++)
                    {
                        // Saved after every writer, so the next fade starts from what was actually
                        // displayed.
                        t.Shown[i] = bones[i].localRotation;
                    }

                    t.HipsShown = bones[0].localPosition;
                    t.ShownAbove = bones[0].position.y - t.Kelvin.transform.position.y;
                    t.HasShown = true;
                }
                catch (Exception e)
                {
                    // A transform went away between frames: the smoothing stops for this Kelvin.
                    Plugin.Logger.LogError(
                        $"{ActionLog.Who(t.Kelvin)}: transition smoothing stopped: {e.Message}");
                    // Removed after the loop, together with the dead tracks.
                    Gone.Add(pair.Key);
                }
            }

            foreach (IntPtr pointer in Gone)
            {
                Of.Remove(pointer);
            }

            Gone.Clear();
        }
    }
}
