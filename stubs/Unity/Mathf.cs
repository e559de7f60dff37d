// Stand-in for UnityEngine.Mathf: float maths as Unity defines it.
using System;

namespace UnityEngine
{
    /// <summary>Float helpers with Unity's definitions (degrees, clamping, angle wrapping).</summary>
    public static class Mathf
    {
        /// <summary>Degrees to radians.</summary>
        public const float Deg2Rad = MathF.PI / 180f;

        /// <summary>Radians to degrees.</summary>
        public const float Rad2Deg = 180f / MathF.PI;

        /// <summary>Absolute value.</summary>
        public static float Abs(float f) => MathF.Abs(f);

        /// <summary>Arc cosine in radians.</summary>
        public static float Acos(float f) => MathF.Acos(f);

        /// <summary>Angle in radians whose tangent is y/x.</summary>
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);

        /// <summary>Cosine of an angle in radians.</summary>
        public static float Cos(float f) => MathF.Cos(f);

        /// <summary>Square root.</summary>
        public static float Sqrt(float f) => MathF.Sqrt(f);

        /// <summary>1 for zero or positive, -1 for negative (Unity's Sign never returns 0).</summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        /// <summary>The smaller of two values.</summary>
        public static float Min(float a, float b) => a < b ? a : b;

        /// <summary>The larger of two values.</summary>
        public static float Max(float a, float b) => a > b ? a : b;

        /// <summary>Clamps between min and max.</summary>
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        /// <summary>Clamps between 0 and 1.</summary>
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        /// <summary>Linear interpolation with t clamped to [0,1].</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        /// <summary>Moves current towards target by at most maxDelta.</summary>
        public static float MoveTowards(float current, float target, float maxDelta)
            => MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;

        /// <summary>Loops t so it is never larger than length and never smaller than 0.</summary>
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

        /// <summary>Shortest difference between two angles in degrees, in [-180,180].</summary>
        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            if (delta > 180f) delta -= 360f;
            return delta;
        }
    }
}
