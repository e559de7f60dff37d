using System.Globalization;

namespace KelvinFights.Logic;

/// <summary>
/// The reach shapes file: per creature a shape line, an optional ground reach, per-tier reaches, and measured bind rotations. Lines are
/// semicolon-separated; blank lines and <c>#</c> comments are skipped, and unreadable lines are reported.
/// </summary>
public sealed class StrikeShapes
{
    const string BindWord = "bind";
    const string ShapeWord = "shape";
    const string GroundWord = "ground";
    const string NoWindow = "none";
    const string TierWord = "tier";
    const string StandingWord = "standing";
    /// <summary>
    /// Every tier value seen in the file, without duplicates, in ascending order.
    /// </summary>
    public float[] Tiers = Array.Empty<float>();

    /// <summary>The per-creature shapes.</summary>
    public readonly Dictionary<string, Shape> Of = new Dictionary<string, Shape>(StringComparer.Ordinal);

    /// <summary>Measured bind rotations, <c>bind;bone;x y z w</c> per line, by bone name.</summary>
    public readonly Dictionary<string, float[]> Bind = new Dictionary<string, float[]>(StringComparer.Ordinal);

    /// <summary>Reads the file's lines; any line that does not parse goes to <paramref name="bad"/>.</summary>
    public static StrikeShapes Parse(string text, List<string>? bad)
    {
        var shapes = new StrikeShapes();
        var tiers = new HashSet<float>();

        // Trimming each line also removes a trailing '\r', so CRLF files read the same.
        foreach (string raw in (text ?? "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;

            // Keywords and names compare exactly, case included. Fields are not trimmed before
            // those comparisons.
            string[] f = line.Split(';');

            // A bind line is exactly bind;bone;x y z w. With any other field count it reaches no
            // other branch and is reported.
            if (f[0] == BindWord && f.Length == 3)
            {
                string[] values = f[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var rotation = new float[4];
                bool ok = values.Length == 4;

                for (int k = 0; ok && k < 4; k++) ok = Num(values[k], out rotation[k]);

                if (ok)
                {
                    // A later bind for the same bone replaces the earlier one.
                    shapes.Bind[f[1]] = rotation;
                    continue;
                }

                bad?.Add(line);
                continue;
            }

            float first = -1f;
            float[] aheads = Array.Empty<float>();
            Reach? standing = null;

            // A shape line is shape;name;class;impact x;impact z;mirror 0|1;heights, with optional
            // first-blow seconds and then aheads. Thirteen fields add a standing window, depth,
            // yaw and turn, with feet and height taken as 0. Ten to twelve fields are refused.
            if (f[0] == ShapeWord
                && ((f.Length >= 7 && f.Length <= 9) || f.Length == 13)
                && ClassOf(f[2], out StrikeClass cls) && Num(f[3], out float impactX) && Num(f[4], out float impactZ)
                && (f[5] == "0" || f[5] == "1") && Heights(f[6], out float[] heights)
                && (f.Length < 8 || (Num(f[7], out first) && first >= 0f))
                && (f.Length < 9 || Aheads(f[8], out aheads))
                && (f.Length != 13 || ReachOf(f[9], f[10], f[11], f[12], "0", "0", aheads, out standing)))
            {
                // Reusing a known shape keeps the Ground and ByTier set by earlier lines. Standing
                // is always replaced, and is null without the four reach fields.
                Shape shape = shapes.Of.TryGetValue(f[1], out Shape? known) ? known : new Shape();

                shape.Class = cls;
                shape.ImpactX = impactX;
                shape.ImpactZ = impactZ;
                shape.Mirror = f[5] == "1";
                shape.Heights = heights;
                shape.FirstBlowSeconds = first;
                shape.Aheads = aheads;
                shape.Standing = standing;
                shapes.Of[f[1]] = shape;
                continue;
            }

            // A ground line is ground;name;window;depth;yaw;turn;feet;height;aheads.
            if (f[0] == GroundWord && f.Length == 9 && Aheads(f[8], out float[] groundAheads)
                && ReachOf(f[2], f[3], f[4], f[5], f[6], f[7], groundAheads, out Reach ground))
            {
                // A ground line before its shape line creates a placeholder that the shape line
                // fills in later.
                if (!shapes.Of.TryGetValue(f[1], out Shape? owner)) shapes.Of[f[1]] = owner = new Shape();

                owner.Ground = ground;
                continue;
            }

            // A tier line is
            // tier;name;standing|ground;tier;window;depth;yaw;turn;feet;height;heights;aheads,
            // with a tier value of at least 0.
            if (f[0] == TierWord && f.Length == 12 && (f[2] == StandingWord || f[2] == GroundWord)
                && Num(f[3], out float tier) && tier >= 0f && Heights(f[10], out float[] tierHeights)
                && Aheads(f[11], out float[] tierAheads) && ReachOf(f[4], f[5], f[6], f[7], f[8], f[9], tierAheads, out Reach reach))
            {
                if (!shapes.Of.TryGetValue(f[1], out Shape? holder)) shapes.Of[f[1]] = holder = new Shape();
                if (!holder.ByTier.TryGetValue(tier, out Tier? record)) holder.ByTier[tier] = record = new Tier();

                if (f[2] == GroundWord) record.Ground = reach;
                else record.Standing = reach;

                // Heights are shared by the tier's standing and ground reaches; the last line read
                // for the tier sets them.
                record.Heights = tierHeights;
                tiers.Add(tier);
                continue;
            }

            bad?.Add(line);
        }

        shapes.Tiers = new float[tiers.Count];
        tiers.CopyTo(shapes.Tiers);
        Array.Sort(shapes.Tiers);

        return shapes;
    }

    static bool Num(string s, out float v)
        => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    static bool Heights(string s, out float[] heights)
    {
        string[] parts = s.Split(',');
        heights = new float[parts.Length];

        for (int i = 0; i < parts.Length; i++)
        {
            // Heights must all be 0 or above. An empty field splits into one empty part and so
            // fails.
            if (!Num(parts[i], out heights[i]) || heights[i] < 0f) return false;
        }

        return true;
    }

    static bool ReachOf(string window, string depth, string yaw, string turn, string feet, string height, float[] aheads, out Reach reach)
    {
        reach = new Reach { Aheads = aheads };

        if (!Num(depth, out reach.Depth) || !Num(yaw, out reach.Yaw) || !Num(turn, out reach.Turn)
            || !Num(feet, out reach.Feet) || !Num(height, out reach.Height))
            return false;

        // "none" names no band, leaving Lands false and Min and Max at 0. The other five numbers
        // are still required.
        if (window == NoWindow) return true;

        string[] edges = window.Split(',');

        // A band is "min,max" with max not below min.
        if (edges.Length != 2 || !Num(edges[0], out reach.Min) || !Num(edges[1], out reach.Max) || reach.Max < reach.Min) return false;

        reach.Lands = true;
        return true;
    }

    static bool Aheads(string s, out float[] aheads)
    {
        string[] parts = s.Split(',');
        aheads = new float[parts.Length];

        for (int i = 0; i < parts.Length; i++)
        {
            // Unlike heights, aheads may be negative. An empty field fails.
            if (!Num(parts[i], out aheads[i])) return false;
        }

        return true;
    }

    /// <summary>A strike class by its name, case-insensitive; numbers are not accepted.</summary>
    public static bool ClassOf(string word, out StrikeClass cls)
        => Enum.TryParse(word, true, out cls) && Enum.IsDefined(typeof(StrikeClass), cls) && !int.TryParse(word, out _);

    public sealed class Tier
    {
        public Reach Standing, Ground;
        public float[] Heights = Array.Empty<float>();
    }

    public sealed class Shape
    {
        public StrikeClass Class;
        public float ImpactX;
        /// <summary>
        /// A placeholder shape created by a ground or tier line keeps this ImpactZ until a shape
        /// line arrives.
        /// </summary>
        public float ImpactZ = 1f;
        public bool Mirror;
        public Reach Standing, Ground;
        public float[] Heights = Array.Empty<float>();

        /// <summary>Seconds from a swing's start to its first blow, -1 when unmeasured.</summary>
        public float FirstBlowSeconds = -1f;

        /// <summary>Ahead offsets (m) from the shape line; empty when none.</summary>
        public float[] Aheads = Array.Empty<float>();

        public readonly Dictionary<float, Tier> ByTier = new Dictionary<float, Tier>();
    }

    /// <summary>A blow's window: its distance band (none when <see cref="Lands"/> is false), depth, arc and height checks.</summary>
    public sealed class Reach
    {
        /// <summary>Whether the window names a distance band at all (false names none).</summary>
        public bool Lands;

        /// <summary>Distance ahead of the impact origin where the band starts.</summary>
        public float Min;

        /// <summary>Distance ahead out to which the reach lands.</summary>
        public float Max;

        /// <summary>Depth of the window past its start.</summary>
        public float Depth;

        /// <summary>Degrees either side of dead ahead.</summary>
        public float Yaw;
        public float Turn;

        public float Feet;

        /// <summary>Metres either side of the height line.</summary>
        public float Height;

        public float[] Aheads = Array.Empty<float>();
    }
}

/// <summary>
/// Picks a strike class for a swing and the order other classes stand in when it has no strike.
/// </summary>
public static class AttackClass
{
    /// <summary>Draws a class: moving when moving, else low by the law's share of rolls, else stationary; then refined.</summary>
    public static StrikeClass Choose(float distance, bool targetLow, bool moving, float roll, AttackClassLaw law)
        => Refine(moving ? StrikeClass.Moving : roll < law.LowShare ? StrikeClass.Low : StrikeClass.Stationary, distance, targetLow, law);

    /// <summary>A low target always takes a low strike; a stationary or moving draw closer than the law's close distance becomes close.</summary>
    public static StrikeClass Refine(StrikeClass drawn, float distance, bool targetLow, AttackClassLaw law)
    {
        // A low target overrides every draw, moving included.
        if (targetLow) return StrikeClass.Low;

        // Only stationary and moving draws become close; a low draw stays low.
        if (distance < law.CloseMeters && (drawn == StrikeClass.Stationary || drawn == StrikeClass.Moving)) return StrikeClass.Close;

        return drawn;
    }

    /// <summary>The order a class substitutes in: the class itself first, then the others in its preferred order.</summary>
    public static StrikeClass[] Order(StrikeClass want) => Orders[(int)want];

    /// <summary>
    /// Rows are indexed by the class's numeric value, so each row must start with the class whose
    /// value is its index.
    /// </summary>
    static readonly StrikeClass[][] Orders =
    {
        new[] {StrikeClass.Stationary, StrikeClass.Close, StrikeClass.Moving, StrikeClass.Low},
        new[] {StrikeClass.Moving, StrikeClass.Stationary, StrikeClass.Close, StrikeClass.Low},
        new[] {StrikeClass.Low, StrikeClass.Stationary, StrikeClass.Close, StrikeClass.Moving},
        new[] {StrikeClass.Close, StrikeClass.Stationary, StrikeClass.Low, StrikeClass.Moving},
    };
}
