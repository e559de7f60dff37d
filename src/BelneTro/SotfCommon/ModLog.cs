using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BelneTro.SotfCommon;

/// <summary>
/// Logging shared by the mod; Init has to run before any other member, since they all read the
/// stored log source and setting.
/// </summary>
internal static class ModLog
{
    private static ManualLogSource _log;
    private static ConfigEntry<bool> _full;

    internal static void Init(ManualLogSource log, ConfigEntry<bool> full)
    {
        _log = log;
        _full = full;
    }

    // Read each time, so a change of the setting applies at once
    internal static bool Full => _full.Value;

    // Written only while full logging is on
    internal static void Trace(string message)
    {
        if (_full.Value)
        {
            _log.LogInfo(message);
        }
    }

    /// <summary>
    /// Last state logged per id and label, so a state that repeats is logged only once.
    /// </summary>
    private static readonly Dictionary<(int id, string what), int> _state = [];

    /// <summary>
    /// True only while full logging is on and the state differs from the last one kept for this id
    /// and label. The first call for a pair always counts as a change.
    /// </summary>
    internal static bool Changed(int id, string what, int state)
    {
        if (!_full.Value || (_state.TryGetValue((id, what), out int last) && last == state))
        {
            return false;
        }

        _state[(id, what)] = state;
        return true;
    }

    // Once per distinct key until the game is quit, whether full logging is on or not
    private static readonly HashSet<string> _once = [];

    internal static void Once(string key, string message, LogLevel level = LogLevel.Info)
    {
        if (_once.Add(key))
        {
            _log.Log(level, message);
        }
    }
}
