// Stand-in for the game's animation content: the AnimationClips its controllers load when the game starts (the
// player's, Robby's and the cannibals'), as far as KelvinFights' settings name them (its own steps, the cannibal
// steps and stance, taunts, staggers, falls and ground clips it borrows, the fist it closes from a player's clip)
// and its move table names (a player's weapon swing).
// The game's art can't be had: each clip is blank (a name and a length, no curves), so sampling one leaves the pose as
// it is, but for the locomotion loops, which move the legs in a plain gait. The lengths are a plain guess per kind of
// motion (a stride cycle about a second, a fall a few seconds). Robby's own steps carry their root motion
// (averageSpeed, averageAngularSpeed): his loops at the speeds the plug-in's OwnLoopSpeeds default gives them, his
// starts and stops at half that, his turns a quarter or half turn in one clip; the cannibals' walks and run at a
// walker's and a runner's pace. A loop's strides and the place of its left foot's furthest step are those the
// plug-in's OwnLoopCycles default gives it (the cannibals' loops: one stride from the left foot's step).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sons.Ai.Vail
{
    /// <summary>The game's loaded animation clips, found by Resources.FindObjectsOfTypeAll&lt;AnimationClip&gt;.</summary>
    public static class GameClips
    {
        /// <summary>Each clip's name and length in seconds.</summary>
        static readonly (string Name, float Seconds)[] Content =
        {
            // The player's: the small rock throw, whose hand closes round the rock (KelvinFights' fist), and a katana
            // swing, whose hand grips the blade (its move table's clip row).
            ("PlayerASmallRockThrowMP", 1.2f), ("PlayerKatanaSwing", 1.0f),
            // Robby's own steps: starts, loops, stops and turns on the spot.
            ("IdleToWalkForward", 0.6f), ("WalkForward", 1.07f), ("WalkForwardToIdle", 0.7f),
            ("IdleToRunForward", 0.5f), ("RunForward", 0.73f), ("RunForwardToIdle", 0.8f),
            ("RobbyIdleToSprintForward", 0.5f), ("RobbySprintForward", 0.6f), ("RobbySprintForwardToIdle", 0.9f),
            ("RobbyIdleToWalkBack", 0.6f), ("RobbyWalkBack", 1.2f), ("RobbyWalkBackToIdle", 0.7f),
            ("WalkLeft", 1.0f), ("WalkRight", 1.0f),
            ("IdleTurnLeft", 1.0f), ("IdleTurnRight", 1.0f), ("IdleTurnAround", 1.3f),
            // The cannibals' fighting steps, run and stance.
            ("MaleCannibalWalkAggressive", 1.1f), ("MaleCannibalWalkForwardStrafe", 1.0f), ("MaleCannibalWalkBack", 1.1f),
            ("MaleCannibalWalkSideStrafeLeft", 1.0f), ("MaleCannibalWalkSideStrafeRight", 1.0f),
            ("MaleCannibalWalkForwardSideStrafeLeft", 1.0f), ("MaleCannibalWalkForwardSideStrafeRight", 1.0f),
            ("MaleCannibalWalkBackStrafeLeft", 1.0f), ("MaleCannibalWalkBackStrafeRight", 1.0f),
            ("MaleCannibalRunAggressive", 0.7f), ("idleAggressive", 2.0f),
            // Their taunts.
            ("MaleCannibalTauntA", 2.5f), ("MaleCannibalTauntC", 2.2f),
            ("MaleCannibalTauntFullBodyA", 3.0f), ("MaleCannibalTauntFullBodyB", 3.2f),
            // Their staggers: from the front, the right, the left and behind.
            ("MaleCannibalKnockbackA", 1.2f), ("MaleCannibalKnockbackB", 1.3f),
            ("MaleCannibalHitKnockBackC", 1.2f), ("MaleCannibalHitKnockbackD", 1.4f),
            ("MaleCannibalHitStaggerRightA", 1.1f), ("MaleCannibalHitStaggerSpinRightA", 1.5f),
            ("MaleCannibalHitStaggerSpinLeftA", 1.5f), ("MaleCannibalHitStaggerSpinLeftB", 1.4f),
            ("MaleCannibalHitBehindTurnA", 1.4f), ("MaleCannibalHitBehindTurnB", 1.5f),
            // Their falls, and lying hurt on the ground; the heavy cannibal's and the Fingers creature's falls.
            ("MaleCannibalHitKnockoutLeftA", 2.6f), ("MaleCannibalHitFallRight", 2.3f),
            ("MaleCannibalDeathStomachHitFallBack", 2.8f), ("MaleCannibalDeathHeadHitFallBack", 2.5f),
            ("MaleCannibalHitFallStraightFromStanding", 2.2f), ("MaleCannibalHitHeadFallBack", 2.4f),
            ("MaleCannibalInjuredOnBack", 3.0f),
            ("HeavyMaleCannibalDeathHeadHitFallOnBack", 3.0f), ("FingersHitFallDownBack", 2.6f),
        };

        /// <summary>The root motion of Robby's own steps and of the cannibals' walks and run: velocity in the body's own
        /// space (m/s, x to its right, z ahead) and turn (degrees/s, + to its right).</summary>
        static readonly Dictionary<string, (Vector3 Speed, float Turn)> RootMotion = new Dictionary<string, (Vector3, float)>
        {
            ["IdleToWalkForward"] = (new Vector3(0f, 0f, 0.77f), 0f), ["WalkForward"] = (new Vector3(0f, 0f, 1.54f), 0f),
            ["WalkForwardToIdle"] = (new Vector3(0f, 0f, 0.77f), 0f),
            ["IdleToRunForward"] = (new Vector3(0f, 0f, 1.12f), 0f), ["RunForward"] = (new Vector3(0f, 0f, 2.24f), 0f),
            ["RunForwardToIdle"] = (new Vector3(0f, 0f, 1.12f), 0f),
            ["RobbyIdleToSprintForward"] = (new Vector3(0f, 0f, 3.0f), 0f), ["RobbySprintForward"] = (new Vector3(0f, 0f, 5.99f), 0f),
            ["RobbySprintForwardToIdle"] = (new Vector3(0f, 0f, 3.0f), 0f),
            ["RobbyIdleToWalkBack"] = (new Vector3(0f, 0f, -0.53f), 0f), ["RobbyWalkBack"] = (new Vector3(0f, 0f, -1.06f), 0f),
            ["RobbyWalkBackToIdle"] = (new Vector3(0f, 0f, -0.53f), 0f),
            ["WalkLeft"] = (new Vector3(-1.27f, 0f, 0f), 0f), ["WalkRight"] = (new Vector3(1.47f, 0f, 0f), 0f),
            ["IdleTurnLeft"] = (Vector3.zero, -90f), ["IdleTurnRight"] = (Vector3.zero, 90f), ["IdleTurnAround"] = (Vector3.zero, 180f / 1.3f),
            ["MaleCannibalWalkAggressive"] = (new Vector3(0f, 0f, 1.3f), 0f), ["MaleCannibalWalkForwardStrafe"] = (new Vector3(0f, 0f, 1.1f), 0f),
            ["MaleCannibalWalkBack"] = (new Vector3(0f, 0f, -1.0f), 0f),
            ["MaleCannibalWalkSideStrafeLeft"] = (new Vector3(-1.0f, 0f, 0f), 0f), ["MaleCannibalWalkSideStrafeRight"] = (new Vector3(1.0f, 0f, 0f), 0f),
            ["MaleCannibalWalkForwardSideStrafeLeft"] = (new Vector3(-0.75f, 0f, 0.75f), 0f), ["MaleCannibalWalkForwardSideStrafeRight"] = (new Vector3(0.75f, 0f, 0.75f), 0f),
            ["MaleCannibalWalkBackStrafeLeft"] = (new Vector3(-0.7f, 0f, -0.7f), 0f), ["MaleCannibalWalkBackStrafeRight"] = (new Vector3(0.7f, 0f, -0.7f), 0f),
            ["MaleCannibalRunAggressive"] = (new Vector3(0f, 0f, 3.5f), 0f),
        };

        /// <summary>The locomotion loops: how many strides each holds, the share of the clip where its left foot is
        /// furthest forward, and whose bones its curves name (Robby's or the cannibals').</summary>
        static readonly Dictionary<string, (int Strides, float Lead, bool Robby)> Loops = new Dictionary<string, (int, float, bool)>
        {
            ["WalkForward"] = (1, 0.95f, true), ["RunForward"] = (1, 0.40f, true), ["RobbySprintForward"] = (2, 0.20f, true),
            ["RobbyWalkBack"] = (2, 0.56f, true), ["WalkLeft"] = (1, 0f, true), ["WalkRight"] = (1, 0.96f, true),
            ["MaleCannibalWalkAggressive"] = (1, 0f, false), ["MaleCannibalWalkForwardStrafe"] = (1, 0f, false),
            ["MaleCannibalWalkBack"] = (1, 0f, false), ["MaleCannibalWalkSideStrafeLeft"] = (1, 0f, false),
            ["MaleCannibalWalkSideStrafeRight"] = (1, 0f, false), ["MaleCannibalWalkForwardSideStrafeLeft"] = (1, 0f, false),
            ["MaleCannibalWalkForwardSideStrafeRight"] = (1, 0f, false), ["MaleCannibalWalkBackStrafeLeft"] = (1, 0f, false),
            ["MaleCannibalWalkBackStrafeRight"] = (1, 0f, false), ["MaleCannibalRunAggressive"] = (1, 0f, false),
        };

        // A stepping foot is lifted this high, and a planted one gets at most this far ahead of or behind its hip.
        const float Lift = 0.12f, FurthestStep = 0.4f;

        static readonly List<AnimationClip> Loaded = new List<AnimationClip>();

        /// <summary>Loads the clips, as the game does at its start; a second call finds them loaded.</summary>
        public static void Load()
        {
            if (Loaded.Count > 0) return;
            foreach (var (name, seconds) in Content)
            {
                RootMotion.TryGetValue(name, out var root);
                var clip = new AnimationClip { name = name, length = seconds, averageSpeed = root.Speed, averageAngularSpeed = root.Turn };
                if (Loops.TryGetValue(name, out var loop)) Gait(clip, loop.Strides, loop.Lead, Skeleton.Legs(loop.Robby));
                Loaded.Add(clip);
            }
        }

        /// <summary>Gives a loop the curves of a plain gait at its own speed and length: each foot is planted in turn
        /// (half of each stride, less in a stride too long for that: a run's flight), going back under the body at the
        /// clip's speed while the other is lifted forward; the hips travel with the clip, as low as its steps need.</summary>
        static void Gait(AnimationClip clip, int strides, float lead, (string Path, Vector3 Local)[] legs)
        {
            // The figure, from the skeleton the curves name: hips height, hip joints down from the hips, thigh, shin,
            // and the ankle's height over the ground when he stands.
            float hipsHeight = legs[0].Local.y, hipDown = -legs[1].Local.y, thighLength = -legs[2].Local.y, shinLength = -legs[3].Local.y;
            float ankleHeight = hipsHeight - hipDown - thighLength - shinLength;
            Vector3 speed = clip.averageSpeed, way = speed.normalized;
            float stride = speed.magnitude * clip.length / strides, planted = Mathf.Min(0.5f, 2f * FurthestStep / stride);
            float step = 0.5f * planted * stride, reach = 0.97f * (thighLength + shinLength);
            float hips = Mathf.Min(hipsHeight, ankleHeight + hipDown + Mathf.Sqrt(reach * reach - step * step));
            clip.SetCurve(legs[0].Path, t => (new Vector3(0f, hips, 0f) + speed * t, Quaternion.identity));
            for (int side = 0; side < 2; side++)
            {
                float late = 0.5f * side;
                var (upperLeg, lowerLeg, foot) = (legs[1 + 3 * side], legs[2 + 3 * side], legs[3 + 3 * side]);
                // The leg's turns at time t, thigh, shin and foot, reaching its foot where its place in the stride
                // (0: the step lands) puts it; the knee bends forward and the foot stays level.
                (Quaternion Thigh, Quaternion Shin, Quaternion Foot) Leg(float t)
                {
                    float phase = (t / clip.length - lead) * strides - late;
                    phase -= MathF.Floor(phase);
                    float swing = MathF.PI * (phase - planted) / (1f - planted);
                    float along = phase < planted ? step - stride * phase : -step * MathF.Cos(swing);
                    Vector3 reachTo = way * along + new Vector3(0f, ankleHeight + hipDown - hips + (phase < planted ? 0f : Lift * MathF.Sin(swing)), 0f);
                    float length = Mathf.Min(reachTo.magnitude, 0.999f * (thighLength + shinLength));
                    Vector3 toward = reachTo.normalized, knee = (Vector3.forward - toward * Vector3.Dot(Vector3.forward, toward)).normalized;
                    float cos = Mathf.Clamp((thighLength * thighLength + length * length - shinLength * shinLength) / (2f * thighLength * length), -1f, 1f);
                    Vector3 thigh = toward * cos + knee * Mathf.Sqrt(1f - cos * cos);
                    Quaternion upper = Quaternion.FromToRotation(Vector3.down, thigh);
                    Quaternion lower = Quaternion.FromToRotation(Vector3.down, toward * length - thigh * thighLength);
                    return (upper, Quaternion.Inverse(upper) * lower, Quaternion.Inverse(lower));
                }
                clip.SetCurve(upperLeg.Path, t => (upperLeg.Local, Leg(t).Thigh));
                clip.SetCurve(lowerLeg.Path, t => (lowerLeg.Local, Leg(t).Shin));
                clip.SetCurve(foot.Path, t => (foot.Local, Leg(t).Foot));
            }
        }
    }
}
