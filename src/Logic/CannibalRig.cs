/*
 * Reads the line-based rig text described below into rest-pose bones, bone-follow rules, two sets
 * of clip-name substrings and a root path with a standing height. Parse walks the text one line at
 * a time, switches on the first semicolon field, and calls Numbers to turn space-separated fields
 * into float arrays of a fixed length. An unknown keyword, a wrong count or a missing root throws
 * FormatException, so a rig loads whole or not at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KelvinFights.Logic
{
    // What the model takes to act, one line each:
    //
    //   bone;<kelvin path>;<x y z>;<qw qx qy qz>   a bone's rest pose
    //   map;<kelvin path>;<source path>;<qw qx qy qz>
    //                                              which source bone drives it
    //   same;<kelvin path>;<source path>;<qw qx qy qz>
    //                                              the same, from the parent
    //   root;<path>;<metres>                       root path, standing height
    //   clips;<substr,substr,...>                  clip names
    //   bounded;<substr,substr,...>                bounded clip names
    public sealed class CannibalRig
    {
        public sealed class Bone { public string Path; public float[] Position; public float[] Rotation; }
        /// <summary>
        /// FromParent is set only by a "same" line. Both "map" and "same" lines go into the one
        /// Follows list, in file order.
        /// </summary>
        public sealed class Follow { public string Kelvin, Source; public bool FromParent; public float[] Rotation; }

        public string RootPath { get; private set; }
        public float StandingHeight { get; private set; }
        public List<Bone> Bones { get; } = new List<Bone>();
        public List<Follow> Follows { get; } = new List<Follow>();
        /// <summary>
        /// These are ordinal sets, so names match case-sensitively and a repeated name is stored
        /// once.
        /// </summary>
        public HashSet<string> Clips { get; } = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> Bounded { get; } = new HashSet<string>(StringComparer.Ordinal);

        public static CannibalRig Parse(string text)
        {
            var r = new CannibalRig();
            foreach (var raw in text.Split('\n'))
            {
                // Trim also removes a trailing '\r', so text with Windows line endings parses the
                // same.
                var line = raw.Trim();
                // Blank lines and #comments are skipped
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split(';');
                switch (f[0])
                {
                    case "bone":
                        r.Bones.Add(new Bone { Path = f[1], Position = Numbers(f[2], 3), Rotation = Numbers(f[3], 4) });
                        break;
                    case "map":
                        r.Follows.Add(new Follow { Kelvin = f[1], Source = f[2], Rotation = Numbers(f[3], 4) });
                        break;
                    case "same":
                        r.Follows.Add(new Follow { Kelvin = f[1], Source = f[2], FromParent = true, Rotation = Numbers(f[3], 4) });
                        break;
                    // A later root line replaces an earlier one. For example, "root;Base;1.8" sets
                    // the height to 1.8.
                    case "root":
                        r.RootPath = f[1];
                        r.StandingHeight = Numbers(f[2], 1)[0];
                        break;
                    case "clips":
                        // Entries are trimmed and empty ones are dropped, so "a, b,,a" adds only a
                        // and b.
                        foreach (var c in f[1].Split(',')) if (c.Trim().Length > 0) r.Clips.Add(c.Trim());
                        break;
                    case "bounded":
                        foreach (var c in f[1].Split(',')) if (c.Trim().Length > 0) r.Bounded.Add(c.Trim());
                        break;
                    default: throw new FormatException("cannibal rig: unknown line '" + line + "'");
                }
            }
            // This is checked after all lines are read, so the root line may come anywhere. A
            // height of zero or below is refused.
            if (r.RootPath == null || r.StandingHeight <= 0f) throw new FormatException("cannibal rig: no root");
            return r;
        }

        static float[] Numbers(string text, int count)
        {
            // A run of spaces counts as one separator, but the count must match exactly: "0  1 0"
            // gives three values. Numbers are read in the invariant culture, with '.' as the
            // decimal point.
            var p = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != count) throw new FormatException($"cannibal rig: '{text}' is not {count} numbers");
            var v = new float[count];
            for (int i = 0; i < count; i++) v[i] = float.Parse(p[i], CultureInfo.InvariantCulture);
            return v;
        }
    }
}
