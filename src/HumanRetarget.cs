using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace KelvinFights;

/// <summary>
/// Kelvin's body, BUILT AS A HUMAN so the clips that play on other cannibals play on him too.
/// A hidden twin of his rig gets a human avatar from Unity's own AvatarBuilder; a source
/// cannibal's human pose is read through its HumanPoseHandler, written onto the twin turned by
/// the given facing, and the twin bones' rotations are read back relative to his root.
/// </summary>
internal static partial class HumanRetarget
{
    internal sealed class Body
    {
        public string Name;
        public GameObject Root;
        public Transform Hips;
        public Dictionary<string, Transform> Made;
        public HumanPoseHandler Handler;
        // Its own human pose at its own rest.
        public Vector3 RestPosition;
        public Quaternion RestRotation;
        public float[] RestMuscles;
        // The bone paths DstBones was looked up for.
        public string[] BuiltFor;
        public Transform[] DstBones;
        // Kelvin's hips above his root in this body's rest pose: the scale's source, -1 until measured.
        public float Stand = -1f;
    }

    private delegate IntPtr BuildHumanNative(IntPtr gameObject, IntPtr description);

    private const string KelvinRest = "KelvinFights.kelvin-rest.txt";
    private const string KelvinName = "KelvinFightsHumanKelvin";
    private static Il2CppStructArray<float> _muscles;
    private static BuildHumanNative _buildHuman;
    private const string BuildHumanCall = "UnityEngine.AvatarBuilder::BuildHumanAvatarInternal_Injected";
    private static Body _kelvin;
    /// <summary>
    /// Only one attempt per session: a failed build is not retried.
    /// </summary>
    private static bool _kelvinTried;
    private static Dictionary<string, string> _unityNames;
    private const float MinStand = 0.01f;

    internal static bool KelvinReady => _kelvin != null;

    /// <summary>
    /// Builds Kelvin's human body once: a hidden root with an empty twin for each bone of his
    /// rig, laid out at the rest pose shipped with the mod, and a human avatar over them.
    /// When it fails, his clips keep the bone-by-bone retarget.
    /// </summary>
    internal static void Know(Transform liveRig)
    {
        if (_kelvin != null || _kelvinTried || liveRig == null || !Plugin.HumanoidRetarget.Value)
            return;
        // Set before the attempt, so an exception also ends further attempts.
        _kelvinTried = true;
        GameObject root = null;
        try
        {
            string rest;
            // A missing resource gives a null stream, so StreamReader throws and the catch below
            // logs it.
            using (var stream = typeof(HumanRetarget).Assembly.GetManifestResourceStream(KelvinRest))
            using (var reader = new StreamReader(stream))
                rest = reader.ReadToEnd();
            var rig = Logic.CannibalRig.Parse(rest);
            // Kept across scene loads.
            root = new GameObject(KelvinName);
            UnityEngine.Object.DontDestroyOnLoad(root);
            // Hidden and never saved.
            root.hideFlags = HideFlags.HideAndDontSave;
            var made = new Dictionary<string, Transform>(StringComparer.Ordinal);
            // Each bone's parent path must come earlier in rig.Bones, or made[...] throws. A path
            // without '/' hangs from the root.
            foreach (var bone in rig.Bones)
            {
                var real = liveRig.Find(bone.Path);
                if (real == null)
                    throw new InvalidOperationException($"his bone {bone.Path} is not on him");
                var cut = bone.Path.LastIndexOf('/');
                var twin = new GameObject(cut < 0 ? bone.Path : bone.Path.Substring(cut + 1)).transform;
                // The local values are set right after, so the parent's transform does not leak
                // into them.
                twin.SetParent(cut < 0 ? root.transform : made[bone.Path.Substring(0, cut)], false);
                twin.localPosition = new Vector3(bone.Position[0], bone.Position[1], bone.Position[2]);
                twin.localRotation = new Quaternion(bone.Rotation[0], bone.Rotation[1], bone.Rotation[2], bone.Rotation[3]);
                twin.localScale = real.localScale; // The rig's own proportions, the game's content copied.
                made[bone.Path] = twin;
            }
            _kelvin = Make(KelvinName, root, made, Logic.HumanMap.ForKelvin(rig), out var why);
            if (_kelvin == null)
                throw new InvalidOperationException(why);
            Plugin.Logger.LogInfo($"Kelvin's human body for Unity's humanoid retarget built ({made.Count} bones): game clips play on him through it");
        }
        catch (Exception e)
        {
            // Without the human body his clips stay on the bone-by-bone copy.
            Plugin.Logger.LogWarning($"Kelvin's human body not built ({e.Message}): game clips keep the bone-by-bone retarget (logged once)");
            // The half-built root is removed, so a failed attempt leaves no hidden object behind.
            if (root != null) UnityEngine.Object.Destroy(root);
            _kelvin = null;
        }
    }

    /// <summary>
    /// Builds a human avatar over the given bones and a pose handler for it, and records the
    /// body's own rest pose. Returns null, with the reason in why, when the map lacks a bone
    /// or Unity refuses the avatar.
    /// </summary>
    internal static Body Make(string name, GameObject root, Dictionary<string, Transform> made, Dictionary<string, string> map, out string why)
    {
        why = null;
        var missing = Logic.HumanMap.Missing(map);
        if (missing.Count > 0)
        {
            why = "no " + string.Join(", ", missing);
            return null;
        }
        var unity = UnityNames();
        foreach (var pair in map)
        {
            // Map keys are Unity human names with the spaces taken out.
            if (!unity.ContainsKey(pair.Key))
            {
                why = $"Unity has no human bone '{pair.Key}'";
                return null;
            }
        }

        // The rig's own bind pose, put back after the skeleton is taken.
        var rest = new Dictionary<string, Quaternion>(made.Count, StringComparer.Ordinal);
        foreach (var pair in made)
            rest[pair.Key] = pair.Value.localRotation;
        var hips = made[map["Hips"]];
        var rootOf = root.transform;
        // Each bone turned so its child lies along Unity's stance direction: sideways, away
        // from the hips, for the "side" edges, down for the others. The skeleton records this pose.
        foreach (var edge in Logic.HumanMap.Straight)
        {
            if (!map.TryGetValue(edge.bone, out var bone) || !map.TryGetValue(edge.child, out var child))
                continue;
            var twin = made[bone];
            // Both twins are read in world space, so an edge sees any turns already made by
            // earlier edges.
            var aim = made[child].position - twin.position;
            // A child sitting on its bone gives no direction to turn from, so that edge is
            // skipped.
            if (aim.sqrMagnitude < 1e-8f)
                continue;
            // The side is taken in root space against the hips' x. Mathf.Sign gives 1 for 0, so a
            // bone exactly at the hips' x points toward +x.
            var stance = edge.dir == "side"
                ? new Vector3(Mathf.Sign(rootOf.InverseTransformPoint(twin.position).x - rootOf.InverseTransformPoint(hips.position).x), 0f, 0f)
                : Vector3.down;
            // The turn is applied in world space before the current rotation, and the children
            // move with it.
            twin.rotation = Quaternion.FromToRotation(aim, rootOf.rotation * stance) * twin.rotation;
        }

        // AvatarBuilder's skeleton: the root first, then every bone in parents-before-children order.
        var skeleton = new Il2CppReferenceArray<SkeletonBone>(made.Count + 1);
        // The root's entry has an empty parentName.
        skeleton[0] = Skeleton(rootOf, null);
        var s = 1;
        foreach (var pair in made)
            skeleton[s++] = Skeleton(pair.Value, pair.Value.parent);

        var human = new Il2CppReferenceArray<HumanBone>(map.Count);
        var h = 0;
        foreach (var pair in map)
        {
            // Unity matches skeleton entries by name alone, so only the last path segment names a
            // bone here.
            var bone = new HumanBone { boneName = made[pair.Value].name, humanName = unity[pair.Key] };
            // Unity's default muscle limits for every human bone.
            bone.limit = new HumanLimit { m_UseDefaultValues = 1 };
            human[h++] = bone;
        }

        // The twins back on their bind rotations.
        foreach (var pair in rest)
            made[pair.Key].localRotation = pair.Value;

        // Unity's default twist and stretch values.
        var description = new HumanDescription {
            human = human, skeleton = skeleton, upperArmTwist = 0.5f, lowerArmTwist = 0.5f,
            upperLegTwist = 0.5f, lowerLegTwist = 0.5f, armStretch = 0.05f, legStretch = 0.05f,
            feetSpacing = 0,
            hasTranslationDoF = false, m_RootMotionBoneName = "",
        };
        // The twins are back on their bind rotations here, and the avatar is built from the
        // recorded skeleton.
        var avatar = BuildHuman(root, description, human, skeleton, out why);
        if (avatar == null)
            return null;
        avatar.name = name + "Avatar";

        var body = new Body { Name = name, Root = root, Hips = hips, Made = made, Handler = new HumanPoseHandler(avatar, rootOf) };
        // Its own rest pose, the base its stand height is measured from.
        var resting = Muscles();
        body.Handler.GetHumanPose(ref body.RestPosition, ref body.RestRotation, resting);
        body.RestMuscles = new float[resting.Length];
        for (var i = 0; i < resting.Length; i++) body.RestMuscles[i] = resting[i];
        return body;
    }

    // Unity's internal BuildHumanAvatar, called directly with the unboxed description once
    // LaidOut has checked that the description is laid out as Unity reads it.
    private static UnityEngine.Avatar BuildHuman(GameObject root, HumanDescription description, Il2CppReferenceArray<HumanBone> human, Il2CppReferenceArray<SkeletonBone> skeleton, out string why)
    {
        why = null;
        // The internal call takes a pointer to the struct's data, not the boxed object.
        var input = IL2CPP.il2cpp_object_unbox(IL2CPP.Il2CppObjectBaseToPtrNotNull(description));
        if (!LaidOut(input, IL2CPP.Il2CppObjectBaseToPtrNotNull(human), IL2CPP.Il2CppObjectBaseToPtrNotNull(skeleton))) { why = "human description not laid out as Unity reads it"; return null; }
        // Resolved on first use and kept for later builds.
        if (_buildHuman == null)
            _buildHuman = IL2CPP.ResolveICall<BuildHumanNative>(BuildHumanCall);
        Plugin.Logger.LogInfo($"{root.name}: asking Unity for its human avatar ({human.Length} human bones, {skeleton.Length} in its skeleton)");
        var raw = _buildHuman(IL2CPP.Il2CppObjectBaseToPtrNotNull(root), input);
        if (raw == IntPtr.Zero)
        {
            why = "Unity returned no avatar";
            return null;
        }
        var avatar = new UnityEngine.Avatar(raw);
        // A non-null avatar still counts as failed unless Unity marks it both valid and human.
        if (!avatar.isValid || !avatar.isHuman)
        {
            why = "Unity refused its human avatar";
            return null;
        }
        return avatar;
    }

    private static SkeletonBone Skeleton(Transform t, Transform parent) => new SkeletonBone
    {
        name = t.name,
        parentName = parent != null ? parent.name : "",
        position = t.localPosition,
        rotation = t.localRotation,
        scale = t.localScale,
    };

    /// <summary>
    /// Built once. Looking up a name without spaces gives Unity's own spelling.
    /// </summary>
    private static Dictionary<string, string> UnityNames()
    {
        if (_unityNames != null)
            return _unityNames;
        _unityNames = new Dictionary<string, string>(StringComparer.Ordinal);
        // HumanTrait.BoneName is Unity's own table: keyed by the name without spaces.
        var names = HumanTrait.BoneName;
        for (var i = 0; i < names.Length; i++)
            _unityNames[names[i].Replace(" ", "")] = names[i];
        return _unityNames;
    }

    /// <summary>
    /// A single buffer sized to Unity's muscle count and shared by every call, so those calls must
    /// not overlap.
    /// </summary>
    private static Il2CppStructArray<float> Muscles() => _muscles ??= new Il2CppStructArray<float>(HumanTrait.MuscleCount);

    /// <summary>
    /// Evaluates the SOURCE cannibal as a human, writes its pose onto Kelvin turned by facing, and
    /// stores the rotations of his bones at bonePaths, relative to his root, in rotations (x, y, z, w
    /// per bone). Returns his hips height over his height in the source's rest pose, NaN while
    /// either body is not ready or a bone is not his.
    /// </summary>
    internal static float Pose(Body source, Quaternion facing, string[] bonePaths, float[] rotations)
    {
        var kelvin = _kelvin;
        if (kelvin == null || source == null)
            return float.NaN;
        // Compares references: a different array instance triggers a new lookup, and changing the
        // contents of the same array does not. A failed lookup leaves BuiltFor unchanged, so it is
        // tried again next call.
        if (kelvin.BuiltFor != bonePaths)
        {
            var bones = new Transform[bonePaths.Length];
            for (var i = 0; i < bones.Length; i++)
            {
                if (!kelvin.Made.TryGetValue(bonePaths[i], out bones[i]))
                    return float.NaN;
            }
            kelvin.DstBones = bones;
            kelvin.BuiltFor = bonePaths;
        }
        // Measured once per source. StandOf never returns below 0, so the -1 sentinel never comes
        // back.
        if (source.Stand < 0f)
            source.Stand = StandOf(source, kelvin);
        // A source whose rest pose leaves his hips at or below 1 cm stays NaN from then on.
        if (source.Stand <= MinStand)
            return float.NaN;
        var muscles = Muscles();
        var position = default(Vector3);
        var rotation = default(Quaternion);
        source.Handler.GetHumanPose(ref position, ref rotation, muscles);
        // Facing turns both the body position and the body rotation.
        Write(kelvin, facing * position, facing * rotation, muscles);
        var toRoot = Quaternion.Inverse(kelvin.Root.transform.rotation);
        for (var i = 0; i < bonePaths.Length; i++)
        {
            // rotations must hold at least 4 × bonePaths.Length floats.
            var local = toRoot * kelvin.DstBones[i].rotation;
            rotations[4 * i] = local.x;
            rotations[4 * i + 1] = local.y;
            rotations[4 * i + 2] = local.z;
            rotations[4 * i + 3] = local.w;
        }
        // Example: hips 0.45 m up now and 0.90 m in the source's rest pose gives 0.5. A value of 1
        // means standing as at rest.
        return HipsHeight(kelvin) / source.Stand;
    }

    // Only the height of the body position is kept: he stays over his own root.
    private static void Write(Body kelvin, Vector3 position, Quaternion rotation, Il2CppStructArray<float> muscles)
    {
        // Only the body height survives, so horizontal root motion from the source never moves
        // him.
        position.x = position.z = 0f;
        kelvin.Handler.SetHumanPose(ref position, ref rotation, muscles);
    }

    /// <summary>
    /// Measured along world y.
    /// </summary>
    private static float HipsHeight(Body body) => body.Hips.position.y - body.Root.transform.position.y;

    // Kelvin's hips height in the source's rest pose, logged once per source.
    private static float StandOf(Body source, Body kelvin)
    {
        var muscles = Muscles();
        // Only as many muscles as both arrays hold are copied.
        for (var i = 0; i < muscles.Length && i < source.RestMuscles.Length; i++)
            muscles[i] = source.RestMuscles[i];
        // This leaves him in the source's rest pose until the next Write.
        Write(kelvin, source.RestPosition, source.RestRotation, muscles);
        var stand = HipsHeight(kelvin);
        if (stand > MinStand)
            Plugin.Logger.LogInfo($"{source.Name} plays on Kelvin through Unity's humanoid retarget: he stands with his hips {stand:0.00} m up in its rest pose");
        else
            Plugin.Logger.LogWarning($"{source.Name}: Kelvin's hips at {stand:0.00} m in its rest pose through Unity's humanoid retarget: its clips keep the bone-by-bone retarget (logged once)");
        return Math.Max(0f, stand);
    }
}
