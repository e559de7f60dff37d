namespace KelvinFights.Logic;

/// <summary>
/// The ahead/width window an impact is checked against: a blow lands when its victim stands ahead of the striker within the swing's
/// reach and within its arc.
/// </summary>
public static class StrikeReach
{
    /// <summary>Whether the distance lies between <paramref name="min"/> and <paramref name="max"/>. A window whose top is below its
    /// bottom is never true.</summary>
    public static bool Lands(float min, float max, float distance)
        => max >= min && distance >= min && distance <= max;

    /// <summary>The distance left at the blow after closing at <paramref name="closing"/> for <paramref name="seconds"/>; neither is
    /// taken below zero.</summary>
    public static float AtBlow(float distance, float closing, float seconds)
        => distance - Math.Max(0f, closing) * Math.Max(0f, seconds);

    /// <summary>
    /// Whether the blow lands: the distance between <paramref name="ahead"/> and ahead plus <paramref name="depth"/>, and the angle from
    /// dead ahead within <paramref name="turn"/> degrees either side.
    /// </summary>
    public static bool BlowLands(float ahead, float depth, float distance, float degrees, float turn)
        => distance >= ahead && distance <= ahead + Math.Max(0f, depth) && Math.Abs(degrees) <= turn;

    /// <summary>The facing offset for a yaw: the yaw itself when mirrored, else its negation.</summary>
    public static float FacingOffset(float yaw, bool mirrored)
        => mirrored ? yaw : -yaw;
}
