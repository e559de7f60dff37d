using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BepInEx.Logging;
using BelneTro.SotfCommon;
using KelvinFights.Logic;

namespace KelvinFights;

/// <summary>The cannibal's skeleton, and one per creature rig, built from the embedded rig data, and the retarget used when a game clip is
///   played on Kelvin: the clip is sampled on the skeleton it was made for and its pose is turned into Kelvin's bone rotations.</summary>
internal static class CannibalPose
{
    private const string RigResource = "KelvinFights.cannibal-rig.txt";
    /// <summary>Prefix of the embedded rigs for creatures other than the cannibal.</summary>
    private const string CreatureRigPrefix = "KelvinFights.rig-";
    private const string LimitsResource = "KelvinFights.bone-limits.txt";
    private static bool _tried;
    private static Skeleton _cannibal;
    private static BoneLimits _limits;

    /// <summary>The yaw in degrees of the source skeleton's root bone, as last sampled.</summary>
    internal static float RootYaw;

    /// <summary>Whether the cannibal's skeleton could be built.</summary>
    internal static bool Ready => Build() != null;

    /// <summary>Builds the cannibal's skeleton once, loads the bone limits, then builds one skeleton per embedded creature rig.</summary>
    private static Skeleton Build()
    {
        // The build is tried only once: after a failure this keeps returning null and never
        // retries, so Ready stays false for the session.
        if (_cannibal != null || _tried) return _cannibal;
        // Set before Make so that a failing build is not attempted again on the next call.
        _tried = true;
        _cannibal = Make(RigResource, "KelvinFightsCannibalRig");
        if (_cannibal == null) return null;

        try
        {
            using Stream stream = typeof(CannibalPose).Assembly.GetManifestResourceStream(LimitsResource);
            using StreamReader text = new(stream);
            // If this fails, _limits stays null, and For then refuses every clip its rig marks as
            // bounded rather than playing it unclamped.
            _limits = BoneLimits.Parse(text.ReadToEnd());
        }
        catch (System.Exception error) { Plugin.Logger.LogError($"Bone limits not loaded, the creature clips that need them are off: {error}"); }

        foreach (string name in typeof(CannibalPose).Assembly.GetManifestResourceNames())
            if (name.StartsWith(CreatureRigPrefix, System.StringComparison.Ordinal))
            {
                // The object name is the resource name after the prefix, without its extension.
                // For example, "KelvinFights.rig-wolf.txt" gives "KelvinFightsRig_wolf".
                Skeleton made = Make(name, "KelvinFightsRig_" + Path.GetFileNameWithoutExtension(name.Substring(CreatureRigPrefix.Length)));
                if (made != null) Creatures.Add(made);
            }
        return _cannibal;
    }

    /// <summary>Builds one hidden skeleton from an embedded rig: one object per bone, placed at the rig's local position and rotation. Null if
    ///   it could not be built.</summary>
    private static Skeleton Make(string resource, string objectName)
    {
        GameObject root = null;
        try
        {
            // A missing resource gives a null stream, which makes the reader throw. The catch
            // below then turns that into a null skeleton.
            string text; using (Stream stream = typeof(CannibalPose).Assembly.GetManifestResourceStream(resource)) using (StreamReader reader = new(stream)) text = reader.ReadToEnd();
            CannibalRig rig = CannibalRig.Parse(text);
            root = new GameObject(objectName);
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.hideFlags = HideFlags.HideAndDontSave;
            root.AddComponent<Animator>();
            Dictionary<string, Transform> bonesByPath = [];
            // Bones must be listed parent before child, because each parent is looked up by path.
            // An unknown parent throws, and the whole skeleton is dropped.
            foreach (CannibalRig.Bone rigBone in rig.Bones)
            {
                int cut = rigBone.Path.LastIndexOf('/');
                // Each object is named after the last path segment, so its path under the root
                // matches the rig path that clip curves bind to.
                GameObject wrapper = new(cut < 0 ? rigBone.Path : rigBone.Path.Substring(cut + 1));
                wrapper.transform.SetParent(cut < 0 ? root.transform : bonesByPath[rigBone.Path.Substring(0, cut)], false);
                wrapper.transform.localPosition = new(rigBone.Position[0], rigBone.Position[1], rigBone.Position[2]);
                wrapper.transform.localRotation = new(rigBone.Rotation[0], rigBone.Rotation[1], rigBone.Rotation[2], rigBone.Rotation[3]);
                bonesByPath[rigBone.Path] = wrapper.transform;
            }
            Skeleton made = new() { Name = objectName, Root = root, Rig = rig, Made = bonesByPath, RootBone = bonesByPath[rig.RootPath] };
            // If no follow is for "Hips", Find returns null and this throws, so the skeleton is
            // not built.
            made.Hips = bonesByPath[rig.Follows.Find(follow => follow.Kelvin == "Hips").Source];
            if (ModLog.Full)
                ModLog.Trace($"{objectName} for Kelvin's game-clip moves: {bonesByPath.Count} bones, {rig.Follows.Count} of his bones follow it, {rig.Clips.Count} clips of its own");
            return made;
        }
        catch (System.Exception error)
        {
            Plugin.Logger.LogError($"{objectName} not built, the moves that use it are off: {error}");
            if (root != null) UnityEngine.Object.Destroy(root);
            return null;
        }
    }

    private static readonly List<Skeleton> Creatures = [];
    private static readonly Dictionary<nint, Skeleton> ByClip = [];
    /// <summary>The clips whose bone rotations are kept within the bone limits.</summary>
    private static readonly HashSet<nint> BoundedClips = [];

    /// <summary>Which skeleton a clip is played on: the creature whose rig lists the clip, otherwise the cannibal. The answer is kept per clip,
    ///   including none for a clip that needs the bone limits when they did not load.</summary>
    private static Skeleton For(AnimationClip clip)
    {
        if (Build() == null) return null;
        // The native pointer identifies the clip whichever managed wrapper is passed in.
        nint pointer = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)clip).Pointer;
        if (ByClip.TryGetValue(pointer, out Skeleton chosen)) return chosen;                       // not resolved again whether or not there is one
        chosen = _cannibal;
        string name = clip.name;
        // The first creature rig that lists the clip wins. Rigs are checked in manifest resource
        // order.
        foreach (Skeleton creature in Creatures) if (creature.Rig.Clips.Contains(name)) { chosen = creature; break; }
        if (chosen.Rig.Bounded.Contains(name))
        {
            // Null is cached so the refusal is decided, and warned about, only once per clip.
            if (_limits == null) { ModLog.Once("bounded " + name, $"Clip '{name}' needs the bone limits, which did not load: not played (logged once)", LogLevel.Warning); ByClip[pointer] = null; return null; }
            BoundedClips.Add(pointer);
        }
        ByClip[pointer] = chosen;
        if (!ReferenceEquals(chosen, _cannibal))
            ModLog.Trace($"Clip '{name}' plays on Kelvin through {chosen.Name}{(BoundedClips.Contains(pointer) ? ", each of his bones kept within a human joint's range" : "")}");
        return chosen;
    }

    /// <summary>Works out, for Kelvin's bone paths, which source bone or which of his own parent bones each follows and with what offset, and keeps
    ///   the answer until given other bone paths. A bone the rig does not name keeps no source and no parent.</summary>
    private static void Match(Skeleton skeleton, string[] bonePaths)
    {
        // This compares the array reference, not its contents. A new array with the same paths
        // rebuilds the match, and in-place edits go unnoticed.
        if (skeleton.BuiltFor == bonePaths) return;
        int count = bonePaths.Length;
        skeleton.Sources = new Transform[count];
        skeleton.Parents = new int[count];
        skeleton.Offsets = new Quaternion[count];
        skeleton.Worked = new Quaternion[count];
        Dictionary<string, int> kelvinBoneIndex = [];
        // Bones are keyed by their last path segment, e.g. "Root/Spine/Hips" gives "Hips". With
        // duplicate names, the later index wins.
        for (int i = 0; i < count; i++) kelvinBoneIndex[bonePaths[i][(bonePaths[i].LastIndexOf('/') + 1)..]] = i;
        for (int i = 0; i < count; i++) { skeleton.Parents[i] = -1; skeleton.Offsets[i] = Quaternion.identity; }
        foreach (CannibalRig.Follow follow in skeleton.Rig.Follows)
        {
            if (!kelvinBoneIndex.TryGetValue(follow.Kelvin, out int bone)) continue;
            skeleton.Offsets[bone] = new(follow.Rotation[0], follow.Rotation[1], follow.Rotation[2], follow.Rotation[3]);
            // A parent follow names one of Kelvin's own bones. If he has no bone of that name, the
            // bone gets no parent and stays at identity.
            if (follow.FromParent) skeleton.Parents[bone] = kelvinBoneIndex.TryGetValue(follow.Source, out int parent) ? parent : -1;
            else skeleton.Made.TryGetValue(follow.Source, out skeleton.Sources[bone]);
        }
        skeleton.BuiltFor = bonePaths;
    }

    /// <summary>The inverse of the flat heading of the skeleton's root bone with the clip at time zero, and where its hips start. Identity and
    ///   zero if there is no skeleton for the clip.</summary>
    internal static Quaternion Facing(AnimationClip clip, out Vector3 start)
    {
        start = Vector3.zero;
        Skeleton skeleton = For(clip);
        if (skeleton == null) return Quaternion.identity;
        // The clip is sampled at time zero to read the starting pose that travel and facing are
        // measured from.
        clip.SampleAnimation(skeleton.Root, 0);
        start = skeleton.Hips.position;
        Vector3 heading = skeleton.RootBone.rotation * Vector3.forward;
        // The yaw is taken before flattening: atan2(x, z) in degrees, so a heading of (1, 0, 0)
        // gives 90.
        RootYaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
        heading.y = 0;
        // A root bone pointing straight up or down flattens to zero length. Identity is returned
        // then, since LookRotation needs a direction.
        return heading.sqrMagnitude < 1e-6f ? Quaternion.identity : Quaternion.Inverse(Quaternion.LookRotation(heading));
    }

    /// <summary>The humanoid body for a skeleton, built once from its rest pose: none when the humanoid retarget is off, Kelvin's side is not
    ///   ready, or it could not be built.</summary>
    private static HumanRetarget.Body Human(Skeleton skeleton)
    {
        if (!Plugin.HumanoidRetarget.Value || !HumanRetarget.KelvinReady) return null;
        if (skeleton.HumanTried) return skeleton.Human;
        skeleton.HumanTried = true;
        try
        {
            // Bones are reset to the rest pose because earlier samples moved them, and the avatar
            // must be built from the rest pose.
            foreach (CannibalRig.Bone rigBone in skeleton.Rig.Bones)
            {
                Transform bone = skeleton.Made[rigBone.Path];
                bone.localPosition = new(rigBone.Position[0], rigBone.Position[1], rigBone.Position[2]);
                bone.localRotation = new(rigBone.Rotation[0], rigBone.Rotation[1], rigBone.Rotation[2], rigBone.Rotation[3]);
            }
            skeleton.Human = HumanRetarget.Make(skeleton.Name, skeleton.Root, skeleton.Made, HumanMap.ForRig(skeleton.Rig), out string why);
            if (skeleton.Human == null) Plugin.Logger.LogWarning($"{skeleton.Name}: no human avatar ({why}): its clips keep the bone-by-bone retarget (logged once)");
        }
        catch (System.Exception error) { skeleton.Human = null; Plugin.Logger.LogWarning($"{skeleton.Name}: human avatar not built ({error.Message}): its clips keep the bone-by-bone retarget (logged once)"); }
        return skeleton.Human;
    }

    /// <summary>Which retarget set the last clip's pose: humanoid, or bone by bone.</summary>
    internal static string RetargetName = "bone by bone";

    /// <summary>Samples a clip on its skeleton at time <paramref name="t"/> and writes Kelvin's bone rotations, four floats per bone, through
    ///   the humanoid retarget where there is one and bone by bone otherwise. Bounded clips are kept within the bone limits.
    /// <para>The travel out is the hips' movement since the start, turned by the facing and divided by the rig's standing height.</para>
    /// <returns>The height the humanoid retarget measured, or otherwise the hips' height above the root divided by the rig's standing
    ///   height; 1 if there is no skeleton for the clip.</returns></summary>
    internal static float Sample(AnimationClip clip, float t, Quaternion facing, Vector3 start,
        string[] bonePaths, float[] rotations, out float travelX, out float travelZ)
    {
        travelX = travelZ = 0;
        Skeleton skeleton = For(clip);
        if (skeleton == null) return 1f;
        Match(skeleton, bonePaths);
        HumanRetarget.Body body = Human(skeleton);
        clip.SampleAnimation(skeleton.Root, t);
        // NaN means no humanoid pose, whether because there is no body or because Pose returned
        // NaN. Either way the bone-by-bone retarget runs.
        float measured = body != null ? HumanRetarget.Pose(body, facing, bonePaths, rotations) : float.NaN;
        RetargetName = float.IsNaN(measured) ? "bone by bone" : "humanoid";
        // A bone that follows a parent reads Worked from this pass only if the parent has a lower
        // index. Otherwise it gets the previous sample's value.
        if (float.IsNaN(measured))
        for (int i = 0; i < bonePaths.Length; i++)
        {
            Quaternion local = skeleton.Sources[i] != null
                ? facing * skeleton.Sources[i].rotation * skeleton.Offsets[i]
                : skeleton.Parents[i] >= 0 ? skeleton.Worked[skeleton.Parents[i]] * skeleton.Offsets[i] : Quaternion.identity;
            skeleton.Worked[i] = local;
            rotations[4 * i] = local.x; rotations[4 * i + 1] = local.y; rotations[4 * i + 2] = local.z; rotations[4 * i + 3] = local.w;
        }
        // Clamping runs after either retarget, on the rotations already written.
        if (BoundedClips.Contains(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)clip).Pointer))
            _limits.Clamp(bonePaths, rotations);
        Vector3 noseward = skeleton.RootBone.rotation * Vector3.forward;
        RootYaw = Mathf.Atan2(noseward.x, noseward.z) * Mathf.Rad2Deg;
        // Travel is measured in the clip's starting facing and scaled to standing heights. For
        // example, hips moving 0.9 forward on a rig 1.8 tall give 0.5.
        Vector3 travel = facing * (skeleton.Hips.position - start);
        travelX = travel.x / skeleton.Rig.StandingHeight;
        travelZ = travel.z / skeleton.Rig.StandingHeight;
        // The height is also a fraction of standing height, e.g. hips 0.9 above the root on a 1.8
        // rig give 0.5.
        return float.IsNaN(measured) ? (skeleton.Hips.position.y - skeleton.Root.transform.position.y) / skeleton.Rig.StandingHeight : measured;
    }

    /// <summary>One built skeleton with its rig, and how Kelvin's bones were last matched to it.</summary>
    private sealed class Skeleton
    {
        public string Name;
        public GameObject Root;
        public Transform RootBone;
        public Transform Hips;
        public CannibalRig Rig;
        public Dictionary<string, Transform> Made;
        public string[] BuiltFor;
        public Transform[] Sources;
        public int[] Parents;
        public Quaternion[] Offsets;
        public Quaternion[] Worked;
        public HumanRetarget.Body Human;
        public bool HumanTried;
    }
}
