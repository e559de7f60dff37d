using System;
using System.Collections.Generic;
using System.Globalization;
using BelneTro.SotfCommon;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using Sons.Gameplay;
using Sons.Gameplay.GameSetup;
using Sons.Items.Core;

namespace KelvinFights;

/// <summary>
/// The Kelvins and their fight styles.
///
/// A Kelvin is a VailActor with TypeId == Robby. His style is kept in the choices, per world key
/// and his UniqueId, and cached by actor pointer.
/// </summary>
internal static class Kelvins
{
    /// <summary>The stored styles and values, per world key and Kelvin id.</summary>
    internal static KelvinChoices Choices;

    /// <summary>Living Kelvins seen this run.</summary>
    private static readonly List<VailActor> Known = [];

    /// <summary>Robby component by actor pointer.</summary>
    private static readonly Dictionary<nint, Robby> Robbies = [];

    /// <summary>The style by actor pointer.</summary>
    private static readonly Dictionary<nint, string> Style = [];

    /// <summary>World keys whose older choices were already looked for.</summary>
    private static readonly HashSet<string> Adopted = [];

    /// <summary>The style a held item arms a Kelvin with, by item id, or null when it arms none.</summary>
    private static readonly Dictionary<int, string> ArmedByItem = [];

    /// <summary>
    /// Only the style and armed-item caches are cleared; they refill on demand. Known, Robbies and
    /// Adopted are kept.
    /// </summary>
    internal static void Reset()
    {
        Style.Clear();
        ArmedByItem.Clear();
    }

    /// <summary>True if this VailActor is a Kelvin.</summary>
    public static bool Is(VailActor actor) => actor != null && actor.TypeId == VailActorTypeId.Robby;

    /// <summary>The world's key: the host's save slot key, or on a guest the game's id ("0" if none).
    ///  The first time a slot is seen without choices, those kept under an older key are copied to it.</summary>
    internal static string GameId()
    {
        // A guest keeps no save slot, so he uses the game's id with spaces turned into
        // underscores, and nothing is adopted.
        if (Plugin.IsGuest)
        {
            string gameId = GameSetupManager.GetGameId();
            return !string.IsNullOrEmpty(gameId) ? gameId.Replace(' ', '_') : "0";
        }
        string key = GameSlot.Key;
        // Adopted.Add lets the older-key search run once per key per run, and only while the slot
        // key holds no choices yet.
        if (GameSlot.Slot != 0 && Adopted.Add(key) && !Choices.HasAny(key))
        {
            string setupId = GameSlot.MultiplayerSave ? GameSetupManager.GetGameId() : null;
            string slot = GameSlot.Slot.ToString(CultureInfo.InvariantCulture);
            // Looked for in order: the multiplayer game id with spaces as underscores, then the
            // bare slot number such as "2", else "0".
            string old = !string.IsNullOrEmpty(setupId) && Choices.HasAny(setupId.Replace(' ', '_')) ? setupId.Replace(' ', '_')
                : Choices.HasAny(slot) ? slot : "0";
            int copied = Choices.Adopt(old, key);
            Plugin.Logger.LogInfo(copied > 0
                ? $"{copied} Kelvin choice(s) kept by 2.4.0 and before (under '{old}') copied to save slot {GameSlot.Slot}"
                : $"Save slot {GameSlot.Slot}: no Kelvin choice kept by 2.4.0 and before to copy");
        }
        return key;
    }

    /// <summary>The world was saved to another slot: its choices and own settings follow it.</summary>
    internal static void SlotMoved(string from, string to)
    {
        int copied = Choices.Adopt(from, to);
        // Entries already bound for this world store their values under the new key from now on.
        KelvinSettings.Rekey(from, to);
        // Marked as adopted so GameId does not later search for older choices for the new key.
        Adopted.Add(to);
        if (copied > 0)
        {
            Plugin.Logger.LogInfo($"{copied} Kelvin choice(s) copied from {from} to {to}: the world was saved to that slot");
            return;
        }
        ModLog.Trace($"World saved to a new slot ({from} -> {to}): no Kelvin choice to copy");
    }

    /// <summary>His style: the stored choice if it is a known style, else the default one.</summary>
    public static string StyleOf(VailActor actor)
    {
        // Cached per actor pointer. Track removes the entry, so his choice is read again when he
        // joins a world.
        if (Style.TryGetValue(actor.Pointer, out string style))
        {
            return style;
        }
        string chosen = Choices.StyleOf(GameId(), actor.UniqueId);
        // A stored name that is not in Styles.All falls back to the default style.
        chosen = chosen != null && Array.IndexOf(Styles.All, chosen) >= 0 ? chosen : Plugin.DefaultStyle;
        Style[actor.Pointer] = chosen;
        return chosen;
    }

    /// <summary>True if this Kelvin fights: a style other than `none`, or a held weapon that arms him.</summary>
    public static bool Fights(VailActor actor)
    {
        return Plugin.Enabled.Value && Is(actor)
            && (StyleOf(actor) != "none" || Plugin.GivenWeaponFights.Value && ArmedFor(WeaponSlot.HeldItem(actor)) != null);
    }

    private static string ArmedFor(int item)
    {
        // A negative item id means nothing is held.
        if (item < 0)
        {
            return null;
        }
        if (ArmedByItem.TryGetValue(item, out string armed))
        {
            return armed;
        }
        ItemData data = ItemDatabaseManager.ItemById(item);
        string style = data != null ? ArmedStyles.For(data.Name, Plugin.ArmedStyleMap) : null;
        // An armed style without positive reach does not arm him. The null result is cached like
        // any other.
        if (style != null && Plugin.Strikes.Reach(style) <= 0f)
        {
            style = null;
        }
        return ArmedByItem[item] = style;
    }

    /// <summary>Stores a picked style for this game and shows it.</summary>
    public static void SetStyle(VailActor actor, string style)
    {
        Choices.SetStyle(GameId(), actor.UniqueId, style);
        // The cache is set directly, so the next StyleOf returns the pick without reading the
        // choices again.
        Style[actor.Pointer] = style;
        ModLog.Trace($"{actor.name} (id {actor.UniqueId}, game {GameId()}): style {style} (notepad), kept for this game");
        if (Fights(actor))
        {
            NoFlee.StopFear(actor);
        }
        ShowDemo(actor, style, true);
    }

    /// <summary>Demo move for a chosen style: `none` holds a pose, a held weapon plays its strike,
    ///  else the style's demo moves play.</summary>
    public static void ShowDemo(VailActor actor, string style, bool withGesture)
    {
        if (!Plugin.DemoOnPick.Value || actor == null)
        {
            return;
        }
        if (style == "none")
        {
            if (withGesture)
            {
                MovePlayer.Pose(actor, Plugin.StopGesture.Value, Plugin.StopGestureSeconds.Value);
            }
            return;
        }
        // A held weapon's strike is tried before the style's own demo moves.
        if (TableDemo(actor, style))
        {
            return;
        }
        if (Plugin.DemoMoves.TryGetValue(style, out string[] moves))
        {
            MovePlayer.Play(actor, moves, Plugin.DemoDelaySeconds.Value);
            if (withGesture)
            {
                GuestView.Demo(actor, moves);
            }
        }
    }

    /// <summary>Plays the first playable strike of the held weapon's style (or of the cannibal style);
    ///  true when one played.</summary>
    private static bool TableDemo(VailActor actor, string style)
    {
        int item = WeaponSlot.HeldItem(actor);
        ItemData data = item >= 0 ? ItemDatabaseManager.ItemById(item) : null;
        string armed = data != null ? ArmedStyles.For(data.Name, Plugin.ArmedStyleMap) : null;
        // The held weapon's style counts only when it has positive reach; otherwise the chosen
        // style is used.
        string fighting = armed != null && Plugin.Strikes.Reach(armed) > 0f ? armed : style;
        // When unarmed and not "cannibal" there is no table demo, and ShowDemo falls back to the
        // style's demo moves.
        if (fighting == style && style != "cannibal")
        {
            return false;
        }
        foreach (MoveTable.Strike strike in Plugin.Strikes.Of(fighting))
        {
            // Only the first strike that strikes and is playable is tried. If it fails to play,
            // false lets ShowDemo use the demo moves.
            if (strike.Strikes && MovePlayer.Playable(strike))
            {
                if (!MovePlayer.Play(actor, strike.Parts, Plugin.DemoDelaySeconds.Value, strike: strike))
                {
                    return false;
                }
                GuestView.Strike(actor, fighting, strike);
                ModLog.Trace($"{actor.name} demo of {fighting}: {strike.Name}");
                return true;
            }
        }
        return false;
    }

    internal static int Count => Known.Count;

    /// <summary>Spawn notice, once per Kelvin.</summary>
    public static void Seen(VailActor actor)
    {
        // Compared by pointer; null entries are skipped.
        if (Known.Exists(k => k != null && k.Pointer == actor.Pointer))
        {
            return;
        }
        Known.Add(actor);
        ModLog.Trace($"{actor.name} (id {actor.UniqueId}) started: listed for fights");
    }

    /// <summary>A Kelvin joined the world: his style is read again and his own settings attached.</summary>
    public static void Track(VailActor actor, Robby robby)
    {
        // Null entries are dropped first, so the Exists below can read Pointer without a null
        // check.
        Known.RemoveAll(k => k == null);
        Style.Remove(actor.Pointer);
        if (!Known.Exists(k => k.Pointer == actor.Pointer))
        {
            Known.Add(actor);
        }
        // GameId here can trigger the one-time copy of older choices for this slot.
        ModLog.Trace($"{actor.name} (id {actor.UniqueId}) attached; game key {GameId()}, style {StyleOf(actor)}");
        if (robby != null)
        {
            Robbies[actor.Pointer] = robby;
        }
        KelvinSettings.Attach(actor, GameId());
    }

    /// <summary>The known Kelvins still alive.</summary>
    public static IEnumerable<VailActor> All()
    {
        Known.RemoveAll(k => k == null);
        return Known;
    }

    /// <summary>His Robby component, or null.</summary>
    public static Robby RobbyOf(VailActor actor)
    {
        // A stored component that now compares equal to null gives null.
        return actor != null && Robbies.TryGetValue(actor.Pointer, out Robby robby) && robby != null ? robby : null;
    }
}
