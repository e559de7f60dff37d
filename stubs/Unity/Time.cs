// Stand-in for UnityEngine.Time, Debug and Random: the clock the frame loop (EngineLoop) advances, the log a person
// reads, and Unity's random numbers.
using System;

namespace UnityEngine
{
    /// <summary>The game clock, advanced by <see cref="EngineLoop.Step"/>.</summary>
    public static class Time
    {
        /// <summary>Seconds since the start, at the beginning of this frame.</summary>
        public static float time { get; internal set; }

        /// <summary>Seconds the last frame took.</summary>
        public static float deltaTime { get; internal set; }

        /// <summary>Frames run so far.</summary>
        public static int frameCount { get; internal set; }
    }

    /// <summary>Unity's console log, as a person reads it.</summary>
    public static class Debug
    {
        /// <summary>Logs an error.</summary>
        public static void LogError(object message) => Console.WriteLine($"[unity] Error: {message}");
    }

    /// <summary>Unity's random numbers (one shared generator).</summary>
    public static class Random
    {
        static readonly System.Random s_random = new System.Random();

        /// <summary>A random float in [0,1].</summary>
        public static float value => (float)s_random.NextDouble();

        /// <summary>A random int in [minInclusive, maxExclusive) (minInclusive if the range is empty).</summary>
        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive > minInclusive ? s_random.Next(minInclusive, maxExclusive) : minInclusive;

    }
}
