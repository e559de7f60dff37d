namespace KelvinFights.Logic;

/// <summary>The trailing needle, the walk-to-run handoff, and the blend <c>s</c>. Pure statics; every knob is passed in.</summary>
public static class StepEngine
{
    /// <summary>One semi-implicit Euler step of a second-order spring, frame-rate independent. <paramref name="accel"/> is the natural frequency squared; <paramref name="inertia"/> the per-60-Hz-frame velocity retention.</summary>
    public static void Spring(ref float value, ref float velocity, float target, float accel, float inertia, float dt)
    {
        // A zero or negative step changes nothing. A negative exponent in the retention below
        // would also grow the velocity instead of damping it.
        if (dt <= 0f) return;
        // The velocity is updated first and the position then moves with the new velocity. This
        // order is what makes the step semi-implicit.
        velocity += (target - value) * dt * accel;
        // Inertia is clamped to 0..1 and raised to dt×60, so retention per second is the same at
        // any frame rate. For example, 0.9 at dt = 1/30 gives 0.81, the same as two 60 Hz frames.
        velocity *= (float)Math.Pow(Math.Max(0.0, Math.Min(1.0, inertia)), dt * 60.0);
        value += velocity * dt;
    }

    /// <summary>Where a clip is and how strongly it leans, from a creature's speed against the stance's top.</summary>
    public static void Transition(float speed, float top, bool stopping, out double time01, out float weight)
    {
        // A top of zero or below counts as full speed. Example: speed 3, top 4 gives share 0.75,
        // so time01 is 0.75 (or 0.25 when stopping) and weight is 0.25.
        float share = top > 0 ? Math.Max(0f, Math.Min(1f, speed / top)) : 1;

        time01 = stopping ? 1 - share : share;
        weight = 1 - share;
    }

    /// <summary><paramref name="weights"/>, one per loop speed: the two around the speed share it between them. Below the first speed it is that one's share; above the last, the last.</summary>
    public static void BlendWeights(float speed, float[] loopSpeeds, float[] weights, float stillBelow)
    {
        // Every slot is cleared, including any past loopSpeeds' length, so no stale weight
        // survives an early return.
        for (int i = 0; i < weights.Length; i++) weights[i] = 0f;

        int n = Math.Min(loopSpeeds.Length, weights.Length);

        if (n == 0 || speed < stillBelow || speed <= 0f) return;

        // Below the first loop that loop fades in alone. With a first speed of 2, a speed of 1
        // gives it 0.5. A first speed of zero or below gets full weight.
        if (speed <= loopSpeeds[0]) { weights[0] = loopSpeeds[0] > 0 ? speed / loopSpeeds[0] : 1; return; }

        // This expects loopSpeeds in ascending order. The first pair whose upper speed reaches the
        // speed takes the blend.
        for (int i = 0; i < n - 1; i++)
        {
            if (speed > loopSpeeds[i + 1]) continue;

            float span = loopSpeeds[i + 1] - loopSpeeds[i];
            // Example: loops at 2 and 5 with speed 3.5 give t = 0.5, so each gets 0.5. Two equal
            // speeds give the upper one everything.
            float t = span > 0 ? (speed - loopSpeeds[i]) / span : 1f;

            weights[i] = 1 - t;
            weights[i + 1] = t;
            return;
        }

        // Past the last loop speed, the last loop takes full weight.
        weights[n - 1] = 1f;
    }

    /// <summary>Metres run in one clip through, the weight-blended average of each loop's full travel. Zero-weight loops contribute nothing.</summary>
    public static float Stride(float[] weights, float[] travels)
    {
        float sum = 0f;
        float weight = 0f;
        int n = Math.Min(weights.Length, travels.Length);

        for (int i = 0; i < n; i++)
        {
            sum += weights[i] * travels[i];
            weight += weights[i];
        }

        // Dividing by the total weight means the weights need not sum to 1. Example: weights
        // 0.5/0.5 with travels 1.2/2.0 give 1.6. A near-zero total returns 0, which AdvanceGait
        // treats as holding the gait.
        return weight > 1e-6f ? sum / weight : 0f;
    }

    /// <summary>The gait one frame on: the metres moved over the stride. Zero speed or no stride holds it.</summary>
    public static double AdvanceGait(double gait, float metres, float stride)
        => stride <= 1e-6f || metres <= 0f ? gait : gait + metres / stride;

    /// <summary>The clip time from the gait: the lead plus the gait spread over the clip's cycles, times the clip's length.</summary>
    public static double ClipTime(double gait, int cycles, float lead, float length)
        => (lead + gait / Math.Max(1, cycles)) * length;

    /// <summary>The per-loop cycle counts from a config value: comma-separated <c>Name=n@lead</c> (the clip holds <c>n</c> cycles and starts <c>lead</c> into it). Unreadable entries go to <paramref name="bad"/>.</summary>
    public static Dictionary<string, (int Cycles, float Lead)> ParseCycles(string text, List<string>? bad)
    {
        var cycles = new Dictionary<string, (int Cycles, float Lead)>(StringComparer.OrdinalIgnoreCase);
        var invariant = System.Globalization.CultureInfo.InvariantCulture;

        foreach (string part in (text ?? "").Split(','))
        {
            string p = part.Trim();
            if (p.Length == 0) continue;

            int eq = p.IndexOf('=');
            int at = p.IndexOf('@');

            if (eq <= 0 || at < eq
                || !int.TryParse(p[(eq + 1)..at].Trim(), System.Globalization.NumberStyles.Integer, invariant, out int n) || n < 1
                || !float.TryParse(p[(at + 1)..].Trim(), System.Globalization.NumberStyles.Float, invariant, out float lead) || lead < 0f || lead >= 1f)
            {
                bad?.Add(p);
                continue;
            }

            // Names compare case-insensitively, and a later entry for the same loop replaces an
            // earlier one.
            cycles[p[..eq].Trim()] = (n, lead);
        }

        return cycles;
    }

    /// <summary>The heaviest weight's index, -1 when none.</summary>
    public static int Dominant(float[] weights)
    {
        int best = -1;
        // The bar starts just above zero, so all-zero or negative weights give -1. On a tie the
        // first index wins.
        float top = 1e-6f;

        for (int i = 0; i < weights.Length; i++)
        {
            if (weights[i] > top) { top = weights[i]; best = i; }
        }

        return best;
    }

    /// <summary>Whether a creature moved this frame: its speed reached <paramref name="still"/>, or it is moving, asked for at least that speed, and not turning on the spot.</summary>
    public static bool Moves(float speed, float asked, float still, bool moving, bool turning)
        => speed >= still || (moving && asked >= still && !turning);

    /// <summary>The run share <c>s</c>: the speed against the guard's drop speed, clamped to 0..1. With <paramref name="near"/> it is all or nothing at the drop speed. Zero or below gives none.</summary>
    public static float RunShare(float speed, float guardDrop, bool near = false)
    {
        // This guard keeps the division below off zero.
        if (guardDrop <= 0f) return 0f;

        return near
            ? (speed >= guardDrop ? 1f : 0f)
            : Math.Max(0f, Math.Min(1f, speed / guardDrop));
    }

    /// <summary>Which way a heading to a goal is, relative to where the creature faces: inside 45 degrees of it forward, from 135 behind, and between sideways on the side it is on.</summary>
    public static Way WayOf(float angle)
    {
        float a = Math.Abs(angle);

        // Exactly 135 degrees counts as back and exactly 45 as forward. A positive angle is to the
        // right.
        if (a >= 135f) return Way.Back;
        if (a > 45f) return angle > 0f ? Way.Right : Way.Left;

        return Way.Forward;
    }

    /// <summary>Comma-separated <c>Name=scale</c> entries with positive scales, the unreadable ones returned in <paramref name="bad"/>.</summary>
    public static Dictionary<string, float> ParseSpeeds(string text, List<string>? bad)
    {
        var speeds = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        var invariant = System.Globalization.CultureInfo.InvariantCulture;

        foreach (string part in (text ?? "").Split(','))
        {
            string p = part.Trim();
            if (p.Length == 0) continue;

            int eq = p.IndexOf('=');

            // The scale must parse and be strictly positive. A missing '=' or an empty name is
            // refused.
            if (eq <= 0
                || !float.TryParse(p[(eq + 1)..].Trim(), System.Globalization.NumberStyles.Float, invariant, out float scale)
                || scale <= 0f)
            {
                bad?.Add(p);
                continue;
            }

            // Names compare case-insensitively, and the last entry for a name wins.
            speeds[p[..eq].Trim()] = scale;
        }

        return speeds;
    }

    /// <summary>
    /// How often the heaviest loop changed, and how often that change reversed direction. Seeing the same index again is holding and
    /// counts nothing; a change to another index counts once. A reversal is not counted when, with an amplitude given, the speed had
    /// gone at least that far past the speed at the last change in that change's direction.
    /// </summary>
    public sealed class DominantTrack
    {
        int _last = -1;
        int _way;
        float _atChange;
        float _beyond;

        public int Changes { get; private set; }

        public int Reversals { get; private set; }

        /// <summary>Two or more reversals: the heaviest loop has gone back and forth at least twice.</summary>
        public bool Flickers => Reversals >= 2;

        /// <summary>Records which loop is heaviest now, with the speed measured this frame. A reversal is skipped when
        /// <paramref name="amplitude"/> is positive and the speed had moved at least that far beyond the last change's speed.</summary>
        public void See(int index, float speed = float.NaN, float amplitude = 0f)
        {
            // _beyond records how far the speed has gone past the last change's speed in that
            // change's direction. It is updated on every frame, holds included, and a NaN speed
            // skips the update.
            if (!float.IsNaN(speed) && _last >= 0 && _way != 0)
                _beyond = Math.Max(_beyond, (speed - _atChange) * _way);

            // A negative index is ignored, and the same index again is a hold.
            if (index < 0 || index == _last) return;
            
            if (_last >= 0)
            {
                Changes++;

                // Indices of 10 and above carry no direction.
                int direction = _last < 10 && index < 10 ? Math.Sign(index - _last) : 0;

                // A reversal needs an earlier direction and an opposite new one. An amplitude that
                // is zero, negative or NaN never suppresses it.
                if (direction != 0 && _way != 0 && direction != _way && (!(amplitude > 0f) || !(_beyond >= amplitude))) Reversals++;
                // A change without a direction keeps the previous way, so a reversal can still be
                // judged across it.
                if (direction != 0) _way = direction;
            }

            // Each change restarts the excursion from the speed seen at that change.
            _last = index;
            _atChange = speed;
            _beyond = 0f;
        }

        public void Reset()
        {
            _last = -1;
            _way = 0;
            Changes = 0;
            Reversals = 0;
            _beyond = 0f;
        }
    }

    /// <summary>Counts the dips of a speed: a fall of at least the amplitude followed by a rise of at least the amplitude.</summary>
    public sealed class SwingTrack
    {
        float _extreme;
        int _dir;
        bool _seen;

        public int Dips { get; private set; }

        public float Highest { get; private set; }

        public float Lowest { get; private set; } = float.MaxValue;

        public void See(float speed, float amplitude)
        {
            if (speed < Lowest) Lowest = speed;
            if (speed > Highest) Highest = speed;

            // The first sample only seeds the extreme; no direction can be judged from it yet.
            if (!_seen)
            {
                _seen = true;
                _extreme = speed;
                return;
            }

            // _dir is 0 while undecided, 1 while rising and -1 while falling. Until a fall starts,
            // the extreme tracks the highest speed.
            if (_dir >= 0)
            {
                if (speed > _extreme)
                {
                    _extreme = speed;
                    // The rise counts only against the lowest speed seen so far, so a slow climb
                    // from the start also decides the direction.
                    if (_dir == 0 && speed - Lowest >= amplitude) _dir = 1;
                }
                else if (_extreme - speed >= amplitude)
                {
                    _dir = -1;
                    _extreme = speed;
                }
            }
            else if (speed < _extreme)
            {
                _extreme = speed;
            }
            else if (speed - _extreme >= amplitude)
            {
                // A rise of the amplitude from the trough completes a dip. With amplitude 1, the
                // sequence 5 → 3.8 → 5 counts one.
                Dips++;
                _dir = 1;
                _extreme = speed;
            }
        }

        public void Reset()
        {
            _seen = false;
            _dir = 0;
            _extreme = 0f;
            Dips = 0;
            Lowest = float.MaxValue;
            Highest = 0f;
        }
    }
}
