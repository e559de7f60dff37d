using System;
using HarmonyLib;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using Sons.Gameplay;

namespace KelvinFights;

/// <summary>
/// Kelvin's fighting styles on his order notepad: a "fight" page lists the configured styles, and a
/// "hand back" item appears while he holds a weapon. A guest's pick is turned into the style's index,
/// confirmed with a message and shown on his side.
/// </summary>
internal static class Notepad
{
    private const int RootPage = 0;
    private const int HandBackOrder = 65;
    /// <summary>
    /// The fight item and the page it opens share 64: the root item's order number is also the page
    /// number.
    /// </summary>
    private const int FightOrder = 64;
    private const int StylePage = 64;
    private const int OldBodyOrder = 66;
    private const int NoNextPage = -1;

    /// <summary> The style index of the fight page's selection, or the fallback when nothing valid is selected. </summary>
    private static int PickedHere(Robby robby, int fallback)
    {
        int pick = robby._tactiPad.GetSelection(StylePage);
        string[] keys = Plugin.NotepadStyles;
        // The notepad position indexes NotepadStyles. IndexOf gives -1 for a key missing from
        // Styles.All, which the caller treats as out of range.
        return pick < 0 || pick >= keys.Length ? fallback : Array.IndexOf(Styles.All, keys[pick]);
    }

    private static void Confirm(VailActor kelvin, int style)
    {
        // The "message" text takes the style's text as its only placeholder.
        string message = string.Format(Plugin.Text("message"), Plugin.Text(Styles.All[style]));
        int number = KelvinSettings.NumberOf(kelvin);
        // Only a numbered Kelvin gets the prefix.
        Plugin.Confirm(number > 0 ? $"Kelvin {number}: {message}" : message);
    }

    [HarmonyPatch(typeof(Robby), nameof(Robby.BuildTactipadUI))]
    private static class AddFightPage
    {
        private static void Postfix(Robby __instance)
        {
            string[] keys = Plugin.NotepadStyles;
            if (!Plugin.Enabled.Value || keys.Length == 0 || Plugin.HiddenForGuest)
                return;
            var notepad = __instance._tactiPad;
            notepad.AddMenuItem(RootPage, FightOrder, Plugin.Text("fight"), StylePage);
            for (int i = 0; i < keys.Length; i++)
                notepad.AddMenuItem(StylePage, i, Plugin.Text(keys[i]), NoNextPage);
            // Checked when the pad is built, so the item reflects the weapon held at that moment.
            if (WeaponSlot.Holds(__instance._actor))
                notepad.AddMenuItem(RootPage, HandBackOrder, Plugin.Text("handback"), NoNextPage);
        }
    }

    /// <summary> A guest's order: the hand-back is confirmed, and a fight pick becomes the style's index, confirmed and shown. </summary>
    [HarmonyPatch(typeof(Robby), nameof(Robby.ClientSendOrders))]
    private static class GuestSendsOrder
    {
        private static void Prefix(Robby __instance, Robby.OrderType orderType, ref int subOrderType)
        {
            // Hand-back does not return here; it is not the fight order, so the next check
            // returns.
            if (orderType == (Robby.OrderType)HandBackOrder)
                Plugin.Confirm(string.Format(Plugin.Text("message"), Plugin.Text("handback")));
            if (orderType != (Robby.OrderType)FightOrder)
                return;
            // Rewritten by ref, so the game sends the style's index instead of the notepad
            // position; the incoming value is kept when nothing valid is selected.
            subOrderType = PickedHere(__instance, subOrderType);
            // An out-of-range index is still sent, but it is neither confirmed nor shown.
            if (subOrderType < 0 || subOrderType >= Styles.All.Length)
                return;
            Confirm(__instance._actor, subOrderType);
            Kelvins.ShowDemo(__instance._actor, Styles.All[subOrderType], withGesture: false);
        }
    }

    /// <summary>
    /// An order carried out on the host, the host's own or a guest's: a fight pick (already the
    /// style's index) is stored, the hand-back returns his weapon to whoever asked, and any other
    /// order pauses his fight. Under HostOnly a guest's fight pick and hand-back are refused.
    /// </summary>
    [HarmonyPatch(typeof(Robby), nameof(Robby.ServerReceiveOrder))]
    private static class HostTakesOrder
    {
        private static void Postfix(Robby __instance, Robby.OrderType orderType, int subOrderType, UnityEngine.Transform asker, bool fromGuest)
        {
            VailActor kelvin = __instance._actor;
            if (kelvin == null || !Plugin.Enabled.Value)
                return;
            bool mine = orderType == (Robby.OrderType)FightOrder || orderType == (Robby.OrderType)HandBackOrder;
            if (mine && fromGuest && Plugin.HostOnly)
            {
                Plugin.Logger.LogInfo($"Multiplayer: a guest's order {(int)orderType} for {kelvin.name} refused (WhoCanChange = HostOnly)");
                return;
            }
            if (orderType == (Robby.OrderType)HandBackOrder)
                WeaponSlot.HandBack(kelvin, asker);
            else if (orderType != (Robby.OrderType)FightOrder)
                FightDriver.OrderGiven(kelvin);
            else if (subOrderType >= 0 && subOrderType < Styles.All.Length)
                Kelvins.SetStyle(kelvin, Styles.All[subOrderType]);
        }
    }
}
