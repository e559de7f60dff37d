// Stand-in for UnityEngine's humanoid pieces: Avatar, AvatarBuilder's internal build call, HumanDescription (with
// the unboxed layout documented below), HumanBone, SkeletonBone, HumanLimit, HumanTrait and HumanPoseHandler.
// The human pose is plain: each human bone's turn away from the avatar's T-pose (the skeleton it was built from),
// taken in the root's axes relative to its human parent's turn, as a rotation vector of three muscle values; the
// body position is the hips' place under the root in units of the T-pose hips height. Read off one avatar and
// written onto another, it puts the second body in the same human pose, which is what the retarget asks of it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>Unity's human bone names and the size of a human pose.</summary>
    public static class HumanTrait
    {
        static readonly string[] s_names = Enumerable.Range(0, (int)HumanBodyBones.LastBone)
            .Select(i => Spelled((HumanBodyBones)i)).ToArray();

        // Unity spells the finger bones as words ("Left Thumb Proximal") and the others as one ("LeftUpperLeg").
        static string Spelled(HumanBodyBones bone)
        {
            string n = bone.ToString();
            if (bone < HumanBodyBones.LeftThumbProximal || bone > HumanBodyBones.RightLittleDistal) return n;
            return string.Concat(n.Select((ch, i) => i > 0 && char.IsUpper(ch) ? " " + ch : ch.ToString()));
        }

        /// <summary>The human bone names, in HumanBodyBones order.</summary>
        public static Il2CppStringArray BoneName => new Il2CppStringArray((string[])s_names.Clone());

        /// <summary>Number of values in a human pose's muscle array: three per human bone here.</summary>
        public static int MuscleCount => 3 * s_names.Length;

        /// <summary>The bones an avatar must map to be human.</summary>
        internal static readonly HumanBodyBones[] Required =
        {
            HumanBodyBones.Hips, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg, HumanBodyBones.LeftLowerLeg,
            HumanBodyBones.RightLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, HumanBodyBones.Spine, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm,
            HumanBodyBones.LeftHand, HumanBodyBones.RightHand,
        };

        /// <summary>Index of a human bone name, -1 if Unity has none such.</summary>
        internal static int IndexOf(string humanName) => Array.IndexOf(s_names, humanName);
    }

    /// <summary>Muscle limits of a human bone (only "use the defaults" is used).</summary>
    public struct HumanLimit
    {
        /// <summary>1: Unity's default limits.</summary>
        public int m_UseDefaultValues;
    }

    /// <summary>Maps one transform (by name) to a human bone.</summary>
    public class HumanBone : Il2CppSystem.ValueType
    {
        /// <summary>Name of the transform.</summary>
        public string boneName;

        /// <summary>Unity's human bone name (HumanTrait.BoneName).</summary>
        public string humanName;

        /// <summary>Muscle limits.</summary>
        public HumanLimit limit;
    }

    /// <summary>A transform of the avatar's skeleton in its T-pose.</summary>
    public class SkeletonBone : Il2CppSystem.ValueType
    {
        /// <summary>Name of the transform.</summary>
        public string name;

        /// <summary>Name of its parent ("" for the root).</summary>
        public string parentName;

        /// <summary>Local position.</summary>
        public Vector3 position;

        /// <summary>Local rotation.</summary>
        public Quaternion rotation;

        /// <summary>Local scale.</summary>
        public Vector3 scale;
    }

    /// <summary>What AvatarBuilder needs to make a human avatar.
    /// <para>Unboxed layout (IL2CPP.il2cpp_object_unbox gives a pointer to a native buffer that holds a snapshot of the
    /// fields, rewritten at each unbox): offset 0 human (IntPtr: the Pointer of the Il2CppReferenceArray&lt;HumanBone&gt;,
    /// 0 for null); 8 skeleton (IntPtr, Il2CppReferenceArray&lt;SkeletonBone&gt;); 16 upperArmTwist, 20 lowerArmTwist,
    /// 24 upperLegTwist, 28 lowerLegTwist, 32 armStretch, 36 legStretch, 40 feetSpacing (float32 each); 44 four bytes of
    /// padding (0); 48 m_RootMotionBoneName (IntPtr to a NUL-terminated UTF-16 copy, 0 for null); 56 hasTranslationDoF
    /// (one byte, 1 or 0); 57..63 padding (0). Size 64.</para></summary>
    public class HumanDescription : Il2CppSystem.ValueType
    {
        /// <summary>Byte size of the unboxed buffer.</summary>
        internal const int UnboxedSize = 64;

        IntPtr _unboxed, _rootName;

        /// <summary>Transforms mapped to human bones.</summary>
        public Il2CppReferenceArray<HumanBone> human;

        /// <summary>The T-pose, root first, parents before children.</summary>
        public Il2CppReferenceArray<SkeletonBone> skeleton;

        /// <summary>Twist share of the upper arm.</summary>
        public float upperArmTwist;

        /// <summary>Twist share of the lower arm.</summary>
        public float lowerArmTwist;

        /// <summary>Twist share of the upper leg.</summary>
        public float upperLegTwist;

        /// <summary>Twist share of the lower leg.</summary>
        public float lowerLegTwist;

        /// <summary>Arm stretch.</summary>
        public float armStretch;

        /// <summary>Leg stretch.</summary>
        public float legStretch;

        /// <summary>Feet spacing.</summary>
        public float feetSpacing;

        /// <summary>Whether translation muscles are used.</summary>
        public bool hasTranslationDoF;

        /// <summary>Name of the root motion bone ("" for none).</summary>
        public string m_RootMotionBoneName;

        /// <summary>Writes the fields into the unboxed buffer (layout in the class summary) and returns it.</summary>
        internal IntPtr Unbox()
        {
            if (_unboxed == IntPtr.Zero) _unboxed = Marshal.AllocHGlobal(UnboxedSize);
            for (int i = 0; i < UnboxedSize; i++) Marshal.WriteByte(_unboxed, i, 0);
            Marshal.WriteIntPtr(_unboxed, 0, human?.Pointer ?? IntPtr.Zero);
            Marshal.WriteIntPtr(_unboxed, 8, skeleton?.Pointer ?? IntPtr.Zero);
            float[] floats = { upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing };
            Marshal.Copy(floats, 0, _unboxed + 16, floats.Length);
            if (_rootName != IntPtr.Zero) Marshal.FreeHGlobal(_rootName);
            _rootName = m_RootMotionBoneName == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(m_RootMotionBoneName);
            Marshal.WriteIntPtr(_unboxed, 48, _rootName);
            Marshal.WriteByte(_unboxed, 56, hasTranslationDoF ? (byte)1 : (byte)0);
            return _unboxed;
        }

        /// <summary>Frees the unboxed buffer.</summary>
        ~HumanDescription()
        {
            if (_unboxed != IntPtr.Zero) Marshal.FreeHGlobal(_unboxed);
            if (_rootName != IntPtr.Zero) Marshal.FreeHGlobal(_rootName);
        }
    }

    /// <summary>An avatar: for a human one, which transform is which human bone and the T-pose it was built from.</summary>
    public class Avatar : Object
    {
        /// <summary>The human map and T-pose, shared by every wrapper of the same avatar.</summary>
        internal sealed class Human
        {
            /// <summary>Transform name per human bone (null: not mapped).</summary>
            public readonly string[] BoneNames = new string[(int)HumanBodyBones.LastBone];

            /// <summary>T-pose rotation per human bone, in the root's space.</summary>
            public readonly Quaternion[] TPose = new Quaternion[(int)HumanBodyBones.LastBone];

            /// <summary>Nearest mapped human ancestor per human bone (-1: none).</summary>
            public readonly int[] HumanParent = new int[(int)HumanBodyBones.LastBone];

            /// <summary>Mapped human bones, parents before children.</summary>
            public int[] Order;

            /// <summary>Hips height above the root in the T-pose: the unit of the body position.</summary>
            public float Scale = 1f;
        }

        internal Human _human;
        bool _valid;

        /// <summary>Wraps the avatar at <paramref name="p"/> (the pointer the build call returned).</summary>
        public Avatar(IntPtr p) : base(p)
        {
            if (FromPointer(p) is Avatar original && !ReferenceEquals(original, this))
            {
                _human = original._human;
                _valid = original._valid;
            }
        }

        /// <summary>Made by the build call.</summary>
        internal Avatar(Human human, bool valid)
        {
            _human = human;
            _valid = valid;
        }

        /// <summary>True when it was built without errors.</summary>
        public bool isValid => _valid;

        /// <summary>True for a human avatar.</summary>
        public bool isHuman => _valid && _human != null;
    }

    /// <summary>Unity's avatar builder; here its internal call, which IL2CPP.ResolveICall hands out.</summary>
    internal static class AvatarBuilder
    {
        /// <summary>Builds a human avatar for <paramref name="gameObject"/> from the unboxed HumanDescription at
        /// <paramref name="description"/>; returns the avatar's pointer. An avatar that can't be human comes back
        /// invalid, with the reason in the log, as Unity does.</summary>
        internal static IntPtr BuildHumanAvatarInternal(IntPtr gameObject, IntPtr description)
        {
            var go = Il2CppObjectBase.FromPointer(gameObject) as GameObject;
            var human = Il2CppObjectBase.FromPointer(Marshal.ReadIntPtr(description, 0)) as Il2CppReferenceArray<HumanBone>;
            var skeleton = Il2CppObjectBase.FromPointer(Marshal.ReadIntPtr(description, 8)) as Il2CppReferenceArray<SkeletonBone>;
            Avatar.Human made = Build(go, human, skeleton, out string why);
            if (made == null) Debug.LogError($"AvatarBuilder '{go?.name}': {why}");
            var avatar = new Avatar(made, made != null);
            return avatar.Pointer;
        }

        static Avatar.Human Build(GameObject go, Il2CppReferenceArray<HumanBone> human, Il2CppReferenceArray<SkeletonBone> skeleton, out string why)
        {
            why = null;
            if (go == null || human == null || skeleton == null || skeleton.Length == 0 || skeleton.Any(s => s == null))
            {
                why = "no GameObject, human map or skeleton";
                return null;
            }
            var made = new Avatar.Human();
            foreach (var bone in human)
            {
                int index = bone == null ? -1 : HumanTrait.IndexOf(bone.humanName);
                if (index < 0)
                {
                    why = $"'{bone?.humanName}' is not a human bone";
                    return null;
                }
                if (made.BoneNames[index] != null)
                {
                    why = $"{bone.humanName} is mapped twice";
                    return null;
                }
                if (!skeleton.Any(s => s.name == bone.boneName) || Named(go.transform, bone.boneName) == null)
                {
                    why = $"transform '{bone.boneName}' for {bone.humanName} is not in the skeleton or under the GameObject";
                    return null;
                }
                made.BoneNames[index] = bone.boneName;
            }
            foreach (var required in HumanTrait.Required)
                if (made.BoneNames[(int)required] == null)
                {
                    why = $"required human bone {required} is not mapped";
                    return null;
                }

            // The T-pose in the root's space: each entry's local pose carried through its parents up to the root entry.
            var byName = new Dictionary<string, SkeletonBone>();
            foreach (var s in skeleton.Skip(1)) byName[s.name] = s;
            string rootName = skeleton[0].name;
            Quaternion RootRotation(string name) => name == rootName || !byName.TryGetValue(name, out var s) ? Quaternion.identity : RootRotation(s.parentName) * s.rotation;
            Vector3 RootPosition(string name)
            {
                if (name == rootName || !byName.TryGetValue(name, out var s)) return Vector3.zero;
                return RootPosition(s.parentName) + RootRotation(s.parentName) * s.position;
            }
            int Depth(string name) => name == rootName || !byName.TryGetValue(name, out var s) ? 0 : 1 + Depth(s.parentName);

            var mapped = new List<int>();
            for (int i = 0; i < made.BoneNames.Length; i++)
            {
                made.HumanParent[i] = -1;
                if (made.BoneNames[i] == null) continue;
                mapped.Add(i);
                made.TPose[i] = RootRotation(made.BoneNames[i]);
            }
            foreach (int i in mapped)
            {
                // The nearest ancestor in the skeleton that is itself a mapped human bone.
                for (string up = byName.TryGetValue(made.BoneNames[i], out var s) ? s.parentName : null; up != null && up != rootName;
                     up = byName.TryGetValue(up, out var p) ? p.parentName : null)
                {
                    int index = Array.IndexOf(made.BoneNames, up);
                    if (index >= 0)
                    {
                        made.HumanParent[i] = index;
                        break;
                    }
                }
            }
            made.Order = mapped.OrderBy(i => Depth(made.BoneNames[i])).ToArray();
            float hips = RootPosition(made.BoneNames[(int)HumanBodyBones.Hips]).y;
            made.Scale = hips > 1E-04f ? hips : 1f;
            return made;
        }

        /// <summary>The transform named <paramref name="name"/> at or below <paramref name="t"/>, depth first.</summary>
        internal static Transform Named(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform child in t)
            {
                var found = Named(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>Reads and writes the human pose of the body under a root through a human avatar.</summary>
    public class HumanPoseHandler : Il2CppSystem.Object
    {
        readonly Avatar.Human _human;
        readonly Transform _root;
        readonly Transform[] _bones = new Transform[(int)HumanBodyBones.LastBone];

        /// <summary>A handler for the body under <paramref name="root"/>, whose transforms are found by the avatar's names.</summary>
        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            if (avatar == null || !avatar.isHuman) throw new ArgumentException("HumanPoseHandler: the avatar is not a valid human avatar");
            if (root == null) throw new ArgumentNullException(nameof(root));
            _human = avatar._human;
            _root = root;
            foreach (int i in _human.Order) _bones[i] = AvatarBuilder.Named(root, _human.BoneNames[i]);
        }

        /// <summary>The body's pose: hips place and turn, and three muscle values (a rotation vector) per human bone.</summary>
        public void GetHumanPose(ref Vector3 bodyPosition, ref Quaternion bodyRotation, Il2CppStructArray<float> muscles)
        {
            Quaternion toRoot = Quaternion.Inverse(_root.rotation);
            var turned = new Quaternion[_bones.Length];
            foreach (int i in _human.Order)
                turned[i] = _bones[i] == null ? Quaternion.identity : toRoot * _bones[i].rotation * Quaternion.Inverse(_human.TPose[i]);
            for (int m = 0; m < muscles.Length; m++) muscles[m] = 0f;
            foreach (int i in _human.Order)
            {
                if (i == (int)HumanBodyBones.Hips) continue;
                int parent = _human.HumanParent[i];
                Vector3 v = RotationVector((parent < 0 ? Quaternion.identity : Quaternion.Inverse(turned[parent])) * turned[i]);
                if (3 * i + 2 < muscles.Length)
                {
                    muscles[3 * i] = v.x;
                    muscles[3 * i + 1] = v.y;
                    muscles[3 * i + 2] = v.z;
                }
            }
            Transform hips = _bones[(int)HumanBodyBones.Hips];
            bodyRotation = turned[(int)HumanBodyBones.Hips];
            bodyPosition = _root.InverseTransformPoint(hips.position) / _human.Scale;
        }

        /// <summary>Poses the body: hips place and turn, then each human bone from its muscle values, parents first.</summary>
        public void SetHumanPose(ref Vector3 bodyPosition, ref Quaternion bodyRotation, Il2CppStructArray<float> muscles)
        {
            Quaternion rootRotation = _root.rotation;
            var turned = new Quaternion[_bones.Length];
            foreach (int i in _human.Order)
            {
                if (i == (int)HumanBodyBones.Hips)
                    turned[i] = bodyRotation;
                else
                {
                    int parent = _human.HumanParent[i];
                    Vector3 v = 3 * i + 2 < muscles.Length ? new Vector3(muscles[3 * i], muscles[3 * i + 1], muscles[3 * i + 2]) : Vector3.zero;
                    turned[i] = (parent < 0 ? Quaternion.identity : turned[parent]) * FromRotationVector(v);
                }
                if (_bones[i] != null) _bones[i].rotation = rootRotation * turned[i] * _human.TPose[i];
                if (i == (int)HumanBodyBones.Hips && _bones[i] != null) _bones[i].position = _root.TransformPoint(bodyPosition * _human.Scale);
            }
        }

        static Vector3 RotationVector(Quaternion q)
        {
            q.ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f) angle -= 360f;
            return axis * (angle * Mathf.Deg2Rad);
        }

        static Quaternion FromRotationVector(Vector3 v)
        {
            float angle = v.magnitude;
            return angle < 1E-08f ? Quaternion.identity : Quaternion.AngleAxis(angle * Mathf.Rad2Deg, v / angle);
        }
    }
}
