using System;
using System.Collections.Generic;
using System.Linq;
using BelneTro.SotfCommon;
using BepInEx;
using FMODUnity;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using UnityEngine;

namespace KelvinFights;

/// <summary>
/// The attack move's sounds: the swing (the "Strike sounds" setting) and the impact (the
/// "Impact sound" setting), played through the game's FMOD one-shots at a given position.
/// </summary>
internal static class MoveSounds
{
    private static List<StrikeSounds.Sound> _kit;
    private static bool _playFailed;

    /// <summary> Per world: Kelvins and their sounds come and go with the world. </summary>
    internal static void Reset() => _kit = null;

    /// <summary>
    /// The strike sounds, parsed once per world from the setting; without a parsed list, the single swing
    /// sound (or none). At full logging the kit is logged and the game's sounds are listed.
    /// </summary>
    internal static IReadOnlyList<StrikeSounds.Sound> Kit(VailActor kelvin)
    {
        // The kit is cached until Reset, including the empty list left by a failure, so a bad
        // setting is not parsed and logged again for every move in the same world.
        if (_kit != null)
            return _kit;

        try
        {
            string fallback = Plugin.SwingSound.Value;
            var kit = StrikeSounds.Parse(Plugin.StrikeSoundsSetting);
            if (kit == null)
            {
                // Parse returns null when the setting gives no list; a non-blank swing sound then
                // becomes the only entry at offset 0, and a blank one leaves the kit empty.
                kit = string.IsNullOrWhiteSpace(fallback)
                    ? new List<StrikeSounds.Sound>()
                    : new List<StrikeSounds.Sound> { new StrikeSounds.Sound(0, fallback.Trim()) };
            }
            _kit = kit;
        }
        catch (Exception e)
        {
            _kit = new List<StrikeSounds.Sound>();
            Plugin.Logger.LogError($"Strike sounds not found, moves stay silent: {e}");
        }

        if (ModLog.Full)
            ModLog.Trace("Strike sounds: " + (_kit.Count == 0 ? "none" : string.Join(", ", _kit.Select(s => $"{s.Path} +{s.Offset:0.00}s"))));
        // Runs only when the kit is built, so the sound file is written at most once per world.
        if (ModLog.Full)
            ListGameSounds();

        return _kit;
    }

    internal static bool Play(string path, Vector3 at, VailActor kelvin)
    {
        try
        {
            if (!FMOD_StudioSystem.TryGetInstance(out var sfx, false) || sfx == null)
            {
                ModLog.Once("no fmod", "The game's sound system is not ready: Kelvin's strike sounds stay silent until it is (logged once)", BepInEx.Logging.LogLevel.Warning);
                return false;
            }
            sfx.PlayOneShot(path, at);
            return true;
        }
        catch (Exception e)
        {
            // Reset leaves this flag set, so only the first failed play of the session is logged.
            if (_playFailed)
                return false;
            _playFailed = true;
            Plugin.Logger.LogError($"Sound '{path}' not played (further failures not logged): {e}");
            return false;
        }
    }

    /// <summary> The impact plays at the target's position, raised by the hit height. </summary>
    internal static void Impact(VailActor target, VailActor kelvin)
    {
        string path = Plugin.ImpactSound.Value;
        if (target == null || string.IsNullOrWhiteSpace(path))
            return;
        // With a hit height of 1.2 and the target at y = 10, the impact plays at y = 11.2.
        Play(path.Trim(), target.transform.position + Vector3.up * Plugin.HitHeightMeters.Value, kelvin);
    }

    /// <summary>
    /// Writes every sound event the game has, sorted, to a text file beside BepInEx: an event's name is
    /// its path, and naming it in "Strike sounds" plays it.
    /// </summary>
    private static void ListGameSounds()
    {
        try
        {
            if (!FMOD_StudioSystem.TryGetInstance(out var sfx, false) || sfx == null)
            {
                ModLog.Trace("Game sounds not listed: the game's sound system is not ready");
                return;
            }
            var events = sfx.DumpAllEvents();
            var paths = new List<string>();
            // A null event list gives an empty file rather than no file.
            for (int i = 0; events != null && i < events.Count; i++)
                paths.Add(events[i]);
            // Ordinal sorting keeps the file's order the same under every culture.
            paths.Sort(StringComparer.Ordinal);

            string path = System.IO.Path.Combine(Paths.BepInExRootPath, "KelvinFights-sounds.txt");
            System.IO.File.WriteAllLines(path, paths);
            if (ModLog.Full)
                ModLog.Trace($"Game sounds listed: {paths.Count} in {path}");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Game sounds not listed: {e}");
        }
    }
}
