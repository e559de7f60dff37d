using System;
using BelneTro.SotfCommon;
using Sons.Ai.Vail;
using UnityEngine;

namespace KelvinFights
{
    /// <summary>What the two actors are doing, as it happens, for replaying
    /// a fight offline. Written only with FULL diagnostics, and only for the
    /// Kelvins and the foes they fight, each line with the distance to you.</summary>
    internal static class ActionLog
    {
        /// <summary>
        /// Gates every TEST line: false without FULL diagnostics, without a local player, or for an
        /// actor that is neither a Kelvin nor a foe; distance is then 0.
        /// </summary>
        private static bool Near(VailActor actor, out float distance)
        {
            distance = 0f;
            var player = TheForest.Utils.LocalPlayer.Transform;
            if (player == null || actor == null || !BelneTro.SotfCommon.ModLog.Full
                || (!Kelvins.Is(actor) && !FightDriver.IsFoe(actor)))
                return false;
            distance = Vector3.Distance(player.position, actor.transform.position);
            return true;
        }

        internal static string Who(VailActor actor)
            => Kelvins.Is(actor)
                ? actor.name + " (id " + actor.UniqueId + ")"
                : $"{actor.TypeId}#{actor.GetInstanceID()}";

        [HarmonyLib.HarmonyPatch(typeof(VailActor), "PerformAction")]
        private static class ActionStarted
        {
            /// <summary>
            /// __3 is PerformAction's fourth argument (index 3), taken by position; true marks the
            /// next step of a sequence.
            /// </summary>
            private static void Postfix(VailActor __instance, Group group, bool __3)
            {
                // The pointer is cleared at the first match, so only the struck actor's first
                // action after Kelvin's blow is traced.
                if (group != null && __instance != null && __instance.Pointer == MovePlayer.LastStruck)
                {
                    MovePlayer.LastStruck = IntPtr.Zero;
                    if (BelneTro.SotfCommon.ModLog.Full)
                        BelneTro.SotfCommon.ModLog.Trace("After Kelvin's blow, " + Who(__instance) + " does: " + group._name);
                }
                // Checked before Near, so this warning is written at any diagnostics level, for
                // any actor acting within 1 s of a bare-hand blow.
                if (group != null && __instance != null && MovePlayer.BareHitAt.TryGetValue(__instance.Pointer, out var bareAt)
                    && Time.time - bareAt < 1f)
                {
                    if ((group._name ?? "").Contains("Dismember"))
                        Plugin.Logger.LogWarning($"{Who(__instance)} does {group._name} {Time.time - bareAt:0.00} s after a bare-hand blow of Kelvin: a limb cut without a blade");
                }
                if (group == null || !Near(__instance, out var distance)) return;
                var step = __3 ? ", next step of a sequence" : "";
                var styled = Kelvins.Is(__instance) ? ", style " + Kelvins.StyleOf(__instance) : "";
                ModLog.Trace(
                    $"TEST action t={Time.time:0.00} {Who(__instance)} {distance:0.0}m from you: {group._name}{step}{styled}");
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(VailActor), "SetMeleeWeaponEnabled")]
        private static class HitboxSwitched
        {
            private static void Postfix(VailActor __instance, string id, bool value)
            {
                // Switching a hitbox off is never traced.
                if (!value) return;
                // While Kelvin plays a move, the game's own hitbox switches are not reported.
                if (Kelvins.Is(__instance) && MovePlayer.IsPlaying(__instance, false)) return;
                if (Near(__instance, out var distance))
                    ModLog.Trace($"TEST hitbox t={Time.time:0.00} {Who(__instance)} {distance:0.0}m from you: {id} ON");
            }
        }
    }
}
