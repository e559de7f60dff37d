namespace KelvinFights.Logic;

/// <summary>
/// A blow's other hand, derived from the right one: each bone's rotation is the mirrored deviation of its counterpart from that
/// counterpart's bind, applied to this bone's own bind.
/// </summary>
public sealed class StrikeMirror
{
    // For each bone, the index of its mirrored counterpart.
    readonly int[] _other;
    /// <summary>
    /// Bind quaternions are packed four floats per bone as x, y, z, w, in the order of the names.
    /// </summary>
    readonly float[] _bind;
    /// <summary>
    /// Counterparts are read from this copy. Each pair is rewritten in turn, and reading the live
    /// array would use a slot already mirrored in this pass.
    /// </summary>
    readonly float[] _scratch;

    StrikeMirror(int[] other, float[] bind)
    {
        _other = other;
        _bind = bind;
        _scratch = new float[bind.Length];
    }

    public int Bones => _other.Length;

    /// <summary>Derives the other side, or reports which bone is missing its counterpart or its bind.</summary>
    public static StrikeMirror Build(IReadOnlyList<string> names, IReadOnlyDictionary<string, float[]>? bind, out string? missing)
    {
        missing = null;
        var other = new int[names.Count];
        var binds = new float[4 * names.Count];

        for (int i = 0; i < names.Count; i++)
        {
            if (bind == null || !bind.TryGetValue(names[i], out var rest) || rest.Length != 4)
            {
                missing = "no bind for " + names[i];
                // Building stops at the first bone that fails, so `missing` names only that one.
                return null;
            }

            Array.Copy(rest, 0, binds, 4 * i, 4);

            string counterpart = OtherName(names[i]);
            int found = -1;

            for (int j = 0; j < names.Count; j++)
            {
                // The match is exact and ordinal. A name with no side finds itself, so a centre
                // bone mirrors onto itself.
                if (names[j] == counterpart) { found = j; break; }
            }

            if (found < 0)
            {
                missing = "no " + counterpart + " for " + names[i];
                return null;
            }

            other[i] = found;
        }

        return new StrikeMirror(other, binds);
    }

    /// <summary>The mirrored twin's name, or the name unchanged when it names no side.</summary>
    public static string OtherName(string name)
    {
        if (name == null) return null;
        // Only the exact-case prefixes "Left" and "Right" are swapped.
        if (name.StartsWith("Left", StringComparison.Ordinal)) return "Right" + name.Substring(4);
        if (name.StartsWith("Right", StringComparison.Ordinal)) return "Left" + name.Substring(5);

        return name;
    }

    /// <summary>The bone the other side's deviation is read from.</summary>
    public int Other(int bone) => bone >= 0 && bone < _other.Length ? _other[bone] : bone;

    /// <summary>
    /// Rewrites every slot in place from a copy of the incoming rotations: the counterpart's deviation from its bind, mirrored across
    /// the x axis, applied to this bone's bind.
    /// </summary>
    public void Apply(float[] rotations)
    {
        // An array too short for every bone is left untouched.
        if (rotations == null || rotations.Length < _scratch.Length) return;

        Array.Copy(rotations, _scratch, _scratch.Length);

        for (int i = 0; i < _other.Length; i++)
        {
            int r = _other[i];

            // Multiplying by the counterpart's bind with x, y and z negated (the inverse of a unit
            // quaternion) leaves its deviation from that bind.
            Mul(_scratch[4 * r], _scratch[4 * r + 1], _scratch[4 * r + 2], _scratch[4 * r + 3],
                -_bind[4 * r], -_bind[4 * r + 1], -_bind[4 * r + 2], _bind[4 * r + 3],
                out float dx, out float dy, out float dz, out float dw);
            // Negating y and z mirrors the deviation across the x axis. It is then applied before
            // this bone's own bind.
            Mul(dx, -dy, -dz, dw,
                _bind[4 * i], _bind[4 * i + 1], _bind[4 * i + 2], _bind[4 * i + 3],
                out rotations[4 * i], out rotations[4 * i + 1], out rotations[4 * i + 2], out rotations[4 * i + 3]);
        }
    }

    /// <summary>Hamilton product of two quaternions, x/y/z/w coefficients.</summary>
    public static void Mul(float ax, float ay, float az, float aw, float bx, float by, float bz, float bw,
        out float x, out float y, out float z, out float w)
    {
        // The product is a × b and does not commute, so swapping the arguments changes the result.
        x = aw * bx + ax * bw + ay * bz - az * by;
        y = aw * by - ax * bz + ay * bw + az * bx;
        z = aw * bz + ax * by - ay * bx + az * bw;
        w = aw * bw - ax * bx - ay * by - az * bz;
    }
}
