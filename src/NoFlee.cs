using System.Collections.Generic;
using BelneTro.SotfCommon;
using HarmonyLib;
using Sons.Ai.Vail;

namespace KelvinFights;

/// <summary>
/// Keeps a fighting Kelvin in the fight: the listed flee behaviours score zero for him and are refused
/// when they would run, as are idle behaviours while an enemy is at hand, and any behaviour not allowed
/// while fighting once he is engaged. Refusals are logged once per Kelvin and behaviour at full logging.
/// Nothing changes while he does not fight.
/// </summary>
internal static class NoFlee
{
    /// <summary>
    /// Keyed by native pointer. The lists live per world, so a change to the settings is seen only
    /// after Reset.
    /// </summary>
    private static readonly Dictionary<nint, bool> Listed = new Dictionary<nint, bool>();
    private static readonly Dictionary<nint, bool> Busy = new Dictionary<nint, bool>();
    private static readonly HashSet<(nint kelvin, nint group)> Logged = new HashSet<(nint kelvin, nint group)>();

    /// <summary> Per world: a reused address must not inherit the lists. </summary>
    internal static void Reset()
    {
        Listed.Clear();
        Busy.Clear();
        Logged.Clear();
    }

    /// <summary>
    /// Whether a group keeps him from fighting: every group except the ones the setting AllowedWhileFighting
    /// lists. Memoized per group.
    /// </summary>
    internal static bool IsBusy(Group group)
    {
        // A null name counts as empty and names are trimmed, so a nameless group is busy unless
        // the allowed list holds an empty entry.
        if (!Busy.TryGetValue(group.Pointer, out bool busy))
            Busy[group.Pointer] = busy = !Plugin.AllowedWhileFighting.Contains((group._name ?? "").Trim());
        return busy;
    }

    /// <summary>
    /// Whether a group is one of the listed flee behaviours. Memoized per group.
    /// </summary>
    internal static bool IsListed(Group group)
    {
        if (group == null)
            return false;
        if (!Listed.TryGetValue(group.Pointer, out bool listed))
        {
            listed = Plugin.FleeBehaviours.Contains(group._name);
            Listed[group.Pointer] = listed;
            // Memoized, so each newly listed group is traced once per world.
            if (listed)
                ModLog.Trace($"Fighting Kelvins no longer run '{group._name}'");
        }
        return listed;
    }

    /// <summary> Interrupts the actor's active group if it is a listed behaviour. </summary>
    internal static void StopFear(VailActor actor)
    {
        var group = actor.GetActiveGroup();
        if (!IsListed(group))
            return;
        actor.InterruptCurrentAction(InterruptReason.GroupInterrupt);
        if (ModLog.Full)
            ModLog.Trace($"{ActionLog.Who(actor)}: '{group._name}' stopped (he now fights)");
    }

    /// <summary>
    /// A listed group's positive score is zeroed while he fights, so it is not selected.
    /// </summary>
    [HarmonyPatch(typeof(StateSet), nameof(StateSet.CalculateGroupScore))]
    private static class ZeroScore
    {
        private static void Postfix(VailActor actor, Group eachGroup, ref float __result)
        {
            // Only positive scores are zeroed; zero and negative scores already keep the group
            // from being chosen. The fight check comes first, so groups scored for others never
            // reach the lists.
            if (__result > 0 && Kelvins.Fights(actor) && IsListed(eachGroup))
                __result = 0;
        }
    }

    /// <summary>
    /// A fighting Kelvin's group does not run if it is idle while an enemy is at hand, listed, or busy
    /// while he is engaged. No-op while he does not fight.
    /// </summary>
    [HarmonyPatch(typeof(Group), nameof(Group.Run))]
    private static class NeverRun
    {
        /// <summary>
        /// Harmony binds the game's first two arguments by position as __0 and __1.
        /// </summary>
        private static bool Prefix(Group __instance, VailActor __0, bool __1, ref bool __result)
        {
            var actor = __0;
            bool next = __1; // whether this is the next step of a sequence
            if (!Kelvins.Fights(actor))
                return true;
            // Refused when idle with an enemy at hand, when listed, or when busy while he is
            // engaged; anything else runs the game's own Run.
            if (!(Plugin.IdleBehaviours.Contains((__instance._name ?? "").Trim()) && FightDriver.EnemyAtHand(actor))
                && !IsListed(__instance) && !(FightDriver.Engaged(actor) && IsBusy(__instance)))
                return true;

            // Returning false skips the original, so __result is what the caller sees.
            __result = false;

            // Add fails for a pair already seen, which keeps the trace to once per Kelvin and
            // group until Reset.
            if (ModLog.Full && Logged.Add((actor.Pointer, __instance.Pointer)))
                ModLog.Trace($"{ActionLog.Who(actor)}: '{__instance._name}' refused ({(next ? "next step of a sequence" : "picked")}, style {Kelvins.StyleOf(actor)}); further refusals of it are not logged");
            return false;
        }
    }

}
