using System.Collections.Generic;
using Sons.Ai.Vail;
using UnityEngine;
using BelneTro.SotfCommon;
using KelvinFights.Logic;
using static KelvinFights.Plugin;

namespace KelvinFights;

/// <summary>
///     The enemy's chest tipped back after a parried blow: the engine recoils an actor only from a real
///     saber strike (HandleRigidbodyHit filters by layer and verifies the flesh collider it finds), so a parried hand
///     writes the same NPCRagdoll.OnHit it writes for a real strike — to the flesh, without lifting the feet — and we
///     add a brace-and-recover envelope through the spine (<see cref="Exchange.TiltAt" />).
/// </summary>
internal static class ShoveTilt
{
    private sealed class Tip
    {
        public VailActor Enemy = null!;
        public Transform Chest = null!;
        public Vector3 Away;
        public float Degrees;
        public float Start;
        public float Seconds;
    }

    private static readonly List<Tip> Now = new();

    /// <summary>Tip <paramref name="enemy" /> away from <paramref name="away" /> for <paramref name="seconds" /> (LateUpdate, after Sons' animation update).</summary>
    internal static void Start(VailActor enemy, Vector3 away, float degrees, float seconds)
    {
        // Zero degrees or a non-positive duration adds nothing.
        if (enemy == null || degrees == 0 || seconds <= 0) return;

        Transform chest = StrikeAim.ChestOf(enemy);
        if (chest == null)
        {
            // a kind without an AimBones chest skips the tilt (logged once per kind)
            ModLog.Once($"tilt {enemy.TypeId}",
                $"{enemy.TypeId} has no chest bone (AimBones): a parried blow pushes it back without tipping it (logged once per kind)",
                BepInEx.Logging.LogLevel.Info);
            return;
        }

        // One tip per enemy: a new parried blow restarts it, and destroyed enemies are pruned here
        // too.
        Now.RemoveAll(t => t.Enemy == null || t.Enemy.Pointer == enemy.Pointer);
        Now.Add(new Tip
        {
            Enemy = enemy, Chest = chest, Away = away, Degrees = degrees, Start = Time.time, Seconds = seconds
        });
    }

    internal static void Apply()
    {
        if (Now.Count == 0) return;
        float now = Time.time;
        // Runs backward so RemoveAt does not skip the next tip.
        for (int i = Now.Count - 1; i >= 0; i--)
        {
            Tip t = Now[i];
            float angle = Exchange.TiltAt(now - t.Start, t.Seconds, t.Degrees);
            if (t.Enemy == null || t.Chest == null || now - t.Start >= t.Seconds)
            {
                Now.RemoveAt(i);
                continue;
            }

            // A horizontal axis across away. For away along +z it is +x, and a positive angle
            // leans the chest's top toward away.
            Vector3 axis = Vector3.Cross(Vector3.up, t.Away);
            // A world-space turn applied on top of whatever rotation the chest has at this point.
            t.Chest.rotation = Quaternion.AngleAxis(angle, axis) * t.Chest.rotation;
        }
    }
}
