using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using UnityEngine;

namespace KelvinFights;

/// <summary>
/// What Kelvin does with a fight once started: his knockdown is taken from the fight's
/// enemy, his head keeps looking at his enemy, the bodies are held out of each other,
/// each push is checked against what is behind and kept on the ground, and he is steered
/// toward his enemy until he has him in reach.
/// </summary>
public partial class FightDriver : MonoBehaviour
{
    // The game's knockdown and footing taken from the enemy: the lighter of the two amounts, the heavier stagger, the longer push and the lower reaction floor. At the fight's start only, so the footing does not change while Kelvin swings.
    private static void KnockLikeEnemy(VailActor kelvin, VailActor enemy)
    {
        var copy = Plugin.KnockdownLikeOthers.Value;
        var light = LiveBody.LightReplacesGame(kelvin);
        if (!copy && !light) { return; }
        // Once his own footing is stored, a second call leaves it alone, so OwnKnock keeps his
        // real values and never an enemy copy.
        if (OwnKnock.ContainsKey(kelvin.Pointer)) { return; }
        try
        {
            var kelvinKnock = ReadKnock(kelvin);
            if (!copy)
            {
                OwnKnock[kelvin.Pointer] = kelvinKnock;
                // A second read gives the gate its own reading to raise, so the reading stored in
                // OwnKnock stays his own.
                var gated = ReadKnock(kelvin);
                LightGate(kelvin, gated);
                WriteKnock(kelvin, gated);
                return;
            }
            var enemyKnock = ReadKnock(enemy);
            enemyKnock.Amount = Math.Min(kelvinKnock.Amount, enemyKnock.Amount);
            enemyKnock.StaggerPerHit = Math.Max(kelvinKnock.StaggerPerHit, enemyKnock.StaggerPerHit);
            // Push distance and time are taken together, so a longer push keeps its own duration.
            if (kelvinKnock.Distance > enemyKnock.Distance)
            {
                enemyKnock.Distance = kelvinKnock.Distance;
                enemyKnock.Time = kelvinKnock.Time;
            }
            enemyKnock.MinReact = Math.Min(kelvinKnock.MinReact, enemyKnock.MinReact);
            // Knockdown is on if either of them has it on.
            enemyKnock.Enabled |= kelvinKnock.Enabled;
            if (light) LightGate(kelvin, enemyKnock);
            // His own values are stored before the copy is written, so RestoreKnock can put them
            // back.
            OwnKnock[kelvin.Pointer] = kelvinKnock;
            WriteKnock(kelvin, enemyKnock);
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} takes {ActionLog.Who(enemy)}'s footing: his {Say(kelvinKnock)} -> {Say(enemyKnock)}");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"{ActionLog.Who(kelvin)}: footing not copied, his own is kept: {e.Message}");
        }
    }

    // Blows below the gate are his own reactions: the game's hit reaction floor is raised to it.
    private static void LightGate(VailActor kelvin, Knock k)
    {
        // e.g. a weight of 20 with a damage taken multiplier of 0.5 gives a gate of 10.
        var gate = Plugin.LightBlowBelowWeight.Value * Plugin.DamageTakenMultiplier.Value;
        // The gate only raises the game's floor and never lowers it.
        if (gate <= k.MinReact) { return; }
        if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)}: blows lighter than {gate:0.##} are his own reactions in this fight (the game's hit reaction from {k.MinReact:0.##} -> {gate:0.##})");
        k.MinReact = gate;
    }

    private static void RestoreKnock(VailActor kelvin)
    {
        if (kelvin == null || !OwnKnock.TryGetValue(kelvin.Pointer, out var own)) { return; }
        // The entry is dropped before the write, so a failed restore only logs and is not tried
        // again.
        OwnKnock.Remove(kelvin.Pointer);
        try
        {
            WriteKnock(kelvin, own);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"{ActionLog.Who(kelvin)}: his own footing not restored: {e.Message}");
        }
    }

    // His head follows his enemy through the game's own look-at, set once per enemy.
    private static void LookAt(VailActor kelvin, Fighter f, VailActor enemy)
    {
        if (f.LookedAt == enemy.Pointer) { return; }
        // The enemy is marked before the try, so a missing look-at, a missing stimulus or an
        // exception is not retried every frame for that enemy.
        f.LookedAt = enemy.Pointer;
        try
        {
            var look = kelvin._lookAt;
            var stimuli = enemy._actorStimuli;
            if (look == null || stimuli == null)
            {
                Plugin.Logger.LogWarning($"{ActionLog.Who(kelvin)}: head look not set ({(look == null ? "no look-at" : "enemy without stimulus")})");
                return;
            }
            look.SetTargetStimuli(stimuli);
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} looks at {ActionLog.Who(enemy)} (the game's look target {(look._targetStimuli != null && look._targetStimuli.Pointer == stimuli.Pointer ? "taken" : "NOT taken")})");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"{ActionLog.Who(kelvin)}: head look not set: {e.Message}");
        }
    }

    // Per enemy readings are dropped once the enemy is gone.
    private static void ForgetGoneEnemies()
    {
        LiveEnemies.Clear();
        // The live set is rebuilt from the current enemies on every call.
        foreach (var enemy in Enemies.All()) LiveEnemies.Add(enemy.Pointer);
        Prune(HalfWidths);
        Prune(Radii);
        Prune(LastBlowAt);
        Prune(SwingLimb);
    }

    private static void Prune<T>(Dictionary<IntPtr, T> byEnemy)
    {
        // Gone keys are gathered first, because removing from a dictionary while enumerating its
        // keys throws.
        GoneKeys.Clear();
        foreach (var key in byEnemy.Keys)
        {
            if (!LiveEnemies.Contains(key)) GoneKeys.Add(key);
        }
        foreach (var key in GoneKeys) byEnemy.Remove(key);
    }

    // How much wider the enemy's body is than Kelvin's: from the game's radii, else from the renderer bounds against the reference girth.
    internal static float Girth(VailActor kelvin, VailActor enemy)
    {
        if (kelvin == null || enemy == null) { return 0f; }
        var enemyRadius = Radius(enemy);
        var kelvinRadius = Radius(kelvin);
        // Both radii known: enemy 0.9 and Kelvin 0.4 give 0.5. A negative difference gives 0.
        if (enemyRadius > 0f && kelvinRadius > 0f) return Math.Max(0f, enemyRadius - kelvinRadius);
        return Math.Max(0f, HalfWidth(enemy) - Plugin.GirthReferenceMeters.Value);
    }

    // The distance the two bodies keep between their centres.
    internal static float BodiesApart(VailActor kelvin, VailActor other)
    {
        var mine = Radius(kelvin);
        var theirs = Radius(other);
        var reference = Plugin.GirthReferenceMeters.Value;
        // A radius of zero or less counts as the reference girth, e.g. 0.4 plus a reference of 0.5
        // gives 0.9.
        return (mine > 0f ? mine : reference) + (theirs > 0f ? theirs : reference);
    }

    // The other body is put back out of Kelvin's; where that is refused, Kelvin's own move stops instead.
    private static void HoldOut(VailActor kelvin, VailActor other)
    {
        if (other == null || other.Pointer == kelvin.Pointer || other.IsDead()) { return; }
        var mine = kelvin.transform.position;
        var theirs = other.transform.position;
        var apart = new Vector3(mine.x - theirs.x, 0f, mine.z - theirs.z);
        var distance = apart.magnitude;
        var wanted = BodiesApart(kelvin, other);
        if (distance >= wanted) { return; }
        // Near-coincident centres have no direction, so Kelvin's backward is used.
        var away = distance > 0.001f ? apart / distance : -kelvin.transform.forward;
        GesturePilot.Separate(distance, wanted, away.x, away.z, out var dx, out var dz);
        var push = new Vector3(dx, 0f, dz);
        if (Refused(other, theirs, push))
        {
            // When the other body cannot be moved, Kelvin's playing move is stopped instead, so he
            // does not walk into it.
            if (MovePlayer.IsPlaying(kelvin, false)) MovePlayer.Stop(kelvin);
            return;
        }
        var to = theirs + push;
        // The moved body is set onto the ground under its new spot.
        to.y = GroundUnder(to, other, kelvin);
        other.SetPositionAndRotation(to, other.transform.rotation, false);
        if (ModLog.Full && ModLog.Changed(kelvin.GetInstanceID(), "holds apart", other.GetInstanceID()))
            ModLog.Trace($"{ActionLog.Who(kelvin)} holds {ActionLog.Who(other)} out of his body: put back {wanted - distance:0.00} m to {wanted:0.00} m (the game's radii; written again for another body)");
    }

    // Whether a step to next would push the enemy into something behind him.
    internal static bool BlockedBehind(VailActor kelvin, VailActor enemy, Vector3 next)
    {
        if (enemy == null || enemy.IsDead()) { return false; }
        var at = enemy.transform.position;
        var apart = new Vector3(next.x - at.x, 0f, next.z - at.z);
        var distance = apart.magnitude;
        var wanted = BodiesApart(kelvin, enemy);
        // With no shortfall, or with centres too close to give a direction, nothing counts as
        // blocked.
        if (distance >= wanted || distance < 0.001f) { return false; }
        // The enemy would be pushed directly away from next by the shortfall, e.g. wanted 1.0 at
        // 0.6 gives 0.4 m.
        return Refused(enemy, at, -apart / distance * (wanted - distance));
    }

    // The game's push-apart radius, read once per body.
    private static float Radius(VailActor actor)
    {
        // Any reading is cached, including zero or a failed read, so a missing radius is not read
        // again.
        if (Radii.TryGetValue(actor.Pointer, out var radius)) return radius;
        try
        {
            radius = actor._pushApartRadius;
        }
        catch (Exception e)
        {
            radius = 0f;
            Plugin.Logger.LogWarning($"{ActionLog.Who(actor)}: the game's push-apart radius not read ({e.Message}): its renderer bounds give its width");
        }
        if (radius <= 0f)
            ModLog.Once("no radius " + actor.ClassId, $"{ActionLog.Who(actor)}: no push-apart radius from the game ({radius:0.00}): its renderer bounds give its width (logged once per kind)", LogLevel.Warning);
        Radii[actor.Pointer] = radius;
        if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(actor)}: body radius {radius:0.00} m (the game's push-apart radius)");
        return radius;
    }

    // The body's half-width from its skinned renderers; a failed reading is kept as a negative retry time and read again a second later.
    private static float HalfWidth(VailActor actor)
    {
        // A positive entry is a good reading. A negative one is a failure whose retry time is its
        // negation, e.g. failing at 30 s stores -31, so 0 is returned until 31 s.
        if (HalfWidths.TryGetValue(actor.Pointer, out var half) && (half > 0f || Time.time < -half))
            return Math.Max(0f, half);
        half = 0f;
        try
        {
            var at = actor.transform.position;
            foreach (var skin in actor.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (skin == null || !skin.enabled) continue;
                var bounds = skin.bounds;
                // The widest reach from the actor's position along x or z, over enabled skinned
                // renderers only.
                half = Math.Max(half, Math.Max(Math.Max(Math.Abs(bounds.max.x - at.x), Math.Abs(bounds.min.x - at.x)), Math.Max(Math.Abs(bounds.max.z - at.z), Math.Abs(bounds.min.z - at.z))));
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"{ActionLog.Who(actor)}: girth not read ({e.Message}), taken as Kelvin's");
        }
        HalfWidths[actor.Pointer] = half > 0f ? half : -(Time.time + 1f);
        if (half > 0f && ModLog.Full) ModLog.Trace($"{ActionLog.Who(actor)}: half-width {half:0.00} m (renderer bounds)");
        return half;
    }

    // Whether the game's run gets him anywhere: after enough checks without headway he gives the fight up for a while.
    private static void CheckHeadway(VailActor kelvin, Fighter f, float distance, float now, bool restart)
    {
        var at = kelvin.transform.position;
        if (restart || f.ProgressCheckAt <= 0f)
        {
            f.ProgressFrom = distance;
            f.ProgressPos = at;
            f.ProgressCheckAt = now + Plugin.StuckSeconds.Value;
            return;
        }
        if (now < f.ProgressCheckAt) { return; }
        // Headway is flat ground covered since the last check, not the change in distance.
        // ProgressFrom is only logged.
        var moved = at - f.ProgressPos;
        moved.y = 0f;
        f.ProgressPos = at;
        var stalled = FightPlan.Stalled(moved.magnitude, Plugin.StuckMinProgressMeters.Value);
        // A check with headway resets the count, so only consecutive stalls lead to giving up.
        f.StalledChecks = stalled ? f.StalledChecks + 1 : 0;
        if (stalled && ModLog.Full)
            ModLog.Trace($"{ActionLog.Who(kelvin)}: the game's run made no headway ({f.ProgressFrom:0.0} -> {distance:0.0} m; " + $"its path {(kelvin.HasPath ? "on" : "none")}, following {(kelvin.IsFollowingTarget ? "yes" : "no")}): check {f.StalledChecks} of {Plugin.GiveUpChecks.Value}");
        // A GiveUpChecks of zero or less means he never gives up.
        if (f.StalledChecks >= Plugin.GiveUpChecks.Value && Plugin.GiveUpChecks.Value > 0)
        {
            f.StalledChecks = 0;
            f.PauseUntil = now + Plugin.GiveUpSeconds.Value;
            Disengage(kelvin, $"no headway toward his enemy for {Plugin.GiveUpChecks.Value} checks, back to his own behaviours for {Plugin.GiveUpSeconds.Value:0} s");
            return;
        }
        f.ProgressFrom = distance;
        f.ProgressCheckAt = now + Plugin.StuckSeconds.Value;
    }

    internal static bool HeldByGame(VailActor kelvin)
        => kelvin != null && Fighters.TryGetValue(kelvin.Pointer, out var f) && f.Held;

    // Kelvin steps back from his enemy when he stands closer than the spacing wants, easing in and out of the step.
    private static void KeepApart(VailActor kelvin, VailActor enemy, Fighter f, float dt)
    {
        var stop = Plugin.LungeStopMeters.Value;
        var at = kelvin.transform.position;
        if (f.Held || MovePlayer.IsPlaying(kelvin, false) || stop <= 0f)
        {
            f.ApartSpeed = 0f;
            return;
        }
        var push = Vector3.zero;
        var keep = Logic.Spacing.Wanted((Logic.SpacingState)(Attacking(f) ? 1 : 0), Logic.KelvinMind.Keep(f.Goal, StyleKeep(f), f.BandNear, Plugin.HoldRangeMeters.Value, stop), stop, Plugin.EnemyReachMeters.Value);
        // The enemy's extra girth widens the spacing, so a wider enemy is kept further off.
        if (enemy != null) push += Away(at, enemy.transform.position, keep + Girth(kelvin, enemy), 1f);
        var overlap = push.magnitude;
        if (!Logic.Spacing.StepsBack(f.ApartSpeed > 0f, overlap, Plugin.BackOffStartMeters.Value))
        {
            f.ApartSpeed = 0f;
            return;
        }
        var speed = Plugin.BackOffMetersPerSecond.Value;
        f.ApartSpeed = Logic.Gait.Speed(f.ApartSpeed, speed, speed, overlap, Plugin.StartSeconds.Value, Plugin.StopSeconds.Value, dt);
        // The step is capped by both the overlap and speed times dt, e.g. overlap 0.5, 2 m/s and
        // dt 0.02 give 0.04 m.
        push *= Math.Min(overlap, f.ApartSpeed * dt) / overlap;
        if (Refused(kelvin, at, push))
        {
            // The speed is reset, so the next step eases in from zero.
            f.ApartSpeed = 0f;
            return;
        }
        var next = at + push;
        next.y = GroundUnder(next, kelvin, enemy);
        MoveBody(kelvin, next, kelvin.transform.rotation, kelvin.transform.rotation, dt, "keep apart");
    }

    // Walking in, or a strike (the acts up to 5) or a closing step still to land.
    private static bool Attacking(Fighter f)
    {
        if (f.WalkingIn) return true;
        if (f.Doing == null) return false;
        var act = f.Doing.Thought.Act;
        // The uint cast keeps negative acts out. An act still counts until it has struck, or while
        // combo hits are left.
        return ((uint)act <= (uint)Logic.Act.JumpAttack || act == Logic.Act.MoveCloser) && (!f.Struck || f.ComboLeft > 0);
    }

    // The flat push that takes pos out to min from from, scaled by share.
    private static Vector3 Away(Vector3 pos, Vector3 from, float min, float share)
    {
        var apart = pos - from;
        apart.y = 0f;
        // Squares are compared, so no root is taken when he is far enough.
        if (apart.sqrMagnitude >= min * min) return Vector3.zero;
        var distance = apart.magnitude;
        // Near-coincident positions have no direction, so a fixed back push is used.
        return (distance < 0.01f ? Vector3.back : apart / distance) * (FightPlan.Overlap(distance, min) * share);
    }

    private static void MoveBody(VailActor kelvin, Vector3 next, Quaternion rot, Quaternion look, float dt, string why, int corner = -1)
    {
        // OwnSteps gets the move first. Only when it declines is the position set directly.
        if (OwnSteps.Take(kelvin, next, rot, look, dt, why, corner)) { return; }
        kelvin.SetPositionAndRotation(next, rot, false);
    }

    // A push into a wall, another body or over a ledge is refused.
    internal static bool Refused(VailActor kelvin, Vector3 pos, Vector3 move)
    {
        var blocker = WayRefused(kelvin, pos, move);
        // DodgeRefused is called on every check, including when nothing is in the way.
        DodgeRefused(kelvin, blocker);
        if (blocker != null && ModLog.Changed(kelvin.GetInstanceID(), "push refused", blocker.GetHashCode()) && ModLog.Full)
            ModLog.Trace(ActionLog.Who(kelvin) + ": push toward " + (blocker == "a ledge" ? "a ledge" : "behind him blocked by " + blocker) + ": he stays (written again for another obstacle)");
        return blocker != null;
    }

    // Each engaged Kelvin per frame: fear cleared, kept apart, then one of wander, side step, flank, walk in, run or turn to face in reach.
    private static void Steer(float dt)
    {
        foreach (var f in Fighters.Values)
        {
            var kelvin = f.Kelvin;
            var enemy = f.Enemy;
            if (kelvin == null || enemy == null || !EngagedNow.Contains(kelvin.Pointer)) continue;
            ClearFear(kelvin);
            // Only consecutive steered frames are compared. A jump counts past twice the run
            // distance for the frame, e.g. 5 m/s at dt 0.02 gives over 0.2 m, and under 20 m. It
            // is logged at most once a second.
            if (ModLog.Full && dt > 0f && f.LastSteerFrame == Time.frameCount - 1)
            {
                var jump = kelvin.transform.position - f.LastSteerPos;
                jump.y = 0f;
                if (jump.magnitude > 2f * Plugin.RunMetersPerSecond.Value * dt && jump.magnitude < 20f && Time.time >= f.NextJumpLog)
                {
                    f.NextJumpLog = Time.time + 1f;
                    var group = kelvin.GetActiveGroup();
                    var fromYou = TheForest.Utils.LocalPlayer.Transform != null ? Vector3.Distance(TheForest.Utils.LocalPlayer.Transform.position, kelvin.transform.position) : -1f;
                    ModLog.Trace($"{ActionLog.Who(kelvin)} jumped {jump.magnitude:0.00} m in one frame ({jump.magnitude / dt:0} m/s), not by the mod's moves: move {(MovePlayer.IsPlaying(kelvin, false) ? MovePlayer.PlayingName(kelvin) : "none")}, held {f.Held}, walking in {f.WalkingIn}, in reach {f.InReach}, the game's behaviour '{group?._name}', {Time.time - f.FightStart:0.00} s into the fight, {fromYou:0} m from you");
                }
            }
            f.LastSteerPos = kelvin.transform.position;
            f.LastSteerFrame = Time.frameCount;
            KeepApart(kelvin, enemy, f, dt);
            // While he is held, a move plays or wandering takes the frame, no further steering is
            // done.
            if (f.Held || MovePlayer.IsPlaying(kelvin, false) || Wander(kelvin, enemy, f, dt, Time.time)) continue;
            // A side step is tried only in reach, not walking in or flanking, and with a clear
            // direction set.
            if (f.InReach && !f.WalkingIn && !f.Flanking && f.Clear != Vector3.zero && SideStep(kelvin, enemy, f, dt)) continue;
            if (f.Flanking) Flank(kelvin, enemy, f, dt);
            else if (f.WalkingIn) WalkIn(kelvin, enemy, f, dt, Time.time);
            else if (!f.InReach) PathRun(kelvin, enemy, f, dt);
            else
            {
                try
                {
                    var at = kelvin.transform.position;
                    var toEnemy = enemy.transform.position - at;
                    toEnemy.y = 0f;
                    var distance = toEnemy.magnitude;
                    // Too close to give a facing.
                    if (distance < 0.01f) continue;
                    var face = Quaternion.AngleAxis(f.FaceOffset, Vector3.up) * Quaternion.LookRotation(toEnemy / distance);
                    // A positive FaceTurn can narrow the tolerance but never widen it.
                    var tolerance = f.FaceTurn > 0f ? Math.Min(f.FaceTurn, Plugin.FaceToleranceDegrees.Value) : Plugin.FaceToleranceDegrees.Value;
                    if (Quaternion.Angle(kelvin.transform.rotation, face) < tolerance) continue;
                    MoveBody(kelvin, at, Turn(kelvin, f, face, dt), face, dt, "turn in reach");
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError($"{ActionLog.Who(kelvin)}: steering failed, he relies on the game's movement: {e.Message}");
                    // Leaving reach hands him to PathRun on the next frame.
                    f.InReach = false;
                }
            }
        }
    }

    internal static void RunAnimation(VailActor kelvin, float distance)
    {
        try
        {
            kelvin.SetAnimatorMovementSpeed(Sons.Animation.Mae.SpeedRangeSet.Convert(distance > 0f ? Plugin.ApproachSpeed.Value : 0f), Math.Max(0f, distance));
        }
        catch (Exception e)
        {
            if (_runAnimationErrorLogged) return;
            _runAnimationErrorLogged = true;
            Plugin.Logger.LogError($"Kelvin's run animation could not be set (logged once): {e.Message}");
        }
    }

    internal static void StopRun(VailActor kelvin)
    {
        // The run animation is zeroed before the path is cleared, so a failed clear still stops
        // the legs.
        RunAnimation(kelvin, 0f);
        try
        {
            kelvin.ClearPath();
        }
        catch (Exception e)
        {
            if (_stopRunErrorLogged) return;
            _stopRunErrorLogged = true;
            Plugin.Logger.LogError($"Kelvin's run could not be stopped for a strike (logged once): {e.Message}");
        }
    }

    // A handoff moves him by shift: his last steered position moves with him, so it is not read as a jump.
    internal static void HandedOver(VailActor kelvin, Vector3 shift)
    {
        // Shifting the last position with him keeps the next frame's jump check from seeing the
        // handoff.
        if (kelvin != null && Fighters.TryGetValue(kelvin.Pointer, out var f)) f.LastSteerPos += shift;
    }

    // The animator's fear switches are turned off while he fights; their hashes are read again when the setting changes.
    private static void ClearFear(VailActor kelvin)
    {
        var animator = kelvin._animator;
        if (animator == null) { return; }
        // The switch hashes are cached and rebuilt only when the setting's array changes.
        if (_fearHashes == null || _fearSetting != Plugin.FearAnimatorSwitches)
        {
            _fearSetting = Plugin.FearAnimatorSwitches;
            var switches = Plugin.FearAnimatorSwitches;
            _fearHashes = new int[switches.Length];
            for (var i = 0; i < switches.Length; i++) _fearHashes[i] = Animator.StringToHash(switches[i]);
        }
        foreach (var hash in _fearHashes)
        {
            // Only switches that are on are written.
            if (animator.GetBool(hash)) animator.SetBool(hash, false);
        }
    }

    internal static float GroundUnder(Vector3 at, VailActor kelvin, VailActor enemy = null)
        => GroundHit(at, kelvin, enemy, out var hit, out _) ? hit.y : at.y;
}
