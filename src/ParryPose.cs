using System;
using System.Collections.Generic;
using HarmonyLib;
using Sons.Ai.Vail;
using UnityEngine;
using BelneTro.SotfCommon;
using KelvinFights.Logic;
using static KelvinFights.Plugin;

namespace KelvinFights;

/// <summary>
///     The pose of a struck limb, measured for each enemy: its home clip does not move the limb back, so the
///     faster the attacker swung the more the difference showed — a flail hung in the Kelvin's arm. Late in its swell a
///     meeting blends the limb from where the clip holds it to the same joints brought in line with the enemy's front
///     (orientations follow bend with a gain in between, <see cref="StrikeAim.TwoBone" />).
/// </summary>
internal static class ParryPose
{
    private sealed class Meeting
    {
        public VailActor Kelvin = null!;
        public VailActor Enemy = null!;
        public ParryLimb Limb;
        public float Start;
        public float Until;
    }

    // which three bones pose each parry limb: its top joint, its lower joint, and the hand or foot it meets with
    private static readonly string[][] LimbBones =
    {
        new[] { "LeftArm", "LeftForeArm", "LeftHand" },
        new[] { "RightArm", "RightForeArm", "RightHand" },
        new[] { "LeftUpLeg", "LeftLeg", "LeftFoot" },
        new[] { "RightUpLeg", "RightLeg", "RightFoot" },
        new[] { "RightArm", "RightForeArm", "RightHand" } // the finisher stabs with the right arm up
    };

    private static readonly List<Meeting> Now = new();
    /// <summary>
    /// Built on the first Apply that has a meeting and then kept, so bone names are looked up once.
    /// </summary>
    private static int[][] _index; // LimbBones as indices into each pose file's bone table (-1 if absent there)
    private const float FadeSeconds = 0.08f;

    /// <summary>Meet <paramref name="enemy" /> shoulder to shoulder at the swell (called from the driver's parry move).</summary>
    internal static void Meet(VailActor kelvin, VailActor enemy, ParryLimb limb, float until)
    {
        if (kelvin == null || enemy == null || ParryPoseWeight.Value <= 0f) return;

        // One meeting per Kelvin: a new parry replaces the old one, and destroyed Kelvins are
        // dropped along the way.
        Now.RemoveAll(m => m.Kelvin == null || m.Kelvin.Pointer == kelvin.Pointer);
        // At least 0.16 s, twice FadeSeconds, so the fade-in and the fade-out can meet at full
        // weight.
        Now.Add(new Meeting
        {
            Kelvin = kelvin, Enemy = enemy, Limb = limb, Start = Time.time, Until = Math.Max(until, Time.time + 0.16f)
        });
    }

    /// <summary>Pose the accepted limbs, after the clips pave and before LateUpdate aims the spine (CostMeter.Part.Fight count).</summary>
    internal static void Apply()
    {
        if (Now.Count == 0) return;
        if (_index == null)
        {
            _index = new int[LimbBones.Length][];
            for (int i = 0; i < LimbBones.Length; i++)
            {
                _index[i] = new int[3];
                for (int b = 0; b < 3; b++)
                {
                    _index[i][b] = MovePlayer.Bone(LimbBones[i][b]);
                    if (_index[i][b] < 0)
                        ModLog.Once("parry bone " + LimbBones[i][b],
                            $"Parry pose: no {LimbBones[i][b]} bone in the pose file: that parry keeps its clip as recorded (logged once)",
                            BepInEx.Logging.LogLevel.Info);
                }
            }
        }

        float now = Time.time;
        // Runs backward so RemoveAt does not skip the next meeting.
        for (int i = Now.Count - 1; i >= 0; i--)
        {
            Meeting m = Now[i];
            if (m.Kelvin == null || m.Enemy == null || now >= m.Until)
            {
                Now.RemoveAt(i);
                continue;
            }

            Transform[] bones = LiveBody.BonesOf(m.Kelvin);
            int[] limb = _index[(int)m.Limb];
            // A limb missing any of its bones, in the pose file or on the body, keeps its clip
            // pose.
            if (bones == null || limb[0] < 0 || limb[1] < 0 || limb[2] < 0 || limb[2] >= bones.Length ||
                bones[limb[0]] == null || bones[limb[1]] == null || bones[limb[2]] == null)
                continue;
            // the weight follows the blend's envelope, so the limb releases where the clip takes over (the limb twitched otherwise)
            float weight = Plugin.ParryPoseWeight.Value *
                           Math.Min(1f, Math.Min((now - m.Start) / FadeSeconds, (m.Until - now) / FadeSeconds));
            // For example, a weight setting of 1 at 0.04 s after Start and 0.5 s before Until
            // gives min(1, 0.5, 6.25) = 0.5.
            StrikeAim.TwoBone(bones[limb[0]], bones[limb[1]], bones[limb[2]], Point(m), weight);
        }
    }

    /// <summary>Where the meeting limb should reach, across the attacker's path.</summary>
    private static Vector3 Point(Meeting m)
    {
        Vector3 kelvin = m.Kelvin.transform.position;
        Vector3 toward = m.Enemy.transform.position - kelvin;
        // Flattened so an enemy above or below still gets a level reach.
        toward.y = 0;
        // When they are less than 1 cm apart horizontally the direction cannot be normalized
        // reliably, so the Kelvin's facing is used instead.
        toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : m.Kelvin.transform.forward;
        // In Unity's left-handed axes this points to the Kelvin's right of toward, so left limbs
        // subtract it.
        Vector3 side = Vector3.Cross(Vector3.up, toward);
        switch (m.Limb)
        {
            case ParryLimb.LeftForearm: return kelvin + toward * 0.35f - side * 0.2f + Vector3.up * 1.55f;
            case ParryLimb.RightForearm: return kelvin + toward * 0.35f + side * 0.2f + Vector3.up * 1.55f;
            case ParryLimb.LeftShin: return kelvin + toward * 0.3f - side * 0.12f + Vector3.up * 0.45f;
            case ParryLimb.RightShin: return kelvin + toward * 0.3f + side * 0.12f + Vector3.up * 0.45f;
            // The finisher and any other limb reach higher and straight ahead.
            default: return kelvin + toward * 0.45f + Vector3.up * 1.6f;
        }
    }

    /// <summary>The fight is over (creature return).</summary>
    internal static void Forget(VailActor kelvin) =>
        Now.RemoveAll(m => m.Kelvin == null || m.Kelvin.Pointer == kelvin.Pointer);
}
