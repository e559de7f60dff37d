namespace KelvinFights.Logic;

/// Per-key running average of swing shares. TryGet answers once a key was seen
/// at least minSeen times and its shares stay within the spread band.
public sealed class SwingTimes<TKey>
{
    readonly Dictionary<TKey, (float Sum, int N, float Min, float Max)> _seen =
        new Dictionary<TKey, (float, int, float, float)>();
    readonly int _minSeen;
    readonly float _spread;

    public SwingTimes(int minSeen = 1, float spread = 1f)
    {
        // Clamping to at least 1 keeps TryGet from ever dividing by zero.
        _minSeen = Math.Max(1, minSeen);
        _spread = spread;
    }

    /// Record one sighting. Returns the sighting count.
    public int Add(TKey key, float share)
    {
        (float Sum, int N, float Min, float Max) v;
        // A first sighting seeds Min and Max with itself, so the spread starts at zero.
        v = _seen.TryGetValue(key, out v) ? v : (0f, 0, share, share);
        _seen[key] = (v.Sum + share, v.N + 1,
            Math.Min(v.Min, share), Math.Max(v.Max, share));
        return v.N + 1;
    }

    /// True once seen at least minSeen times and spread shares stay within the band.
    public bool TryGet(TKey key, out float share)
    {
        (float Sum, int N, float Min, float Max) v;
        // Shares 0.40 and 0.46 with a spread of 0.1 answer 0.43. Min and Max never reset, so one
        // outlier beyond the band keeps the key unanswered.
        var ok = _seen.TryGetValue(key, out v) && v.N >= _minSeen && v.Max - v.Min <= _spread;
        share = ok ? v.Sum / v.N : 0f;
        return ok;
    }
}
