/*
 * Clamps per-bone rotations held as packed quaternions, four floats (X, Y, Z, W) per bone. Parse
 * builds a name-keyed table of limits. Clamp first calls Match, which resolves each bone path to a
 * table entry and a parent index and caches that against the array reference. It then copies the
 * rotations to a scratch buffer and, for each limited bone, takes its rotation relative to the
 * unclamped parent. That relative rotation is restricted by Bound inside the bind frame and
 * finally reapplied on top of the parent's already updated rotation.
 */
using System.Globalization;

namespace KelvinFights.Logic;

/// Per-bone twist and bend limits.
/// limit;Bone;Parent;bx by bz bw;axisX axisY axisZ;twistDeg;bend
public sealed class BoneLimits
{
    /// <summary>
    /// Quaternion with the Hamilton product. Conj equals the inverse only for unit quaternions,
    /// which the code relies on throughout.
    /// </summary>
    public struct Q
    {
        public float X, Y, Z, W;
        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static Q operator *(Q a, Q b)
        {
            return new Q(
                a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }
        public Q Conj { get { return new Q(-X, -Y, -Z, W); } }
        public Q Normalized
        {
            get
            {
                var m = (float)Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
                return new Q(X / m, Y / m, Z / m, W / m);
            }
        }
    }

    sealed class Entry
    {
        public string Parent;
        public Q Bind;
        public float AxisX, AxisY, AxisZ, Twist, Bend;
    }

    /// <summary>
    /// A later line naming the same bone overwrites the earlier entry.
    /// </summary>
    readonly Dictionary<string, Entry> _byName = new Dictionary<string, Entry>(StringComparer.Ordinal);
    /// <summary>
    /// This is compared by reference, so a new array with the same paths rebuilds the cache, while
    /// editing the same array in place does not.
    /// </summary>
    string[] _builtFor;
    Entry[] _entries;
    int[] _parents;
    /// <summary>
    /// This scratch copy is reallocated only when the rotation count changes.
    /// </summary>
    float[] _source = Array.Empty<float>();
    const float Deg = 0.017453292f;

    public static BoneLimits Parse(string text)
    {
        var limits = new BoneLimits();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // '#' counts as a comment only as the first character of a trimmed line.
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            var parts = line.Split(';');
            // Each line needs exactly seven ';' fields starting with "limit", and any other line
            // aborts the whole parse with FormatException.
            if (parts.Length != 7 || parts[0] != "limit")
            {
                throw new FormatException("bone limits: unknown line '" + line + "'");
            }
            var bind = Numbers(parts[3], 4);
            var axis = Numbers(parts[4], 3);
            limits._byName[parts[1]] = new Entry
            {
                Parent = parts[2] == "-" ? null : parts[2],
                Bind = new Q(bind[0], bind[1], bind[2], bind[3]),
                AxisX = axis[0], AxisY = axis[1], AxisZ = axis[2],
                Twist = Numbers(parts[5], 1)[0], Bend = Numbers(parts[6], 1)[0],
            };
        }
        return limits;
    }

    public bool Covers(string bone) { return _byName.ContainsKey(bone); }

    /// Clamp each covered bone's twist and bend relative to its parent.
    public void Clamp(string[] bonePaths, float[] rotations)
    {
        Match(bonePaths);
        if (_source.Length != rotations.Length)
        {
            _source = new float[rotations.Length];
        }
        Array.Copy(rotations, _source, rotations.Length);
        // Parents ahead of a child in the array are already written back into rotations, so
        // corrections chain down the hierarchy.
        for (var i = 0; i < _entries.Length; i++)
        {
            var entry = _entries[i];
            var parent = _parents[i];
            // Bones with no entry, or whose parent was not resolved, keep their rotation
            // untouched.
            if (entry == null || parent < 0)
            {
                continue;
            }
            // Child rotation relative to its unclamped parent.
            var link = Get(_source, parent).Conj * Get(_source, i);
            // A negative twist turns off clamping, but the bone is still re-expressed under its
            // parent's new rotation, so it follows a clamped parent.
            if (entry.Twist >= 0f)
            {
                // Removing the bind rotation first means the axis and limits are measured from the
                // bind pose, and Bind re-adds it afterwards.
                link = entry.Bind * Bound(entry.Bind.Conj * link, entry.AxisX, entry.AxisY, entry.AxisZ,
                    entry.Twist * Deg, entry.Bend * Deg);
            }
            Set(rotations, i, (Get(rotations, parent) * link).Normalized);
        }
    }

    /// Split q about the per-bone fixed axis, clamp the twist, keep the bend under
    /// a bend cone, and recombine.
    public static Q Bound(Q q, float ax, float ay, float az, float twistMax, float bendMax)
    {
        // This is a swing-twist split: the vector part projected onto the axis, with the axis used
        // as given, forms the twist.
        var dot = q.X * ax + q.Y * ay + q.Z * az;
        var p = new Q(ax * dot, ay * dot, az * dot, q.W);
        var len = (float)Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z + p.W * p.W);
        // With a near-zero projection the twist falls back to identity, so the whole rotation
        // counts as bend.
        p = len < 1e-6f ? new Q(0f, 0f, 0f, 1f) : new Q(p.X / len, p.Y / len, p.Z / len, p.W / len);

        // Bend = q * twist^-1.
        var bend = q * p.Conj;
        // Flipping to W >= 0 makes Acos below return the short-way angle, at most pi.
        if (bend.W < 0f)
        {
            bend = new Q(-bend.X, -bend.Y, -bend.Z, -bend.W);
        }

        // Twist about the axis.
        var twistAngle = 2.0 * Math.Atan2(dot, q.W);
        // Fold into (-pi, pi].
        twistAngle = ((twistAngle + Math.PI) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI) - Math.PI;
        var clampedTwist = Math.Max(-twistMax, Math.Min(twistMax, twistAngle));
        var s = (float)Math.Sin(clampedTwist / 2.0);
        var twist = new Q(ax * s, ay * s, az * s, (float)Math.Cos(clampedTwist / 2.0));

        // Clamp the remaining bend angle to bendMax.
        var bendAngle = 2.0 * Math.Acos(Math.Min(1f, bend.W));
        if (bendAngle > bendMax)
        {
            var m = (float)Math.Sqrt(bend.X * bend.X + bend.Y * bend.Y + bend.Z * bend.Z);
            // This keeps the bend axis and rescales the vector part so the bend angle becomes
            // exactly bendMax.
            var s2 = m < 1e-9f ? 0f : (float)Math.Sin(bendMax / 2.0) / m;
            bend = new Q(bend.X * s2, bend.Y * s2, bend.Z * s2, (float)Math.Cos(bendMax / 2.0));
        }
        // The product order matches bend = q · twist⁻¹, so unclamped inputs recombine to q.
        return bend * twist;
    }

    void Match(string[] bonePaths)
    {
        if (_builtFor == bonePaths)
        {
            return;
        }
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        _entries = new Entry[bonePaths.Length];
        _parents = new int[bonePaths.Length];
        for (var i = 0; i < bonePaths.Length; i++)
        {
            // Only the segment after the last '/' is used, and a path without '/' is used whole. A
            // parent is found only if it appears earlier in the array, because index grows as the
            // loop runs.
            var name = bonePaths[i].Substring(bonePaths[i].LastIndexOf('/') + 1);
            index[name] = i;
            _parents[i] = -1;
            Entry entry;
            if (_byName.TryGetValue(name, out entry))
            {
                _entries[i] = entry;
                int p;
                if (entry.Parent != null && index.TryGetValue(entry.Parent, out p))
                {
                    _parents[i] = p;
                }
            }
        }
        _builtFor = bonePaths;
    }

    /// <summary>
    /// Bone i occupies floats 4i through 4i+3.
    /// </summary>
    static Q Get(float[] r, int i) { return new Q(r[4 * i], r[4 * i + 1], r[4 * i + 2], r[4 * i + 3]); }
    static void Set(float[] r, int i, Q q) { r[4 * i] = q.X; r[4 * i + 1] = q.Y; r[4 * i + 2] = q.Z; r[4 * i + 3] = q.W; }

    static float[] Numbers(string text, int count)
    {
        // Only spaces separate numbers. Both a wrong count and an unparsable number throw
        // FormatException.
        var bits = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (bits.Length != count)
        {
            throw new FormatException($"bone limits: '{text}' is not {count} numbers");
        }
        var values = new float[count];
        for (var i = 0; i < count; i++)
        {
            values[i] = float.Parse(bits[i], CultureInfo.InvariantCulture);
        }
        return values;
    }
}
