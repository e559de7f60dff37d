/*
 * Resolves what happens when a blow meets Kelvin and manages his health and the game's push-apart
 * for the span of a fight. Resolve turns a guarded blow into an Outcome, using the per-fighter
 * guard stamina, and on a parry it shoves the attacker through Shove. React handles the light-blow
 * recoil and flinch, while Capped limits damage per blow. StartFightHealth and EndFightHealth
 * raise and later restore his health stat and push-apart, and Capped and NoteHitCap derive the
 * per-blow limits. All shared state sits in static dictionaries keyed by the actor's Pointer:
 * FullHealth, Boosted, HitCap and PushApartBefore are filled at fight start and cleared at its
 * end.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BelneTro.SotfCommon;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using KelvinFights.Logic;
using HarmonyLib;
using Sons.Ai.Vail;
using Sons.StatSystem;
using UnityEngine;

namespace KelvinFights;

public partial class FightDriver : MonoBehaviour
{
    /// <summary>The highest ground under a point, within a step up: no part of Kelvin, of the other fighter or of any body.</summary>
    internal static bool GroundHit(Vector3 at, VailActor kelvin, VailActor other, out Vector3 point, out Transform surface)
    {
        // The defaults are what the caller receives when no hit qualifies and the method returns
        // false.
        point = at;
        surface = null;
        var stepUp = Plugin.StepUpMeters.Value;
        var best = float.MinValue;
        // The ray starts stepUp above the point and runs 3 × stepUp, so with stepUp 0.5 it covers
        // from 0.5 above to 1.0 below; it tests every layer, ignores triggers and fills the shared
        // GroundHits buffer, which caps how many hits are seen.
        var count = Physics.RaycastNonAlloc(new Ray(at + Vector3.up * stepUp, Vector3.down), GroundHits, stepUp * 3f, -1, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++)
        {
            var hit = GroundHits[i];
            var root = hit.transform != null ? hit.transform.root : null;
            // Hits with no transform, or anywhere in Kelvin's own hierarchy, never count as
            // ground.
            if (root == null || root == kelvin.transform.root) continue;
            if (other != null && root == other.transform.root) continue;
            // Only a strictly higher hit replaces the best one, and colliders for which BodyOwner
            // returns nonzero are skipped.
            if (hit.point.y <= best || BodyOwner(hit.collider) != 0) continue;
            best = hit.point.y;
            point = hit.point;
            surface = hit.transform;
        }
        // best stays at float.MinValue only when every hit was skipped or none came back.
        return best > float.MinValue;
    }

    /// <summary>Kelvin's health stat among his stats; <paramref name="count"/> is -1 when he has no stat list.</summary>
    static HealthStat HealthStatOf(VailActor kelvin, out int count)
    {
        var stats = kelvin._statsManager?._statsManager?.Stats;
        // A count of -1 tells a missing stat list apart from a list that holds no health stat.
        count = stats != null ? stats.Count : -1;
        if (stats == null) return null;
        for (var i = 0; i < stats.Count; i++)
        {
            // TryCast yields null for stats of other types, so the first HealthStat in the list is
            // returned.
            var health = stats[i]?.TryCast<HealthStat>();
            if (health != null) return health;
        }
        return null;
    }

    /// <summary>
    /// Decides what a blow caught by guard g does: the dodge and parry checks feed
    /// Exchange.Resolve, then guard stamina can still turn a guarded result into a Hit.
    /// </summary>
    static Outcome Resolve(VailActor kelvin, FightDriver.Guard g, float now)
    {
        Fighters.TryGetValue(kelvin.Pointer, out var f);
        var enemy = g.From;
        var kelvinWho = ActionLog.Who(kelvin);
        var enemyWho = enemy != null ? ActionLog.Who(enemy) : "an enemy";
        var dodged = g.Effect == StrikeEffect.Dodge; // he moves off the blow: it misses him
        // A parry needs a working guard that is not a dodge, with the blow timed against g.BlowAt
        // using ParryWindowSeconds and half of it.
        var parrying = !dodged && g.Works && Exchange.ParryActive(now, g.BlowAt, Plugin.ParryWindowSeconds.Value,
            Plugin.ParryWindowSeconds.Value * 0.5f);
        // The third argument is true whenever the effect is not a dodge; a dodge that does not
        // work passes false for all three.
        var outcome = Exchange.Resolve(dodged && g.Works, parrying, !dodged);

        switch (outcome)
        {
            case Outcome.Untouched:
                if (ModLog.Full) ModLog.Trace($"{kelvinWho} dodges {enemyWho}'s {g.Kind} blow on time with {g.Defence?.Name} ({g.Answer}): untouched, {now - g.Start:0.00} s into it");
                // A clean dodge leaves an opening on that enemy, stamped with the current time,
                // and marks a counter as pending.
                if (f != null && enemy != null)
                {
                    f.OpeningFrom = enemy.Pointer;
                    f.OpeningAt = now;
                    f.CounterPending = true;
                }
                return outcome;
            case Outcome.Hit:
                if (ModLog.Full) ModLog.Trace($"{kelvinWho}'s {g.Defence?.Name} fails (DefenceSuccess {Plugin.DefenceSuccess.Value:0.##}): {enemyWho}'s blow reaches him whole");
                return outcome;
        }

        // Without a fighter record no guard stamina is tracked, so every remaining outcome, a
        // parry included, becomes GuardedPassive.
        if (f == null) return Outcome.GuardedPassive;
        // A guard still down from an earlier break lets the blow through in full.
        if (!f.Stamina.Up(now))
        {
            if (ModLog.Full) ModLog.Trace($"{kelvinWho}'s guard is still down (block health spent): {enemyWho}'s blow goes through");
            return Outcome.Hit;
        }
        // The cost is the parry or passive guard cost, adjusted by Kelvin's Endurance level; a
        // true result from Spend is the break, which keeps the guard down for GuardBrokenSeconds
        // and lets this blow through.
        if (f.Stamina.Spend(Exchange.GuardCost(parrying ? Plugin.ParryGuardCost.Value : Plugin.PassiveGuardCost.Value,
                Level(kelvin, LiveLayer.Endurance)), now, Plugin.GuardBrokenSeconds.Value))
        {
            if (ModLog.Full) ModLog.Trace($"{kelvinWho}'s guard broken (block health) by {enemyWho}'s blow: down for {Plugin.GuardBrokenSeconds.Value:0.0} s, this blow goes through");
            return Outcome.Hit;
        }
        if (outcome == Outcome.Parried)
        {
            // The parrying limb comes from the enemy's limb, the blow kind and whether Kelvin
            // fights with an armed style.
            var limb = Exchange.Limb(g.Limb, g.Kind, f.ArmedStyle != null);
            if (ModLog.Full) ModLog.Trace($"{kelvinWho} parried {enemyWho}'s {g.Kind} blow ({g.Limb ?? "limb not written"}) with his {limb}, pose {g.Defence?.Name}: guard {f.Stamina.Value:0.00} left");
            // The parry pose is held until g.Until, the end of the guard.
            ParryPose.Meet(kelvin, enemy, limb, g.Until);
            if (enemy != null) Shove(kelvin, enemy, g.Kind);
            return outcome;
        }
        // Any other outcome is a held guard outside the parry window and is returned unchanged.
        if (ModLog.Full) ModLog.Trace($"{kelvinWho} meets {enemyWho}'s blow on his held guard (outside the parry window): {Plugin.BlockDamageShare.Value:0.##} of it through, guard {f.Stamina.Value:0.00} left");
        return outcome;
    }

    /// <summary>What a parry does to the attacker: the game's knockback away from Kelvin, and a tilt showing the blow blocked.</summary>
    static void Shove(VailActor kelvin, VailActor enemy, BlowKind kind)
    {
        var (metres, heading) = Exchange.Shove(kind, Plugin.ShoveMetersPerSecond.Value, Plugin.ShoveTiltDegrees.Value);
        var away = enemy.transform.position - kelvin.transform.position;
        away.y = 0f;
        // If the two stand within 1 cm horizontally (squared length under 1e-4), the attacker is
        // pushed along Kelvin's back instead.
        if (away.sqrMagnitude < 1e-4f) away = -kelvin.transform.forward;
        away.Normalize();

        try
        {
            // metres is a speed, so the distance is speed × ShoveSeconds; 2 m/s over 0.3 s pushes
            // 0.6 m.
            if (metres > 0f && enemy._moveState != null) // the game's own knockback
                enemy._moveState.StartKnockBack(metres * Plugin.ShoveSeconds.Value, away, Plugin.ShoveSeconds.Value);
        }
        catch (Exception e)
        {
            // The failure is logged once and the tilt below still runs.
            ModLog.Once("shove", $"a parried attacker could not be pushed back by the game's knockback ({e.Message}): only its tilt shows (logged once)", LogLevel.Info);
        }
        ShoveTilt.Start(enemy, away, heading, Plugin.ShoveSeconds.Value);
    }

    /// <summary>What the enemy is striking with: the limb of the state his animation is in (<see cref="StateLimbs"/>),
    /// else the last limb remembered for his swing (<see cref="SwingLimb"/>).</summary>
    static string LimbNow(VailActor enemy)
    {
        var animator = enemy._animator;
        if (animator != null && Plugin.EnemySwingsFromGame.Value)
        {
            var typeId = enemy.TypeId;
            // Every animator layer's current state is passed to GameWindows and then looked up;
            // the first layer with a mapped limb wins.
            for (var layer = 0; layer < animator.layerCount; layer++)
            {
                var state = animator.GetCurrentAnimatorStateInfo(layer).fullPathHash;
                GameWindows(animator, typeId, layer, state, false);
                if (StateLimbs.TryGetValue((typeId, layer, state), out var mapped)) return mapped;
            }
        }
        // Where the game writes no state: the limb the mod remembered for the enemy's swing.
        return SwingLimb.TryGetValue(enemy.Pointer, out var remembered) ? remembered : null;
    }

    /// <summary>
    /// Pushes and flinches Kelvin for a light blow, in the direction the blow travels as read from
    /// the attacker's facing and limb.
    /// </summary>
    static void React(VailActor kelvin, Blow b)
    {
        // A dying or lying Kelvin is not pushed by what hits him.
        if (!Kelvins.Fights(kelvin) || kelvin.IsDying() || (Fighters.TryGetValue(kelvin.Pointer, out var fighter) && fighter.Lying != 0)) return;

        // The blow's direction is read in the attacker's frame; without an attacker, as from in front of Kelvin.
        var attacker = b.From;
        // With no attacker the blow is taken as coming from straight in front of Kelvin, so its
        // facing is his reversed.
        var facing = attacker != null ? attacker.transform.forward : -kelvin.transform.forward;
        facing.y = 0f;
        // A facing pointing almost straight up or down has no usable horizontal part, so the
        // fallback is used.
        if (facing.sqrMagnitude < 1e-6f) facing = -kelvin.transform.forward;
        facing.Normalize();
        // Up × forward gives the right-hand direction in Unity's frame, e.g. up × (0,0,1) =
        // (1,0,0).
        var right = Vector3.Cross(Vector3.up, facing);
        var (dx, dz) = Reactions.ImpactDir(b.Limb, b.Kind, Plugin.ImpactSideShare.Value);
        // The impact direction, built in the attacker's right/forward frame, is turned into world
        // x and z.
        var (wx, wz) = Reactions.World(dx, dz, right.x, right.z, facing.x, facing.z);
        var ahead = kelvin.transform.forward;
        ahead.y = 0f;
        ahead = ahead.sqrMagnitude > 1e-6f ? ahead.normalized : Vector3.forward;
        var side = Vector3.Cross(Vector3.up, ahead);
        // The side in the attacker's frame and the side in Kelvin's own frame are used only for
        // the log line.
        var attackerSide = Reactions.SideOf(wx, wz, right.x, right.z, facing.x, facing.z);
        var ownSide = Reactions.SideOf(wx, wz, side.x, side.z, ahead.x, ahead.z);

        // The configured recoil speed is scaled by LiveBody.RecoilStrength for this Kelvin.
        var metres = Plugin.RecoilMetersPerSecond.Value * LiveBody.RecoilStrength(kelvin);
        var seconds = Plugin.RecoilSeconds.Value;
        var pushed = false;
        if (metres > 0f && seconds > 0f)
            try
            {
                var moving = kelvin._moveState;
                if (moving != null)
                {
                    // The distance handed to the game is speed × duration, e.g. 1.5 m/s for 0.2 s
                    // is 0.3 m.
                    moving.StartKnockBack(metres * seconds, new Vector3(wx, 0f, wz), seconds);
                    pushed = true;
                }
                else ModLog.Once("recoil mover", "Kelvin has no mover of the game (MoveState): a light blow does not push him back, he still flinches (logged once)", LogLevel.Info);
            }
            catch (Exception e)
            {
                ModLog.Once("recoil", $"a light blow could not push Kelvin back by the game's knockback ({e.Message}): he still flinches (logged once)", LogLevel.Info);
            }

        var level = kelvin._knockdownLevel;
        var line = kelvin._knockdownAmount;
        // Reeling needs the game's knockdown enabled and Reactions.Reels to accept his knockdown
        // level against its line.
        var reeling = kelvin._knockdownEnabled && Reactions.Reels(level, line, Plugin.ReelFromKnockdownShare.Value);
        // The flinch runs whether or not the push succeeded.
        LiveBody.Flinch(kelvin, wx, wz, low: b.Kind == BlowKind.Low, reeling);

        var swung = attacker != null ? ActionLog.Who(attacker) : "an enemy";
        if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} pushed toward {swung}'s {Lower(attackerSide)} (his {Lower(ownSide)}) by its {b.Limb ?? "unread limb"} {b.Kind} blow (light, weight {b.Weight:0.##}): "
            + (pushed ? $"recoil {metres:0.0} m/s for {seconds:0.00} s by the game's push, at most {Reactions.RecoilPerFrame(metres, Time.deltaTime):0.000} m this frame" : "no recoil")
            + (reeling ? $"; reels (knockdown level {level:0.##} of {line:0.##}): the game fells him if it reaches the line" : ""));
    }

    /// <summary>
    /// Any side other than right, left or back reads as front.
    /// </summary>
    static string Lower(Reactions.Side side) => side switch
    {
        Reactions.Side.Right => "right",
        Reactions.Side.Left => "left",
        Reactions.Side.Back => "back",
        _ => "front",
    };

    /// <returns>The blow, cut to at most his full health divided by <see cref="Plugin.HitsToDown"/>,
    /// and to the fight's cut (<see cref="HitCap"/>) where there is one.</returns>
    static float Capped(VailActor kelvin, float damage)
    {
        // NoteHealth first guarantees a FullHealth entry, as the indexer below throws without one.
        NoteHealth(kelvin);
        var full = FullHealth[kelvin.Pointer];
        // With HitsToDown at 1 or less no cap applies at all, not even the fight's cut.
        if (Plugin.HitsToDown.Value <= 1) return damage;
        // Full health 100 with HitsToDown 4 caps at 25; a fight cut of 15 lowers that to 15, so a
        // 40 blow becomes 15.
        var cap = full / Plugin.HitsToDown.Value;
        if (HitCap.TryGetValue(kelvin.Pointer, out var cut)) cap = Math.Min(cap, cut);
        return Math.Min(damage, cap);
    }

    /// <summary>The full health of Kelvin - that which he gets back at the end -, noted before the fight raises it.</summary>
    static void NoteHealth(VailActor kelvin)
    {
        // While boosted, the recorded full health is kept, so the raised fight health never
        // becomes the value restored later.
        if (Boosted.ContainsKey(kelvin.Pointer)) return; // already in fight: the full one is the one recorded, not the fight one
        var health = kelvin.GetHealth();
        // Only a higher reading replaces the record: 80 then 100 records 100, but 100 then 60
        // keeps 100.
        if (!FullHealth.TryGetValue(kelvin.Pointer, out var full) || health > full) FullHealth[kelvin.Pointer] = health;
    }

    /// <summary>Turns the game's push-apart off while Kelvin fights; <see cref="ReleasePushApart"/> puts it back.</summary>
    static void HoldPushApart(VailActor kelvin)
    {
        // Skipping an already held Kelvin keeps the first saved value from being overwritten by
        // the false set below.
        if (Plugin.KeepGamePushApart.Value || PushApartBefore.ContainsKey(kelvin.Pointer)) return;
        try
        {
            PushApartBefore[kelvin.Pointer] = kelvin._usePushApart;
            kelvin._usePushApart = false;
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)}: the game's push-apart off while he fights (was {PushApartBefore[kelvin.Pointer]})");
        }
        catch (Exception e)
        {
            // The flag stops this error from being logged again for any Kelvin.
            if (!_pushApartErrorLogged) Plugin.Logger.LogError($"Kelvin's push-apart not turned off (logged once): {e.Message}");
            _pushApartErrorLogged = true;
        }
    }

    static void ReleasePushApart(VailActor kelvin)
    {
        if (kelvin == null || !PushApartBefore.TryGetValue(kelvin.Pointer, out var before)) return;
        // The entry is removed before the write, so a failed restore is not retried.
        PushApartBefore.Remove(kelvin.Pointer);
        try { kelvin._usePushApart = before; }
        catch (Exception e) { Plugin.Logger.LogError($"{ActionLog.Who(kelvin)}: push-apart not put back: {e.Message}"); }
    }

    static void StartFightHealth(VailActor kelvin)
    {
        var factor = KelvinSettings.Get(kelvin, Plugin.FightHealthMultiplier);
        // Even without a raised health, a first fight still gets a per-blow cut from his current
        // health.
        if (factor <= 1f && !Boosted.ContainsKey(kelvin.Pointer) && !HitCap.ContainsKey(kelvin.Pointer))
            NoteHitCap(kelvin); // without a raised health, the cut still follows his health
        // After one health-stat error, no Kelvin gets fight health again.
        if (factor <= 1f || _healthStatErrorLogged || Boosted.ContainsKey(kelvin.Pointer)) return;
        try
        {
            var stat = HealthStatOf(kelvin, out var count);
            if (stat == null)
            {
                if (!_healthStatErrorLogged) Plugin.Logger.LogWarning($"Kelvin's health stat not found ({(count < 0 ? "no stat list" : $"no health among his {count} stats")}): no fight health (logged once)");
                _healthStatErrorLogged = true;
                return;
            }
            NoteHealth(kelvin); // the full health, to give back after the fight
            var full = FullHealth[kelvin.Pointer];
            var health = kelvin.GetHealth();
            // The max is raised before the current value; full 100, health 80 and factor 2 give
            // 160 of 200.
            stat.SetMax(full * factor);
            stat.SetCurrentValue(health * factor);
            // Boosted keeps the full health and factor that EndFightHealth needs to undo the
            // raise.
            Boosted[kelvin.Pointer] = (full, factor);
            // The cut is noted after the stat is raised.
            NoteHitCap(kelvin);
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)}: fight health {health:0.#} of {full:0.#} -> {kelvin.GetHealth():0.#} of {full * factor:0.#}");
        }
        catch (Exception e)
        {
            if (!_healthStatErrorLogged) Plugin.Logger.LogError($"Kelvin's fight health not set (logged once): {e.Message}");
            _healthStatErrorLogged = true;
        }
    }

    /// <summary>The fight's health back to the full one, and the push-apart back unless it is to stay off.</summary>
    static void EndFightHealth(VailActor kelvin, bool keepPushOff = false)
    {
        // Push-apart is restored first, whether or not health was ever boosted.
        if (!keepPushOff) ReleasePushApart(kelvin);
        // The fight's cut is dropped for every Kelvin, boosted or not.
        if (kelvin != null) HitCap.Remove(kelvin.Pointer);
        if (kelvin == null || !Boosted.TryGetValue(kelvin.Pointer, out var boosted)) return;
        var (full, factor) = boosted;
        // The boost record is removed before the stat is touched, so a failure below is not
        // repeated at the next end.
        Boosted.Remove(kelvin.Pointer);
        try
        {
            var stat = HealthStatOf(kelvin, out _);
            if (stat == null) return;
            var health = kelvin.GetHealth();
            // FightPlan.HealthAfter gets the fight health, factor, full health, the
            // HealthAfterFight setting and whether he is dying or dead; the current value is set
            // before the max comes back down.
            stat.SetCurrentValue(FightPlan.HealthAfter(health, factor, full, Plugin.HealthAfterFight.Value, kelvin.IsDying() || kelvin.IsDead()));
            stat.SetMax(full);
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)}: fight over, health {health:0.#} -> {kelvin.GetHealth():0.#} of {full:0.#}");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"{ActionLog.Who(kelvin)}: health not brought back after the fight: {e.Message}");
        }
    }

    /// <summary>The attacker behind a blow's stimulus, or null when it cannot be read.</summary>
    static VailActor SourceOf(MonoBehaviourStimuli source)
    {
        try
        {
            // A null source gives null, and a failed read is logged once and also gives null.
            return source != null ? source._parentActor : null;
        }
        catch (Exception e)
        {
            ModLog.Once("blow source", $"A blow's attacker not read from its stimulus ({e.Message}): his enemy is taken instead (logged once)", LogLevel.Info);
            return null;
        }
    }

    /// <summary>The cut of the fight from his health above the down line, before the first blow.</summary>
    static void NoteHitCap(VailActor kelvin)
    {
        // With HitsToDown at 1 or less any earlier cut is removed.
        if (Plugin.HitsToDown.Value <= 1) { HitCap.Remove(kelvin.Pointer); return; }
        // With health 200, a DownLine of 20 and HitsToDown 4, over is 180 and each blow is cut to
        // 45.
        var over = kelvin.GetHealth() - DownLine;
        // At or below the down line no new cut is set and an earlier one, if any, stays.
        if (over <= 0f) return; // below his down line, no cut
        HitCap[kelvin.Pointer] = over / Plugin.HitsToDown.Value;
        if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)}: {over:0.#} health above the down line, at most {over / Plugin.HitsToDown.Value:0.#} per blow ({Plugin.HitsToDown.Value} blows to bring him down)");
    }
}
