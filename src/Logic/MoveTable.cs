using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace KelvinFights.Logic
{
    /// <summary>
    /// Strike rows grouped by style, with style names matched case-insensitively. Each style's rows
    /// stay in file order.
    /// </summary>
    public sealed class MoveTable
    {
        private readonly Dictionary<string, List<Strike>> _byStyle =
            new(StringComparer.OrdinalIgnoreCase);

        private const string ClipPrefix = "clip:";
        private const string CannibalPrefix = "cannibal:";
        public sealed class Strike
        {
            public string Style;
            public string Move;
            public string Name;
            /// <summary>The strike's parts, its base move split at each plus sign.</summary>
            public string[] Parts;
            public float Damage;
            public float MinMeters, MaxMeters;
            public StrikeEffect Effect;
            public StrikeWhen When;
            public float LungeMeters;
            public StrikeTarget Target;
            public float RecoverSeconds;
            public DamageSource From;
            /// <summary>The clip names of a clip row, joined with a bar.</summary>
            public string Clip;
            public ClipKind Kind;
            /// <summary>The limb bone a clip row names after a hash.</summary>
            public string LimbBone;
            /// <summary>The attack's class, <see cref="StrikeShapes.ClassOf"/>.</summary>
            public StrikeClass Class;
            /// <summary>Metres to the gloved hand at the instant of impact, positive in front of the fighter.</summary>
            public float ImpactX;
            /// <summary>Whether that hand is left for a right-handed clip.</summary>
            public bool Mirror;
            /// <summary>
            /// Set by any class, impact or mirror option as well as by a shape.
            /// </summary>
            public bool Shaped;
            /// <summary>
            /// The Own flags mark values the row set itself, so ApplyShapes does not overwrite
            /// them.
            /// </summary>
            internal bool OwnClass;
            internal bool OwnImpact;
            internal bool OwnMirror;
            public float ImpactZ = 1;
            public float[] Heights = Array.Empty<float>();
            /// <summary>Where the impacts are, as shares of the clip's length, the first clip's.</summary>
            public float[] ImpactShares = Array.Empty<float>();
            public string[] ClipNames = Array.Empty<string>();
            /// <summary>
            /// Parallel to ClipNames: one array of impact shares per clip.
            /// </summary>
            public float[][] SharesByClip = Array.Empty<float[]>();
            /// <summary>A share of the clip's length past every impact.</summary>
            public float EndShare = 1;
            /// <summary>A share of the clip's length before every impact.</summary>
            public float StartShare;
            public float[] Aheads = Array.Empty<float>();
            public StrikeShapes.Reach? Reach;
            /// <summary>
            /// A name that is not among the clip names gets the first clip's shares.
            /// </summary>
            public float[] SharesFor(string clipName)
            {
                int i = Array.IndexOf(ClipNames, clipName);
                return i < 0 ? ImpactShares : SharesByClip[i];
            }
            /// <summary>
            /// Both ends are inclusive. This uses the row's own range, not a tier's.
            /// </summary>
            public bool Fits(float distance) => distance >= MinMeters && distance <= MaxMeters;
            /// <summary>The share of a defence's clip at its first impact, 0 with none.</summary>
            public float EvadeShare => When == StrikeWhen.Defend && ImpactShares.Length > 0
                ? ImpactShares[0] : 0;
            /// <summary>A stance's share of its clip at its first impact, 0 with none.</summary>
            public float GuardShare => When == StrikeWhen.Stance && ImpactShares.Length > 0
                ? ImpactShares[0] : 0;
            /// <summary>
            /// Down, Ground, Standing and Any rows all count as strikes.
            /// </summary>
            public bool Strikes => When != StrikeWhen.Defend && When != StrikeWhen.Stance
                && When != StrikeWhen.Step;
            /// <summary>Which way a dodge's name puts the fighter: back, left, right, or down for a duck or sprawl.</summary>
            public DodgeWay Way => WayOf(Name);
            /// <summary>
            /// The shape's reaches and heights by tier.
            /// </summary>
            public IReadOnlyDictionary<float, StrikeShapes.Tier>? ByTier;

            /// <summary>The reach at this tier for an animation's row, otherwise the row's own.</summary>
            public StrikeShapes.Reach? ReachAt(float tier)
            {
                // Only rows with animation damage take a tier's reach, and ground rows take its
                // ground reach. A tier with no reach falls back to the row's own.
                if (From == DamageSource.Animation && ByTier != null
                    && ByTier.TryGetValue(tier, out var t))
                {
                    var reach = When == StrikeWhen.Ground ? t.Ground : t.Standing;
                    if (reach != null) return reach;
                }
                return Reach;
            }

            /// <summary>The thresholds at this tier, the row's own when none for it.</summary>
            public float[] HeightsAt(float tier)
            {
                // Ground rows, and tiers with no heights, keep the row's own thresholds.
                if (From != DamageSource.Animation || When == StrikeWhen.Ground
                    || ByTier == null || !ByTier.TryGetValue(tier, out var t)
                    || t.Heights.Length == 0)
                    return Heights;
                return t.Heights;
            }

            /// <summary>Where a strike begins to land, 1 for a reach that lands nowhere.</summary>
            public float MinAt(float tier) => From == DamageSource.Animation
                ? ReachAt(tier) is { } r ? r.Lands ? r.Min : 1f : MinMeters : MinMeters;
            /// <summary>Where a strike stops landing, 0 for a reach that lands nowhere.</summary>
            public float MaxAt(float tier) => From == DamageSource.Animation
                ? ReachAt(tier) is { } r ? r.Lands ? r.Max : 0f : MaxMeters : MaxMeters;
            /// <summary>
            /// A reach that lands nowhere gives Min 1 and Max 0, so no distance fits.
            /// </summary>
            public bool FitsAt(float distance, float tier) =>
                distance >= MinAt(tier) && distance <= MaxAt(tier);
        }

        /// <summary>Lines the parse rejected.</summary>
        public List<string> BadLines { get; } = new();
        private const string ItemDamage = "item";
        private const string HeavyDamage = "heavy";
        private const string ShotDamage = "shot";
        private const string Yes = "yes";
        private const string No = "no";
        private const string ClassKey = "class=";
        private const string ImpactKey = "impact=";
        private const string MirrorKey = "mirror=";
        private const string EndKey = "end=";
        private const string StartKey = "start=";
        // Columns: style, move, damage, effect, min, max, when, lunge, target, recover, then
        // key=value options, then the name, the move's own when none is given.
        public static MoveTable Parse(string text)
        {
            var table = new MoveTable();
            // Splits on '\n' only. The Trim below drops a trailing '\r', so CRLF files read the
            // same.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;       // blank, or a comment
                // Splitting on null splits at any whitespace, and runs of spaces count as one.
                string[] c = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // A row needs ten columns. It goes to BadLines if lunge or recover is negative,
                // min exceeds max, or any column fails to parse. IsDefined rejects a number that
                // TryParse accepted but that names no target or timing.
                if (c.Length < 10 || !Number(c[7], out float lunge) || lunge < 0 ||
                    !Enum.TryParse(c[8], ignoreCase: true, out StrikeTarget target) ||
                    !Enum.IsDefined(typeof(StrikeTarget), target) ||
                    !Number(c[9], out float recover) || recover < 0 ||
                    !Damage(c[2], out float damage, out var from) ||
                    !Enum.TryParse(c[3], ignoreCase: true, out StrikeEffect effect) ||
                    !Number(c[4], out float lo) || !Number(c[5], out float hi) || lo > hi ||
                    !ClipMove(c[1], out var clip, out var kind, out var names, out var shares,
                        out var limb) ||
                    !Enum.TryParse(c[6], ignoreCase: true, out StrikeWhen when) ||
                    !Enum.IsDefined(typeof(StrikeWhen), when))
                { table.BadLines.Add(line); continue; }
                var row = new Strike
                {
                    Style = c[0], Move = c[1], Damage = damage, From = from,
                    Effect = effect, When = when, LungeMeters = lunge, Target = target,
                    RecoverSeconds = recover,
                    MinMeters = lo, MaxMeters = hi,
                    Clip = clip, Kind = kind, ClipNames = names,
                    SharesByClip = shares,
                    ImpactShares = shares.Length > 0 ? shares[0] : Array.Empty<float>(),
                    LimbBone = limb, Parts = clip != null ? new[] { c[1] } : BaseMove(c[1]).Split('+')
                };
                // Options start at column 10 and run while a word has '=' after its first
                // character and a known key. The first other word starts the name. A known key
                // with a bad value rejects the line.
                int col = 10; bool bad = false;
                while (col < c.Length && c[col].IndexOf('=') > 0 && Option(c[col], row, out bool valid))
                { if (!valid) { bad = true; break; } col++; }
                // end= is allowed only on a clip row that is not a defence, and it must come after
                // every impact. Impacts at 0.3 and 0.6 with end=0.5 reject the line.
                if (!bad && row.EndShare < 1 &&
                    (row.Clip == null || row.When == StrikeWhen.Defend ||
                    Array.Exists(row.ImpactShares, s => s >= row.EndShare)))
                    bad = true;
                // start= has the same limits, and it must come before every impact and before end.
                // start=0.2 with impacts at 0.3 and 0.6 passes.
                if (!bad && row.StartShare > 0 &&
                    (row.Clip == null || row.When == StrikeWhen.Defend ||
                    row.StartShare >= row.EndShare ||
                    Array.Exists(row.ImpactShares, s => s <= row.StartShare)))
                    bad = true;
                if (bad) { table.BadLines.Add(line); continue; }
                // The leftover columns are joined with single spaces into the name. With none
                // left, the move column is the name.
                row.Name = c.Length > col ? string.Join(" ", c, col, c.Length - col) : c[1];
                if (!table._byStyle.TryGetValue(row.Style, out var rows))
                    table._byStyle[row.Style] = rows = new List<Strike>();
                rows.Add(row);
            }
            return table;
        }

        /// <summary>One <c>key=value</c> option of a row. Valid is false for a value that does not parse.</summary>
        private static bool Option(string word, Strike strike, out bool valid)
        {
            // The return says whether the key is known. valid is false only for a known key whose
            // value does not parse.
            valid = true;
            if (word.StartsWith(ClassKey, StringComparison.OrdinalIgnoreCase))
            {
                if (!StrikeShapes.ClassOf(word[ClassKey.Length..], out var cls))
                { valid = false; return true; }
                strike.Class = cls; strike.OwnClass = strike.Shaped = true;
                return true;
            }
            if (word.StartsWith(ImpactKey, StringComparison.OrdinalIgnoreCase))
            {
                string[] p = word[ImpactKey.Length..].Split(',');
                // Takes two invariant-culture numbers, as in impact=0.6,1.1.
                if (p.Length != 2 || !Number(p[0], out float x) || !Number(p[1], out float z))
                { valid = false; return true; }
                strike.ImpactX = x; strike.ImpactZ = z;
                strike.OwnImpact = strike.Shaped = true;
                return true;
            }
            if (word.StartsWith(MirrorKey, StringComparison.OrdinalIgnoreCase))
            {
                // Only yes or no is accepted, in any case.
                string v = word[MirrorKey.Length..].ToLowerInvariant();
                if (v != Yes && v != No) { valid = false; return true; }
                strike.Mirror = v == Yes; strike.OwnMirror = strike.Shaped = true;
                return true;
            }
            if (word.StartsWith(EndKey, StringComparison.OrdinalIgnoreCase))
            {
                // The end share must lie in (0, 1].
                if (!Number(word[EndKey.Length..], out float end) || end <= 0 || end > 1)
                { valid = false; return true; }
                strike.EndShare = end; return true;
            }
            if (word.StartsWith(StartKey, StringComparison.OrdinalIgnoreCase))
            {
                // The start share must lie in [0, 1).
                if (!Number(word[StartKey.Length..], out float start) || start < 0 || start >= 1)
                { valid = false; return true; }
                strike.StartShare = start; return true;
            }
            // An unknown key ends the options, and this word becomes the start of the name.
            return false;
        }

        /// <summary>Writes each move's shape into its rows, returning the rows left without one.</summary>
        public List<string> ApplyShapes(StrikeShapes? shapes)
        {
            var unshaped = new List<string>();
            foreach (var rows in _byStyle.Values)
                foreach (var row in rows)
                {
                    // A ground row takes only reach, aheads and tiers. Its class, impact, mirror
                    // and heights stay as they are, and it is never reported as unshaped.
                    if (row.When == StrikeWhen.Ground)
                    {
                        // A ground row takes the shape's ground reach.
                        if (shapes != null && shapes.Of.TryGetValue(row.Move, out var s) &&
                            s.Ground is { } g)
                        {
                            row.Reach = g; row.Aheads = g.Aheads; row.ByTier = s.ByTier;
                        }
                        continue;
                    }
                    // Down, Defend, Stance and Step rows never take a shape and are never
                    // reported.
                    if (row.When is not (StrikeWhen.Standing or StrikeWhen.Any))
                        continue;
                    if (shapes == null || !shapes.Of.TryGetValue(row.Move, out var shape))
                    {
                        // Without a shape, a row is reported unless it is a shot or sets class,
                        // impact and mirror itself.
                        if (row.From != DamageSource.Shot && (!row.OwnClass || !row.OwnImpact || !row.OwnMirror))
                            unshaped.Add($"{row.Style} {row.Name}");
                    }
                    else
                    {
                        if (!row.OwnClass) row.Class = shape.Class;
                        if (!row.OwnImpact)
                        { row.ImpactX = shape.ImpactX; row.ImpactZ = shape.ImpactZ; }
                        if (!row.OwnMirror) row.Mirror = shape.Mirror;
                        // Heights, aheads, reach and tiers always come from the shape, even on a
                        // row with its own options.
                        row.Heights = shape.Heights;
                        row.Aheads = shape.Aheads;
                        row.Reach = shape.Standing;
                        row.ByTier = shape.ByTier;
                        row.Shaped = true;
                    }
                }
            return unshaped;
        }

        /// <summary>
        /// Writes the reach at this tier into the ranges of every animation's row that has one.
        /// A reach that lands nowhere leaves a range no distance fits and names the row in
        /// <paramref name="never"/>. Returns the rows given a landing range.
        /// </summary>
        public int ApplyReach(List<string>? never = null, float tier = 1)
        {
            int n = 0;
            foreach (var rows in _byStyle.Values)
                foreach (var row in rows)
                {
                    var reach = row.ReachAt(tier);
                    // Rows whose damage comes from an item, heavy or shot keep their column
                    // ranges. Each call overwrites the ranges left by an earlier tier.
                    if (reach == null || row.From != DamageSource.Animation) continue;
                    if (reach.Lands)
                    { row.MinMeters = reach.Min; row.MaxMeters = reach.Max; n++; }
                    else
                    { row.MinMeters = 1; row.MaxMeters = 0; // never a fit
                        never?.Add($"{row.Style} {row.Name}"); }
                }
            return n;
        }

        /// <summary>
        /// A move's name without its <c>@</c> share.
        /// </summary>
        private static string BaseMove(string move)
        {
            int at = move.LastIndexOf('@');
            return at > 0 ? move[..at] : move;
        }

        private static bool Number(string s, out float value) => float.TryParse(s,
            NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>An attack's damage, or <c>item</c>, <c>heavy</c> or <c>shot</c> for one that takes its damage elsewhere.</summary>
        private static bool Damage(string s, out float value, out DamageSource from)
        {
            // The keywords are matched case-insensitively and leave value at 0. Any other text
            // must be a number, or the line is rejected.
            from = s.Equals(ItemDamage, StringComparison.OrdinalIgnoreCase) ? DamageSource.Item
                 : s.Equals(HeavyDamage, StringComparison.OrdinalIgnoreCase) ? DamageSource.Heavy
                 : s.Equals(ShotDamage, StringComparison.OrdinalIgnoreCase) ? DamageSource.Shot
                 : DamageSource.Animation;
            value = 0;
            return from != DamageSource.Animation || Number(s, out value);
        }

        /// <summary>
        /// A move column: a name with an optional <c>@</c> share, or <c>clip:</c> (one at a time)
        /// or <c>cannibal:</c> (several at once) and clip names joined with <c>|</c>, each with
        /// <c>@</c> and its impact shares joined with commas, and an optional <c>#</c> limb bone.
        /// </summary>
        private static bool ClipMove(string move, out string? clip, out ClipKind kind,
            out string[] names, out float[][] shares, out string? limb)
        {
            // Every out value is reset first, so a rejected column leaves them empty.
            clip = null; kind = ClipKind.None; names = Array.Empty<string>();
            shares = Array.Empty<float[]>(); limb = null;
            string? prefix = move.StartsWith(ClipPrefix, StringComparison.OrdinalIgnoreCase) ? ClipPrefix
                : move.StartsWith(CannibalPrefix, StringComparison.OrdinalIgnoreCase) ? CannibalPrefix : null;
            if (prefix == null)
            {
                int at = move.LastIndexOf('@');
                if (at < 0) return true;
                return at != 0 && Number(move[(at + 1)..], out float share)
                    && !(share < 0 || share > 1) && (shares = new[] { new[] { share } }).Length > 0;
            }
            kind = prefix == ClipPrefix ? ClipKind.Sequence : ClipKind.Concurrent;
            int hash = move.IndexOf('#');       // a limb bone's name
            // The bone is everything after the first '#' and is cut off before the clips are
            // split, so it covers the whole column. An empty bone rejects it.
            if (hash >= 0)
            {
                limb = move[(hash + 1)..]; move = move[..hash];
                if (limb.Length == 0) return false;
            }
            string[] entries = move[prefix.Length..].Split('|');
            names = new string[entries.Length]; shares = new float[entries.Length][];
            for (int i = 0; i < entries.Length; i++)
            {
                int at = entries[i].LastIndexOf('@');
                if (at <= 0) return false;          // a clip carries its shares
                string[] part = entries[i][(at + 1)..].Split(',');
                shares[i] = new float[part.Length];
                for (int j = 0; j < part.Length; j++)
                    if (!Number(part[j], out shares[i][j]) || shares[i][j] is < 0 or > 1) return false;
                names[i] = entries[i][..at];
            }
            clip = string.Join("|", names);
            return true;
        }

        /// <summary>
        /// A dodge's side from its name: left, right, down for a duck or sprawl, back, or
        /// <c>Any</c> when the name says none.
        /// </summary>
        public static DodgeWay WayOf(string? name) => (name ?? "").ToLowerInvariant() is var n
            ? n.Contains("left") ? DodgeWay.Left
            : n.Contains("right") ? DodgeWay.Right
            : n.Contains("duck") || n.Contains("sprawl") || n.Contains("baixa") ? DodgeWay.Down
            : n.Contains("back") ? DodgeWay.Back
            : DodgeWay.Any
            : DodgeWay.Any;
        /// <summary>A style's strikes, empty for one not in the table.</summary>
        public IReadOnlyList<Strike> Of(string? style) =>
            style != null && _byStyle.TryGetValue(style, out var rows) ? rows : Array.Empty<Strike>();
        /// <summary>The farthest a style's strikes land.</summary>
        public float Reach(string? style)
        {
            // This uses the column ranges, or those written by ApplyReach, not a tier's, and it
            // counts down and ground rows. It is 0 for an unknown style or one with no strikes.
            float r = 0;
            foreach (var s in Of(style))
                if (s.Strikes) r = Math.Max(r, s.MaxMeters);
            return r;
        }
        /// <summary>
        /// A strike for this distance, the one whose range is closest to it. Among those
        /// the least recently thrown.
        /// </summary>
        public Strike? Pick(string? style, float distance,
            IReadOnlyDictionary<string, float>? lastUsed, Func<Strike, bool>? playable,
            bool targetDown = false, float tier = 1)
        {
            // A downed target takes a down strike when one is playable.
            bool down = false;
            // down is set only when at least one Down row is playable.
            if (targetDown) foreach (var s in Of(style))
                {
                    if (s.When != StrikeWhen.Down) continue;
                    if (playable == null || playable(s)) { down = true; break; }
                }
            Strike? best = null;
            float bestMiss = float.MaxValue, bestLast = float.MaxValue;
            foreach (var s in Of(style))
            {
                if (playable != null && !playable(s)) continue;
                if (!s.Strikes) continue;
                // Against a downed target, only Down rows are taken, or only Any rows when no Down
                // row is playable. Against a standing target, Down and Ground rows are skipped.
                if (targetDown
                    ? (down ? s.When != StrikeWhen.Down : s.When != StrikeWhen.Any)
                    : (s.When == StrikeWhen.Down || s.When == StrikeWhen.Ground)) continue;
                // A reach that lands nowhere at this tier is never taken.
                if (s.MinAt(tier) > s.MaxAt(tier)) continue;
                // The miss is the gap to the nearer end of the range, and 0 inside it. A range of
                // 0.8 to 1.2 at 1.5 misses by 0.3.
                float miss = s.FitsAt(distance, tier) ? 0 : Math.Min(Math.Abs(distance - s.MinAt(tier)),
                    Math.Abs(distance - s.MaxAt(tier)));
                // A move never thrown counts as the oldest. Times are keyed by move column, so
                // rows sharing a move share a time.
                float last = lastUsed != null && lastUsed.TryGetValue(s.Move, out var t)
                    ? t : float.MinValue;
                // Comparisons are strict, so on a full tie the earliest row wins.
                if (miss < bestMiss || (miss == bestMiss && last < bestLast))
                { best = s; bestMiss = miss; bestLast = last; }
            }
            return best;
        }
        /// <summary>
        /// A strike of a wanted class, trying the classes in <see cref="AttackClass.Order"/> until
        /// one reaches <c>distance</c>, reporting which class that was and whether it
        /// reached at all.
        /// </summary>
        public Strike? Pick(string? style, float distance, IReadOnlyDictionary<string, float>? lastUsed,
            Func<Strike, bool>? playable, StrikeClass want, out StrikeClass got, out bool fits,
            float tier = 1)
        {
            // Classes are tried in AttackClass.Order's order. A class matches only a Standing or
            // Any row whose range contains the distance.
            foreach (var taken in AttackClass.Order(want))
            {
                Strike? best = null;
                float bestLast = float.MaxValue;
                foreach (var s in Of(style))
                {
                    if (s.Class != taken || s.When is not (StrikeWhen.Standing or StrikeWhen.Any)) continue;
                    if (!s.FitsAt(distance, tier)) continue;
                    if (playable != null && !playable(s)) continue;
                    float last = lastUsed != null && lastUsed.TryGetValue(s.Move, out var t)
                        ? t : float.MinValue;
                    if (last < bestLast) { best = s; bestLast = last; }
                }
                if (best != null) { got = taken; fits = true; return best; }
            }
            // With no class fitting, this falls back to the nearest range against a standing
            // target. fits is false here whatever the fallback's range.
            var fallback = Pick(style, distance, lastUsed, playable, false, tier);
            // got is the fallback's class, or want when there is no fallback.
            got = fallback?.Class ?? want;
            fits = false;
            return fallback;
        }
        /// <summary>
        /// A ground strike for this distance, the one whose range is closest to it, and whether
        /// it reaches. Among those the least recently thrown.
        /// </summary>
        public Strike? PickGround(string? style, float distance,
            IReadOnlyDictionary<string, float>? lastUsed, Func<Strike, bool>? playable,
            out bool inRange)
        {
            // Ground rows use their own range, not a tier's. inRange holds only when the chosen
            // row's range contains the distance.
            Strike? best = null;
            float bestMiss = float.MaxValue, bestLast = float.MaxValue;
            foreach (var s in Of(style))
            {
                if (s.When != StrikeWhen.Ground) continue;
                if (playable != null && !playable(s)) continue;
                float miss = s.Fits(distance) ? 0 : Math.Min(Math.Abs(distance - s.MinMeters),
                    Math.Abs(distance - s.MaxMeters));
                float last = lastUsed != null && lastUsed.TryGetValue(s.Move, out var t)
                    ? t : float.MinValue;
                if (miss < bestMiss || (miss == bestMiss && last < bestLast))
                { best = s; bestMiss = miss; bestLast = last; }
            }
            inRange = best != null && bestMiss == 0;
            return best;
        }
        /// <summary>
        /// A down strike whose range covers near to far and whose lunge reaches the top. Among
        /// those the least recently thrown.
        /// </summary>
        public Strike? PickLeap(string? style, float near, float far, float top,
            IReadOnlyDictionary<string, float>? lastUsed, Func<Strike, bool>? playable)
        {
            Strike? best = null;
            float bestLast = float.MaxValue;
            foreach (var s in Of(style))
            {
                // The range must contain both near and far, and the lunge must reach top. All
                // bounds are inclusive.
                if (s.When != StrikeWhen.Down || near < s.MinMeters || far > s.MaxMeters
                    || top > s.LungeMeters) continue;
                if (playable != null && !playable(s)) continue;
                float last = lastUsed != null && lastUsed.TryGetValue(s.Move, out var t)
                    ? t : float.MinValue;
                if (last < bestLast) { best = s; bestLast = last; }
            }
            return best;
        }
        /// <summary>
        /// A defence with <paramref name="effect"/> when one is given, otherwise any. Unless a
        /// block is asked for, a dodge of each of <paramref name="ways"/> is tried first, in
        /// order. Among those the least recently raised.
        /// </summary>
        public Strike? PickDefence(string? style, IReadOnlyDictionary<string, float>? lastUsed,
            Func<Strike, bool>? playable, StrikeEffect? effect = null,
            IReadOnlyList<DodgeWay>? ways = null)
        {
            // For any effect but Block, including none, a dodge is tried for each way in order.
            // Each recursive call passes no ways, so it goes straight to the loop below.
            if (ways != null && effect != StrikeEffect.Block) foreach (var way in ways)
                {
                    var dodge = PickDefence(style, lastUsed,
                        s => s.Effect == StrikeEffect.Dodge && s.Way == way
                            && (playable == null || playable(s)), StrikeEffect.Dodge);
                    if (dodge != null) return dodge;
                }
            Strike? best = null;
            float bestLast = float.MaxValue;
            foreach (var s in Of(style))
            {
                if (s.When != StrikeWhen.Defend) continue;
                if (effect != null && s.Effect != effect) continue;
                if (playable != null && !playable(s)) continue;
                float last = lastUsed != null && lastUsed.TryGetValue(s.Move, out var t)
                    ? t : float.MinValue;
                if (last < bestLast) { best = s; bestLast = last; }
            }
            return best;
        }
        /// <summary>A style's first stance.</summary>
        public Strike? PickStance(string style)
        {
            // Only the first stance in table order is ever returned. It is null when there is
            // none.
            foreach (var s in Of(style))
                if (s.When == StrikeWhen.Stance) return s;
            return null;
        }
        /// <summary>A style's steps, in the table's order.</summary>
        public List<Strike> PickSteps(string style)
        {
            var steps = new List<Strike>();
            foreach (var s in Of(style))
                if (s.When == StrikeWhen.Step) steps.Add(s);
            return steps;
        }
        /// <summary>
        /// This table's styles, with the player's table's replacing those of the same name, and
        /// the player's bad lines.
        /// </summary>
        public MoveTable With(MoveTable player)
        {
            // A player style replaces the whole list of the same name, matched case-insensitively.
            // The lists are shared with both tables, so ApplyShapes or ApplyReach on one changes
            // the other. This table's bad lines are dropped.
            var merged = new MoveTable();
            foreach (var rows in _byStyle) merged._byStyle[rows.Key] = rows.Value;
            foreach (var rows in player._byStyle) merged._byStyle[rows.Key] = rows.Value;
            merged.BadLines.AddRange(player.BadLines);
            return merged;
        }

        /// <summary>
        /// The shipped table with every line that is neither blank nor a comment commented out.
        /// </summary>
        public static string CommentedCopy(string shipped)
        {
            var copy = new System.Text.StringBuilder();
            foreach (string raw in shipped.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                // Every output line is blank or starts with '#', so IsUntouched holds for the copy
                // and Parse reads no rows from it.
                copy.Append(line.Length == 0 || line.StartsWith("#") ? line : "#" + line).Append('\n');
            }
            return copy.ToString();
        }

        /// <summary>Whether a table is nothing but blank lines and comments.</summary>
        public static bool IsUntouched(string text)
        {
            // Uses Parse's blank and comment rules, so this is true exactly when Parse would read
            // no rows.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length > 0 && !line.StartsWith("#")) return false;
            }
            return true;
        }
    }
}
