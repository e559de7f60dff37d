// Stand-in for BepInEx's logging (BepInEx.Logging): a log source prints each message to the console as
// "[Level:Source] text", Debug lines included.
using System;

namespace BepInEx.Logging
{
    /// <summary>How important a log message is.</summary>
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    /// <summary>A named log source: each message is one console line tagged with its level and this name.</summary>
    public class ManualLogSource
    {
        /// <summary>The name printed with every message.</summary>
        public string SourceName { get; }

        /// <summary>Makes a log source printed under <paramref name="sourceName"/>.</summary>
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>Prints <paramref name="data"/> at <paramref name="level"/>.</summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");

        /// <summary>Prints an error.</summary>
        public void LogError(object data) => Log(LogLevel.Error, data);

        /// <summary>Prints a warning.</summary>
        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        /// <summary>Prints a message meant for the player.</summary>
        public void LogMessage(object data) => Log(LogLevel.Message, data);

        /// <summary>Prints an information line.</summary>
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        /// <summary>Prints a debug line.</summary>
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
