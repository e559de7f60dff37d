/*
 * Poses Kelvin's fight moves over the game's animator in every LateUpdate, through a fixed chain
 * of pose layers. Play stops his current move and queues a Playing entry in the shared Now list.
 * PoseMoves then advances each entry's clock and writes his bones from a bank of captured
 * rotations, from a player clip sampled on a hidden copy of his rig, or from a cannibal clip. It
 * also carries his body along the move's travel, fires sound cues and opens a hitbox at each blow
 * time. Guards, Grips and Gestures blend further per-Kelvin layers in the same frame, and Harmony
 * patches map the game's melee hitbox back to its open blow through the Out map.
 */
using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using Sons.Gameplay;
using TheForest.Utils;

namespace KelvinFights {
    public partial class MovePlayer : MonoBehaviour {
        /// <summary>
        /// The IL2CPP interop layer needs this constructor to wrap the native object as this
        /// component.
        /// </summary>
        public MovePlayer(nint ptr) : base(ptr) { }

        /// <summary>
        /// LateUpdate runs after Unity's animator update, so every write here lands over the
        /// animator's pose for this frame. The finally stops the Moves meter even when a layer
        /// throws.
        /// </summary>
        void LateUpdate() { var t0 = CostMeter.Start(); try { PoseAll(); } finally { CostMeter.Stop(CostMeter.Part.Moves, t0); } }

        /// <summary>
        /// Moves that are playing or still waiting out their delay. Only Play adds to it, and Play
        /// first stops that Kelvin's entries, so each Kelvin has at most one.
        /// </summary>
        private static readonly List<Playing> Now = new List<Playing>();
        /// <summary>
        /// One entry per Kelvin whose guard is up or fading. Stance adds it and ApplyGuards drops
        /// it once both its weight and its target are zero.
        /// </summary>
        private static readonly List<Guarding> Guards = new List<Guarding>();
        internal static int PlayingCount => Now.Count;
        /// <summary>
        /// Built once by UpperBody from the bank's bone names, in bank bone order.
        /// </summary>
        private static bool[] _upperBody;
        private static MoveBank _bank;
        /// <summary>
        /// Set after one failed read, so Bank never retries the resource and keeps returning null.
        /// </summary>
        private static bool _bankFailed;
        /// <summary>
        /// Pointer of the last enemy a blow was opened at or shot at by Blows.
        /// </summary>
        internal static nint LastStruck;
        private const string BankResource = "KelvinFights.kelvin-moves.bin";
        private const string WeaponSoundKind = "weapon_swing";
        private const string WeaponHandBone = "RightHand";
        private const string ChestBone = "Spine2";
        private const string RightHand = "RightHand";
        private const string HandTwist = "RightForeArmTwistNew4";
        private const string MirrorName = "KelvinFightsPlayerRig";
        private const string KeyPosesResource = "KelvinFights.key-poses.txt";
        /// <summary>
        /// Scratch rotations for BackShare's cannibal sample, sized to the bank's bone count.
        /// </summary>
        private static float[] _backRotations;
        /// <summary>
        /// In AuditEnd, a total shift of 5 cm or more by another writer during a strike is logged
        /// as a warning, and anything smaller only as a trace.
        /// </summary>
        private const float StrikeOtherMeters = 0.05f;
        /// <summary>
        /// Travel uses the standing hips height as its lever; a value under 0.3 m is replaced by 1.
        /// </summary>
        private const float LeverMinMeters = 0.3f;
        private static StrikeMirror _mirror;

        /// <summary>
        /// Later layers write over earlier ones. Guards go under a playing move, which writes every
        /// bank bone at full weight, and the finger and arm grip runs after the body layers so the
        /// hands are set last. PoseSmoother.Apply runs at the very end, over the finished pose.
        /// </summary>
        void PoseAll() {
            if (Gestures.Count > 0) EndGestures();
            OwnSteps.Apply(Time.deltaTime);
            CannibalSteps.Apply(Time.deltaTime);
            if (Guards.Count > 0) ApplyGuards(Time.deltaTime);
            PoseMoves();
            FightDriver.HoldApart(null);
            PoseSmoother.Probe(PoseSmoother.StageMove);
            BodyPose.ApplyRest(Time.deltaTime);
            PoseSmoother.Probe(PoseSmoother.StageRest);
            LiveBody.Apply(Time.deltaTime);
            PoseSmoother.Probe(PoseSmoother.StageLive);
            ParryPose.Apply();
            PoseSmoother.Probe(PoseSmoother.StageParry);
            ShoveTilt.Apply();
            PoseSmoother.Probe(PoseSmoother.StageShove);
            WeaponSlot.ShowModels();
            GripAll(Time.deltaTime);
            PoseSmoother.Probe(PoseSmoother.StageGrip);
            PoseSmoother.Apply(Time.deltaTime);
        }

        /// <summary>
        /// Steps every queued move by one frame: its clock, its pose and travel, its blows, its
        /// cues, and its end.
        /// </summary>
        void PoseMoves() {
            if (Now.Count == 0) return;
            var now = Time.time;
            // Walks backwards because Remove deletes from Now inside the loop.
            for (var i = Now.Count - 1; i >= 0; i--) {
                var p = Now[i];
                // Unity's null check also catches a destroyed Kelvin or rig, which drops the entry
                // through the normal cleanup.
                if (p.Kelvin == null || p.Rig == null) { Remove(i); continue; }
                // A delayed move stays queued untouched until its Start time.
                if (now < p.Start) continue;
                // On its first frame the clock is anchored at Start rather than now. For example,
                // Start 10.00 with now 10.02 gives 0.02 s of elapsed time on the first advance.
                if (p.Clock < 0f) { p.Clock = 0f; p.ClockAt = p.Start; }
                // GesturePilot.Advance turns the real seconds since the last frame into move
                // seconds. It is given the evade time, the seconds left to an expected blow (-1
                // when none is set) and Plugin.Warp, so the clock can differ from wall time.
                p.Clock = GesturePilot.Advance(p.Clock, now - p.ClockAt, p.EvadeT,
                    p.BlowAt > 0f ? p.BlowAt - now : -1f, Plugin.Warp);
                p.ClockAt = now;
                var t = p.Clock;
                // Posing, travel, landing checks and blows run only while t is within the move;
                // after Total, only cues and the endings below run.
                if (t <= p.Total) {
                    try {
                        // Samples his standing pose from the bones before this move writes over
                        // them, once, unless CannibalSteps already holds one for him.
                        if (!CannibalSteps.HasStanding(p.Kelvin)) CannibalSteps.SampleStanding(p.Kelvin, p.Bones, p.Kelvin.transform.position);
                        // Audit runs before this frame's travel, so it measures only what moved
                        // him since LastWritten was stored last frame.
                        if (!p.Remote) Audit(p);
                        // The strike curve warps only the time the pose is sampled at, around the
                        // first hit. Blows, landing checks and cues keep the unwarped t, so hit
                        // times stay where Play put them.
                        var st = Curved(p) ? StrikeCurve.Warp(t, p.Hits[0], Plugin.StrikeCurveIntensity.Value) : t;
                        if (p.Clip != null) ApplyClip(p, st, 1f);
                        else if (p.CannibalClip != null) ApplyCannibal(p, st, 1f);
                        else Apply(p, st, 1f);
                        // Travel sets Cut when the game refuses his step or the target's back is
                        // blocked. The move then ends at once, with no blows.
                        if (p.Cut) { Remove(i); continue; }
                        if (!p.Remote) Landing(p, t);
                        if (!p.Remote) Blows(p, t);
                    } catch (Exception ex) {
                        Plugin.Logger.LogError($"{p.Kelvin.name}: move stopped: {ex}");
                        Remove(i);
                        continue;
                    }
                }
                // Cues fire on the unwarped clock, and several can fire in one frame. A cue bone
                // index outside the bone list falls back to bone 0.
                while (p.NextCue < p.Cues.Count && p.Cues[p.NextCue].Time <= t) {
                    var c = p.Cues[p.NextCue++];
                    if (MoveSounds.Play(c.Path, p.Bones[c.Bone >= 0 && c.Bone < p.Bones.Length ? c.Bone : 0].position, p.Kelvin)) p.SoundsPlayed++;
                }
                // A down move past its end may restart as a ground clip through Chain, which keeps
                // the entry. Otherwise the smoother is marked here, because the removal below
                // skips its Mark for down moves.
                if (t > p.Total && p.Down && p.NextCue >= p.Cues.Count) {
                    if (Chain(p)) continue;
                    PoseSmoother.Mark(p.Kelvin);
                }
                // Drops the hips offset once the move's time is over, even while the entry stays
                // for late cues.
                if (t > p.Total && p.HipsOffset != Vector3.zero) FinishTravel(p);
                // Stores where this code left his root, for the next frame's Audit.
                if (!p.Remote) { p.LastWritten = p.Kelvin.transform.position; p.HasWritten = true; }
                // The entry ends only when both the time and all its cues are done; cues timed
                // after Total keep it alive until they fire.
                if (t > p.Total && p.NextCue >= p.Cues.Count) {
                    if (!p.Down) PoseSmoother.Mark(p.Kelvin);
                    Remove(i);
                }
            }
        }

        /// <summary>
        /// Poses a chain of bank moves. It finds the move t falls in, samples it into Rotations
        /// (rig-relative quaternions, four floats per bone), adds key poses and mirroring, and
        /// cross-fades from the previous move's last frame at a seam. It then writes the pose and
        /// moves his body by the chain's travel up to t.
        /// </summary>
        static void Apply(Playing p, float t, float w) {
            // The standing hips height is read once and kept for the whole move.
            if (p.StandY < 0f) p.StandY = StandingHips(p);
            var move = p.Moves[0];
            var index = 0;
            var at = t;
            // For example, moves of 0.4 s and 0.6 s with t 0.5 give index 1 and at 0.1. Past the
            // chain's end the last move is kept, with at beyond its duration.
            for (; index < p.Moves.Count; index++) {
                move = p.Moves[index];
                if (at <= move.Duration || index == p.Moves.Count - 1) break;
                at -= move.Duration;
            }
            // Sample fills Rotations and returns a hips height as a share of standing hips, which
            // WritePose multiplies by StandY.
            var hips = _bank.Sample(move, at, p.Rotations);
            var key = KeyOf(p, index);
            if (key != null) KeyPoses.Push(key, at, KeyStrength(p), p.Rotations);
            // Key poses are pushed before mirroring, so they apply to the recorded side and are
            // mirrored with it.
            if (p.Mirrored) Mirrorer.Apply(p.Rotations);
            var blend = Plugin.ComboBlendSeconds.Value;
            // Cross-fades only during the first ComboBlendSeconds of any move after the first in
            // the chain. The previous move is held at its last frame.
            if (index > 0 && blend > 0f && at < blend) {
                // Allocated on the first seam only.
                if (p.PrevRotations == null) p.PrevRotations = new float[p.Rotations.Length];
                var prev = p.Moves[index - 1];
                var prevHips = _bank.Sample(prev, prev.Duration, p.PrevRotations);
                if (p.Mirrored) Mirrorer.Apply(p.PrevRotations);
                var mix = at / blend;
                // A smoothstep on the linear share. For example, with blend 0.2 and at 0.05, mix
                // goes 0.25 to 0.15625, so the seam eases in and out.
                mix = mix * mix * (3f - 2f * mix);
                for (var b = 0; b < p.Bones.Length; b++) {
                    var before = new Quaternion(p.PrevRotations[4 * b], p.PrevRotations[4 * b + 1],
                        p.PrevRotations[4 * b + 2], p.PrevRotations[4 * b + 3]);
                    var now = new Quaternion(p.Rotations[4 * b], p.Rotations[4 * b + 1],
                        p.Rotations[4 * b + 2], p.Rotations[4 * b + 3]);
                    var mixed = Quaternion.Slerp(before, now, mix);
                    p.Rotations[4 * b] = mixed.x;
                    p.Rotations[4 * b + 1] = mixed.y;
                    p.Rotations[4 * b + 2] = mixed.z;
                    p.Rotations[4 * b + 3] = mixed.w;
                }
                hips = Mathf.Lerp(prevHips, hips, mix);
            }
            WritePose(p, hips, w);
            // The whole chain's travel, from every move's full duration, is summed once into EndX
            // and EndZ. Sideways is negated when mirrored.
            if (!p.HasEnd) {
                for (var k = 0; k < p.Moves.Count; k++) {
                    MoveBank.SampleTravel(p.Moves[k], p.Moves[k].Duration, out var a, out var b);
                    p.EndX += a;
                    p.EndZ += b;
                }
                if (p.Mirrored) p.EndX = -p.EndX;
                p.HasEnd = true;
            }
            // Sums the full travel of each finished move plus the partial travel of the current
            // one. The last move takes whatever time is left, even past its duration.
            float x = 0f, z = 0f;
            var left = t;
            for (var k = 0; k < p.Moves.Count; k++) {
                var last = k == p.Moves.Count - 1 || left <= p.Moves[k].Duration;
                MoveBank.SampleTravel(p.Moves[k], last ? left : p.Moves[k].Duration, out var a, out var b);
                x += a;
                z += b;
                if (last) break;
                left -= p.Moves[k].Duration;
            }
            // Mirroring flips only the sideways part; forward stays forward.
            Travel(p, t, w, p.Mirrored ? -x : x, z);
        }

        /// <summary>
        /// Turns the move's travel, given in units of standing hips height in the rig's frame, into
        /// world metres. It caps a lunge at the player, then lets RootTravel split this frame's
        /// share into a push of his root and an offset of his hips.
        /// </summary>
        static void Travel(Playing p, float t, float w, float x, float z) {
            p.LastX = x;
            p.LastZ = z;
            // No travel and nothing left over from earlier frames: nothing to move.
            if (x == 0f && z == 0f && p.HipsOffset == Vector3.zero && p.RootDone == Vector3.zero) return;
            // Faces the target when there is one. A non-reaction move with no target faces the
            // local player, and a reaction with no target faces nothing.
            var toward = p.Target != null ? p.Target.transform : p.Reaction ? null : LocalPlayer.Transform;
            if (p.Target == null && !p.Reaction && toward == null) return;
            // The world lever is found once. It is his standing hips height, or else the current
            // hips height above his feet, and 1 when either is under LeverMinMeters.
            if (p.StandWorld < 0f) {
                p.StandWorld = CannibalSteps.StandHips(p.Kelvin);
                if (p.StandWorld <= 0f) p.StandWorld = p.Hips.position.y - p.Kelvin.transform.position.y;
                if (p.StandWorld < LeverMinMeters) p.StandWorld = 1f;
            }
            // For example, z 0.5 with a lever of 0.9 m gives 0.45 m along the rig's forward.
            // Height is dropped, so travel stays on the ground plane.
            var metres = p.Rig.rotation * new Vector3(x, 0f, z) * p.StandWorld;
            metres.y = 0f;
            // With no target, the forward part of the travel toward the player is capped at the
            // gap minus LungeStopMeters. The gap is measured from where his root stood before this
            // move's pushes (RootDone taken back, except for a remote copy). For example, a gap of
            // 2 m with a stop of 0.8 m gives keep 1.2, and an along of 1.5 loses 0.3 m along the
            // line.
            if (toward != null && p.Target == null && p.Strike?.When != StrikeWhen.Down) {
                var away = toward.position - (p.Kelvin.transform.position -
                    (p.Remote ? Vector3.zero : p.RootDone));
                away.y = 0f;
                var gap = away.magnitude;
                if (gap > 0.01f) {
                    var unit = away / gap;
                    var along = Vector3.Dot(metres, unit);
                    var keep = Math.Max(0f, gap - Plugin.LungeStopMeters.Value -
                        (p.Target != null ? FightDriver.Girth(p.Kelvin, p.Target) : 0f));
                    if (along > keep) metres -= unit * (along - keep);
                }
            }
            p.FullOffset = metres;
            var now = p.Kelvin.transform.position;
            // A remote copy sets its starting point once, as the current position minus the offset
            // already reached.
            if (p.Remote && !p.HasTravelFrom) { p.TravelFrom = now - metres; p.HasTravelFrom = true; }
            // Of RootTravel's outputs, px/pz are used as this frame's push of his root, ox/oz as
            // an offset added to his hips, and bodyGap as the body's distance from the root.
            RootTravel.Frame(p.Remote, metres.x, metres.z, p.RootDone.x, p.RootDone.z,
                p.TravelFrom.x, p.TravelFrom.z, now.x, now.z, w, Plugin.GuestBodyFromRootMeters.Value,
                out var px, out var pz, out var ox, out var oz, out var bodyGap);
            var push = new Vector3(px, 0f, pz);
            // Pushes under about 0.1 mm are skipped.
            if (push.sqrMagnitude > 1e-8f) {
                // A refused push, or one that would put him behind a blocked target, cuts a host
                // move. Otherwise he is set down on the ground height under the new spot, and both
                // step keepers are told of the shift.
                if (FightDriver.Refused(p.Kelvin, now, push)) { if (!p.Remote) p.Cut = true; }
                else if (!p.Remote && p.Target != null && FightDriver.BlockedBehind(p.Kelvin, p.Target, now + push)) p.Cut = true;
                else {
                    var dest = now + push;
                    dest.y = FightDriver.GroundUnder(dest, p.Kelvin, p.Target);
                    p.Kelvin.SetPositionAndRotation(dest, p.Kelvin.transform.rotation, false);
                    CannibalSteps.HandedOver(p.Kelvin, push);
                    FightDriver.HandedOver(p.Kelvin, push);
                }
                // RootDone records the offset as handed over, also when the push was refused.
                p.RootDone = metres;
            }
            p.HipsOffset = new Vector3(ox, 0f, oz);
            // The hips move in world space after WritePose. LastHipsLocal then holds this shifted
            // value, which WritePose compares against next frame.
            p.Hips.position += p.HipsOffset;
            p.LastHipsLocal = p.Hips.localPosition;
            // The host measures the gap from the hips as actually placed; a remote copy keeps
            // RootTravel's value.
            if (!p.Remote) {
                var planted = p.Hips.position - p.Kelvin.transform.position;
                planted.y = 0f;
                bodyGap = planted.magnitude;
            }
            // Remove logs the largest gap when it is over BodyFromRootLogMeters.
            if (bodyGap > p.MaxGap) p.MaxGap = bodyGap;
        }

        /// <summary>
        /// Once per clip it finds the clip's facing, start and root yaw, and samples the clip's end
        /// for its total travel. When the clip starts part-way in, the travel of the skipped start
        /// is taken off.
        /// </summary>
        static void ApplyCannibal(Playing p, float t, float w) {
            if (p.StandY < 0f) p.StandY = StandingHips(p);
            if (!p.CannibalFacingSet) {
                p.CannibalFacing = CannibalPose.Facing(p.CannibalClip, out p.CannibalStart);
                p.ClipYaw0 = CannibalPose.RootYaw;
                p.CannibalFacingSet = true;
                CannibalPose.Sample(p.CannibalClip, p.CannibalClip.length, p.CannibalFacing, p.CannibalStart, _bank.BonePaths, p.Rotations,
                    out p.EndX, out p.EndZ);
                if (p.ClipFrom > 0f) {
                    CannibalPose.Sample(p.CannibalClip, p.ClipFrom, p.CannibalFacing, p.CannibalStart, _bank.BonePaths, p.Rotations,
                        out p.SkipX, out p.SkipZ);
                    p.EndX -= p.SkipX;
                    p.EndZ -= p.SkipZ;
                }
                if (p.Mirrored) p.EndX = -p.EndX;
                p.HasEnd = true;
            }
            var facing = p.CannibalFacing;
            // A reaction turns the clip's facing by how far his body has turned since the move
            // began. For example, BodyYaw0 90 and a current yaw of 100 give a -10 degree turn.
            if (p.Reaction) facing = Quaternion.Euler(0f, p.BodyYaw0 - p.Kelvin.transform.eulerAngles.y, 0f) * facing;
            var hips = CannibalPose.Sample(p.CannibalClip, t + p.ClipFrom, facing, p.CannibalStart, _bank.BonePaths, p.Rotations,
                out var dx, out var dz);
            // Takes away the skipped start, so travel is zero at ClipFrom.
            dx -= p.SkipX;
            dz -= p.SkipZ;
            var ckey = KeyOf(p, 0);
            if (ckey != null) KeyPoses.Push(ckey, t + p.ClipFrom, KeyStrength(p), p.Rotations);
            if (p.Mirrored) { Mirrorer.Apply(p.Rotations); dx = -dx; }
            if (p.Reaction) {
                // ClipTurn is how far the clip's root has turned since its start. PoseMoves passes
                // w 1, so in the second half his body is held at its starting yaw, and FinishTurn
                // hands over the whole turn when the move ends.
                p.ClipTurn = Mathf.DeltaAngle(p.ClipYaw0, CannibalPose.RootYaw);
                if (!p.Remote && t > p.Total * 0.5f) SetYaw(p, p.BodyYaw0 + p.ClipTurn * (1f - w));
            }
            WritePose(p, hips, w);
            Travel(p, t, w, dx, dz);
        }

        /// <summary>
        /// Prefers the standing height CannibalSteps holds; when it has none, falls back to the
        /// hips' current local height.
        /// </summary>
        static float StandingHips(Playing p) {
            var standY = CannibalSteps.StandLocalY(p.Kelvin);
            return standY > 0f ? standY : p.Hips.localPosition.y;
        }

        /// <summary>
        /// Writes Rotations onto the bones in world space through the rig's rotation, slerped from
        /// the current pose by w. It then sets the hips' local height to StandY times the move's
        /// hips share.
        /// </summary>
        static void WritePose(Playing p, float hips, float w) {
            for (var b = 0; b < p.Bones.Length; b++) p.From[b] = p.Bones[b].rotation;
            var rig = p.Rig.rotation;
            for (var b = 0; b < p.Bones.Length; b++) {
                var target = rig * new Quaternion(
                    p.Rotations[4 * b], p.Rotations[4 * b + 1], p.Rotations[4 * b + 2], p.Rotations[4 * b + 3]);
                p.Bones[b].rotation = Quaternion.Slerp(p.From[b], target, w);
            }
            var local = p.Hips.localPosition;
            // If the hips still sit where Travel left them last frame, the animator did not write
            // them this frame. The base from before the travel offset is reused so the offset does
            // not stack up.
            if (p.HipsWritten && (local - p.LastHipsLocal).sqrMagnitude < 1e-12f) local = p.LastHipsBase;
            p.HipsShare = hips;
            p.AnimatorHipsY = local.y;
            p.LastW = w;
            // For example, StandY 1.0 with a hips share of 0.8 at w 1 gives a local height of 0.8.
            local.y = Mathf.Lerp(local.y, p.StandY * hips, w);
            p.Hips.localPosition = local;
            p.LastHipsBase = local;
            p.LastHipsLocal = local;
            p.HipsWritten = true;
            // The hips height above his feet, read by ClipHips.
            p.ClipHipsY = p.Hips.position.y - p.Kelvin.transform.position.y;
        }

        /// <summary>
        /// Plays a player clip through the hidden rig copy. It copies his local rotations onto the
        /// copy, samples the clip there, and copies back every bone that is not a leg. The copy's
        /// right hand hangs under the twist bone's parent, so its rotation is twist times hand
        /// there, and the twist is taken off again on the way back.
        /// </summary>
        static void ApplyClip(Playing p, float t, float w) {
            var m = p.RigBones;
            if (m.Root == null) return;
            for (var b = 0; b < m.Bones.Length; b++) {
                if (m.Bones[b] != null && m.Copy[b] != null) m.Copy[b].localRotation = m.Bones[b].localRotation;
            }
            if (m.Hand >= 0 && m.Bones[m.Hand] != null && m.Bones[m.Twist] != null && m.Copy[m.Hand] != null) {
                m.Copy[m.Hand].localRotation = m.Bones[m.Twist].localRotation * m.Bones[m.Hand].localRotation;
            }
            // AnimationClip.SampleAnimation poses the copy by its bone names at the clip time
            // offset by the skipped start.
            p.Clip.SampleAnimation(m.Root, t + p.ClipFrom);
            for (var b = 0; b < m.Bones.Length; b++) {
                // Leg bones keep the animator's pose, so his walk and footing stay the game's.
                if (m.Legs[b] || m.Bones[b] == null || m.Copy[b] == null) continue;
                var rotation = m.Copy[b].localRotation;
                if (b == m.Hand) rotation = Quaternion.Inverse(m.Copy[m.Twist].localRotation) * rotation;
                m.Bones[b].localRotation = w < 1f ? Quaternion.Slerp(m.Bones[b].localRotation, rotation, w) : rotation;
            }
            // This path never fills Rotations, so key poses are read back from the bones and
            // pushed afterwards.
            KeyPoseOnBones(p, t + p.ClipFrom, w);
        }

        /// <summary>
        /// Puts back each stored local position and clears the store; without a store it does
        /// nothing.
        /// </summary>
        static void Unstretch(Playing p) {
            if (p.Stretched == null) return;
            foreach (var was in p.Stretched.Values) if (was.Item1 != null) was.Item1.localPosition = was.Item2;
            p.Stretched = null;
        }

        private static readonly List<Gesture> Gestures = new List<Gesture>();
        /// <summary>
        /// Melee weapon pointer to the move whose blow has it open. SetStrikeDamage fills it,
        /// EndHit clears it, and the Harmony patches read it.
        /// </summary>
        private static readonly Dictionary<nint, Playing> Out = new Dictionary<nint, Playing>();
        /// <summary>
        /// The highest head height seen per enemy while it was neither hit nor attacking, used as
        /// its standing head.
        /// </summary>
        private static readonly Dictionary<int, float> StandingHead = new Dictionary<int, float>();
        /// <summary>
        /// DownClip's result per enemy for the current frame; the whole cache is cleared past 256
        /// entries.
        /// </summary>
        private static readonly Dictionary<IntPtr, (int,string)> DownSeen = new Dictionary<IntPtr, (int,string)>();
        /// <summary>
        /// Clip instance id to clip name, so names are read once.
        /// </summary>
        private static readonly Dictionary<int, string> ClipNames = new Dictionary<int, string>();
        /// <summary>
        /// The hitbox's home parent and local pose, saved before its first detach so EndHit can
        /// return it.
        /// </summary>
        private static readonly Dictionary<IntPtr, (Transform,Vector3,Quaternion)> Home = new Dictionary<IntPtr, (Transform,Vector3,Quaternion)>();
        /// <summary>
        /// The bone count BoneIndex was built for; -1 before any build.
        /// </summary>
        private static int _boneIndexFor = -1;
        private static readonly Dictionary<string, int> BoneIndex = new Dictionary<string, int>();
        /// <summary>
        /// Hidden rig copy per Kelvin, built by RigBones and destroyed by Forget.
        /// </summary>
        private static readonly Dictionary<IntPtr, Mirror> RigBonesOf = new Dictionary<IntPtr, Mirror>();
        internal static readonly HashSet<VailActorTypeId> SeenKinds = new HashSet<VailActorTypeId>();
        /// <summary>
        /// Bank bones found per Kelvin, checked before reuse in BonesOf.
        /// </summary>
        private static readonly Dictionary<IntPtr, Transform[]> BonesFound = new Dictionary<IntPtr, Transform[]>();
        /// <summary>
        /// Backward travel share per strike move, computed once by BackShare.
        /// </summary>
        private static readonly Dictionary<string, float> _backShare = new Dictionary<string, float>();
        /// <summary>
        /// The cannibal clip name per Kelvin's stance, set by Stance and read by StanceClip.
        /// </summary>
        private static readonly Dictionary<IntPtr, string> StanceClips = new Dictionary<IntPtr, string>();
        /// <summary>
        /// Scratch buffers resized when the bone count changes.
        /// </summary>
        private static float[] _guardRotations = Array.Empty<float>();
        private static float[] _loopTail = Array.Empty<float>();
        /// <summary>
        /// Finger and arm grip state per Kelvin, rebuilt whenever his grip clip changes.
        /// </summary>
        private static readonly Dictionary<nint, Grip> Grips = new Dictionary<nint, Grip>();
        /// <summary>
        /// The time each target last took a bare-handed landed blow.
        /// </summary>
        internal static readonly Dictionary<nint, float> BareHitAt = new Dictionary<nint, float>();
        internal const string FootworkKind = "guard";

        static bool[] _arms;

        /// <summary>
        /// Marks bank bones named for shoulder, arm or hand, by the last path segment. Returns null
        /// until the bank loads, then the cached mask.
        /// </summary>
        internal static bool[] Arms() {
            if (_arms != null || _bank == null) return _arms;
            _arms = new bool[_bank.BonePaths.Length];
            for (var b = 0; b < _arms.Length; b++) {
                var name = _bank.BonePaths[b].Substring(_bank.BonePaths[b].LastIndexOf('/') + 1);
                _arms[b] = name.Contains("Shoulder") || name.Contains("Arm") || name.Contains("Hand");
            }
            return _arms;
        }

        // A guard and a blow share the upper body. Hips, spine, shoulders, head and arms:
        // the legs keep the locomotion so the guard never fights the walk or the dodge.
        internal static bool[] UpperBody() {
            // Compares the last path segment; UpLeg also ends in Leg and is excluded. Returns null
            // until the bank loads, then the cached mask.
            if (_upperBody != null || _bank == null) return _upperBody;
            _upperBody = new bool[_bank.BonePaths.Length];
            for (var b = 0; b < _upperBody.Length; b++) {
                var name = _bank.BonePaths[b].Substring(_bank.BonePaths[b].LastIndexOf('/') + 1);
                _upperBody[b] = name != "Hips" && !name.EndsWith("Leg") && !name.EndsWith("Foot")
                    && !name.EndsWith("ToeBase");
            }
            return _upperBody;
        }

        /// <summary>
        /// Blends each Kelvin's guard pose over his upper body. The weight moves toward a target
        /// lowered while he runs, at 1/StanceBlendSeconds per second.
        /// </summary>
        static void ApplyGuards(float dt) {
            var blend = Plugin.StanceBlendSeconds.Value;
            for (var i = Guards.Count - 1; i >= 0; i--) {
                var g = Guards[i];
                if (g.Kelvin == null || g.Rig == null) { Guards.RemoveAt(i); continue; }
                var here = g.Kelvin.transform.position;
                // Horizontal speed from last frame's position; 0 on the first frame or when dt is
                // zero.
                float speed = dt > 0f && g.HasLast
                    ? new Vector2(here.x - g.Last.x, here.z - g.Last.z).magnitude / dt : 0f;
                g.Last = here;
                g.HasLast = true;
                var drop = Plugin.GuardDropMetersPerSecond.Value;
                var driven = OwnSteps.RunShare(g.Kelvin);
                // OwnSteps' run share wins when it has one. Otherwise he counts as not running
                // while a move plays, and as running when faster than GuardDropMetersPerSecond.
                float run = driven ?? (IsPlaying(g.Kelvin) ? 0f : drop > 0f && speed > drop ? 1f : 0f);
                var running = run >= 0.5f;
                if (running != g.Running) {
                    g.Running = running;
                    ModLog.Trace($"{ActionLog.Who(g.Kelvin)} {(running ? "runs: guard lowered" : "slows down: guard up")} ({speed:0.0} m/s)");
                }
                // For example, target 1, a BodyPose guard of 0.8 and run 0 give 0.8; a full run
                // gives 0.
                var intended = g.Target * BodyPose.Guard(g.Kelvin) * (1f - run);
                BodyPose.Guarded(g.Kelvin, g.Bones);
                // For example, with blend 0.25 s and dt 0.02, the weight moves at most 0.08 per
                // frame.
                g.Weight = blend <= 0f ? intended : Mathf.MoveTowards(g.Weight, intended, dt / blend);
                // Removed only once the guard has faded to zero and was also lowered.
                if (g.Weight <= 0f && g.Target <= 0f) { Guards.RemoveAt(i); continue; }
                UpperBody();
                if (_guardRotations.Length != 4 * g.Bones.Length) _guardRotations = new float[4 * g.Bones.Length];
                // A footwork stance loops over time; any other stance holds a fixed frame at At.
                if (g.Move.Kind == FootworkKind) SampleLoop(g.Move, _guardRotations);
                else _bank.Sample(g.Move, g.At, _guardRotations);
                // A smoothstep of the weight, so the guard eases in and out.
                var k = g.Weight * g.Weight * (3f - 2f * g.Weight);
                var rig = g.Rig.rotation;
                for (var b = 0; b < g.Bones.Length; b++) {
                    // Legs and hips keep the locomotion.
                    if (!_upperBody[b]) continue;
                    var pose = rig * new Quaternion(
                        _guardRotations[4 * b], _guardRotations[4 * b + 1], _guardRotations[4 * b + 2], _guardRotations[4 * b + 3]);
                    g.Bones[b].rotation = Quaternion.Slerp(g.Bones[b].rotation, pose, k);
                }
            }
        }

        /// <summary>
        /// True when his playing move is a defence with an effect.
        /// </summary>
        internal static bool Defending(VailActor kelvin) {
            foreach (var p in Now) if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer && p.Strike != null &&
                p.Strike.When == StrikeWhen.Defend && p.Strike.Effect != StrikeEffect.None) return true;
            return false;
        }

        /// <summary>
        /// Where his look may go, from what he plays: nothing playing leaves it free, a defence
        /// gives the blocking look, a move at a target the striking look. Reactions, lying down
        /// and moves with no target (demos, a guest's gestures) pose him whole, with no look.
        /// </summary>
        internal static LookState LookOf(VailActor kelvin) {
            // Only his first entry counts; Play keeps at most one per Kelvin.
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer)
                    return p.Reaction || p.Down ? LookState.Off
                        : Defending(kelvin) ? LookState.Blocking
                        : p.Target != null ? LookState.Striking : LookState.Off;
            return LookState.Free;
        }

        /// <summary>
        /// Finds the bones of the striking limb at time t: two or three, root to tip. The limb is
        /// the strike's named bone for clips, or the current bank move's strike bone. It returns
        /// nulls when the limb is not a hand, foot, forearm or leg, or its bones are missing.
        /// </summary>
        static (Transform, Transform, Transform) Chain(Playing p, float t) {
            string limb;
            if (p.Clip != null || p.CannibalClip != null) { limb = p.Strike?.LimbBone ?? RightHand; }
            else {
                var move = p.Moves[0];
                var at = t;
                // The same move lookup as Apply, by subtracting durations.
                foreach (var m in p.Moves) { move = m; if (at <= m.Duration) break; at -= m.Duration; }
                if (move.StrikeBone < 0) return (null, null, null);
                limb = _bank.BonePaths[move.StrikeBone].Substring(_bank.BonePaths[move.StrikeBone].LastIndexOf('/') + 1);
            }
            // A mirrored move strikes with the other side's limb.
            if (p.Mirrored) limb = StrikeMirror.OtherName(limb);
            var side = limb.StartsWith("Left") ? "Left" : "Right";
            // For example, LeftFoot gives LeftUpLeg, LeftLeg and LeftFoot; LeftForeArm gives only
            // LeftArm and LeftForeArm.
            var names = limb.EndsWith("Hand") ? new[] { side + "Arm", side + "ForeArm", side + "Hand" }
                : limb.EndsWith("Foot") ? new[] { side + "UpLeg", side + "Leg", side + "Foot" }
                : limb.EndsWith("ForeArm") ? new[] { side + "Arm", side + "ForeArm" }
                : limb.EndsWith("Leg") ? new[] { side + "UpLeg", side + "Leg" }
                : null;
            if (names == null) return (null, null, null);
            var root = Bone(names[0]);
            var mid = Bone(names[1]);
            var end = names.Length > 2 ? Bone(names[2]) : -1;
            if (root < 0 || mid < 0) return (null, null, null);
            return (p.Bones[root], p.Bones[mid], end >= 0 ? p.Bones[end] : null);
        }

        private static bool _mirrorTried;

        /// <summary>
        /// An animator bool that Pose set on, switched off by EndGestures once End passes.
        /// </summary>
        sealed class Gesture {
            public Animator Animator;
            public int Param;
            public float End;
        }

        /// <summary>
        /// One Kelvin's guard layer: Weight eases toward Target, At is the held frame of a
        /// non-looping stance, and StepsOf is the style its Steps were built for.
        /// </summary>
        sealed class Guarding {
            public VailActor Kelvin;
            public MoveBank.Move Move;
            public MoveBank.Move[] Steps = Array.Empty<MoveBank.Move>();
            public float Weight;
            public float Target;
            public Transform Rig;
            public Transform[] Bones;
            public Vector3 Last;
            public bool HasLast;
            public bool Running;
            public float At;
            public string StepsOf;
        }
        /// <summary>
        /// The hidden rig copy. Bones and Copy share an index per transform, and Legs marks the
        /// bones a player clip leaves alone. Hand and Twist are -1 when the right hand does not
        /// hang under the twist bone.
        /// </summary>
        sealed class Mirror {
            public Transform[] Bones;
            public Transform[] Copy;
            public GameObject Root;
            public bool[] Legs;
            public int Hand = -1;
            public int Twist = -1;
        }

        /// <summary>
        /// The state of one queued move. Fields set to -1 mean not yet known: StandY, StandWorld,
        /// Clock, BlowAt and HitOffAt.
        /// </summary>
        sealed class Playing {
            public VailActor Kelvin;
            public float Reach;
            public bool FromWeaponEnd;
            public Transform Rig;
            public Transform Hips;
            public Transform[] Bones;
            public Quaternion[] From;
            public float[] Rotations;
            public List<MoveBank.Move> Moves;
            public float Start;
            public float StandY;
            public float Total;
            public List<StrikeSounds.Cue> Cues;
            public int NextCue;
            public int SoundsPlayed;
            public VailActor Target;
            public List<float> Hits;
            public int NextHit;
            public Transform Hitbox;
            public Transform HitboxParent;
            public string HitboxId;
            public Vector3 HitboxLocalPosition;
            public Quaternion HitboxLocalRotation;
            public float TargetHealth;
            public MoveTable.Strike Strike;
            public float Damage;
            public float[] PrevRotations;
            public AnimationClip Clip;
            public AnimationClip CannibalClip;
            public Vector3 CannibalStart;
            public bool CannibalFacingSet;
            public bool Reaction;
            public bool Down;
            public bool Chained;
            public float ClipYaw0;
            public float BodyYaw0;
            public float ClipTurn;
            public Mirror RigBones;
            public Sons.Gameplay.MeleeWeapon Melee;
            public nint MeleeKey;
            public float MeleeDamage;
            public bool Landed;
            public bool Touched;
            public bool Strayed;
            public bool PlayerSaid;
            public nint ImpactData;
            public bool DismemberSaid;
            public bool InChain;
            public int ChainLeft;
            public string Impact;
            public float BlowFrom;
            public bool Remote;
            public Vector3 FullOffset;
            public Vector3 HipsOffset;
            public Vector3 RootDone;
            public Vector3 LastHipsLocal;
            public Vector3 LastHipsBase;
            public Vector3 TravelFrom;
            public bool HasTravelFrom;
            public float MaxGap;
            public float EndX;
            public float EndZ;
            public float LastX;
            public float LastZ;
            public bool HasEnd;
            public float ClipFrom;
            public float SkipX;
            public float SkipZ;
            public float ClipHipsY;
            public float AnimatorHipsY;
            public float LastW;
            public bool HipsWritten;
            public float ClockAt;
            public float EvadeT;
            public bool Cut;
            public bool BlowPassed;
            public Dictionary<nint, (Transform, Vector3)> Stretched;
            public bool Mirrored;
            public int MeasuredHit;
            public Vector3 LastWritten;
            public bool HasWritten;
            public float Other;
            public float OtherMax;
            public float Refused;
            public KeyPoses.Entry[] Keys;
            public float HipsShare = 1f;
            public float HitOffAt = -1f;
            public Quaternion CannibalFacing = Quaternion.identity;
            public float StandWorld = -1f;
            public float Clock = -1f;
            public float BlowAt = -1f;
        }

        /// <summary>
        /// Returns his guard's looping footwork move while his guard is raised, else null.
        /// </summary>
        internal static MoveBank.Move Footwork(VailActor kelvin) {
            if (kelvin == null) return null;
            foreach (var g in Guards)
                if (g.Kelvin != null && g.Kelvin.Pointer == kelvin.Pointer)
                    return g.Target > 0f && g.Move != null && g.Move.Kind == FootworkKind ? g.Move : null;
            return null;
        }

        private static readonly List<nint> GripGone = new List<nint>();
        /// <summary>
        /// Each frame it closes his fingers on a weapon or into fists, and when the setting allows,
        /// holds his arms in the weapon clip's first frame while he squares up without moving.
        /// </summary>
        static void GripAll(float dt) {
            foreach (var kelvin in Kelvins.All()) {
                if (kelvin == null || kelvin._animator == null) continue;
                string clip = WeaponSlot.GripClip(kelvin);
                Grips.TryGetValue(kelvin.Pointer, out var state);
                bool busy = false, playing = false;
                // playing means any move is playing for him. busy means a player clip is playing, and
                // that clip poses his fingers itself.
                foreach (var p in Now) if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer) { playing = true; if (p.Clip != null) { busy = true; break; } }
                // With no weapon grip clip, the fist clip is used while he plays a move or is in a
                // fight, if FistClip is set.
                bool scuffle = clip == null
                    && Plugin.FistClip.Value.Length > 0 && (playing || FightDriver.Engaged(kelvin) || GuestView.Fights(kelvin));
                if (scuffle) clip = Plugin.FistClip.Value;
                // No grip at all: any old state is dropped.
                if (clip == null) { if (state != null) Grips.Remove(kelvin.Pointer); continue; }
                try {
                    var m = RigBones(kelvin, kelvin._animator.transform);
                    // A new or changed clip rebuilds the state from the clip's first frame,
                    // sampled on the hidden rig copy.
                    if (state == null || state.Clip != clip) {
                        var grip = GameClip(clip);
                        if (grip == null) { if (scuffle && playing) BelneTro.SotfCommon.ModLog.Once("no fist " + clip, $"FistClip '{clip}' not found among the loaded clips: his hands stay open while he strikes bare-handed (logged once)", BepInEx.Logging.LogLevel.Warning); continue; }
                        var fingers = new List<int>();
                        // Fists pose both hands' fingers; a weapon grip poses only the right
                        // hand's.
                        for (var b = 0; b < m.Bones.Length; b++) if (m.Bones[b] != null && (scuffle ? IsFinger(m.Bones[b]) : IsFinger(m.Bones[b], RightHand))) fingers.Add(b);
                        // The copy first takes his whole current pose, so bones the clip does not
                        // animate keep his own rotations.
                        for (var b = 0; b < m.Bones.Length; b++) if (m.Bones[b] != null) m.Copy[b].localRotation = m.Bones[b].localRotation;
                        if (m.Hand >= 0 && m.Bones[m.Hand] != null && m.Bones[m.Twist] != null)
                            m.Copy[m.Hand].localRotation = m.Bones[m.Twist].localRotation * m.Bones[m.Hand].localRotation;
                        grip.SampleAnimation(m.Root, 0f);
                        var arms = new List<int>();
                        for (var b = 0; b < m.Bones.Length; b++) {
                            // Arm bones except right-hand fingers, which the finger pose already
                            // covers.
                            if (m.Bones[b] == null || m.Legs[b] || !IsArm(m.Bones[b]) || IsFinger(m.Bones[b], RightHand)) continue;
                            arms.Add(b);
                        }
                        state = new Grip {
                            Clip = clip,
                            Fingers = fingers.ToArray(),
                            Pose = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(fingers,
                                b => m.Copy[b].localRotation)),
                            Arms = arms.ToArray(),
                            ArmPose = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(arms,
                                b => b == m.Hand ? Quaternion.Inverse(m.Copy[m.Twist].localRotation) * m.Copy[b].localRotation : m.Copy[b].localRotation))
                        };
                        Grips[kelvin.Pointer] = state;
                        if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} {(scuffle ? "closes his fists" : "grips his weapon")}: {state.Fingers.Length} finger bones posed from {clip} (first frame)");
                    }
                    var fade = Plugin.StrikeBlendSeconds.Value;
                    // Fingers let go at once while a player clip poses them, then close again at
                    // 1/StrikeBlendSeconds per second.
                    state.Weight = busy ? 0f : fade <= 0f ? 1f : Mathf.MoveTowards(state.Weight, 1f, dt / fade);
                    var at = kelvin.transform.position;
                    float speed = dt > 0f && state.HasLast ? new Vector2(at.x - state.Last.x, at.z - state.Last.z).magnitude / dt : 0f;
                    state.Last = at;
                    state.HasLast = true;
                    var drop = Plugin.GuardDropMetersPerSecond.Value;
                    var blend = Plugin.StanceBlendSeconds.Value;
                    // Holds his arms only when armed, the setting is on, no move plays, he is
                    // engaged, he stands slower than the drop speed, and no guard is up.
                    bool hold = !scuffle && Plugin.ArmedHoldLikePlayer.Value && !playing && FightDriver.Engaged(kelvin)
                        && (drop <= 0f || speed <= drop) && !Guarded(kelvin);
                    state.ArmWeight = playing ? 0f : blend <= 0f ? (hold ? 1f : 0f)
                        : Mathf.MoveTowards(state.ArmWeight, hold ? 1f : 0f, dt / blend);
                    if (ModLog.Changed(kelvin.GetInstanceID(), "armed hold", hold ? 1 : 0) && ModLog.Full)
                        ModLog.Trace($"{ActionLog.Who(kelvin)} {(hold ? "holds his weapon like the player" : "lets his arms follow his steps")} ({state.Arms.Length} arm bones from {clip}, {speed:0.0} m/s)");
                    if (state.ArmWeight > 0f) {
                        // A smoothstep of the arm weight, as for guards.
                        var k = state.ArmWeight * state.ArmWeight * (3f - 2f * state.ArmWeight);
                        for (var a = 0; a < state.Arms.Length; a++) {
                            var bone = m.Bones[state.Arms[a]];
                            if (bone != null) bone.localRotation = Quaternion.Slerp(bone.localRotation, state.ArmPose[a], k);
                        }
                    }
                    // At zero weight the fingers keep the animator's pose.
                    if (state.Weight <= 0f) continue;
                    for (var f = 0; f < state.Fingers.Length; f++) {
                        var bone = m.Bones[state.Fingers[f]];
                        if (bone != null) bone.localRotation = Quaternion.Slerp(bone.localRotation, state.Pose[f], state.Weight);
                    }
                } catch (Exception ex) {
                    Grips.Remove(kelvin.Pointer);
                    BelneTro.SotfCommon.ModLog.Once("grip " + kelvin.Pointer, $"{ActionLog.Who(kelvin)}: weapon grip not posed: {ex.Message}", BepInEx.Logging.LogLevel.Warning);
                }
            }
        }
        /// <summary>
        /// -2 means not yet looked up; -1 is NameToLayer's answer when no such layer exists.
        /// </summary>
        private static int _playerLayer = -2;
        private sealed class Grip {
            public string Clip;
            public int[] Fingers;
            public Quaternion[] Pose;
            public float Weight;
            public int[] Arms;
            public Quaternion[] ArmPose;
            public float ArmWeight;
            public Vector3 Last;
            public bool HasLast;
        }

        /// <summary>
        /// Side-named shoulder, arm or hand bones, leaving out weapon and control bones.
        /// </summary>
        static bool IsArm(Transform bone) {
            var name = bone.name;
            return (name.StartsWith("Left") || name.StartsWith("Right"))
                && (name.Contains("Shoulder") || name.Contains("Arm") || name.Contains("Hand"))
                && !name.Contains("Weapon") && !name.Contains("CTRL");
        }

        static bool IsFinger(Transform bone) => IsFinger(bone, RightHand) || IsFinger(bone, "LeftHand");
        /// <summary>
        /// A finger is named for the given hand plus a thumb or finger word.
        /// </summary>
        static bool IsFinger(Transform bone, string hand) {
            var name = bone.name;
            return name.StartsWith(hand)
                && (name.Contains("Thumb") || name.Contains("Index") || name.Contains("Middle")
                    || name.Contains("Ring") || name.Contains("Pinky"));
        }

        /// <summary>
        /// Sets an animator bool on for the given seconds; EndGestures sets it off at the start of
        /// a later LateUpdate.
        /// </summary>
        internal static void Pose(VailActor kelvin, string animatorBool, float seconds) {
            var animator = kelvin != null ? kelvin._animator : null;
            if (animator == null || string.IsNullOrEmpty(animatorBool) || animatorBool == "None" || seconds <= 0f) return;
            var param = Animator.StringToHash(animatorBool);
            animator.SetBool(param, true);
            Gestures.Add(new Gesture { Animator = animator, Param = param, End = Time.time + seconds });
            if (ModLog.Full) ModLog.Trace($"{kelvin.name} (id {kelvin.UniqueId}): animator '{animatorBool}' on for {seconds:0.0} s");
        }

        /// <summary>
        /// Switches off every gesture whose time is up and forgets it.
        /// </summary>
        static void EndGestures() {
            var now = Time.time;
            for (var i = Gestures.Count - 1; i >= 0; i--) {
                var g = Gestures[i];
                if (now < g.End) continue;
                if (g.Animator != null) g.Animator.SetBool(g.Param, false);
                Gestures.RemoveAt(i);
            }
        }

        [HarmonyPatch(typeof(BoltPlayerSetup), "Attached")]
        static class PlayerArrives {
            /// <summary>
            /// A player joining may bring new clips; NewContent lets GameClip rescan before its
            /// timer runs out.
            /// </summary>
            static void Postfix() => NewContent = true;
        }
        internal static bool NewContent;

        private static Dictionary<string, AnimationClip> _clips;
        private static float _nextClipSearch;
        private static KeyPoses _keyPoses;
        private static bool _keyPosesTried;
        /// <summary>
        /// One frame at 30 frames per second, passed to the smoother's start fade.
        /// </summary>
        private const float StartFadeFrame = 1f / 30f;

        /// <summary>
        /// A dead enemy is not down and a dying one is. Otherwise it is down when its behaviour
        /// group is listed in EnemyDownBehaviours, or when GettingUp finds a down clip or a low
        /// head.
        /// </summary>
        internal static bool IsDown(VailActor enemy) {
            if (enemy == null || enemy.IsDead()) return false;
            if (enemy.IsDying()) return true;
            var group = enemy.GetActiveGroup();
            if (group != null && Plugin.EnemyDownBehaviours.Contains((group._name ?? "").Trim())) return true;
            return GettingUp(enemy, group);
        }

        /// <summary>
        /// An enemy counts as getting up when a listed down clip plays on it, or when it is being
        /// hit and its head is below the upright share of its standing head.
        /// </summary>
        internal static bool GettingUp(VailActor enemy, Sons.Ai.Vail.Group group = null) {
            if (enemy == null) return false;
            if (group is null) group = enemy.GetActiveGroup();
            var name = (group?._name ?? "").Trim();
            var hit = name.StartsWith("Got Hit", StringComparison.OrdinalIgnoreCase);
            var clip = DownClip(enemy);
            var head = StrikeAim.HeadHeight(enemy);
            var low = false;
            if (head > 0f) {
                var id = enemy.GetInstanceID();
                StandingHead.TryGetValue(id, out var standing);
                // The standing head is learned as the highest head seen while neither hit nor
                // attacking.
                if (!hit && !Plugin.EnemyAttackGroups.Contains(name) && head > standing) StandingHead[id] = standing = head;
                low = hit && !FightPlan.Upright(head, standing, Plugin.EnemyUprightShare.Value);
            }
            if ((clip != null || low) && ModLog.Changed(enemy.GetInstanceID(), "down clip", (clip ?? "low").GetHashCode()) && ModLog.Full)
                ModLog.Trace($"{ActionLog.Who(enemy)} is on the ground or getting up ({clip ?? $"head {head:0.00} m of {StandingHead[enemy.GetInstanceID()]:0.00} standing"}, in '{name}'): not struck until it stands");
            return clip != null || low;
        }

        /// <summary>
        /// Finds the first clip above 10% weight, layer by layer, whose name contains any
        /// EnemyDownClips part, ignoring case. The result is cached per enemy for one frame.
        /// </summary>
        internal static string DownClip(VailActor enemy) {
            var animator = enemy._animator;
            if (animator == null || Plugin.EnemyDownClips.Length == 0) return null;
            var frame = Time.frameCount;
            if (DownSeen.TryGetValue(enemy.Pointer, out var seen) && seen.Item1 == frame) return seen.Item2;
            string found = null;
            for (var layer = 0; layer < animator.layerCount && found == null; layer++) {
                if (animator.GetCurrentAnimatorClipInfoCount(layer) == 0) continue;
                foreach (var info in animator.GetCurrentAnimatorClipInfo(layer)) {
                    if (info.weight <= 0.1f) continue;
                    if (!ClipNames.TryGetValue(info.m_ClipInstanceID, out var name))
                        ClipNames[info.m_ClipInstanceID] = name = info.clip != null ? info.clip.name : null;
                    if (name == null) continue;
                    foreach (var part in Plugin.EnemyDownClips)
                        if (name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) { found = name; break; }
                    if (found != null) break;
                }
            }
            if (DownSeen.Count > 256) DownSeen.Clear();
            DownSeen[enemy.Pointer] = (frame, found);
            return found;
        }

        internal static int Bone(string name) {
            // Rebuilds the name-to-index map whenever the bank's bone count differs from the one
            // it was built for.
            if (_boneIndexFor != (_bank?.BonePaths.Length ?? -1)) {
                BoneIndex.Clear();
                if (_bank != null)
                    for (var b = 0; b < _bank.BonePaths.Length; b++)
                        BoneIndex[_bank.BonePaths[b].Substring(_bank.BonePaths[b].LastIndexOf('/') + 1)] = b;
                _boneIndexFor = _bank?.BonePaths.Length ?? -1;
            }
            return BoneIndex.TryGetValue(name, out var index) ? index : -1;
        }

        /// <summary>
        /// Looks up a loaded game clip by name. A name with '|' tries each alternative in order and
        /// returns the first found. The cache is rebuilt from every loaded clip when a cached clip
        /// was destroyed, or on a miss once new content arrived or ClipSearchSeconds passed.
        /// </summary>
        static AnimationClip GameClip(string name) {
            if (name.IndexOf('|') >= 0) {
                foreach (var one in name.Split('|')) {
                    var clip = GameClip(one);
                    if (clip != null) return clip;
                }
                return null;
            }
            if (_clips != null && _clips.TryGetValue(name, out var found)) {
                // A destroyed clip fails Unity's null check, so the whole list is stale and is
                // rebuilt.
                if (found != null) return found;
                _clips = null;
                SeenKinds.Clear();
            } else if (_clips != null && (!NewContent || Time.time < _nextClipSearch)) return null;
            NewContent = false;
            _nextClipSearch = Time.time + Plugin.ClipSearchSeconds.Value;
            _clips = new Dictionary<string, AnimationClip>();
            try {
                foreach (var clip in Resources.FindObjectsOfTypeAll<AnimationClip>())
                    if (clip != null) _clips.TryAdd(clip.name, clip);
                var missing = new HashSet<string>();
                foreach (var style in Styles.All)
                    foreach (var strike in Plugin.Strikes.Of(style))
                        if (strike.Clip != null && strike.Clip.IndexOf('|') < 0 && !_clips.ContainsKey(strike.Clip)) missing.Add(strike.Clip);
                if (ModLog.Full) ModLog.Trace($"Game clips listed for Kelvin's armed and cannibal strikes: {_clips.Count}; table clips not loaded: {(missing.Count == 0 ? "none" : string.Join(", ", missing))}");
            } catch (Exception ex) {
                Plugin.Logger.LogError($"The game's clips could not be listed, Kelvin's armed and cannibal strikes are off: {ex.Message}");
            }
            // When listing failed, the fresh cache stays empty and every lookup misses until the
            // next rescan.
            return _clips.TryGetValue(name, out found) ? found : null;
        }

        internal static AnimationClip GameClipOrNull(string name) {
            if (string.IsNullOrWhiteSpace(name) || name.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)) return null;
            return GameClip(name.Trim());
        }

        /// <summary>
        /// A clip strike needs its clip loaded, and the cannibal pose ready for a cannibal clip. A
        /// bank strike needs every part in the bank.
        /// </summary>
        internal static bool Playable(MoveTable.Strike strike) {
            if (strike.Clip != null)
                return GameClip(strike.Clip) != null && (strike.Kind != ClipKind.Cannibal || CannibalPose.Ready);
            if (Bank == null) return false;
            foreach (var part in strike.Parts) if (!Bank.Moves.ContainsKey(part)) return false;
            return true;
        }

        /// <summary>
        /// For a clip, the length times the played share; for example, a 2 s clip from 0.1 to 0.6
        /// gives 1 s. For bank parts, the sum of the found parts' durations.
        /// </summary>
        internal static float Duration(MoveTable.Strike strike) {
            if (strike.Clip != null) {
                var clip = GameClip(strike.Clip);
                return clip != null ? clip.length * (strike.EndShare - strike.StartShare) : 0f;
            }
            var total = 0f;
            if (Bank != null)
                foreach (var part in strike.Parts)
                    if (Bank.Moves.TryGetValue(part, out var move)) total += move.Duration;
            return total;
        }

        internal static MoveBank Bank {
            get {
                // Read once from the embedded resource; after a failure it stays null.
                if (_bank != null || _bankFailed) return _bank;
                try {
                    using (var stream = typeof(MovePlayer).Assembly.GetManifestResourceStream(BankResource)) {
                        _bank = MoveBank.Read(stream);
                        if (ModLog.Full) ModLog.Trace($"Moves loaded: {_bank.Moves.Count} on {_bank.BonePaths.Length} of Kelvin's bones");
                    }
                } catch (Exception ex) {
                    _bankFailed = true;
                    Plugin.Logger.LogError($"Moves not loaded: {ex}");
                }
                return _bank;
            }
        }

        internal static KeyPoses KeyPosesData {
            get {
                // Tried once, and only after the bank loads, since key poses name the bank's
                // bones.
                if (_keyPosesTried || Bank == null) return _keyPoses;
                _keyPosesTried = true;
                try {
                    using (var stream = typeof(MovePlayer).Assembly.GetManifestResourceStream(KeyPosesResource))
                    using (var reader = new System.IO.StreamReader(stream)) {
                        _keyPoses = KeyPoses.Parse(reader.ReadToEnd(),
                            Array.ConvertAll(Bank.BonePaths, path => path.Substring(path.LastIndexOf('/') + 1)));
                        Plugin.Logger.LogInfo($"Key poses loaded: {_keyPoses.Count} fight animations marked (setting LiveKeyPoses {(Plugin.LiveKeyPoses.Value ? $"on, strength {Plugin.LiveKeyPosesIntensity.Value:0.##}" : "off")}; each Kelvin's notepad level multiplies it)");
                    }
                } catch (Exception ex) {
                    Plugin.Logger.LogError($"Key poses not loaded, his animations play as recorded: {ex}");
                }
                return _keyPoses;
            }
        }

        /// <summary>
        /// Builds the move's key entries on first use: one for a clip, one per bank move otherwise,
        /// looked up by "clip:", "cannibal:" or the move id. Entries stay null when no key poses
        /// are loaded.
        /// </summary>
        static KeyPoses.Entry KeyOf(Playing p, int index) {
            if (p.Keys == null) {
                var poses = KeyPosesData;
                var count = p.Clip != null || p.CannibalClip != null ? 1 : p.Moves.Count;
                p.Keys = new KeyPoses.Entry[count];
                for (var k = 0; poses != null && k < count; k++)
                    p.Keys[k] = poses.Of(p.Clip != null ? "clip:" + p.Clip.name
                        : p.CannibalClip != null ? "cannibal:" + p.CannibalClip.name : p.Moves[k].Id);
            }
            return index < p.Keys.Length ? p.Keys[index] : null;
        }

        /// <summary>
        /// The key-pose strength for this Kelvin: 0 with LiveKeyPoses off, else the intensity times
        /// his notepad level's share, snapped to the shape tiers.
        /// </summary>
        internal static float KeyTier(VailActor kelvin) =>
            KeyTiers.Snap(!Plugin.LiveKeyPoses.Value ? 0f : Plugin.LiveKeyPosesIntensity.Value *
                LiveLevels.Share(LiveBody.LevelOf(kelvin, (int)LiveLayer.KeyPoses), Plugin.LiveNotepadSoftShare.Value, Plugin.LiveNotepadStrongShare.Value),
                Plugin.Shapes?.Tiers);

        /// <summary>
        /// Strikes at a grounded enemy get no key poses.
        /// </summary>
        static float KeyStrength(Playing p) =>
            p.Strike == null || p.Strike.When != StrikeWhen.Ground ? KeyTier(p.Kelvin) : 0f;

        /// <summary>
        /// For clip moves, which pose the bones directly. It reads the bones back into rig-relative
        /// Rotations, pushes the key pose, and writes every bone again. It does nothing at zero
        /// strength or where the key has no weight.
        /// </summary>
        static void KeyPoseOnBones(Playing p, float t, float w) {
            var key = KeyOf(p, 0);
            var strength = key != null ? KeyStrength(p) * w : 0f;
            if (strength <= 0f || KeyPoses.Weight(key, t) <= 0f) return;
            var rig = p.Rig.rotation;
            var toRig = Quaternion.Inverse(rig);
            for (var b = 0; b < p.Bones.Length; b++) {
                var local = toRig * p.Bones[b].rotation;
                p.Rotations[4 * b] = local.x;
                p.Rotations[4 * b + 1] = local.y;
                p.Rotations[4 * b + 2] = local.z;
                p.Rotations[4 * b + 3] = local.w;
            }
            KeyPoses.Push(key, t, strength, p.Rotations);
            for (var b = 0; b < p.Bones.Length; b++)
                p.Bones[b].rotation = rig * new Quaternion(p.Rotations[4 * b], p.Rotations[4 * b + 1], p.Rotations[4 * b + 2], p.Rotations[4 * b + 3]);
        }

        /// <summary>
        /// Queues a move for him and returns whether it was queued. His current move is stopped
        /// before any check that can still fail, so a failed Play also ends his old move.
        /// </summary>
        internal static bool Play(VailActor kelvin, IReadOnlyList<string> moveIds, float delay, VailActor target = null,
            MoveTable.Strike strike = null, float damage = 0f, bool remote = false, bool reaction = false, bool down = false,
            bool mirrored = false) {
            var bank = Bank;
            if (bank == null || kelvin == null) return false;
            if (kelvin._animator == null) {
                ModLog.Trace(ActionLog.Who(kelvin) + ": no animator, move " + string.Join(" + ", moveIds) + " not played");
                return false;
            }
            Stop(kelvin);
            // Defences and strikes at a grounded enemy carry no blows.
            var noHits = strike != null && (strike.When == StrikeWhen.Defend || strike.When == StrikeWhen.Down);
            var clip = strike != null && strike.Clip != null ? GameClip(strike.Clip) : null;
            var cannibal = strike != null && strike.Kind == ClipKind.Cannibal;
            var playerClip = cannibal ? null : clip;
            var cannibalClip = cannibal ? clip : null;
            // Mirroring needs a bank move or cannibal clip and a built Mirrorer; a player clip is
            // never mirrored.
            mirrored &= playerClip == null && Mirrorer != null;
            if (strike != null && strike.Clip != null && clip == null) {
                ModLog.Once("clip " + strike.Clip, "Clip '" + strike.Clip + "' is not loaded in this game: strike skipped (logged once; it plays once the game loads it)", BepInEx.Logging.LogLevel.Warning);
                return false;
            }
            var moves = new List<MoveBank.Move>();
            if (clip == null)
                foreach (var id in moveIds) {
                    if (bank.Moves.TryGetValue(id, out var found)) moves.Add(found);
                    else ModLog.Once("move " + id, "Move '" + id + "' is not in the moves shipped with this version: skipped (logged once)", BepInEx.Logging.LogLevel.Warning);
                }
            if (moves.Count == 0 && clip == null) return false;
            var rig = kelvin._animator.transform;
            HumanRetarget.Know(rig);
            var bones = BonesOf(kelvin, rig);
            if (bones == null) return false;
            var total = 0f;
            var cues = new List<StrikeSounds.Cue>();
            var hits = new List<float>();
            var kit = MoveSounds.Kit(kelvin);
            foreach (var move in moves) {
                if (kit.Count > 0 && Plugin.SoundKinds.Contains(move.Kind))
                    StrikeSounds.AddCues(cues, total, move.Impacts, kit, Plugin.SoundLeadSeconds.Value,
                        mirrored ? Mirrorer.Other(move.StrikeBone) : move.StrikeBone);
                // Hit times add up across the chain. For example, moves of 0.5 s and 0.7 s with
                // impacts at 0.3 and 0.2 give hits at 0.3 and 0.7.
                if (target != null && !noHits) foreach (var impact in move.Impacts) hits.Add(total + impact);
                total += move.Duration;
            }
            if (clip != null) {
                // Clip hit shares are counted from the start share. For example, a 2 s clip with
                // StartShare 0.1 and a hit share of 0.4 hits at 0.6 s.
                total = clip.length * (strike.EndShare - strike.StartShare);
                var shares = strike.SharesFor(clip.name);
                var times = new float[shares.Length];
                for (var k = 0; k < times.Length; k++) times[k] = (shares[k] - strike.StartShare) * clip.length;
                if (target != null && !noHits) hits.AddRange(times);
                var limb = strike.LimbBone ?? RightHand;
                if (mirrored) limb = StrikeMirror.OtherName(limb);
                // Cannibal strikes sound as a kick when the limb is a foot and as a punch
                // otherwise; player clips sound as a weapon swing.
                var kind = cannibal ? limb.EndsWith("Foot") ? "kick" : "punch" : WeaponSoundKind;
                if (kit.Count > 0 && !noHits && strike.From != DamageSource.Shot && Plugin.SoundKinds.Contains(kind))
                    StrikeSounds.AddCues(cues, 0f, times, kit, Plugin.SoundLeadSeconds.Value, Math.Max(0, Bone(limb)));
            }
            // Sorted so PoseMoves can consume cues and hits in order with one index each.
            cues.Sort((a, b) => a.Time.CompareTo(b.Time));
            hits.Sort();
            Now.Add(new Playing {
                Kelvin = kelvin, Rig = rig, Hips = bones[0], Bones = bones, From = new Quaternion[bones.Length],
                Rotations = new float[4 * bones.Length], Moves = moves, Start = Time.time + delay, StandY = -1f,
                Total = total, Cues = cues, Target = target, Hits = hits,
                Strike = target != null ? strike : null, Damage = target != null ? damage : 0f,
                Clip = playerClip, CannibalClip = cannibalClip,
                ClipFrom = clip != null ? clip.length * strike.StartShare : 0f,
                RigBones = playerClip != null ? RigBones(kelvin, rig) : null,
                Remote = remote, Reaction = reaction, Down = down, BodyYaw0 = kelvin.transform.eulerAngles.y,
                EvadeT = EvadeTime(strike, total), Mirrored = mirrored
            });
            // For a blow that is not a shot, the smoother fades in toward the first hit, which
            // lies delay plus the first hit time ahead.
            if (target != null && !noHits && hits.Count > 0 && strike != null && strike.From != DamageSource.Shot)
                PoseSmoother.Mark(kelvin, KeyTiers.StartFade(Plugin.TransitionSeconds.Value, delay + hits[0],
                    Plugin.HitWindowSeconds.Value * 0.5f, StartFadeFrame));
            OwnSteps.Stop(kelvin, strike?.Name ?? "a move");
            var playing = Now[Now.Count - 1];
            ShownMeter.Begin(kelvin, playing,
                playerClip != null ? playerClip.name : cannibalClip != null ? cannibalClip.name : string.Join("+", moveIds),
                strike?.Name ?? (reaction ? "reaction" : down ? "on the ground" : "demo"), mirrored);
            if (target != null && !remote) FightDriver.StopRun(kelvin);
            PoseSmoother.Watch(kelvin, bones);
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} plays {(playerClip != null ? "the player's clip " + playerClip.name : cannibalClip != null ? "the cannibals' clip " + cannibalClip.name : string.Join(" + ", moveIds))}{(mirrored ? " on his other side" : "")} ({total:0.00} s, {cues.Count} sounds{(target != null ? $", {hits.Count} blows at {ActionLog.Who(target)}" : "")}) in {delay:0.0} s");
            return true;
        }

        /// <summary>
        /// How far into a block or dodge the blow is met. For example, an EvadeShare of 0.4 on a
        /// 1.5 s defence gives 0.6 s; every other move gives 0.
        /// </summary>
        internal static float EvadeTime(MoveTable.Strike strike, float total) {
            if (strike == null || strike.When != StrikeWhen.Defend
                || strike.Effect != StrikeEffect.Block && strike.Effect != StrikeEffect.Dodge) return 0f;
            return strike.EvadeShare * total;
        }

        /// <summary>
        /// Tells his defence against this enemy when the blow will come, while its clock is still
        /// before the evade point.
        /// </summary>
        internal static void BlowComes(VailActor kelvin, VailActor enemy, float at) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer && p.EvadeT > 0f && p.Target != null
                    && p.Target.Pointer == enemy.Pointer && p.Clock < p.EvadeT) p.BlowAt = at;
        }

        /// <summary>
        /// The same for every defence against this enemy, with the blow due now.
        /// </summary>
        internal static void BlowNow(VailActor enemy) {
            foreach (var p in Now)
                if (p.EvadeT > 0f && p.Target != null && p.Target.Pointer == enemy.Pointer && p.Clock < p.EvadeT) p.BlowAt = Time.time;
        }

        /// <summary>
        /// The enemy's blade is off: every defence against it stops waiting for the blow, so its
        /// clock runs at the game's pace again, and the blow counts as passed.
        /// </summary>
        internal static void EndHolds(VailActor enemy) {
            // A defence waits only while BlowAt is set; -1 lets it run freely.
            foreach (var p in Now)
                if (p.EvadeT > 0f && p.Target != null && p.Target.Pointer == enemy.Pointer) { p.BlowAt = -1f; p.BlowPassed = true; }
        }

        /// <summary>
        /// True once the blow against his defence has passed, for his own host-side defence that is
        /// neither a reaction nor on the ground.
        /// </summary>
        internal static bool DefencePassed(VailActor kelvin) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer)
                    return p.BlowPassed && !p.Reaction && !p.Down && !p.Remote && p.Strike != null
                        && p.Strike.When == StrikeWhen.Defend && p.Strike.Effect != StrikeEffect.None;
            return false;
        }

        /// <summary>
        /// For a bank strike, its forward travel up to the first impact times his standing hips
        /// height, never negative. A cannibal clip uses the table's lunge.
        /// </summary>
        internal static float OwnStep(VailActor kelvin, MoveTable.Strike strike) {
            if (strike.Kind == ClipKind.Cannibal) return strike.LungeMeters;
            var bank = Bank;
            if (bank == null || strike.Clip != null || strike.Parts.Length == 0
                || !bank.Moves.TryGetValue(strike.Parts[0], out var move) || move.Impacts.Length == 0) return 0f;
            MoveBank.SampleTravel(move, move.Impacts[0], out _, out var forward);
            return Math.Max(0f, forward) * CannibalSteps.StandHips(kelvin);
        }

        /// <summary>
        /// Returns his hidden rig copy, rebuilding it when it is missing or any of his bones was
        /// destroyed. Each copy transform takes its bone's name, so clips sampled on the root pose
        /// it as they would his rig.
        /// </summary>
        static Mirror RigBones(VailActor kelvin, Transform rig) {
            if (RigBonesOf.TryGetValue(kelvin.Pointer, out var m) && m.Root != null
                && Array.TrueForAll(m.Bones, b => b != null)) return m;
            if (m != null && m.Root != null) UnityEngine.Object.Destroy(m.Root);
            var all = rig.GetComponentsInChildren<Transform>(true);
            m = new Mirror {
                Bones = new Transform[all.Length], Copy = new Transform[all.Length],
                Root = new GameObject(MirrorName), Legs = new bool[all.Length]
            };
            // Hidden from the hierarchy; the Animator component is there for SampleAnimation.
            m.Root.hideFlags = HideFlags.HideInHierarchy;
            m.Root.AddComponent<Animator>();
            var index = new Dictionary<nint, int>();
            for (var b = 0; b < all.Length; b++) {
                var bone = all[b];
                m.Bones[b] = bone;
                index[bone.Pointer] = b;
                // Index 0 is the rig itself, and the copy's root stands in for it.
                if (b == 0) { m.Copy[0] = m.Root.transform; continue; }
                // Parents come before their children in this list, so the parent's index is
                // already known.
                var parent = index[bone.parent.Pointer];
                // Legs marks Hips, every UpLeg and everything under the UpLegs (the spine hangs
                // under the hips too, and is not a leg). Those bones keep the animator's pose when
                // a player clip plays.
                m.Legs[b] = bone.name == "Hips" || bone.name.EndsWith("UpLeg") || (m.Legs[parent] && all[parent].name != "Hips");
                // The copy's right hand is moved under the twist bone's parent, matching the
                // player's rig, so player clips pose it correctly. ApplyClip and GripAll fold the
                // twist in and out.
                if (bone.name == RightHand && bone.parent.name == HandTwist) {
                    m.Hand = b;
                    m.Twist = parent;
                    parent = index[bone.parent.parent.Pointer];
                }
                var copy = new GameObject(bone.name).transform;
                copy.SetParent(m.Copy[parent], false);
                m.Copy[b] = copy;
            }
            RigBonesOf[kelvin.Pointer] = m;
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)}: player-clip rig copy built, {all.Length} bones, right hand {(m.Hand >= 0 ? "moved under the forearm twist like the player's" : "not found")}");
            return m;
        }

        /// <summary>
        /// Clears everything kept for a Kelvin: his move, the other layers' state, his rig copy and
        /// his bone cache.
        /// </summary>
        internal static void Forget(VailActor kelvin) {
            Stop(kelvin);
            PoseSmoother.Forget(kelvin);
            BodyPose.Forget(kelvin);
            LiveBody.Forget(kelvin);
            ParryPose.Forget(kelvin);
            if (RigBonesOf.TryGetValue(kelvin.Pointer, out var m) && m.Root != null) UnityEngine.Object.Destroy(m.Root);
            RigBonesOf.Remove(kelvin.Pointer);
            BonesFound.Remove(kelvin.Pointer);
        }

        /// <summary>
        /// Finds the bank's bones under his rig by path. A cached list is reused while its length
        /// matches and every bone is still under the same root. One missing bone fails the whole
        /// lookup.
        /// </summary>
        internal static Transform[] BonesOf(VailActor kelvin, Transform rig) {
            var bank = Bank;
            if (bank == null || rig == null) return null;
            if (BonesFound.TryGetValue(kelvin.Pointer, out var found) && found.Length == bank.BonePaths.Length
                && Array.TrueForAll(found, b => b != null && b.root == rig.root)) return found;
            var bones = new Transform[bank.BonePaths.Length];
            for (var b = 0; b < bones.Length; b++) {
                bones[b] = rig.Find(bank.BonePaths[b]);
                if (bones[b] == null) {
                    ModLog.Once("bone " + kelvin.name + bank.BonePaths[b], kelvin.name + ": bone " + bank.BonePaths[b] + " not found, moves not played (logged once)", BepInEx.Logging.LogLevel.Warning);
                    return null;
                }
            }
            BonesFound[kelvin.Pointer] = bones;
            return bones;
        }

        /// <summary>
        /// How far his feet may leave the ground: the move's hips share above 1 times his standing
        /// hips. For example, 1.2 at 0.9 m gives 0.18 m.
        /// </summary>
        internal static float AirAllowed(VailActor kelvin) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer)
                    return Math.Max(0f, p.HipsShare - 1f) * CannibalSteps.StandHips(kelvin);
            return 0f;
        }

        internal static bool Plays(VailActor kelvin, MoveTable.Strike strike) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer && ReferenceEquals(p.Strike, strike)) return true;
            return false;
        }

        internal static bool PlaysMirrored(VailActor kelvin) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer) return p.Mirrored;
            return false;
        }

        /// <summary>
        /// Stores where his current move sits in a combo, read when a blow lands to decide a combo
        /// ender.
        /// </summary>
        internal static void MarkChain(VailActor kelvin, bool inChain, int left) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer) { p.InChain = inChain; p.ChainLeft = left; }
        }

        /// <summary>
        /// A diagnostic text of the hips height his move asks for, empty until WritePose has run.
        /// </summary>
        internal static string HipsAsked(VailActor kelvin) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer && p.HipsWritten)
                    return $"; the move asks {p.HipsShare:0.00} of his standing hips ({p.StandY:0.00} m local, {(p.CannibalClip != null ? CannibalPose.RetargetName : "capture")}), weight {p.LastW:0.00} over his animator's {p.AnimatorHipsY:0.00} m local";
            return "";
        }

        /// <summary>
        /// His hips height above his feet from the move, or -1 when no move has written it.
        /// </summary>
        internal static float ClipHips(VailActor kelvin) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer && p.HipsWritten) return p.ClipHipsY;
            return -1f;
        }

        /// <summary>
        /// True while a host-side move of his plays.
        /// </summary>
        internal static bool OwnsBody(VailActor kelvin) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer && !p.Remote) return true;
            return false;
        }

        /// <summary>
        /// Adds distance the game's mover tried to move him during his move, reported by AuditEnd.
        /// </summary>
        internal static void MoverRefused(VailActor kelvin, float metres) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer && !p.Remote) p.Refused += metres;
        }

        /// <summary>
        /// The strike's backward travel in standing-hips units, cached by move name. For example, a
        /// total forward of -0.3 gives 0.3, and forward travel gives 0. A cannibal clip returns 0
        /// without caching while it or the pose sampler is unavailable.
        /// </summary>
        internal static float BackShare(MoveTable.Strike strike) {
            if (_backShare.TryGetValue(strike.Move, out var share)) return share;
            var forward = 0f;
            if (strike.Clip != null) {
                var clip = GameClip(strike.Clip);
                if (strike.Kind != ClipKind.Cannibal || clip == null || !CannibalPose.Ready || Bank == null) return 0f;
                if (_backRotations == null) _backRotations = new float[4 * _bank.BonePaths.Length];
                var facing = CannibalPose.Facing(clip, out var start);
                CannibalPose.Sample(clip, clip.length * strike.EndShare, facing, start, _bank.BonePaths, _backRotations, out _, out forward);
            } else if (Bank != null) {
                foreach (var part in strike.Parts)
                    if (_bank.Moves.TryGetValue(part, out var move)) {
                        MoveBank.SampleTravel(move, move.Duration, out _, out var z);
                        forward += z;
                    }
            }
            share = Math.Max(0f, -forward);
            _backShare[strike.Move] = share;
            return share;
        }

        /// <summary>
        /// With strikesOnly, only moves aimed at a target count.
        /// </summary>
        internal static bool IsPlaying(VailActor kelvin, bool strikesOnly = false) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer && (!strikesOnly || p.Target != null)) return true;
            return false;
        }

        /// <summary>
        /// True while he plays a reaction or a down move.
        /// </summary>
        internal static bool FeetFree(VailActor kelvin) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer && (p.Reaction || p.Down)) return true;
            return false;
        }

        /// <summary>
        /// The name of the move he plays now, or null when none plays: each caller says nothing
        /// in its own words. PlayingName is the same with "none".
        /// </summary>
        internal static string NowName(VailActor kelvin) {
            // Names by strike, else by the first bank move, else by clip name, else "?".
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer)
                    return p.Strike?.Name ?? (p.Moves == null || p.Moves.Count <= 0
                        ? p.CannibalClip?.name ?? p.Clip?.name ?? "?" : p.Moves[0].Id);
            return null;
        }

        internal static string PlayingName(VailActor kelvin) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer)
                    return p.Strike?.Name ?? (p.Moves == null || p.Moves.Count <= 0
                        ? p.CannibalClip?.name ?? p.Clip?.name ?? "?" : p.Moves[0].Id);
            return "none";
        }

        /// <summary>
        /// Marks the smoother, then drops his entries and any whose Kelvin was destroyed.
        /// </summary>
        internal static void Stop(VailActor kelvin) {
            PoseSmoother.Mark(kelvin);
            for (var i = Now.Count - 1; i >= 0; i--)
                if (Now[i].Kelvin == null || Now[i].Kelvin.Pointer == kelvin.Pointer) Remove(i);
        }

        /// <summary>
        /// Each cleanup runs in its own try, so one failure neither skips the others nor keeps the
        /// entry in Now.
        /// </summary>
        static void Remove(int index) {
            try { EndHit(Now[index]); }
            catch (Exception ex) { Plugin.Logger.LogError($"Kelvin's hitbox not put back: {ex}"); }
            try { FinishTravel(Now[index]); }
            catch (Exception ex) { Plugin.Logger.LogError($"Kelvin's step not handed to his body: {ex.Message}"); }
            try { FinishTurn(Now[index]); }
            catch (Exception ex) { Plugin.Logger.LogError($"Kelvin's turn not handed to his body: {ex.Message}"); }
            Unstretch(Now[index]);
            AuditEnd(Now[index]);
            ShownMeter.End(Now[index].Kelvin, Now[index]);
            var p = Now[index];
            var limit = Plugin.BodyFromRootLogMeters.Value;
            if (limit >= 0f && p.MaxGap > limit && p.Kelvin != null) {
                var name = p.Strike?.Name ?? (p.Moves == null || p.Moves.Count <= 0
                    ? p.CannibalClip?.name ?? p.Clip?.name ?? "?" : p.Moves[0].Id);
                Plugin.Logger.LogWarning($"{ActionLog.Who(p.Kelvin)}: body away from root up to {p.MaxGap:0.00} m during {name} ({(p.Remote ? "guest, before its bound" : "host")}; BodyFromRootLogMeters {limit:0.0})");
            }
            if (ModLog.Full && p.Cues.Count > 0 && p.Kelvin != null)
                ModLog.Trace($"{ActionLog.Who(p.Kelvin)}'s swing sounds: {p.SoundsPlayed} of {p.NextCue} played ({p.Cues.Count - p.NextCue} not due: the move was cut first; {p.Cues[0].Path})");
            Now.RemoveAt(index);
        }

        /// <summary>
        /// Hands a finished reaction's whole clip turn to his body, host-side only.
        /// </summary>
        static void FinishTurn(Playing p) {
            if (p.Reaction && !p.Remote && p.Kelvin != null && p.ClipTurn != 0f) SetYaw(p, p.BodyYaw0 + p.ClipTurn);
            p.ClipTurn = 0f;
        }

        static void SetYaw(Playing p, float yaw) =>
            HandOver(p, p.Kelvin.transform.position, Quaternion.Euler(0f, yaw, 0f));

        /// <summary>
        /// Moves his root while the hips keep their world pose, so the body does not jump. It then
        /// tells the step keepers of the flat shift and rebases the smoother by the turn.
        /// </summary>
        static void HandOver(Playing p, Vector3 next, Quaternion rotation) {
            var body = p.Kelvin.transform;
            var turn = rotation * Quaternion.Inverse(body.rotation);
            var shift = next - body.position;
            var hipsAt = p.Hips != null ? p.Hips.position : Vector3.zero;
            var hipsTurn = p.Hips != null ? p.Hips.rotation : Quaternion.identity;
            p.Kelvin.SetPositionAndRotation(next, rotation, false);
            if (p.Hips != null) p.Hips.SetPositionAndRotation(hipsAt, hipsTurn);
            shift.y = 0f;
            CannibalSteps.HandedOver(p.Kelvin, shift);
            FightDriver.HandedOver(p.Kelvin, shift);
            PoseSmoother.Rebase(p.Kelvin, turn);
        }

        /// <summary>
        /// Only for remote copies or dying Kelvins. A picked ground clip restarts the same entry
        /// from its own time zero, with travel and turn reset. It returns false when no clip is
        /// found.
        /// </summary>
        static bool Chain(Playing p) {
            if (!p.Remote && !p.Kelvin.IsDying()) return false;
            var name = FightDriver.Pick(Plugin.DownGroundClips.Value);
            var clip = name != null ? GameClip(name) : null;
            if (clip == null) return false;
            FinishTravel(p);
            FinishTurn(p);
            p.CannibalClip = clip;
            p.CannibalFacingSet = false;
            p.Chained = true;
            p.Start = Time.time;
            p.Clock = -1f;
            p.Total = clip.length;
            p.BodyYaw0 = p.Kelvin.transform.eulerAngles.y;
            p.FullOffset = p.RootDone = Vector3.zero;
            p.HasTravelFrom = false;
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(p.Kelvin)} lies on: {name} ({clip.length:0.0} s)");
            return true;
        }

        /// <summary>
        /// Clears the hips offset; RootDone is left as it is.
        /// </summary>
        static void FinishTravel(Playing p) {
            p.HipsOffset = Vector3.zero;
        }

        /// <summary>
        /// Sets his guard for a style. A cannibal stance clip is kept for StanceClip, and the bank
        /// stance move drives the Guarding entry.
        /// </summary>
        internal static void Stance(VailActor kelvin, string style) {
            if (kelvin == null) return;
            var stance = style != null ? Plugin.Strikes.PickStance(style) : null;
            var clip = stance != null && stance.Kind == ClipKind.Cannibal ? stance.Clip : null;
            if (clip != null) StanceClips[kelvin.Pointer] = clip;
            else StanceClips.Remove(kelvin.Pointer);
            if (clip != null && ModLog.Changed(kelvin.GetInstanceID(), "clip stance", clip.GetHashCode()) && ModLog.Full)
                ModLog.Trace($"{ActionLog.Who(kelvin)} takes his style's guard from a game clip: {stance.Name} ({clip}; the cannibals' stance while it is not loaded)");
            Guarding guard = null;
            foreach (var g in Guards) if (g.Kelvin != null && g.Kelvin.Pointer == kelvin.Pointer) { guard = g; break; }
            var bank = Bank;
            MoveBank.Move move = null;
            // With no stance, blending off, no bank or a missing stance move, an existing guard is
            // lowered and fades out in ApplyGuards.
            if (stance == null || !(Plugin.StanceBlendSeconds.Value > 0f) || bank == null
                || !bank.Moves.TryGetValue(stance.Parts[0], out move)) {
                if (guard != null) guard.Target = 0f;
                return;
            }
            if (guard == null) {
                if (kelvin._animator == null) return;
                var rig = kelvin._animator.transform;
                var bones = BonesOf(kelvin, rig);
                if (bones == null) return;
                guard = new Guarding { Kelvin = kelvin, Rig = rig, Bones = bones };
                Guards.Add(guard);
                if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} raises his guard: {stance.Name} ({stance.Move})");
            }
            guard.Move = move;
            // The held frame, for example a GuardShare of 0.5 on a 1.2 s move gives 0.6 s.
            guard.At = stance.GuardShare * move.Duration;
            guard.Target = 1f;
            // Step moves are rebuilt only when the style changes.
            if (guard.StepsOf != style) {
                guard.StepsOf = style;
                guard.Steps = StepMoves(style, bank);
            }
        }

        internal static string StanceClip(VailActor kelvin) =>
            kelvin != null && StanceClips.TryGetValue(kelvin.Pointer, out var clip) ? clip : null;

        /// <summary>
        /// Keeps each step move that is in the bank and travels; any other is logged once and left
        /// out.
        /// </summary>
        static MoveBank.Move[] StepMoves(string style, MoveBank bank) {
            var steps = new List<MoveBank.Move>();
            foreach (var step in Plugin.Strikes.PickSteps(style)) {
                if (bank.Moves.TryGetValue(step.Parts[0], out var move) && move.Travels) steps.Add(move);
                else ModLog.Once("guard-step-missing-" + step.Move, $"Guard step '{step.Move}' ({style}) is not in the moves file or carries him nowhere: left out", BepInEx.Logging.LogLevel.Warning);
            }
            return steps.ToArray();
        }

        internal static MoveBank.Move[] GuardSteps(VailActor kelvin) {
            if (kelvin == null) return null;
            foreach (var g in Guards)
                if (g.Kelvin != null && g.Kelvin.Pointer == kelvin.Pointer) return g.Target > 0f ? g.Steps : null;
            return null;
        }

        /// <summary>
        /// Samples a looping move at the current time and, near the loop's seam, slerps from the
        /// tail sample into the new one so the wrap does not pop. It returns the hips share mixed
        /// the same way.
        /// </summary>
        internal static float SampleLoop(MoveBank.Move move, float[] rotations) {
            MoveBank.LoopAt(Time.time, move.Duration, Plugin.StanceBlendSeconds.Value, out var at, out var tail, out var mix);
            var hips = _bank.Sample(move, at, rotations);
            if (mix >= 1f) return hips;
            if (_loopTail.Length != rotations.Length) _loopTail = new float[rotations.Length];
            var tailHips = _bank.Sample(move, tail, _loopTail);
            for (var f = 0; f + 3 < rotations.Length; f += 4) {
                var mixed = Quaternion.Slerp(new Quaternion(_loopTail[f], _loopTail[f + 1], _loopTail[f + 2], _loopTail[f + 3]),
                    new Quaternion(rotations[f], rotations[f + 1], rotations[f + 2], rotations[f + 3]), mix);
                rotations[f] = mixed.x;
                rotations[f + 1] = mixed.y;
                rotations[f + 2] = mixed.z;
                rotations[f + 3] = mixed.w;
            }
            return Mathf.Lerp(tailHips, hips, mix);
        }

        static bool Guarded(VailActor kelvin) {
            foreach (var g in Guards)
                if (g.Kelvin != null && g.Kelvin.Pointer == kelvin.Pointer) return g.Target > 0f;
            return false;
        }

        /// <summary>
        /// Blows that use the strike curve: aimed strikes with hits that are not shots, defences or
        /// strikes at a grounded enemy.
        /// </summary>
        static bool Curved(Playing p) =>
            p.Strike != null && p.Hits.Count > 0 && p.Strike.From != DamageSource.Shot
            && p.Strike.When != StrikeWhen.Defend && p.Strike.When != StrikeWhen.Down;

        /// <summary>
        /// Measures each blow as its time passes: how far the limb tip is from the aim, and whether
        /// the aim is within the limb's length plus ContactMaxMeters. It only logs and meters; it
        /// changes nothing.
        /// </summary>
        static void Landing(Playing p, float t) {
            while (p.MeasuredHit < p.Hits.Count && p.Hits[p.MeasuredHit] <= t) {
                var blow = ++p.MeasuredHit;
                if (!Curved(p) || p.Target == null || p.Target.IsDead()) continue;
                var (root, mid, end) = Chain(p, t);
                if (root == null) continue;
                var limb = end ?? mid;
                var aim = AimPoint(p, limb.position);
                var off = Vector3.Distance(limb.position, aim);
                // The limb's length is the sum of its segment lengths.
                var length = Vector3.Distance(root.position, mid.position) + (end != null ? Vector3.Distance(mid.position, end.position) : 0f);
                var reach = Vector3.Distance(root.position, aim);
                var inReach = reach <= length + Plugin.ContactMaxMeters.Value;
                if (inReach) ShownMeter.Landed(p.Kelvin, off);
                if (ModLog.Full)
                    ModLog.Trace($"{ActionLog.Who(p.Kelvin)}'s blow {blow} of {p.Strike.Name} lands {off:0.00} m from the aimed part ({p.Strike.Target}) of {ActionLog.Who(p.Target)} at key-pose tier {KeyTier(p.Kelvin):0.#}"
                        + (inReach ? "" : $", out of the limb's reach ({reach:0.00} m from its root, limb {length:0.00} m)"));
                if (inReach && off > Plugin.ContactMaxMeters.Value)
                    Plugin.Logger.LogWarning($"{ActionLog.Who(p.Kelvin)}'s blow {blow} of {p.Strike.Name} landed {off:0.00} m from the aimed part within the limb's reach (most {Plugin.ContactMaxMeters.Value:0.00} m)");
            }
        }

        /// <summary>
        /// Adds up horizontal movement since LastWritten, ignoring under 0.1 mm, as movement by
        /// another writer.
        /// </summary>
        static void Audit(Playing p) {
            if (!p.HasWritten || p.Kelvin == null) return;
            var moved = p.Kelvin.transform.position - p.LastWritten;
            moved.y = 0f;
            var metres = moved.magnitude;
            if (metres < 0.0001f) return;
            p.Other += metres;
            if (metres > p.OtherMax) p.OtherMax = metres;
        }

        /// <summary>
        /// Moves LastWritten along with a known shift, so Audit does not count it as another
        /// writer's.
        /// </summary>
        internal static void Shifted(VailActor kelvin, Vector3 shift) {
            foreach (var p in Now)
                if (p.Kelvin != null && p.Kelvin.Pointer == kelvin.Pointer && p.HasWritten) p.LastWritten += shift;
        }

        /// <summary>
        /// Host strikes only: a warning at 5 cm or more from others, a trace below, and a trace for
        /// mover distance given back.
        /// </summary>
        static void AuditEnd(Playing p) {
            if (p.Remote || p.Kelvin == null || p.Strike == null) return;
            if (p.Other >= StrikeOtherMeters)
                Plugin.Logger.LogWarning($"{ActionLog.Who(p.Kelvin)} was moved {p.Other:0.00} m by another writer during his strike {p.Strike.Name} (largest {p.OtherMax:0.00} m in one frame; {p.Refused:0.00} m of the game's mover given back)");
            else if (p.Other > 0f)
                ModLog.Trace($"{ActionLog.Who(p.Kelvin)}'s strike {p.Strike.Name}: moved {p.Other:0.000} m by another writer");
            if (p.Refused >= StrikeOtherMeters)
                ModLog.Trace($"{ActionLog.Who(p.Kelvin)}'s strike {p.Strike.Name}: the game's mover moved him {p.Refused:0.00} m under it, given back (one owner of his body)");
        }

        /// <summary>
        /// For standing strikes with the default damage source and a height table, it aims at a
        /// height above his feet: the table entry for the current blow times his standing hips. For
        /// example, heights 0.9 and 1.1 with NextHit 2 and 1 m hips aim 1.1 m up. Otherwise it aims
        /// at the strike's target part.
        /// </summary>
        static Vector3 AimPoint(Playing p, Vector3 from) {
            var strike = p.Strike;
            var heights = strike?.HeightsAt(KeyTier(p.Kelvin));
            if (strike != null && strike.From == default(DamageSource) && heights.Length != 0
                && (strike.When == StrikeWhen.Standing || strike.When == default(StrikeWhen))) {
                var stand = CannibalSteps.StandHips(p.Kelvin);
                if (stand > 0f)
                    return StrikeAim.PointAt(p.Target, from,
                        p.Kelvin.transform.position.y + heights[Math.Min(Math.Max(0, p.NextHit - 1), heights.Length - 1)] * stand);
            }
            return StrikeAim.PointOn(p.Target, from, strike != null ? strike.Target : default(StrikeTarget));
        }

        /// <summary>
        /// True when the striking bone's name ends in Foot, Leg or ToeBase.
        /// </summary>
        static bool LegBlow(Playing p, float t) {
            string limb;
            if (p.Clip != null || p.CannibalClip != null) limb = p.Strike?.LimbBone;
            else {
                var move = p.Moves[0];
                var at = t;
                foreach (var m in p.Moves) { move = m; if (at <= m.Duration) break; at -= m.Duration; }
                limb = move.StrikeBone >= 0 ? _bank.BonePaths[move.StrikeBone] : null;
            }
            return limb != null && (limb.EndsWith("Foot", StringComparison.Ordinal) || limb.EndsWith("Leg", StringComparison.Ordinal)
                || limb.EndsWith("ToeBase", StringComparison.Ordinal));
        }

        internal static StrikeMirror Mirrorer {
            get {
                // Built once, only after the bank loads; a failed build stays null and is logged
                // once.
                if (_mirror != null || _mirrorTried || Bank == null) return _mirror;
                _mirrorTried = true;
                var names = new string[_bank.BonePaths.Length];
                for (var b = 0; b < names.Length; b++)
                    names[b] = _bank.BonePaths[b].Substring(_bank.BonePaths[b].LastIndexOf('/') + 1);
                _mirror = StrikeMirror.Build(names, Plugin.Shapes.Bind, out var why);
                if (_mirror == null)
                    Plugin.Logger.LogWarning($"Strikes are never played on his other side: {why} in the shipped measures (logged once)");
                return _mirror;
            }
        }

        /// <summary>
        /// Opens a hitbox window half a window before each hit time and closes it when the window
        /// ends or the blow lands. While a window is open, the hitbox follows the limb every frame.
        /// </summary>
        static void Blows(Playing p, float t) {
            if (p.HitOffAt >= 0f && (t >= p.HitOffAt || p.Landed)) EndHit(p);
            if (p.Hitbox != null) PlaceHitbox(p, t);
            var half = Plugin.HitWindowSeconds.Value * 0.5f;
            while (p.NextHit < p.Hits.Count && p.Hits[p.NextHit] - half <= t) {
                p.NextHit++;
                var target = p.Target;
                if (target == null || target.IsDead()) continue;
                // Blows at a downed enemy are skipped unless the strike is meant for the ground.
                if (p.Strike != null && p.Strike.When != StrikeWhen.Ground && IsDown(target)) {
                    ModLog.Trace(ActionLog.Who(p.Kelvin) + ": " + ActionLog.Who(target) + " is on the ground, this blow of this move strikes nothing");
                    continue;
                }
                var kelvin = p.Kelvin;
                // Shots fire instead of opening a hitbox.
                if (p.Strike != null && p.Strike.From == DamageSource.Shot) {
                    LastStruck = target.Pointer;
                    RangedFire.Fire(kelvin, target, p.Strike.Target);
                    continue;
                }
                var away = target.transform.position - kelvin.transform.position;
                away.y = 0f;
                // A horizontal distance over HitReachMeters is a miss, with no window.
                if (away.magnitude > Plugin.HitReachMeters.Value) {
                    if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} misses {ActionLog.Who(target)}: {away.magnitude:0.0} m away");
                    continue;
                }
                // On the first blow his first melee weapon object is borrowed as the hitbox. Its
                // home is saved, and it is detached to world space so PlaceHitbox can set it
                // freely.
                if (p.Hitbox == null) {
                    var weapons = kelvin._meleeWeapons;
                    if (weapons is null || weapons.Count == 0 || weapons[0]._gameObject == null) {
                        ModLog.Once("no hitbox " + kelvin.name, ActionLog.Who(kelvin) + " has no hitbox: his strikes cannot land (logged once)", BepInEx.Logging.LogLevel.Warning);
                        // No hitbox: every later blow of this move is dropped too.
                        p.Hits.Clear();
                        return;
                    }
                    var box = weapons[0]._gameObject.transform;
                    if (!Home.TryGetValue(box.Pointer, out var home) || home.Item1 == null) {
                        if (box.parent == null) {
                            ModLog.Once("hitbox off " + kelvin.name, ActionLog.Who(kelvin) + ": his hitbox is off his body, his blows are skipped while it is (logged once)", BepInEx.Logging.LogLevel.Warning);
                            continue;
                        }
                        Home[box.Pointer] = home = (box.parent, box.localPosition, box.localRotation);
                    }
                    p.HitboxId = weapons[0]._id;
                    p.Hitbox = box;
                    p.HitboxParent = home.Item1;
                    p.HitboxLocalPosition = home.Item2;
                    p.HitboxLocalRotation = home.Item3;
                    p.Hitbox.SetParent(null, true);
                    SetStrikeDamage(p);
                }
                p.Landed = false;
                p.Touched = false;
                p.Strayed = false;
                p.PlayerSaid = false;
                p.DismemberSaid = false;
                PlaceHitbox(p, t);
                p.TargetHealth = target.GetHealth();
                kelvin.SetMeleeWeaponEnabled(p.HitboxId, true, 0);
                // HitOffAt is move time, compared with t in the next frames.
                p.HitOffAt = t + Plugin.HitWindowSeconds.Value;
                LastStruck = target.Pointer;
                p.BlowFrom = away.magnitude;
            }
        }

        /// <summary>
        /// Places the hitbox from the limb tip, the weapon's end when armed, the chest, or a fixed
        /// height above his feet. It sits toward the aim point, no farther than the reach, and a
        /// blow whose aim is within reach counts as touched.
        /// </summary>
        static void PlaceHitbox(Playing p, float t) {
            if (p.Target == null) return;
            var (_, mid, end) = Chain(p, t);
            var limb = end ?? mid;
            var chest = limb == null ? Bone(ChestBone) : -1;
            var from = limb != null ? limb.position
                : chest >= 0 ? p.Bones[chest].position
                : p.Kelvin.transform.position + Vector3.up * Plugin.HitHeightMeters.Value;
            var armed = p.Strike != null && (p.Strike.From == DamageSource.Item || p.Strike.From == DamageSource.ItemHeavy);
            var weaponEnd = from;
            p.FromWeaponEnd = armed && limb != null && WeaponSlot.WeaponEnd(p.Kelvin, out weaponEnd);
            if (p.FromWeaponEnd) from = weaponEnd;
            var toward = AimPoint(p, from) - from;
            var reach = p.FromWeaponEnd ? Plugin.HitboxReachMeters.Value
                : limb != null ? KelvinFights.Logic.Blows.HitboxReach(Plugin.HitboxReachMeters.Value, armed ? WeaponSlot.WeaponLength(p.Kelvin) : 0f)
                : Plugin.BodyStrikeReachMeters.Value;
            p.Reach = reach;
            if (toward.magnitude <= reach) p.Touched = true;
            p.Hitbox.position = from + Vector3.ClampMagnitude(toward, reach);
        }

        /// <summary>
        /// Swaps the weapon's damage for the strike's and registers the blow in Out; EndHit
        /// restores it.
        /// </summary>
        static void SetStrikeDamage(Playing p) {
            p.Melee = p.Hitbox.GetComponent<Sons.Gameplay.MeleeWeapon>();
            if (p.Melee == null) {
                ModLog.Trace(ActionLog.Who(p.Kelvin) + ": hitbox has no MeleeWeapon, the strike hits with his kick's damage");
                return;
            }
            p.MeleeDamage = p.Melee._damage;
            // The strike's damage is used when positive, or always for the default damage source.
            if (p.Strike != null && (p.Damage > 0f || p.Strike.From == default(DamageSource))) p.Melee._damage = p.Damage;
            p.MeleeKey = p.Melee.Pointer;
            Out[p.MeleeKey] = p;
        }

        /// <summary>
        /// Closes the blow's hitbox, the reverse of its opening in Blows and SetStrikeDamage:
        /// switched off, put back on its home parent at its home pose, the weapon's own damage
        /// restored and its Out entry dropped. Safe to call when no hitbox is open.
        /// </summary>
        static void EndHit(Playing p) {
            // Cleared first, so Blows does not close the same blow again.
            p.HitOffAt = -1f;
            if (p.Melee != null) p.Melee._damage = p.MeleeDamage;
            if (p.MeleeKey != 0) Out.Remove(p.MeleeKey);
            p.Melee = null;
            p.MeleeKey = 0;
            if (p.Hitbox == null) return;
            if (p.Kelvin != null) p.Kelvin.SetMeleeWeaponEnabled(p.HitboxId, false, 0);
            p.Hitbox.SetParent(p.HitboxParent, false);
            p.Hitbox.localPosition = p.HitboxLocalPosition;
            p.Hitbox.localRotation = p.HitboxLocalRotation;
            p.Hitbox = null;
            if (ModLog.Full && p.Kelvin != null && p.Target != null)
                ModLog.Trace($"{ActionLog.Who(p.Kelvin)}'s blow {p.NextHit} of {p.Strike?.Name ?? "a move"} " + (p.Landed
                    ? $"landed on {ActionLog.Who(p.Target)}{(p.Impact != null ? ": " + p.Impact : "")}"
                    : p.Touched ? $"reached {ActionLog.Who(p.Target)} but touched nothing of it" : $"fell short of {ActionLog.Who(p.Target)} (reach {p.Reach:0.00} m)")
                    + (p.Strayed ? "; another body in its way was spared" : ""));
            // A blow that closed without landing is a miss: he pauses before his next one.
            if (!p.Landed && p.Kelvin != null && p.Target != null) FightDriver.Missed(p.Kelvin, p.Strike?.Name);
            // The impact text belongs to this blow only.
            p.Impact = null;
        }

        /// <summary>
        /// Finds the open blow that owns this impact data, when its source may not dismember.
        /// </summary>
        static bool BareImpact(MeleeImpactData data, out Playing blow) {
            foreach (var p in Out.Values)
                if (p.ImpactData == data.Pointer && !Situations.MayDismember(p.Strike?.From)) { blow = p; return true; }
            blow = null;
            return false;
        }

        static void SaidUncut(Playing p, string what) {
            if (p.DismemberSaid) return;
            p.DismemberSaid = true;
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(p.Kelvin)}'s bare-hand blow{(p.Target != null ? " on " + ActionLog.Who(p.Target) : "")}: the game's impact carried {what}, taken off (bare hands never cut a limb)");
        }

        /// <summary>
        /// A collider on the Player layer, when that layer exists, or under the local player's
        /// root.
        /// </summary>
        static bool IsPlayer(Collider c) {
            if (_playerLayer == -2) _playerLayer = LayerMask.NameToLayer("Player");
            if (_playerLayer >= 0 && c.gameObject.layer == _playerLayer) return true;
            var player = LocalPlayer.Transform;
            return player != null && c.transform.root == player.root;
        }

        static string PlayerName(Collider c) {
            var player = LocalPlayer.Transform;
            if (player != null && c.transform.root == player.root) return "you (the host or solo player)";
            return "a player ('" + c.transform.root.name + "')";
        }

        /// <summary>
        /// Over all landed blows on this enemy that count as Kelvin's, it returns the largest
        /// damage and whether any is a combo ender.
        /// </summary>
        internal static bool BlowLanding(VailActor on, VailActor source, out float damage, out bool ender) {
            damage = 0f;
            ender = false;
            var found = false;
            if (on == null) return false;
            foreach (var p in Out.Values) {
                if (!p.Landed || p.Target == null || p.Kelvin == null) continue;
                var hasSource = source != null;
                if (!Situations.KelvinsImpact(p.Target.Pointer == on.Pointer, hasSource, hasSource && source.Pointer == p.Kelvin.Pointer)) continue;
                found = true;
                damage = Math.Max(damage, p.Damage);
                ender |= Plugin.ComboEnders.Value && p.Hits != null && Situations.ComboEnder(p.NextHit - 1, p.Hits.Count, p.InChain, p.ChainLeft);
            }
            return found;
        }

        /// <summary>
        /// Stores the game's impact text on each matching landed blow, for EndHit's log.
        /// </summary>
        internal static void ImpactTaken(VailActor on, VailActor source, string what) {
            if (on == null) return;
            foreach (var p in Out.Values)
                if (p.Landed && p.Target != null && p.Kelvin != null
                    && Situations.KelvinsImpact(p.Target.Pointer == on.Pointer, source != null, source != null && source.Pointer == p.Kelvin.Pointer))
                    p.Impact = what;
        }

        [HarmonyPatch(typeof(Sons.Gameplay.MeleeWeapon), "GetNewImpactData")]
        internal static class ImpactFlags {
            /// <summary>
            /// Links the weapon's new impact data to its open blow, so the dismember patches can
            /// find it.
            /// </summary>
            static void Postfix(Sons.Gameplay.MeleeWeapon __instance, MeleeImpactData __result) {
                if (__result is null || Out.Count == 0 || !Out.TryGetValue(__instance.Pointer, out var p)) return;
                p.ImpactData = __result.Pointer;
                if (!p.Landed || !ModLog.Full) return;
                try {
                    p.Impact = $"the game's impact damage {__result.OriginalRawDamage:0.#}, combo ender {__result._isComboEnder}, power {__result._isPowerAttack}";
                } catch (Exception ex) {
                    Plugin.Logger.LogError($"Impact data not read: {ex.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(MeleeImpactData), "get_Dismember")]
        internal static class BareHandsDismember {
            /// <summary>
            /// Removes any cut from a blow whose source may not dismember.
            /// </summary>
            static void Postfix(MeleeImpactData __instance, ref float __result) {
                if (__result <= 0f || Out.Count == 0 || !BareImpact(__instance, out var p)) return;
                SaidUncut(p, $"its cut {__result:0.##}");
                __result = 0f;
            }
        }

        [HarmonyPatch(typeof(MeleeImpactData), "CriticalDismember")]
        internal static class BareHandsCriticalDismember {
            static void Postfix(MeleeImpactData __instance, ref bool __result) {
                if (!__result || Out.Count == 0 || !BareImpact(__instance, out var p)) return;
                SaidUncut(p, "its critical cut");
                __result = false;
            }
        }

        [HarmonyPatch(typeof(Sons.Gameplay.MeleeWeapon), "OnTriggerEnter")]
        internal static class OnlyItsEnemy {
            private static readonly HashSet<string> Seen = new HashSet<string>();

            /// <summary>
            /// A hitbox a playing move opened lets the game's trigger through only onto the move's
            /// target, once per blow, and marks the blow landed. Players go through only with
            /// FriendlyFire on; his own and any other body are refused; the world is left to the
            /// game. __0 is the collider entered, taken by position.
            /// </summary>
            static bool Prefix(Sons.Gameplay.MeleeWeapon __instance, Collider __0) {
                // Returning true lets the game's trigger run; false skips it. A weapon with no
                // open blow is left to the game.
                if (Out.Count == 0 || __0 == null || !Out.TryGetValue(__instance.Pointer, out var p) || p.Target == null || p.Kelvin == null) return true;
                var owner = FightDriver.BodyOwner(__0);
                if (owner == p.Target.GetInstanceID()) {
                    // Its other colliders are refused once the blow has landed, so one blow
                    // hurts once.
                    if (p.Landed) return false;
                    p.Landed = true;
                    // Records the time of a bare-handed landed blow.
                    if (!Situations.MayDismember(p.Strike?.From)) BareHitAt[p.Target.Pointer] = Time.time;
                    MoveSounds.Impact(p.Target, p.Kelvin);
                    GuestView.Impact(p.Kelvin, p.Target);
                    return true;
                }
                // His own body is never hit by his blow.
                if (owner == p.Kelvin.GetInstanceID()) return false;
                // Any other collider is a player, another body, or a plain object, and Situations
                // decides whether it passes through.
                var what = IsPlayer(__0) ? Touched.Player : owner != 0 ? Touched.Enemy : Touched.Object;
                var lets = Situations.LetsImpact(what, Plugin.FriendlyFire.Value);
                // Said once per blow for a player, once per body name for others.
                if (what == Touched.Player && !p.PlayerSaid) {
                    p.PlayerSaid = true;
                    ModLog.Trace($"{ActionLog.Who(p.Kelvin)}'s blow {(lets ? "hits" : "passes through")} {PlayerName(__0)} (FriendlyFire {(lets ? "on" : "off")})");
                }
                if (what == Touched.Enemy) {
                    p.Strayed = true;
                    if (Seen.Add(__0.transform.root.name))
                        ModLog.Trace($"{ActionLog.Who(p.Kelvin)}'s blow passes through '{__0.transform.root.name}', not the enemy it was aimed at (logged once per body)");
                }
                return lets;
            }
        }
    }
}
