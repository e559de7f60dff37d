using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace KelvinFights.Logic;

/// <summary>A bank of recorded moves read from one KFMB file: every style's demo strikes, as bone
/// rotations per frame with the root's height, and the root's travel where a move has it.</summary>
public sealed class MoveBank
{
    // The demo moves each style plays, as style=move+move pairs.
    public const string DefaultDemos =
        "brawler=cmu_13_17_215_punch_right_hand+cmu_13_18_1375_punch_left_hand; " +
        "boxing=cmu_14_02_1967_punch_left_hand+cmu_14_02_4437_punch_right_hand; " +
        "karate=cmu_135_09_1281_punch_right_hand+cmu_144_06_848_kick_right_foot; " +
        "kickboxing=cmu_15_13_1575_punch_right_hand+accad_g9_1_54_kick_right_foot; " +
        "taekwondo=cmu_143_24_92_kick_left_foot+cmu_144_05_2196_kick_right_foot; " +
        "wrestling=cmu_144_05_731_kick_right_foot+cmu_90_07_670_kick_left_foot; " +
        "cannibal=cmu_13_17_215_punch_right_hand+cmu_13_18_1375_punch_left_hand; " +
        "muaythai=cmu_86_06_6473_knee_right_knee+mixamo_c9c7a323_47_knee_right_knee; " +
        "wingchun=cmu_14_02_1967_punch_left_hand+cmu_14_02_4437_punch_right_hand; " +
        "mma=cmu_15_13_1776_punch_right_hand+cmu_143_24_92_kick_left_foot; " +
        "capoeira=mixamo_m121200901_4_kick_left_foot+mixamo_c9cba193_4_kick_right_foot";

    // The earlier default of the setting.
    public const string EarlierDemos =
        "brawler=cmu_13_17_215_punch_right_hand+cmu_13_18_1375_punch_left_hand; " +
        "boxing=cmu_14_02_1967_punch_left_hand+cmu_14_02_4437_punch_right_hand; " +
        "karate=cmu_135_09_1281_punch_right_hand+cmu_135_04_764_kick_right_foot; " +
        "kickboxing=cmu_15_13_1575_punch_right_hand+cmu_135_07_70_kick_right_foot; " +
        "taekwondo=cmu_143_24_92_kick_left_foot+cmu_135_11_312_kick_right_foot; " +
        "wrestling=cmu_144_05_731_kick_right_foot+cmu_90_07_670_kick_left_foot; " +
        "cannibal=cmu_13_17_215_punch_right_hand+cmu_13_18_1375_punch_left_hand; " +
        "muaythai=cmu_86_06_6473_knee_right_knee+cmu_135_02_4364_knee_right_knee; " +
        "wingchun=cmu_14_02_1967_punch_left_hand+cmu_14_02_4437_punch_right_hand; " +
        "mma=cmu_15_13_1776_punch_right_hand+cmu_143_24_92_kick_left_foot; " +
        "capoeira=cmu_135_07_70_kick_right_foot+cmu_135_04_331_kick_right_foot";

    const string Magic = "KFMB";

    // Version 3 carries each move's travel; version 2 banks have none and are still read.
    const int FormatVersion = 3;
    /// <summary>
    /// The order of these paths sets each bone's four-float slot in the rotation arrays.
    /// </summary>
    public string[] BonePaths { get; private set; }

    /// <summary>
    /// Each frame holds the root height, then a quaternion per bone.
    /// </summary>
    int Stride => 1 + 4 * BonePaths.Length;

    public static MoveBank Read(Stream stream)
    {
        // leaveOpen keeps the caller's stream open after reading.
        using (var r = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
        {
            string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
            if (magic != Magic)
                throw new InvalidDataException("not a move bank");
            int version = r.ReadInt32();
            // Version 2 banks are still accepted; they only lack the travel block.
            if (version != FormatVersion && version != 2)
                throw new InvalidDataException($"move bank version {version}, expected {FormatVersion}");

            var bank = new MoveBank { BonePaths = new string[r.ReadInt32()] };
            for (int i = 0; i < bank.BonePaths.Length; i++)
                bank.BonePaths[i] = ReadString(r);

            int count = r.ReadInt32();
            for (int m = 0; m < count; m++)
            {
                var move = new Move
                {
                    Id = ReadString(r),
                    Fps = r.ReadSingle(),
                    Frames = r.ReadInt32(),
                    Kind = ReadString(r),
                    StrikeBone = r.ReadInt32(),
                };
                move.Impacts = new float[r.ReadInt32()];
                for (int i = 0; i < move.Impacts.Length; i++)
                    move.Impacts[i] = r.ReadSingle();
                // Frame data is Frames * Stride floats, laid out frame after frame.
                move.Data = new float[move.Frames * bank.Stride];
                for (int i = 0; i < move.Data.Length; i++)
                    move.Data[i] = r.ReadSingle();
                if (version >= FormatVersion)
                {
                    int travel = r.ReadInt32();
                    // Travel has either no frames or one (x, z) pair per frame.
                    if (travel != 0 && travel != move.Frames)
                        throw new InvalidDataException($"{move.Id}: {travel} travel frames for {move.Frames} frames");
                    if (travel > 0)
                    {
                        move.Travel = new float[2 * travel];
                        for (int i = 0; i < move.Travel.Length; i++)
                            move.Travel[i] = r.ReadSingle();
                    }
                }
                // A repeated move id replaces the earlier move.
                bank.Moves[move.Id] = move;
            }
            return bank;
        }
    }

    /// <summary>
    /// Strings carry an Int32 length prefix, not the 7-bit prefix BinaryReader.ReadString expects.
    /// </summary>
    static string ReadString(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));

    /// <summary>The body this move asks of a frame: quaternions for every bone of the rig, and
    /// the root's height. Held on the last frame past the end.</summary>
    public float Sample(Move move, float seconds, float[] rotations)
    {
        // Clamped to the last frame. Example: 0.5 s at 30 fps is frame 15.
        float at = System.Math.Clamp(seconds * move.Fps, 0, move.Frames - 1);
        int a = (int)at;
        int b = System.Math.Min(a + 1, move.Frames - 1);
        float w = at - a;
        int fa = a * Stride, fb = b * Stride;
        // rotations must hold four floats per bone in BonePaths order.
        for (int i = 0; i < BonePaths.Length; i++)
        {
            int q = fa + 1 + 4 * i, r = fb + 1 + 4 * i;
            // When the dot product is negative the second quaternion is flipped to take the short
            // arc. The blend is then normalised back to unit length.
            float sign = Dot(move.Data, q, r) < 0 ? -1f : 1f;
            float len = 0;
            for (int k = 0; k < 4; k++)
            {
                float v = move.Data[q + k] + (sign * move.Data[r + k] - move.Data[q + k]) * w;
                rotations[4 * i + k] = v;
                len += v * v;
            }
            len = (float)System.Math.Sqrt(len);
            for (int k = 0; k < 4; k++) rotations[4 * i + k] /= len;
        }
        // Root height is read from slot 0 of each frame and blended linearly.
        return move.Data[fa] + (move.Data[fb] - move.Data[fa]) * w;
    }

    /// <summary>Where a travelling move leaves the body at a frame: the root's displacement from
    /// where its pose began; zeros for a move in place. Held past the ends like the rotations.</summary>
    public static void SampleTravel(Move move, float seconds, out float x, out float z)
    {
        x = z = 0;
        if (move.Travel == null) return;
        float at = System.Math.Clamp(seconds * move.Fps, 0, move.Frames - 1);
        int a = (int)at;
        int b = System.Math.Min(a + 1, move.Frames - 1);
        float w = at - a;
        x = move.Travel[2 * a] + (move.Travel[2 * b] - move.Travel[2 * a]) * w;
        z = move.Travel[2 * a + 1] + (move.Travel[2 * b + 1] - move.Travel[2 * a + 1]) * w;
    }

    static float Dot(float[] d, int a, int b)
        => d[a] * d[b] + d[a + 1] * d[b + 1] + d[a + 2] * d[b + 2] + d[a + 3] * d[b + 3];

    /// <summary>Where a looped move is at a time: two positions in it and the weight toward the
    /// first. The loop lasts the duration less the fade, and across the fade the second position,
    /// one period on, blends into the first.</summary>
    public static void LoopAt(float time, float duration, float fade, out float head, out float tail, out float w)
    {
        // The fade is capped at half the duration, so a period is always left.
        fade = System.Math.Max(0f, System.Math.Min(fade, duration * 0.5f));
        float period = duration - fade;
        // The double modulo keeps negative time inside [0, period).
        float wrapped = period > 0 ? ((time % period) + period) % period : 0;
        head = wrapped;
        tail = wrapped + period;
        // Example: duration 2 and fade 0.5 give a period of 1.5. Time 1.6 gives head 0.1, tail 1.6
        // and w 0.2. At the wrap w is 0, so the tail alone shows.
        w = fade > 0 && wrapped < fade ? wrapped / fade : 1f;
    }

    /// <summary>The same “style=move+move; …” text <see cref="DefaultDemos"/> is written in,
    /// split into its pairs. Throws on an entry that is not style=move+move or names an unknown
    /// style.</summary>
    public static Dictionary<string, string[]> ParseDemos(string setting)
    {
        var all = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // Empty entries, such as one after a trailing ';', are skipped.
        var pairs = setting.Split(';')
            .Select(e => e.Trim())
            .Where(e => e.Length > 0);
        foreach (string pair in pairs)
        {
            int eq = pair.IndexOf('=');
            // eq of 0 or less covers both a missing '=' and an empty style.
            if (eq <= 0) throw new System.FormatException($"'{pair}' is not style=move+move");
            string style = pair.Substring(0, eq).Trim();
            // Styles are compared in lower case, and the dictionary ignores case, so a later entry
            // for the same style replaces an earlier one.
            if (System.Array.IndexOf(Styles.All, style.ToLowerInvariant()) < 0)
                throw new System.FormatException($"unknown style '{style}'");
            // An entry whose moves are all blank yields an empty list.
            all[style] = pair.Substring(eq + 1)
                .Split('+')
                .Select(m => m.Trim())
                .Where(m => m.Length > 0)
                .ToArray();
        }
        return all;
    }

    public Dictionary<string, Move> Moves { get; } = new();

    public sealed class Move
    {
        public string Id;
        public float Fps;
        public int Frames;
        public string Kind;
        public int StrikeBone;
        public float[] Impacts;
        internal float[] Data;

        /// <summary>The root's travel across the clip, as (x, z) pairs from where the clip
        /// began; null for a move the body stays in, and for clips banked before travel.</summary>
        internal float[] Travel;

        /// <summary>
        /// Duration runs from the first frame to the last. Example: 31 frames at 30 fps is 1 s, and
        /// a single frame gives 0.
        /// </summary>
        public float Duration => Frames > 1 ? (Frames - 1) / Fps : 0;
        public bool Travels => Travel != null;
    }
}
