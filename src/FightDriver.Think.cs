using System;
using BelneTro.SotfCommon;
using BepInEx.Logging;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using UnityEngine;

namespace KelvinFights;

public partial class FightDriver : MonoBehaviour
{
    // ===== the fight step: whom he fights, and what he does about it =====

    /// <summary>
    /// One Kelvin's fight step, once per ThinkSeconds: whether he fights now, the enemy he
    /// fights, his start or end of the fight, his hold by the game (hit reaction, down), and
    /// the act he starts or carries on against that enemy.
    /// </summary>
    static void Think(VailActor kelvin, float now)
    {
        Fighters.TryGetValue(kelvin.Pointer, out var f);
        bool engaged = EngagedNow.Contains(kelvin.Pointer);
        // The order pause is kept on the fighter that OrderGiven made, so it holds before any fight.
        string stops = !Kelvins.Fights(kelvin) ? $"his style is {Kelvins.StyleOf(kelvin)}"
            : kelvin.IsDead() ? "he is dead"
            : f != null && now < f.PauseUntil ? $"paused for {f.PauseUntil - now:0.0} s more"
            : null;
        if (stops != null)
        {
            if (engaged) Disengage(kelvin, stops);
            return;
        }
        if (f == null) Fighters[kelvin.Pointer] = f = new Fighter();
        f.Kelvin = kelvin;

        // What the game pushed him by while it held him, measured before Seen moves the mark on.
        if (f.Held && f.SeenAt >= 0f) f.HeldPushed += FlatGap(kelvin.transform.position, f.SeenPos);
        Seen(kelvin, f, now);
        bool down = MovePlayer.IsDown(kelvin);

        var enemy = PickEnemy(kelvin, f, out float distance);
        if (enemy == null)
        {
            if (engaged) Disengage(kelvin, "no enemy left within EngageMeters");
            return;
        }
        // A Kelvin lying on the ground starts no fight; one already in it goes on lying in it.
        if (!engaged && down) return;

        string style = FightStyle(kelvin, f);
        if (!engaged) Engage(kelvin, f, enemy, style, distance, now);
        bool newTarget = f.Target != enemy.Pointer;
        if (newTarget)
        {
            if (ModLog.Full && f.Enemy != null)
                ModLog.Trace($"{ActionLog.Who(kelvin)} turns from {ActionLog.Who(f.Enemy)} to {ActionLog.Who(enemy)} ({distance:0.0} m)");
            f.Target = enemy.Pointer;
            f.DownTarget = IntPtr.Zero;
        }
        f.Enemy = enemy;
        LiveBody.Target(kelvin, enemy);
        LookAt(kelvin, f, enemy);
        CannibalSteps.Fight(kelvin, true);
        TellSteps(kelvin, f, true);

        // Down: his own fall and lying clips play in place, and nothing else of the fight does.
        if (down)
        {
            Hold(kelvin, f);
            f.Held = true;
            LieDown(kelvin, f);
            return;
        }
        if (f.Lying != 0) GetUp(kelvin, f);
        if (HeldByHit(kelvin, f, now))
        {
            Hold(kelvin, f);
            return;
        }

        RaiseGuard(kelvin, style);
        Shape(kelvin, style, f, distance, now);
        Mind(kelvin, f, enemy, distance, now);
        KeepFront(kelvin, f, enemy);
        var sit = new Situation { Distance = distance, Facing = Facing(kelvin, enemy), FightSeconds = now - f.FightStart };

        // An enemy on the ground: his ground strikes, or his guard by it until it gets up.
        if (MovePlayer.IsDown(enemy))
        {
            if (DownEnemy(kelvin, style, f, enemy, distance, now, newTarget)) return;
            Disengage(kelvin, $"{ActionLog.Who(enemy)} has lain on the ground for {Plugin.DownWaitSeconds.Value:0} s without getting up: back to his own behaviours for {Plugin.GiveUpSeconds.Value:0} s");
            return;
        }
        f.DownTarget = IntPtr.Zero;

        // An enemy above or below him out of his reach (in a tree, on a rock): he waits in guard
        // clear of where it lands. A line that is only blocked is gone round by his run.
        string outOfReach = OutOfReach(kelvin, enemy, out bool goRound);
        if (outOfReach != null && !goRound)
        {
            WaitBelow(kelvin, f, enemy, distance, outOfReach, now, newTarget);
            return;
        }

        // A hurt Kelvin steps back from his enemy for BackOffSeconds, before anything he chose.
        if (f.BackOffPending)
        {
            f.BackOffPending = false;
            EndDoing(f, now, true);
            Start(kelvin, style, f, enemy, CannibalChoice.HurtBackOff, sit, now, Plugin.BackOffSeconds.Value);
        }

        if (f.Doing != null && Over(f, sit, now)) EndDoing(f, now, true);
        // A shooting or throwing style opens the distance and fires; it takes no cannibal acts.
        var shot = f.Doing == null ? Shot(kelvin, style, f, distance) : null;
        if (shot != null)
        {
            Ranged(kelvin, style, f, enemy, shot, distance, now, newTarget);
            return;
        }

        // The cannibal style taunts once as the fight opens, when the enemy is not yet on him.
        if (f.EnterTaunt && f.Doing == null)
        {
            f.EnterTaunt = false;
            f.EnterTauntPlaying = distance > CannibalChoice.VeryCloseMeters && Taunt(kelvin, f, enemy, now);
        }
        if (f.EnterTauntPlaying)
        {
            if (MovePlayer.IsPlaying(kelvin, false)) { Hold(kelvin, f); return; }
            f.EnterTauntPlaying = false;
        }

        Answers(kelvin, style, f, enemy, sit, now);
        Choose(kelvin, style, f, enemy, sit, now);
        if (f.Doing == null) { Hold(kelvin, f); return; }

        // Against a heavy enemy he trades no blows while it attacks: his strike waits for its end.
        if (Attacks.ContainsKey(enemy.Pointer) && Plugin.HeavyEnemies.Contains(enemy.TypeId.ToString())
            && Attacking(f) && !f.Struck)
        {
            if (ModLog.Changed(kelvin.GetInstanceID(), "heavy waits", enemy.GetInstanceID()) && ModLog.Full)
                ModLog.Trace($"{ActionLog.Who(kelvin)} trades no blows with {ActionLog.Who(enemy)} (HeavyEnemies) while it attacks: his {f.Doing.Group.Name} waits for its end (written again for another enemy)");
            Hold(kelvin, f);
            return;
        }
        Carry(kelvin, style, f, enemy, sit, now, newTarget);
    }

    /// <summary>
    /// The start of his fight: his own behaviour stopped, fight health, his own push-apart off, the enemy's footing, his
    /// guard and steps, and what he carries put down.
    /// </summary>
    static void Engage(VailActor kelvin, Fighter f, VailActor enemy, string style, float distance, float now)
    {
        EngagedNow.Add(kelvin.Pointer);
        f.FightStart = now;
        f.GoalSince = now;
        f.Held = f.HitHeld = false;
        f.HeldSince = 0f;
        f.DownTarget = IntPtr.Zero;
        // Only the cannibal style has taunts to open with.
        f.EnterTaunt = style == "cannibal"
            && (!Plugin.GroupWeights.TryGetValue("Taunt", out float taunt) || taunt > 0f);
        f.EnterTauntPlaying = false;
        ModLog.Trace($"{ActionLog.Who(kelvin)} fights {ActionLog.Who(enemy)} at {distance:0.0} m ({style})");
        StopOwnBehaviour(kelvin);
        StartFightHealth(kelvin);
        HoldPushApart(kelvin);
        KnockLikeEnemy(kelvin, enemy);
        RaiseGuard(kelvin, style);
        if (Plugin.DropCarriedToFight.Value) DropCarried(kelvin);
    }

    /// <summary>
    /// What he carries (logs, sticks, stones) is put down as the fight starts, as when you open
    /// his notepad. A weapon you gave him is held, not carried, so it stays in his hand.
    /// </summary>
    static void DropCarried(VailActor kelvin)
    {
        var robby = Kelvins.RobbyOf(kelvin);
        if (robby == null) return;
        try { robby.DropCarriedItems(); }
        catch (Exception e)
        {
            ModLog.Once("drop carried", $"Kelvin could not put down what he carries for a fight ({e.Message}): he fights carrying it (logged once)", LogLevel.Warning);
        }
    }

    /// <summary>
    /// Whether the game's hit reaction holds him: while his hit clip plays, at most
    /// HitHoldMaxSeconds after the blow that started it. A new blow starts the hold anew.
    /// </summary>
    static bool HeldByHit(VailActor kelvin, Fighter f, float now)
    {
        // A defence that broke out of the reaction keeps the hold off for its length.
        bool inHit = now >= f.HitBrokenUntil && InHitClip(kelvin);
        float most = Plugin.HitHoldMaxSeconds.Value;
        // HeldSince is 0 outside a hit clip, so a clip seen again starts a new hold.
        if (!inHit) f.HeldSince = 0f;
        else if (f.HeldSince <= 0f || f.HitAt > f.HeldSince)
            f.HeldSince = f.HitAt > 0f && now - f.HitAt < most ? f.HitAt : now;
        bool was = f.HitHeld;
        f.HitHeld = inHit && now - f.HeldSince < most;
        if (f.HitHeld != was)
        {
            if (f.HitHeld) f.HeldPushed = 0f;
            else if (ModLog.Full)
                ModLog.Trace($"{ActionLog.Who(kelvin)}'s hit reaction lets him go{(inHit ? $" (its clip still plays, {most:0.0} s after the blow: HitHoldMaxSeconds)" : "")}" +
                    (f.HeldPushed > HeldPushLogMeters ? $", it pushed him {f.HeldPushed:0.00} m" : ""));
        }
        f.Held = f.HitHeld;
        return f.Held;
    }

    /// <summary>
    /// An enemy on the ground: with StrikeDownedEnemies his style's ground strikes (a leap over
    /// it first, where one clears the body), else he waits by it in guard. False when it has
    /// lain there DownWaitSeconds without getting up and he lets the fight go.
    /// </summary>
    static bool DownEnemy(VailActor kelvin, string style, Fighter f, VailActor enemy, float distance, float now, bool newTarget)
    {
        // While it lies there he neither backs off, circles nor taunts by it.
        if (f.Doing != null) EndDoing(f, now, false);
        f.BackOffUntil = 0f;
        if (f.DownTarget != enemy.Pointer)
        {
            f.DownTarget = enemy.Pointer;
            f.DownSince = now;
        }
        else if (Plugin.DownWaitSeconds.Value > 0f && now - f.DownSince >= Plugin.DownWaitSeconds.Value)
        {
            f.PauseUntil = now + Plugin.GiveUpSeconds.Value;
            return false;
        }

        MoveTable.Strike strike = null;
        bool inRange = false;
        if (Plugin.StrikeDownedEnemies.Value)
        {
            var ahead = enemy.transform.position - kelvin.transform.position;
            ahead.y = 0f;
            if (ahead.sqrMagnitude > 1e-4f
                && StrikeAim.LyingSpan(enemy, kelvin.transform.position, ahead.normalized, out float near, out float far, out float top))
                strike = Plugin.Strikes.PickLeap(style, near, far, top, f.LastUsed, MovePlayer.Playable);
            inRange = strike != null;
            strike ??= Plugin.Strikes.PickGround(style, distance, f.LastUsed,
                s => MovePlayer.Playable(s) && GroundLands(kelvin, enemy, s), out inRange);
        }

        if (strike == null)
        {
            // No ground strike (or none wanted): he waits by it in guard until it gets up.
            if (ModLog.Changed(kelvin.GetInstanceID(), "waits by down", enemy.GetInstanceID()) && ModLog.Full)
                ModLog.Trace($"{ActionLog.Who(kelvin)} waits in guard by {ActionLog.Who(enemy)} on the ground ({(Plugin.StrikeDownedEnemies.Value ? $"no ground strike of style {style} lands on it" : "StrikeDownedEnemies off")}; written again for another enemy)");
            ComeTo(kelvin, f, enemy, Plugin.HoldRangeMeters.Value, distance, now, newTarget, null);
            return true;
        }
        if (!inRange)
        {
            // Beyond its range he comes in to it; inside its shortest reach he strikes nothing.
            if (distance > strike.MaxMeters) ComeTo(kelvin, f, enemy, Math.Max(strike.MinMeters, strike.MaxMeters - Plugin.ReachMarginMeters.Value), distance, now, newTarget, strike);
            else Hold(kelvin, f);
            return true;
        }
        Hold(kelvin, f);
        // A ground strike waits out his pause after a missed blow, as his standing ones do (a leap does not).
        if (now < f.ReadyAt || MovePlayer.IsPlaying(kelvin, false) || (strike.When != StrikeWhen.Down && now < f.WaitUntil)
            || Facing(kelvin, enemy) > Plugin.FaceToleranceDegrees.Value * 2) return true;
        Strike(kelvin, style, f, enemy, strike, distance, now);
        return true;
    }

    /// <summary>
    /// Below an enemy out of his reach: he comes near and waits in guard at least
    /// FallClearMeters from under it, out of where it lands.
    /// </summary>
    static void WaitBelow(VailActor kelvin, Fighter f, VailActor enemy, float distance, string why, float now, bool newTarget)
    {
        if (f.Doing != null) EndDoing(f, now, false);
        float clear = Plugin.FallClearMeters.Value;
        if (ModLog.Changed(kelvin.GetInstanceID(), "waits below", HashCode.Combine(enemy.GetInstanceID(), why)) && ModLog.Full)
            ModLog.Trace($"{ActionLog.Who(kelvin)}: {ActionLog.Who(enemy)} is out of his reach ({why}): he waits in guard {clear:0.0} m from under it (FallClearMeters; written again when it changes)");
        float back = Situations.WaitBack(distance, clear);
        if (back > 0f)
        {
            // Wander takes him back to that distance; a back-off under way is not renewed.
            Hold(kelvin, f);
            f.BackOffTo = back;
            if (now >= f.BackOffUntil) f.BackOffUntil = now + Plugin.BackOffSeconds.Value;
            return;
        }
        ComeTo(kelvin, f, enemy, clear, distance, now, newTarget, null);
    }

    /// <summary>
    /// He comes to within <paramref name="to"/> of the enemy: a walk, or the game's run when the
    /// way is long or the walk was blocked; there he stands.
    /// </summary>
    static void ComeTo(VailActor kelvin, Fighter f, VailActor enemy, float to, float distance, float now, bool newTarget, MoveTable.Strike strike)
    {
        if (distance <= to) { Hold(kelvin, f); return; }
        if (now < f.WalkInBlockedUntil || distance - to > Plugin.WalkInMaxMeters.Value)
            RunIn(kelvin, f, enemy, distance, now, newTarget);
        else WalkTo(kelvin, f, enemy, to, distance, strike);
    }

    /// <summary>The style's shot or throw for this distance, when it has a playable one; null for a melee style.</summary>
    static MoveTable.Strike Shot(VailActor kelvin, string style, Fighter f, float distance) =>
        Plugin.Strikes.Pick(style, distance, f.LastUsed, s => s.From == DamageSource.Shot && MovePlayer.Playable(s),
            false, MovePlayer.KeyTier(kelvin));

    /// <summary>
    /// His answers to what the enemy did, ahead of his own choice: striking back once when hit
    /// (Attack On Damaged), a counter in the opening a dodged or missed blow leaves, and a
    /// combination on an enemy stunned on its feet (PunishStunned).
    /// </summary>
    static void Answers(VailActor kelvin, string style, Fighter f, VailActor enemy, Situation sit, float now)
    {
        // A blow of his already under way is not cut for another, nor an answer that nothing
        // cuts short (a hurt back-off, a counter) before its end. An attack that has not struck
        // yet (walking in, or held back while he baits) gives way to them.
        bool busy = f.Doing != null
            && ((f.Struck && MovePlayer.IsPlaying(kelvin, true))
                || (f.Doing.Group.Tier == Tier.VeryHigh && CannibalChoice.InterruptFrom(f.Doing, now - f.DoingSince) > Tier.VeryHigh));
        if (f.Revenge)
        {
            f.Revenge = false;
            if (!busy)
            {
                EndDoing(f, now, true);
                Start(kelvin, style, f, enemy, CannibalChoice.Revenge, sit, now);
                return;
            }
        }

        // His counter goes once the opening is due (CounterDue), not while he is busy nor into
        // the enemy's own block or dodge; it keeps until the opening passes.
        if (!busy && CounterDue(f, enemy, now) && !EnemyGuarding(enemy))
        {
            f.CounterPending = false;
            bool free = !f.CoolUntil.TryGetValue(CannibalChoice.Counter.Group.Name, out float cool) || now >= cool;
            if (free && MindDice.Roll() < CannibalChoice.CounterChance)
            {
                EndDoing(f, now, true);
                Start(kelvin, style, f, enemy, CannibalChoice.Counter, sit, now);
                return;
            }
        }

        if (Plugin.PunishStunned.Value && !busy && Stunned(enemy, false, out string why))
        {
            EndDoing(f, now, true);
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} punishes {ActionLog.Who(enemy)}, stunned ({why}, aimed at {AimedName(enemy)})");
            Start(kelvin, style, f, enemy, CannibalChoice.Punish, sit, now);
        }
    }

    /// <summary>
    /// His own act, chosen as a cannibal chooses: a new one when he has none, or one of a
    /// higher tier that may cut the one he has short. The taunt is weighed only where his style can taunt.
    /// </summary>
    static void Choose(VailActor kelvin, string style, Fighter f, VailActor enemy, Situation sit, float now)
    {
        Tier from = f.Doing == null ? Tier.Low : CannibalChoice.InterruptFrom(f.Doing, now - f.DoingSince);
        // Nothing is above VeryHigh, so an act of that tier runs to its end.
        if (from > Tier.VeryHigh) return;
        var weights = style == "cannibal" ? Plugin.GroupWeights : Plugin.GroupWeightsNoTaunt;
        var c = CannibalChoice.Pick(sit, f.CoolUntil, now, weights, MindDice.Roll, from);
        if (c == null || (f.Doing != null && c.Group == f.Doing.Group)) return;
        if (f.Doing != null)
        {
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} cuts '{f.Doing.Group.Name}' short for '{c.Group.Name}'");
            EndDoing(f, now, true);
        }
        Start(kelvin, style, f, enemy, c, sit, now);
    }

    /// <summary>
    /// The plain pick of an enemy: the one swinging at him (TargetWhoAttacks); else the one he
    /// fights, kept unless another is SwitchTargetMeters closer; else the nearest. Null when
    /// there is none; <paramref name="distance"/> is the flat distance to it.
    /// </summary>
    static VailActor PickAnyEnemy(VailActor kelvin, Fighter f, out float distance)
    {
        if (Plugin.TargetWhoAttacks.Value)
        {
            var attacker = AttackerOnHim(kelvin, out distance);
            if (attacker != null) return attacker;
        }
        var nearest = NearestEnemy(kelvin, out distance);
        var current = f.Enemy;
        if (current == null || !Fightable(current, kelvin) || (nearest != null && nearest.Pointer == current.Pointer))
            return nearest;
        float held = FlatGap(current.transform.position, kelvin.transform.position);
        // Beyond his engage distance the one he fought is let go.
        if (held > KelvinSettings.Get<float>(kelvin, Plugin.EngageMeters)) return nearest;
        if (nearest == null || !FightPlan.SwitchTarget(held, distance, Plugin.SwitchTargetMeters.Value,
                MovePlayer.IsDown(current), MovePlayer.IsDown(nearest)))
        {
            distance = held;
            return current;
        }
        return nearest;
    }

    /// <summary>
    /// Whether the enemy already has MaxKelvinsPerEnemy Kelvins fighting it (0 = no limit);
    /// <paramref name="withHim"/> counts this Kelvin among them too.
    /// </summary>
    static bool Crowded(VailActor enemy, VailActor kelvin, bool withHim)
    {
        int most = Plugin.MaxKelvinsPerEnemy.Value;
        if (most <= 0) return false;
        int on = 0;
        foreach (var kv in Fighters)
            if (kv.Value.Target == enemy.Pointer && EngagedNow.Contains(kv.Key) && (withHim || kv.Key != kelvin.Pointer))
                on++;
        return on >= most;
    }

    /// <summary>How many enemies he could fight stand within <paramref name="meters"/> of him, down ones not counted.</summary>
    static int EnemiesNear(VailActor kelvin, float meters)
    {
        int count = 0;
        var from = kelvin.transform.position;
        foreach (var enemy in Enemies.All())
            if (Fightable(enemy, kelvin) && !MovePlayer.IsDown(enemy) && FlatGap(enemy.transform.position, from) <= meters)
                count++;
        return count;
    }

    /// <summary>
    /// Keeps bodies out of fighting Kelvins: a body whose root comes closer to his than twice
    /// BodyRadiusMeters is put back out (HoldOut). After the game's mover, the one body it moved;
    /// after his own moves (<paramref name="other"/> null), every enemy near him.
    /// </summary>
    internal static void HoldApart(VailActor other)
    {
        if (EngagedNow.Count == 0) return;
        float inside = 2f * Plugin.BodyRadiusMeters.Value;
        foreach (var f in Fighters.Values)
        {
            var kelvin = f.Kelvin;
            if (kelvin == null || !EngagedNow.Contains(kelvin.Pointer)) continue;
            var at = kelvin.transform.position;
            if (other != null)
            {
                if (FlatGap(other.transform.position, at) < inside) HoldOut(kelvin, other);
                continue;
            }
            foreach (var enemy in Enemies.All())
                if (enemy != null && FlatGap(enemy.transform.position, at) < inside) HoldOut(kelvin, enemy);
        }
    }
}
