namespace KelvinFights.Logic;

public static class BodyRules
{
    public static bool FeetFree(bool gameOwn, bool loopsCarry, bool turning, bool feetFree, bool ownFeet)
    {
        // turning matters only to the carry loop. Any of the other three flags frees the feet on
        // its own.
        return (gameOwn || (loopsCarry && !turning)) | feetFree | ownFeet;
    }

    /// Crouch applies only while standing still in stance and not striking.
    public static float StanceCrouch(float crouch, bool inStance, bool moving, bool striking)
    {
        // A negative crouch counts as none.
        return !inStance || moving || striking ? 0f : Math.Max(0f, crouch);
    }

    /// Lowest hips height allowed: clip height minus the drops and the tolerance.
    public static float HipsFloor(float clipHeight, float declaredDrop, float fadeDrop, float tolerance)
    {
        // Negative inputs count as zero, so they never raise the floor. A clip of 1.0, drops of
        // 0.2 and 0.1 and a tolerance of 0.05 give 0.65.
        return clipHeight - Math.Max(0f, declaredDrop) - Math.Max(0f, fadeDrop) - Math.Max(0f, tolerance);
    }

    /// Hips too far below the root or too far off flat; a negative limit is off.
    public static bool BodyAway(float hipsAboveRoot, float flat, float underMeters, float flatMeters)
    {
        // && binds tighter than ||, so each test has its own negative-off limit.
        return underMeters >= 0f && hipsAboveRoot < -underMeters || flatMeters >= 0f && flat > flatMeters;
    }

    public static bool StepsAtContact(float distance, float contact)
    {
        return distance <= contact;
    }
}

public static class PoseStages
{
    /// The seen stage with the largest change from the previous seen stage; -1 when none.
    public static int Worst(float[] heights, bool[] seen, int count, bool down, out float change)
    {
        change = 0f;
        var worst = -1;
        var prev = float.NaN;
        for (var s = 0; s < count; s++)
        {
            if (!seen[s])
            {
                continue;
            }
            if (!float.IsNaN(prev))
            {
                var d = heights[s] - prev;
                if (down ? d < change - 0.001f : d > change + 0.001f)
                {
                    change = d;
                    worst = s;
                }
            }
            prev = heights[s];
        }
        return worst;
    }
}
