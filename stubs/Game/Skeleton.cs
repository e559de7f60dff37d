// Stand-in for the game's character rigs: the bones of Kelvin (Robby) and of the cannibals, built under an actor's
// animator. Kelvin's bones carry the names the mod's move bank, rest pose and bone limits name (src/data); the
// cannibals' carry the names of their own rig (src/data/cannibal-rig.txt), whose head, chest, hips and knees the
// mod aims at (AimBones). Kelvin's hands have a bone for each finger, named after the hand and the finger as the
// mod's grip and fist look for them (MovePlayer.IsFinger), and mapped on the animator's finger bones. Both are a
// 1.8 m figure standing with its arms hanging: every bone's local rotation is identity, so identity rotations in the
// move bank are this rest pose.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Sons.Ai.Vail
{
    /// <summary>Builds an actor's skeleton and maps it on its animator's human bones.</summary>
    public static class Skeleton
    {
        /// <summary>Kelvin's bones, parents first: path under the animator, offset from the parent (metres), the human bone it is
        /// (LastBone for none). The hand hangs under the forearm's twist bone, and the weapon bone under the hand.</summary>
        static readonly (string Path, Vector3 Local, HumanBodyBones Human)[] Kelvin =
        {
            ("Hips", new Vector3(0f, 0.95f, 0f), HumanBodyBones.Hips),
            ("Hips/Spine", new Vector3(0f, 0.10f, 0f), HumanBodyBones.Spine),
            ("Hips/Spine/Spine1", new Vector3(0f, 0.12f, 0f), HumanBodyBones.Chest),
            ("Hips/Spine/Spine1/Spine2", new Vector3(0f, 0.13f, 0f), HumanBodyBones.UpperChest),
            ("Hips/Spine/Spine1/Spine2/Neck", new Vector3(0f, 0.18f, 0f), HumanBodyBones.Neck),
            ("Hips/Spine/Spine1/Spine2/Neck/Head", new Vector3(0f, 0.10f, 0f), HumanBodyBones.Head),
            ("Hips/Spine/Spine1/Spine2/LeftShoulder", new Vector3(-0.04f, 0.13f, 0f), HumanBodyBones.LeftShoulder),
            ("Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm", new Vector3(-0.14f, 0f, 0f), HumanBodyBones.LeftUpperArm),
            ("Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm", new Vector3(0f, -0.29f, 0f), HumanBodyBones.LeftLowerArm),
            ("Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand", new Vector3(0f, -0.26f, 0f), HumanBodyBones.LeftHand),
            ("Hips/Spine/Spine1/Spine2/RightShoulder", new Vector3(0.04f, 0.13f, 0f), HumanBodyBones.RightShoulder),
            ("Hips/Spine/Spine1/Spine2/RightShoulder/RightArm", new Vector3(0.14f, 0f, 0f), HumanBodyBones.RightUpperArm),
            ("Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm", new Vector3(0f, -0.29f, 0f), HumanBodyBones.RightLowerArm),
            ("Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightForeArmTwistNew4", new Vector3(0f, -0.13f, 0f), HumanBodyBones.LastBone),
            ("Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightForeArmTwistNew4/RightHand", new Vector3(0f, -0.13f, 0f), HumanBodyBones.RightHand),
            ("Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightForeArmTwistNew4/RightHand/RightHandWeapon", new Vector3(0f, -0.08f, 0.02f), HumanBodyBones.LastBone),
            ("Hips/LeftUpLeg", new Vector3(-0.10f, -0.05f, 0f), HumanBodyBones.LeftUpperLeg),
            ("Hips/LeftUpLeg/LeftLeg", new Vector3(0f, -0.42f, 0f), HumanBodyBones.LeftLowerLeg),
            ("Hips/LeftUpLeg/LeftLeg/LeftFoot", new Vector3(0f, -0.40f, 0f), HumanBodyBones.LeftFoot),
            ("Hips/LeftUpLeg/LeftLeg/LeftFoot/LeftToeBase", new Vector3(0f, -0.06f, 0.13f), HumanBodyBones.LeftToes),
            ("Hips/RightUpLeg", new Vector3(0.10f, -0.05f, 0f), HumanBodyBones.RightUpperLeg),
            ("Hips/RightUpLeg/RightLeg", new Vector3(0f, -0.42f, 0f), HumanBodyBones.RightLowerLeg),
            ("Hips/RightUpLeg/RightLeg/RightFoot", new Vector3(0f, -0.40f, 0f), HumanBodyBones.RightFoot),
            ("Hips/RightUpLeg/RightLeg/RightFoot/RightToeBase", new Vector3(0f, -0.06f, 0.13f), HumanBodyBones.RightToes),
            // The fingers, one bone each, last so the bones above keep their places in this list.
            ("Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand/LeftHandThumb1", new Vector3(0f, -0.04f, 0.035f), HumanBodyBones.LeftThumbProximal),
            ("Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand/LeftHandIndex1", new Vector3(0f, -0.09f, 0.025f), HumanBodyBones.LeftIndexProximal),
            ("Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand/LeftHandMiddle1", new Vector3(0f, -0.095f, 0.008f), HumanBodyBones.LeftMiddleProximal),
            ("Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand/LeftHandRing1", new Vector3(0f, -0.09f, -0.01f), HumanBodyBones.LeftRingProximal),
            ("Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand/LeftHandPinky1", new Vector3(0f, -0.08f, -0.028f), HumanBodyBones.LeftLittleProximal),
            ("Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightForeArmTwistNew4/RightHand/RightHandThumb1", new Vector3(0f, -0.04f, 0.035f), HumanBodyBones.RightThumbProximal),
            ("Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightForeArmTwistNew4/RightHand/RightHandIndex1", new Vector3(0f, -0.09f, 0.025f), HumanBodyBones.RightIndexProximal),
            ("Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightForeArmTwistNew4/RightHand/RightHandMiddle1", new Vector3(0f, -0.095f, 0.008f), HumanBodyBones.RightMiddleProximal),
            ("Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightForeArmTwistNew4/RightHand/RightHandRing1", new Vector3(0f, -0.09f, -0.01f), HumanBodyBones.RightRingProximal),
            ("Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightForeArmTwistNew4/RightHand/RightHandPinky1", new Vector3(0f, -0.08f, -0.028f), HumanBodyBones.RightLittleProximal),
        };

        /// <summary>The cannibals' bones, the same figure under their own rig's names.</summary>
        static readonly (string Path, Vector3 Local, HumanBodyBones Human)[] Cannibal =
        {
            ("c_hip_SC", new Vector3(0f, 0.95f, 0f), HumanBodyBones.Hips),
            ("c_hip_SC/C_spine0_SC", new Vector3(0f, 0.10f, 0f), HumanBodyBones.Spine),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC", new Vector3(0f, 0.12f, 0f), HumanBodyBones.Chest),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC/C_spine2_SC", new Vector3(0f, 0.13f, 0f), HumanBodyBones.UpperChest),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC/C_spine2_SC/C_neck0_SC", new Vector3(0f, 0.18f, 0f), HumanBodyBones.Neck),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC/C_spine2_SC/C_neck0_SC/C_head0_SC", new Vector3(0f, 0.10f, 0f), HumanBodyBones.Head),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC/C_spine2_SC/L_clavicle_SC", new Vector3(-0.04f, 0.13f, 0f), HumanBodyBones.LeftShoulder),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC/C_spine2_SC/L_clavicle_SC/L_arm0_SC", new Vector3(-0.14f, 0f, 0f), HumanBodyBones.LeftUpperArm),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC/C_spine2_SC/L_clavicle_SC/L_arm0_SC/L_arm1_SC", new Vector3(0f, -0.29f, 0f), HumanBodyBones.LeftLowerArm),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC/C_spine2_SC/L_clavicle_SC/L_arm0_SC/L_arm1_SC/L_hand_SC", new Vector3(0f, -0.26f, 0f), HumanBodyBones.LeftHand),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC/C_spine2_SC/R_clavicle_SC", new Vector3(0.04f, 0.13f, 0f), HumanBodyBones.RightShoulder),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC/C_spine2_SC/R_clavicle_SC/R_arm0_SC", new Vector3(0.14f, 0f, 0f), HumanBodyBones.RightUpperArm),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC/C_spine2_SC/R_clavicle_SC/R_arm0_SC/R_arm1_SC", new Vector3(0f, -0.29f, 0f), HumanBodyBones.RightLowerArm),
            ("c_hip_SC/C_spine0_SC/C_spine1_SC/C_spine2_SC/R_clavicle_SC/R_arm0_SC/R_arm1_SC/R_hand_SC", new Vector3(0f, -0.26f, 0f), HumanBodyBones.RightHand),
            ("c_hip_SC/L_leg0_SC", new Vector3(-0.10f, -0.05f, 0f), HumanBodyBones.LeftUpperLeg),
            ("c_hip_SC/L_leg0_SC/L_leg1_SC", new Vector3(0f, -0.42f, 0f), HumanBodyBones.LeftLowerLeg),
            ("c_hip_SC/L_leg0_SC/L_leg1_SC/L_foot_SC", new Vector3(0f, -0.40f, 0f), HumanBodyBones.LeftFoot),
            ("c_hip_SC/L_leg0_SC/L_leg1_SC/L_foot_SC/L_toe_SC", new Vector3(0f, -0.06f, 0.13f), HumanBodyBones.LeftToes),
            ("c_hip_SC/R_leg0_SC", new Vector3(0.10f, -0.05f, 0f), HumanBodyBones.RightUpperLeg),
            ("c_hip_SC/R_leg0_SC/R_leg1_SC", new Vector3(0f, -0.42f, 0f), HumanBodyBones.RightLowerLeg),
            ("c_hip_SC/R_leg0_SC/R_leg1_SC/R_foot_SC", new Vector3(0f, -0.40f, 0f), HumanBodyBones.RightFoot),
            ("c_hip_SC/R_leg0_SC/R_leg1_SC/R_foot_SC/R_toe_SC", new Vector3(0f, -0.06f, 0.13f), HumanBodyBones.RightToes),
        };

        /// <summary>Makes Kelvin's or a cannibal's bones under <paramref name="animatorRoot"/>, in their rest pose, and tells
        /// the animator there (if any) which of them are its human bones. Returns the hips.</summary>
        public static Transform Build(Transform animatorRoot, bool kelvin)
        {
            var made = new Dictionary<string, Transform>();
            Animator animator = animatorRoot.GetComponent<Animator>();
            foreach (var (path, local, human) in kelvin ? Kelvin : Cannibal)
            {
                int slash = path.LastIndexOf('/');
                var bone = new GameObject(path.Substring(slash + 1)).transform;
                bone.SetParent(slash < 0 ? animatorRoot : made[path.Substring(0, slash)], false);
                bone.localPosition = local;
                made[path] = bone;
                if (animator != null && human != HumanBodyBones.LastBone) animator.SetBone(human, bone);
            }
            return made[kelvin ? Kelvin[0].Path : Cannibal[0].Path];
        }

        /// <summary>The bones a gait poses (GameClips): the hips, then the left leg's thigh, shin and foot, then the
        /// right's, each with its path and offset from its parent.</summary>
        internal static (string Path, Vector3 Local)[] Legs(bool kelvin) =>
            new[]
            {
                HumanBodyBones.Hips, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
                HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
            }.Select(human => Array.Find(kelvin ? Kelvin : Cannibal, b => b.Human == human)).Select(b => (b.Path, b.Local)).ToArray();

        /// <summary>The right hand's bone, where the actor's melee hitbox sits.</summary>
        public static Transform RightHand(Transform animatorRoot, bool kelvin)
            => animatorRoot.Find(kelvin ? Kelvin[14].Path : Cannibal[13].Path);
    }
}
