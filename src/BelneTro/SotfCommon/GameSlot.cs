using System;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using Sons.Save;

namespace BelneTro.SotfCommon;

/// <summary>Tracks the save slot of the loaded world, read from the save folder's name, and reports
///  when the game saves that world into another slot.</summary>
internal static class GameSlot
{
    /// <summary>The loaded save's slot id; 0 until a save is loaded and after the world is left.</summary>
    internal static uint Slot { get; private set; }

    /// <summary>True when the loaded save is a multiplayer world.</summary>
    internal static bool MultiplayerSave { get; private set; }

    /// <summary>Records the slot whenever the game loads a world; loading a multiplayer client's own
    ///  character keeps it.</summary>
    [HarmonyPatch(typeof(SaveGameManager), nameof(SaveGameManager.Load), [typeof(string), typeof(SaveGameType)])]
    private static class Loading
    {
        /// <summary>
        /// A guest loading only his own character returns before Slot is touched, so the world's
        /// key stays as it was.
        /// </summary>
        private static void Prefix(string dir, SaveGameType saveGameType)
        {
            if (saveGameType == SaveGameType.MultiplayerClient)
            {
                ModLog.Trace("Game loads a guest's own character: not a world, save slot kept");
                return;
            }
            Slot = Of(dir);
            MultiplayerSave = saveGameType == SaveGameType.Multiplayer;
            // Cleared so that a load whose folder gives no slot id gets a fresh new-game key, not
            // one left from the previous world.
            _newKey = null;
            ModLog.Trace($"Game loads save slot {Slot} ({saveGameType})");
        }
    }

    /// <summary>Raised with the old and the new key when the game saves the loaded world into another slot.</summary>
    internal static event Action<string, string> Moved;

    /// <summary>The world's key: "slot-2" for a loaded save, else a key made once for the new game.</summary>
    private static string _newKey;
    /// <summary>
    /// The "new-" key is made from UTC ticks on first read and stays fixed until a load, leaving
    /// the world or a move to another slot clears it.
    /// </summary>
    internal static string Key => Slot != 0 ? "slot-" + Slot.ToString(CultureInfo.InvariantCulture)
        : _newKey ??= "new-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);

    /// <summary>The slot id named by the last part of a save folder, or 0.</summary>
    internal static uint Of(string dir) => uint.TryParse(Path.GetFileName(dir?.TrimEnd('/', '\\')),
        NumberStyles.None, CultureInfo.InvariantCulture, out uint slot) ? slot : 0;

    /// <summary>Forgets the slot when the world is left.</summary>
    internal static void Track(bool inWorld)
    {
        // Only the step from in-world to out clears the slot; repeated calls with false do nothing
        // more.
        if (_inWorld && !inWorld)
        {
            ModLog.Trace($"Left the world: save slot {Slot} forgotten");
            Slot = 0;
            MultiplayerSave = false;
            _newKey = null;
        }
        _inWorld = inWorld;
    }
    private static bool _inWorld;

    /// <summary>Follows the world when the game saves it into another slot.</summary>
    [HarmonyPatch(typeof(SaveGameManager), nameof(SaveGameManager.Save), [typeof(string), typeof(string), typeof(bool)])]
    private static class Saving
    {
        private static void Postfix(string dir, bool savePlayerOnly)
        {
            if (savePlayerOnly)
            {
                ModLog.Trace("Game saved a guest's own character only: save slot kept");
                return;
            }
            uint slot = Of(dir);
            if (slot == 0)
            {
                // Keyed by folder, so each such folder is warned about once per run.
                ModLog.Once("noslot " + dir, $"Game saved to a folder without a slot id ('{dir}'): this world's key stays {Key}", LogLevel.Warning);
                return;
            }
            if (slot == Slot)
            {
                return;
            }
            // Read before Slot changes: from is the old key, which may be a "new-" key, and Key
            // afterwards is the new slot's.
            string from = Key;
            Slot = slot;
            _newKey = null;
            ModLog.Trace($"Game saved to slot {slot}: this world's key {from} -> {Key}");
            Moved?.Invoke(from, Key);
        }
    }
}
