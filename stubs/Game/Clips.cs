// Stand-in for the game's animation content: the AnimationClips its controllers load when the game starts (the
// player's, Robby's and the cannibals'), as far as KelvinFights' settings name them (its own steps, the cannibal
// steps and stance, taunts, staggers, falls and ground clips it borrows, the fist it closes from a player's clip)
// and its move table names (a player's weapon swing).
// The game's art can't be had: each clip is blank (a name and a length, no curves), so sampling one leaves the pose as
// it is. The lengths are a plain guess per kind of motion (a stride cycle about a second, a fall a few seconds).
// Robby's own steps carry their root motion (averageSpeed, averageAngularSpeed): his loops at the speeds the plug-in's
// OwnLoopSpeeds default gives them, his starts and stops at half that, his turns a quarter or half turn in one clip.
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

        /// <summary>The root motion of Robby's own steps: velocity in his own space (m/s, x to his right, z ahead) and
        /// turn (degrees/s, + to his right).</summary>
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
        };

        static readonly List<AnimationClip> Loaded = new List<AnimationClip>();

        /// <summary>Loads the clips, as the game does at its start; a second call finds them loaded.</summary>
        public static void Load()
        {
            if (Loaded.Count > 0) return;
            foreach (var (name, seconds) in Content)
            {
                RootMotion.TryGetValue(name, out var root);
                Loaded.Add(new AnimationClip { name = name, length = seconds, averageSpeed = root.Speed, averageAngularSpeed = root.Turn });
            }
        }
    }
}
