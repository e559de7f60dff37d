using System;
using System.Collections.Generic;
using System.Linq;

namespace KelvinFights.Logic
{
    // Which bone of the host's Kelvin stands in for which human bone on a fighter, and whether
    // that picks anything worth using over there. Pure because `Required` is the antlers' own
    // law: a character whose tree misses one is one fight whose swings cannot be mirrored at all,
    // so that answer must be reachable in the sim rather than only inside the game.
    public static class HumanMap
    {
        // A Kelvin's rigged skeleton names each bone by the avatar's own word for it, which is
        // not what an imported character's tree calls these. A host on this mod would otherwise
        // have to G-Pose a second rig for every character just to read off its names.
        public static readonly IReadOnlyDictionary<string, string> KelvinHuman =
            new Dictionary<string, string>
            {
                ["Hips"] = "Hips", ["Spine"] = "Spine", ["Chest"] = "Spine1", ["UpperChest"] = "Spine2",
                ["Neck"] = "Neck", ["Head"] = "Head",
                ["LeftShoulder"] = "LeftShoulder", ["LeftUpperArm"] = "LeftArm",
                ["LeftLowerArm"] = "LeftForeArm", ["LeftHand"] = "LeftHand",
                ["RightShoulder"] = "RightShoulder", ["RightUpperArm"] = "RightArm",
                ["RightLowerArm"] = "RightForeArm", ["RightHand"] = "RightHand",
                ["LeftUpperLeg"] = "LeftUpLeg", ["LeftLowerLeg"] = "LeftLeg",
                ["LeftFoot"] = "LeftFoot", ["LeftToes"] = "LeftToeBase",
                ["RightUpperLeg"] = "RightUpLeg", ["RightLowerLeg"] = "RightLeg",
                ["RightFoot"] = "RightFoot", ["RightToes"] = "RightToeBase",
            };

        public static Dictionary<string, string> ForRig(CannibalRig rig)
        {
            var byPath = new Dictionary<string, string>(StringComparer.Ordinal);
            // Bones taken from their parent are skipped. A Kelvin name listed twice keeps its last
            // source.
            foreach (var f in rig.Follows) if (!f.FromParent) byPath[f.Kelvin] = f.Source;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in KelvinHuman)
                if (byPath.TryGetValue(pair.Value, out var path)) map[pair.Key] = path;
            return map;
        }

        // The everyday bone the editor's cuffs rest on: the host's own arm, rigged with its
        // own names. The name is the one bone left when the paths are taken apart, so this
        // relies on paths being `/`-joined, the way Unity writes them, and on the ancestor
        // being a whole step away rather than the start of another name.
        public static Dictionary<string, string> ForKelvin(CannibalRig rest)
        {
            var byName = new Dictionary<string, string>(StringComparer.Ordinal);
            // With no '/' LastIndexOf gives -1, so the whole path is the name. Two bones sharing a
            // last name keep the later one.
            foreach (var b in rest.Bones) byName[b.Path.Substring(b.Path.LastIndexOf('/') + 1)] = b.Path;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in KelvinHuman)
                if (byName.TryGetValue(pair.Value, out var path)) map[pair.Key] = path;
            return map;
        }

        // What must be read off the host for this fighter to be recorded at all, rather than for
        // the route itself: a limb with nothing of its own here is simply left at rest. Whether
        // those bones come from his own tree or stand in for one of his is the caller's business,
        // though how they were taken there decides how much may break - see `CaptureTreatsHim`.
        public static readonly string[] Required =
        {
            "Hips", "Spine", "Head",
            "LeftUpperArm", "LeftLowerArm", "LeftHand", "RightUpperArm", "RightLowerArm", "RightHand",
            "LeftUpperLeg", "LeftLowerLeg", "LeftFoot", "RightUpperLeg", "RightLowerLeg", "RightFoot",
        };

        // The same, said the way it is checked: none of them at all, and never the same bone
        // twice. The second is measurable rather than assumed - a map short of bones and full of
        // one, since that is what `RigMap` marks the tree `complex` for and refuses to bend.
        public static List<string> Missing(IReadOnlyDictionary<string, string> map)
        {
            var missing = new List<string>();
            // A required name absent from the map is reported by itself.
            foreach (var name in Required) if (!map.ContainsKey(name)) missing.Add(name);
            var used = new HashSet<string>(StringComparer.Ordinal);
            // Only the second and later keys sharing a bone are reported, so the first holder is
            // never listed.
            foreach (var pair in map) if (!used.Add(pair.Value)) missing.Add(pair.Key + " (bone used twice)");
            return missing;
        }

        // A true child, so a joint at the same named spot is not mistaken for a separate bone
        // under the limb; Padding is one of those and must never counter-rotate the shield.
        public static bool Under(string path, string ancestor)
            => path.StartsWith(ancestor + "/", StringComparison.Ordinal);

        // The same in every reading: local positions and rotations, then the position and turn at
        // the middle of each bone, so `Prepare` never has to place a bone again to compare.
        public static readonly (string bone, string child, string dir)[] Straight =
        {
            ("LeftUpperArm", "LeftLowerArm", "side"), ("LeftLowerArm", "LeftHand", "side"),
            ("RightUpperArm", "RightLowerArm", "side"), ("RightLowerArm", "RightHand", "side"),
            ("LeftUpperLeg", "LeftLowerLeg", "down"), ("LeftLowerLeg", "LeftFoot", "down"),
            ("RightUpperLeg", "RightLowerLeg", "down"), ("RightLowerLeg", "RightFoot", "down"),
        };
    }
}
