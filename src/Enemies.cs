using System.Collections.Generic;
using HarmonyLib;
using Sons.Ai.Vail;

namespace KelvinFights;

/// <summary>
///     Hostiles that have come to life: Harmony reports each actor as it starts; we register whatever is
///     not a Kelvin, and Kelvins are handed to <see cref="Kelvins.Seen" />. The list drops what has gone on its own
///     notice (<see cref="Clean" />): Sons destroys an actor without telling anyone. <see cref="All" /> hands out the
///     working set.
/// </summary>
internal static class Enemies
{
    private static readonly List<VailActor> Started = new();

    /// <summary>
    /// Unity's null check is also true for a destroyed actor whose wrapper still exists.
    /// </summary>
    private static readonly System.Predicate<VailActor> Gone = a => a == null;

    internal static int Clean() => Started.RemoveAll(Gone);

    /// <summary>
    /// This is the list itself, not a copy, so Clean it before walking it.
    /// </summary>
    internal static List<VailActor> All() => Started;

    [HarmonyPatch(typeof(VailActor), "Start")]
    private static class OnStart
    {
        private static void Postfix(VailActor __instance)
        {
            if (__instance == null) return;
            // a creature joining the living world reopens the recitals' window (MovePlayer)
            if (MovePlayer.SeenKinds.Add(__instance.TypeId)) MovePlayer.NewContent = true;
            // Kelvins never enter Started.
            if (!Kelvins.Is(__instance))
                Started.Add(__instance);
            else
                Kelvins.Seen(__instance);
        }
    }
}
