using System;
using System.Collections.Generic;
using KelvinFights.Logic;
using Sons.Gameplay.GrabBag;
using Sons.Weapon;
using UnityEngine;

namespace KelvinFights
{
    /// <summary>The drop of Kelvin's body under his pose: the hips lowered
    /// with the legs kept on their feet, and the spine leaned toward the
    /// swing, both settled by a spring, with the kicks and the bob drop
    /// LiveBody adds.</summary>
    internal static class BodyPose
    {
        private sealed class Body
        {
            public Sons.Ai.Vail.VailActor Kelvin;
            public Transform[] Bones;
            /// <summary>
            /// -10 never equals a current frame count, so a new body counts as neither posed nor
            /// shaped this frame.
            /// </summary>
            public int BonesFrame = -10;
            public int ShapedFrame = -10;
            public float Crouch;          // body posture: windup + charge of a held attack
            public float Hips;            // metres of extra hips drop
            public float HipsVel;
            public float Spine;           // degrees of lean toward the swing
            public float SpineVel;
            public float Bounce;          // metres of extra hips drop
            public float BounceVel;
            public float Guard = 1f;      // bob share left in the posed hands, 1 in the open, 0 raised
            public float Down;            // metres the hips are carried down now (PoseSmoother)
        }
        private static readonly Dictionary<IntPtr, Body> Of = new Dictionary<IntPtr, Body>();
        private const float AtRest = 0.0001f;
        private const string SpineBone = "Spine";

        private static Body Get(Sons.Ai.Vail.VailActor kelvin)
        {
            // An entry whose actor now reads as null is replaced, so a reused pointer starts from
            // fresh spring state.
            if (!Of.TryGetValue(kelvin.Pointer, out var b) || b.Kelvin == null)
                Of[kelvin.Pointer] = b = new Body { Kelvin = kelvin };
            return b;
        }

        /// <summary>The body's posture, as the windup and charge phases ask it,
        /// knees and torso alike: 1 is the bob's resting crouch, 0 an upright
        /// wind. True when either changed.</summary>
        internal static bool Set(Sons.Ai.Vail.VailActor kelvin, float guard, float crouch)
        {
            if (kelvin == null) return false;
            var b = Get(kelvin);
            bool moved = Math.Abs(b.Guard - guard) > 0.001f || Math.Abs(b.Crouch - crouch) > 0.001f;
            b.Guard = guard;
            b.Crouch = crouch;
            return moved;
        }

        /// <summary>What share of the bob the next Strike will stand, the one its dip sits on.</summary>
        internal static float Guard(Sons.Ai.Vail.VailActor kelvin)
        {
            // An unknown Kelvin reads as 1, the open default of Body.Guard.
            return kelvin != null && Of.TryGetValue(kelvin.Pointer, out var b) ? b.Guard : 1f;
        }

        /// <summary>Remembers the bones a pose reached this frame, so the
        /// frame's settling can find them.</summary>
        internal static void Guarded(Sons.Ai.Vail.VailActor kelvin, Transform[] bones)
        {
            if (kelvin == null || bones == null) return;
            var b = Get(kelvin);
            b.Bones = bones;
            b.BonesFrame = Time.frameCount;
            LiveBody.Posed(kelvin, bones);
        }

        /// <summary>Settles the extra drop into the bones posed for this attack.</summary>
        internal static void Strike(Sons.Ai.Vail.VailActor kelvin, Transform[] bones, float hipsTarget, float spineTarget, float dt)
        {
            if (kelvin == null || bones == null) return;
            var b = Get(kelvin);
            b.Bones = bones;
            b.BonesFrame = Time.frameCount;
            LiveBody.Posed(kelvin, bones);
            Shape(b, hipsTarget, spineTarget, dt);
        }

        /// <summary>Settles every body whose bones were posed this frame but
        /// which no strike shaped (a move that ended, or a guard alone): to
        /// its stance crouch only.</summary>
        internal static void ApplyRest(float dt)
        {
            if (Of.Count == 0) return;
            int frame = Time.frameCount;
            // Collected first, then shaped; the static list is reused each frame.
            Rest.Clear();
            foreach (var b in Of.Values)
                if (b.Kelvin != null && b.BonesFrame == frame && b.ShapedFrame != frame)
                    Rest.Add(b);
            foreach (var b in Rest)
            {
                int posing = CannibalSteps.Posing(b.Kelvin);
                float crouch = BodyRules.StanceCrouch(b.Crouch, posing == CannibalSteps.StanceLegs || posing == CannibalSteps.StepClip,
                    OwnSteps.Velocity(b.Kelvin).HasValue, MovePlayer.IsPlaying(b.Kelvin, false));
                // Crouch scales the configured maxima: crouch 0.5 with CrouchMeters 0.1 gives a
                // 0.05 m hips target.
                Shape(b, crouch * Plugin.CrouchMeters.Value, crouch * Plugin.CrouchDegrees.Value, dt);
            }
        }

        /// <summary>The metres the hips are carried down now; zero for a body
        /// not known.</summary>
        internal static float HipsDrop(Sons.Ai.Vail.VailActor kelvin)
            => kelvin != null && Of.TryGetValue(kelvin.Pointer, out var b) ? b.Down : 0f;

        internal static void Forget(Sons.Ai.Vail.VailActor kelvin)
        {
            if (kelvin != null) Of.Remove(kelvin.Pointer);
        }

        private static readonly List<Body> Rest = new List<Body>();

        private static void Shape(Body b, float hipsTarget, float spineTarget, float dt)
        {
            // Marked first, so even a body that returns early below counts as shaped and ApplyRest
            // skips it this frame.
            b.ShapedFrame = Time.frameCount;
            float acceleration = Plugin.BodySpringAccel.Value;
            float inertia = Plugin.BodySpringInertia.Value;
            // Kicks enter as bounce velocity and the bounce springs back to 0, so each kick fades
            // out.
            b.BounceVel += LiveBody.TakeKick(b.Kelvin);
            hipsTarget += LiveBody.BobDrop(b.Kelvin);
            BodyShape.Settle(ref b.Hips, ref b.HipsVel, hipsTarget, acceleration, inertia, dt);
            BodyShape.Settle(ref b.Spine, ref b.SpineVel, spineTarget, acceleration, inertia, dt);
            StepEngine.Spring(ref b.Bounce, ref b.BounceVel, 0f, acceleration, inertia, dt);
            // Never negative, so a bounce overshoot never lifts the hips: Hips 0.04 with Bounce
            // -0.06 gives 0.
            b.Down = Math.Max(0f, b.Hips + b.Bounce);
            // Fully settled with no target: bones stay as posed, but Down is still stored for
            // HipsDrop.
            if (b.Down < AtRest && Math.Abs(b.Spine) < AtRest && hipsTarget == 0f && spineTarget == 0f) return;
            var bones = b.Bones;
            var legs = CannibalSteps.Leg();
            int spineBone = MovePlayer.Bone(SpineBone);
            // A missing bone or out-of-range leg index leaves the pose untouched, though the
            // springs above have advanced.
            if (legs == null || bones[0] == null) return;
            foreach (int leg in legs)
                if (leg < 0 || leg >= bones.Length || bones[leg] == null) return;
            if (b.Down > AtRest && !PoseSmoother.StaleHips(b.Kelvin))
            {
                // Uses entries 0-2 for the left leg and 3-5 for the right, the third being the end
                // bone. Its position and rotation are saved before the hips drop; the two-bone
                // solve reaches back to that position and the rotation is restored, so the legs
                // stay on their feet.
                Transform lowerL = bones[legs[2]], lowerR = bones[legs[5]];
                var posL = lowerL.position;
                var posR = lowerR.position;
                var rotL = lowerL.rotation;
                var rotR = lowerR.rotation;
                bones[0].position -= Vector3.up * b.Down;
                StrikeAim.TwoBone(bones[legs[0]], bones[legs[1]], lowerL, posL, 1f);
                StrikeAim.TwoBone(bones[legs[3]], bones[legs[4]], lowerR, posR, 1f);
                lowerL.rotation = rotL;
                lowerR.rotation = rotR;
            }
            // Leans on top of the posed rotation, in degrees, about Kelvin's right axis.
            if (Math.Abs(b.Spine) > AtRest && spineBone >= 0 && spineBone < bones.Length && bones[spineBone] != null
                && !PoseSmoother.Stale(b.Kelvin, spineBone))
                bones[spineBone].rotation = Quaternion.AngleAxis(b.Spine, b.Kelvin.transform.right) * bones[spineBone].rotation;
        }
    }
}
