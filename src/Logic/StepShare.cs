namespace KelvinFights.Logic;

/// <summary>
/// What the stepping machine tells the walk: which way the creature is walking, how fast, and how it turns, and when that is worth
/// sending again.
/// </summary>
public static class StepShare
{
    /// <summary>At most one send per creature per this many seconds: six frames at 60 Hz.</summary>
    public const float MinGap = 0.1f;

    /// <summary>The speed change that is worth a send.</summary>
    public const float SpeedStep = 0.25f;

    /// <summary>The heading change worth a send.</summary>
    public const float WayStepDegrees = 10f;

    /// <summary>Whether a fresh record is due: the first one once the creature moves or turns, then no sooner than <see cref="MinGap"/>,
    /// when the turn, moving or not, the speed by <see cref="SpeedStep"/>, or the heading by <see cref="WayStepDegrees"/> changed.</summary>
    public static bool Due(Sent last, float speed, float dx, float dz, StepRole turn, float now)
    {
        // With nothing sent yet, a record is due as soon as the creature moves or turns.
        if (!last.Any) return speed > 0f || turn != StepRole.None;

        // The gap holds back every send, including a change of turn or a start or stop.
        if (now - last.At < MinGap) return false;
        if (turn != last.Turn || (speed > 0f) != (last.Speed > 0f)) return true;
        if (Math.Abs(speed - last.Speed) >= SpeedStep) return true;
        // A stopped creature has no heading worth comparing.
        if (speed <= 0f) return false;

        float dot = dx * last.DirX + dz * last.DirZ;
        float cross = dx * last.DirZ - dz * last.DirX;

        // The signed angle comes from atan2(cross, dot). That ratio ignores the vectors' lengths,
        // so dx and dz need not be unit. A swing of 15 degrees is due, one of 5 is not.
        return Math.Abs(Math.Atan2(cross, dot) * (180.0 / Math.PI)) >= WayStepDegrees;
    }

    /// <summary>The last record a creature was handed: its speed, the unit way it was headed, when, and which way it was turning.</summary>
    public struct Sent
    {
        public float Speed;
        public float DirX;
        public float DirZ;
        public float At;
        public StepRole Turn;
        public bool Any;
    }
}
