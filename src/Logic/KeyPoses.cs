using System;
using System.Collections.Generic;
using System.Globalization;

namespace KelvinFights.Logic;

// Hand-posed key poses laid over a strike, written as bone rotation deltas at the key time.
public sealed class KeyPoses
{
    readonly Dictionary<string, Entry> _byName = new(StringComparer.Ordinal);

    public int Count => _byName.Count;

    public Entry Of(string name) => name != null && _byName.TryGetValue(name, out var e) ? e : null;

    // One pose per line, fields split by ";" — name; key seconds; rise seconds; fall seconds;
    // then the bones, each "name x y z w" split by ",": the rotation delta at full weight.
    // A # line is a comment.
    public static KeyPoses Parse(string text, IReadOnlyList<string> boneNames)
    {
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        // A bone name listed twice resolves to its last index.
        for (int i = 0; i < boneNames.Count; i++) index[boneNames[i]] = i;
        var set = new KeyPoses();
        foreach (string line in text.Split('\n'))
        {
            string l = line.Trim();
            // Trimming first lets indented comment lines and CRLF endings through.
            if (l.Length == 0 || l[0] == '#') continue;
            string[] f = l.Split(';');
            // A name or number holding ';' shifts the fields and fails here.
            if (f.Length != 5) throw new FormatException($"key pose line '{l}': 5 fields expected");
            string[] bones = f[4].Split(',');
            var entry = new Entry { Key = Num(f[1]), Rise = Num(f[2]), Fall = Num(f[3]),
                Bones = new int[bones.Length], Deltas = new float[4 * bones.Length] };
            // Rise and fall are divisors in Weight, so 0 is refused at load.
            if (entry.Rise <= 0f || entry.Fall <= 0f)
                throw new FormatException($"key pose {f[0]}: rise and fall must be above 0");
            for (int b = 0; b < bones.Length; b++)
            {
                string[] p = bones[b].Trim().Split(' ');
                // The numbers are split on single spaces, so a double space gives more than five
                // parts and fails. TryGetValue writes the bone index straight into Bones[b].
                if (p.Length != 5 || !index.TryGetValue(p[0], out entry.Bones[b]))
                    throw new FormatException($"key pose {f[0]}: bad bone '{bones[b]}'");
                for (int i = 0; i < 4; i++) entry.Deltas[4 * b + i] = Num(p[i + 1]);
            }
            // A repeated pose name replaces the earlier one.
            set._byName[f[0]] = entry;
        }
        return set;
    }

    static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    // The weight at a time: full at the key, falling to nothing rise and fall seconds out,
    // eased so the body does not snap between poses.
    public static float Weight(Entry e, float t)
    {
        // Example: key 1 s, rise 0.2 s. At t 0.8 w is 0, at 0.9 it is 0.5, at 1.0 it is 1.
        float w = t <= e.Key ? (t - (e.Key - e.Rise)) / e.Rise : 1f - (t - e.Key) / e.Fall;
        w = Math.Max(0f, Math.Min(1f, w));
        // Smoothstep has zero slope at both ends, so the pose eases in and out rather than
        // starting with a jump.
        return w * w * (3f - 2f * w);
    }

    // Applies the pose's bone deltas, scaled by its weight, on top of the live rotations.
    public static void Push(Entry e, float t, float strength, float[] rotations)
    {
        float w = Weight(e, t) * strength;
        if (w <= 0f) return;
        for (int b = 0; b < e.Bones.Length; b++)
        {
            int joint = 4 * e.Bones[b];
            // Bones beyond the rotation array are skipped rather than thrown on.
            if (joint + 3 >= rotations.Length) continue;
            Scale(e.Deltas[4 * b], e.Deltas[4 * b + 1], e.Deltas[4 * b + 2], e.Deltas[4 * b + 3],
                w, out float dx, out float dy, out float dz, out float dw);
            // Quaternion products do not commute, so the order of the delta and the live rotation
            // here decides the result.
            StrikeMirror.Mul(dx, dy, dz, dw,
                rotations[joint], rotations[joint + 1], rotations[joint + 2], rotations[joint + 3],
                out rotations[joint], out rotations[joint + 1], out rotations[joint + 2], out rotations[joint + 3]);
        }
    }

    // A quaternion scaled along its axis, the angle cut down to the share.
    public static void Scale(float x, float y, float z, float w, float s,
        out float rx, out float ry, out float rz, out float rw)
    {
        // q and -q are the same rotation. Making w non-negative keeps the angle on the short way
        // round.
        if (w < 0f)
        {
            x = -x; y = -y; z = -z; w = -w;
        }
        // Min stops rounding above 1 from making Acos NaN. The angle is half the turn, and s
        // scales it: s 0.5 on a 90 degree delta gives 45 degrees.
        double angle = Math.Acos(Math.Min(1.0, w));
        double sine = Math.Sin(angle);
        // Near the identity the axis is undefined, so identity comes back whatever s is.
        if (sine < 1e-7)
        {
            rx = ry = rz = 0f;
            rw = 1f;
            return;
        }
        double k = Math.Sin(s * angle) / sine;
        rx = (float)(x * k);
        ry = (float)(y * k);
        rz = (float)(z * k);
        rw = (float)Math.Cos(s * angle);
    }

    public sealed class Entry
    {
        public float Key, Rise, Fall;
        public int[] Bones;
        public float[] Deltas;
    }
}
