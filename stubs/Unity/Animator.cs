// Stand-in for UnityEngine's Animator and its state/clip queries, AnimationClip and StateMachineBehaviour.
// The game's art (controllers, clips) can't be had, so the Animator is a plain state holder: the game stand-in says
// what each layer plays (Play), which behaviours a state carries (AddBehaviour), how the body moves under it
// (SetRootMotion) and where the human bones are (SetBone); the frame loop advances the states' normalized time.
// A clip holds only the curves its maker gave it (SetCurve): sampled or played, it poses the bones those name and
// leaves the others as they are. As Unity's does, the animator writes its human bones every frame before LateUpdate:
// the pose the bones were given to it in, then the clips its graphs play into it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>Base of animation assets.</summary>
    public class Motion : Object
    {
        /// <summary>Makes a motion asset.</summary>
        public Motion() { }

        /// <summary>Wraps the motion at <paramref name="pointer"/>.</summary>
        public Motion(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>An animation clip: a name, a length and the curves it was given (none: a blank clip).</summary>
    public class AnimationClip : Motion
    {
        readonly Dictionary<string, Func<float, (Vector3 Position, Quaternion Rotation)>> _curves = new Dictionary<string, Func<float, (Vector3, Quaternion)>>();

        /// <summary>Makes a blank clip.</summary>
        public AnimationClip() { }

        /// <summary>Wraps the clip at <paramref name="pointer"/>.</summary>
        public AnimationClip(IntPtr pointer) : base(pointer)
        {
            if (FromPointer(pointer) is AnimationClip original && !ReferenceEquals(original, this)) length = original.length;
        }

        /// <summary>Length in seconds (settable here, since there are no curves to measure).</summary>
        public float length { get; set; } = 1f;

        /// <summary>Its root's average velocity in the body's own space, metres per second (settable here: the root
        /// motion the game's curves would give).</summary>
        public Vector3 averageSpeed { get; set; }

        /// <summary>Its root's average turn about the up axis, degrees per second (settable here, as averageSpeed).</summary>
        public float averageAngularSpeed { get; set; }

        /// <summary>Stand-in only: gives the clip a curve, the local place and turn of the bone at
        /// <paramref name="relativePath"/> (under the object the clip animates) at each time in seconds.</summary>
        public void SetCurve(string relativePath, Func<float, (Vector3 Position, Quaternion Rotation)> pose) => _curves[relativePath] = pose;

        /// <summary>Stand-in only: each bone the clip animates, by its path, with its local place and turn at <paramref name="time"/>.</summary>
        internal IEnumerable<(string Path, Vector3 Position, Quaternion Rotation)> Sample(float time)
        {
            foreach (var (path, curve) in _curves)
            {
                var (position, rotation) = curve(time);
                yield return (path, position, rotation);
            }
        }

        /// <summary>Poses <paramref name="go"/> as the clip is at <paramref name="time"/>: the bones its curves name
        /// (by path under <paramref name="go"/>); every other bone keeps the pose it has.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            foreach (var (path, position, rotation) in Sample(time))
            {
                Transform bone = go.transform.Find(path);
                if (bone == null) continue;
                bone.localPosition = position;
                bone.localRotation = rotation;
            }
        }
    }

    /// <summary>A script attached to an animator state (the game's state events derive from it).</summary>
    public class StateMachineBehaviour : ScriptableObject
    {
        /// <summary>Makes a behaviour.</summary>
        public StateMachineBehaviour() { }

        /// <summary>Wraps the behaviour at <paramref name="pointer"/>.</summary>
        public StateMachineBehaviour(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>A clip playing on a layer, with its blend weight.</summary>
    public struct AnimatorClipInfo
    {
        /// <summary>Instance id of the clip.</summary>
        public int m_ClipInstanceID;

        /// <summary>Blend weight.</summary>
        public float m_Weight;

        /// <summary>The clip (null once destroyed).</summary>
        public AnimationClip clip => Object.FindByInstanceId(m_ClipInstanceID) as AnimationClip;

        /// <summary>Blend weight.</summary>
        public float weight => m_Weight;
    }

    /// <summary>What a layer's state is and how far it has played.</summary>
    public struct AnimatorStateInfo
    {
        /// <summary>Hash of "Layer.State".</summary>
        public int m_FullPath;

        /// <summary>Hash of the state's name.</summary>
        public int m_Name;

        /// <summary>Loops played so far (the fraction is the place in the current loop).</summary>
        public float m_NormalizedTime;

        /// <summary>Seconds one loop lasts.</summary>
        public float m_Length;

        /// <summary>Hash of "Layer.State".</summary>
        public int fullPathHash => m_FullPath;

        /// <summary>Hash of the state's name.</summary>
        public int shortNameHash => m_Name;

        /// <summary>Loops played so far.</summary>
        public float normalizedTime => m_NormalizedTime;

        /// <summary>Seconds one loop lasts.</summary>
        public float length => m_Length;
    }

    /// <summary>Unity's human bones, in Unity's order.</summary>
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest,
        LastBone,
    }

    /// <summary>Plays states on layers and hands root motion to the body.</summary>
    public class Animator : Behaviour
    {
        sealed class State
        {
            public int FullPathHash, ShortNameHash, ClipId;
            public float Length, NormalizedTime;

            public AnimatorStateInfo Info => new AnimatorStateInfo { m_FullPath = FullPathHash, m_Name = ShortNameHash, m_NormalizedTime = NormalizedTime, m_Length = Length };
        }

        sealed class Layer
        {
            public State Current, Next;
            public float Weight, TransitionLength, TransitionDone;
        }

        readonly List<Layer> _layers = new List<Layer> { new Layer { Weight = 1f } };
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        readonly Dictionary<(int layer, int state), List<StateMachineBehaviour>> _behaviours = new Dictionary<(int, int), List<StateMachineBehaviour>>();
        readonly Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();
        readonly Dictionary<HumanBodyBones, (Vector3 Position, Quaternion Rotation)> _rest = new Dictionary<HumanBodyBones, (Vector3, Quaternion)>();
        Vector3 _rootVelocity;
        float _rootYawSpeed;

        /// <summary>Makes an animator with one (base) layer playing nothing.</summary>
        public Animator() { }

        /// <summary>Wraps the animator at <paramref name="pointer"/>.</summary>
        public Animator(IntPtr pointer) : base(pointer) { }

        /// <summary>Stable hash of a state or parameter name (CRC-32 of its UTF-8 bytes).</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        /// <summary>The animator's avatar.</summary>
        public Avatar avatar { get; set; }

        /// <summary>Whether the animator moves its Transform by the root motion itself (when no script's OnAnimatorMove takes it).</summary>
        public bool applyRootMotion { get; set; }

        /// <summary>How far the root moved in the last frame (world space).</summary>
        public Vector3 deltaPosition { get; private set; }

        /// <summary>How the root turned in the last frame.</summary>
        public Quaternion deltaRotation { get; private set; } = Quaternion.identity;

        /// <summary>Number of layers.</summary>
        public int layerCount => _layers.Count;

        /// <summary>Weight of a layer (the base layer is always 1).</summary>
        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : _layers[layerIndex].Weight;

        /// <summary>A bool parameter by hash (false if never set).</summary>
        public bool GetBool(int id) => _bools.TryGetValue(id, out bool v) && v;

        /// <summary>Sets a bool parameter by hash.</summary>
        public void SetBool(int id, bool value) => _bools[id] = value;

        /// <summary>The state a layer is in (default when it plays nothing).</summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _layers[layerIndex].Current?.Info ?? default;

        /// <summary>The state a layer is blending into (default when not in a transition).</summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => _layers[layerIndex].Next?.Info ?? default;

        /// <summary>True while a layer blends from one state into another.</summary>
        public bool IsInTransition(int layerIndex) => _layers[layerIndex].Next != null;

        /// <summary>The clips of the layer's current state, weighted by how far a transition has gone.</summary>
        public Il2CppStructArray<AnimatorClipInfo> GetCurrentAnimatorClipInfo(int layerIndex)
        {
            Layer layer = _layers[layerIndex];
            return Clips(layer.Current, layer.Next == null ? 1f : 1f - Progress(layer));
        }

        /// <summary>Number of clips the layer's current state plays.</summary>
        public int GetCurrentAnimatorClipInfoCount(int layerIndex) => GetCurrentAnimatorClipInfo(layerIndex).Length;

        /// <summary>The clips of the state a layer blends into (none when not in a transition).</summary>
        public Il2CppStructArray<AnimatorClipInfo> GetNextAnimatorClipInfo(int layerIndex)
        {
            Layer layer = _layers[layerIndex];
            return Clips(layer.Next, Progress(layer));
        }

        static Il2CppStructArray<AnimatorClipInfo> Clips(State state, float weight)
            => state == null || state.ClipId == 0
                ? new Il2CppStructArray<AnimatorClipInfo>(0)
                : new Il2CppStructArray<AnimatorClipInfo>(new[] { new AnimatorClipInfo { m_ClipInstanceID = state.ClipId, m_Weight = weight } });

        static float Progress(Layer layer) => layer.TransitionLength > 0f ? Mathf.Clamp01(layer.TransitionDone / layer.TransitionLength) : 1f;

        /// <summary>The behaviours on the state <paramref name="fullPathHash"/> of a layer.</summary>
        public Il2CppReferenceArray<StateMachineBehaviour> GetBehaviours(int fullPathHash, int layerIndex)
            => new Il2CppReferenceArray<StateMachineBehaviour>(
                _behaviours.TryGetValue((layerIndex, fullPathHash), out var list) ? list.ToArray() : Array.Empty<StateMachineBehaviour>());

        /// <summary>The Transform of a human bone, as the world builder set it (null if unset).</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => _bones.TryGetValue(humanBoneId, out var t) ? t : null;

        /// <summary>Stand-in only: tells the animator which Transform a human bone is; its local pose now is the pose
        /// the animator writes on it each frame.</summary>
        public void SetBone(HumanBodyBones humanBoneId, Transform bone)
        {
            _bones[humanBoneId] = bone;
            _rest[humanBoneId] = (bone.localPosition, bone.localRotation);
        }

        /// <summary>Stand-in only: the hash a state named <paramref name="state"/> on layer <paramref name="layer"/>
        /// has as fullPathHash ("Base Layer.state" on layer 0, "Layer N.state" above).</summary>
        public static int FullPathHash(int layer, string state) => StringToHash((layer == 0 ? "Base Layer" : "Layer " + layer) + "." + state);

        /// <summary>Stand-in only: puts a behaviour on a state, for GetBehaviours.</summary>
        public void AddBehaviour(int layer, string state, StateMachineBehaviour behaviour)
        {
            var key = (layer, FullPathHash(layer, state));
            if (!_behaviours.TryGetValue(key, out var list)) _behaviours[key] = list = new List<StateMachineBehaviour>();
            list.Add(behaviour);
        }

        /// <summary>Stand-in only: the layer starts playing <paramref name="state"/>, a state that plays
        /// <paramref name="clip"/> (may be null); at once, or blending over <paramref name="transition"/> seconds.
        /// Its normalized time starts at 0 and the frame loop advances it by the clip's length.</summary>
        public void Play(string state, AnimationClip clip, int layer = 0, float transition = 0f)
        {
            var made = new State
            {
                FullPathHash = FullPathHash(layer, state),
                ShortNameHash = StringToHash(state),
                ClipId = clip != null ? clip.GetInstanceID() : 0,
                Length = clip != null ? clip.length : 0f,
            };
            Layer l = LayerAt(layer);
            if (transition > 0f && l.Current != null)
            {
                l.Next = made;
                l.TransitionLength = transition;
                l.TransitionDone = 0f;
            }
            else
            {
                l.Current = made;
                l.Next = null;
            }
        }

        /// <summary>Stand-in only: the root motion the playing animation gives: a velocity in the Transform's own
        /// space (metres per second) and a turn about the up axis (degrees per second).</summary>
        public void SetRootMotion(Vector3 localVelocity, float yawDegreesPerSecond)
        {
            _rootVelocity = localVelocity;
            _rootYawSpeed = yawDegreesPerSecond;
        }

        Layer LayerAt(int index)
        {
            while (_layers.Count <= index) _layers.Add(new Layer());
            return _layers[index];
        }

        /// <summary>One frame: states advance, transitions finish, and the frame's root motion is worked out.</summary>
        internal void Advance(float dt)
        {
            foreach (var layer in _layers)
            {
                Step(layer.Current, dt);
                Step(layer.Next, dt);
                if (layer.Next == null) continue;
                layer.TransitionDone += dt;
                if (layer.TransitionDone >= layer.TransitionLength)
                {
                    layer.Current = layer.Next;
                    layer.Next = null;
                }
            }
            // Graphs playing clips into this animator take the root motion over from its states, as much as their
            // outputs weigh.
            Playables.PlayableGraph.RootMotionInto(this, out Vector3 graphVelocity, out float graphYaw, out float graphWeight);
            float own = Mathf.Clamp01(1f - graphWeight);
            deltaPosition = transform.rotation * ((_rootVelocity * own + graphVelocity) * dt);
            deltaRotation = Quaternion.AngleAxis((_rootYawSpeed * own + graphYaw) * dt, Vector3.up);
            // The frame's pose, as a humanoid animator writes it: every human bone's place and rotation, so what
            // scripts set on them last LateUpdate does not carry over.
            foreach (var (bone, rest) in _rest)
            {
                Transform t = _bones[bone];
                if (t == null) continue;
                t.localRotation = rest.Rotation;
                t.localPosition = rest.Position;
            }
            // Then the clips the graphs play into it, blended over that pose by their outputs' weights. A clip's travel
            // goes to the body as root motion, so it is taken out of the hips' place.
            var blended = new Dictionary<Transform, (float Weight, Vector3 Position, Quaternion Rotation)>();
            foreach (var (clip, time, weight) in Playables.PlayableGraph.ClipsInto(this))
                foreach (var (path, position, rotation) in clip.Sample(time))
                {
                    Transform t = transform.Find(path);
                    if (t == null || weight <= 0f) continue;
                    if (!blended.TryGetValue(t, out var b)) b = (own, t.localPosition, t.localRotation);
                    b.Weight += weight;
                    b.Position = Vector3.Lerp(b.Position, t == GetBoneTransform(HumanBodyBones.Hips) ? position - clip.averageSpeed * time : position, weight / b.Weight);
                    b.Rotation = Quaternion.Slerp(b.Rotation, rotation, weight / b.Weight);
                    blended[t] = b;
                }
            foreach (var (t, b) in blended)
            {
                t.localPosition = b.Position;
                t.localRotation = b.Rotation;
            }
        }

        static void Step(State state, float dt)
        {
            // A state without a clip length has nothing to play through: it counts as done.
            if (state != null) state.NormalizedTime = state.Length > 0f ? state.NormalizedTime + dt / state.Length : 1f;
        }

        /// <summary>Moves the Transform by the frame's root motion, when the animator applies it itself.</summary>
        internal void ApplyRootMotion()
        {
            if (!applyRootMotion) return;
            transform.position += deltaPosition;
            transform.rotation = deltaRotation * transform.rotation;
        }
    }
}
