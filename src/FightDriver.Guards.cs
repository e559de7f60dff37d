/*
 * Runs the fight from Unity's Update and handles Kelvin's defences. Each frame Tick steers engaged
 * Kelvins, expires guards and dodges and checks watched enemy attacks; at most once per
 * ThinkSeconds it clears gone enemies and then either stands every fighter down (mod off or guest)
 * or runs Think for each Kelvin. Defend picks and plays a defensive move and records a Guard whose
 * window EndGuards later closes. A dodge also opens a dodge watch, and EndDodge logs whether
 * Kelvin ended clear of the enemy's reach. Static collections keyed by actor pointers carry this
 * state between calls, and Forget removes a Kelvin from several of them.
 */
using System;
using System.Collections.Generic;
using AnimatorEvent;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using BelneTro.SotfCommon;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using Sons.Weapon;
using TheForest.Utils;

namespace KelvinFights
{
    /// <summary>Everything the mod changes in the fight.</summary>
    public partial class FightDriver : MonoBehaviour
    {
        /// <summary>
        /// Closes one dodge watch and logs how it went, comparing the final flat gap with the
        /// enemy's reach (EnemyReachMeters plus both bodies' girth): with reach 1.5 m and girth 0.6
        /// m, a final gap of 2.4 m ends clear of 2.1 m.
        /// </summary>
        static void EndDodge(IntPtr key, DodgeWatch d, float now)
        {
            // Removed before the null check, so a watch whose actors are gone is still dropped and
            // not checked again.
            Dodges.Remove(key);
            if (d.Kelvin == null || d.Enemy == null) return;
            var a = d.Kelvin.transform.position;
            var b = d.Enemy.transform.position;
            var gap = FlatGap(a, b);
            var girth = Girth(d.Kelvin, d.Enemy);
            var reach = Plugin.EnemyReachMeters.Value + girth;
            // HeldSoFar keeps growing across dodges, so the value taken at the dodge's start is
            // subtracted to leave only this dodge's share.
            var heldNow = FootPlant.HeldSoFar(d.Kelvin) - d.HeldFrom;
            var what = $"{ActionLog.Who(d.Kelvin)}'s dodge {d.Names} against {ActionLog.Who(d.Enemy)} " +
                $"({now - d.Start:0.00} s): gap {d.GapFrom:0.00} -> {gap:0.00} m, " +
                $"he moved {FlatGap(a, d.KelvinFrom):0.00} m, it moved {FlatGap(b, d.EnemyFrom):0.00} m " +
                $"(its approach {d.Closing:0.0} m/s)";
            // A dodge counts as cut when it ends before its planned end less the transition time:
            // EndAt 10.0 s and TransitionSeconds 0.2 s give 9.8 s, so ending at 9.5 s is cut, 0.50
            // s before its end.
            var cut = now < d.EndAt - Plugin.TransitionSeconds.Value;
            // The cause is checked in order: a hit he is held in, then a defence he is playing,
            // else any other move.
            var cutWhy = cut
                ? $", cut by {(d.Kelvin != null && Fighters.TryGetValue(d.Kelvin.Pointer, out var hurt) && hurt.Held ? "a hit taken" : MovePlayer.Defending(d.Kelvin) ? "his defence of the combo's next blow" : "his next move")} " + $"{d.EndAt - now:0.00} s before its end"
                : "";
            var shortBy = heldNow > HeldPushLogMeters
                ? $", {heldNow:0.00} m of his step back held by the no-slide lock (his feet planted)"
                : ", nothing refused his steps back";
            // Three outcomes: ending clear is only traced; ending inside reach with refused steps
            // warns with the count and the last reason; otherwise the warning adds why it was cut
            // and how far the no-slide lock held him.
            if (KelvinFights.Logic.Spacing.EndsClear(gap, reach))
            {
                if (ModLog.Full) ModLog.Trace($"{what}: ended clear of its reach ({reach:0.00} m)");
            }
            else if (d.Refusals > 0)
            {
                Plugin.Logger.LogWarning($"{what}: ended inside its reach ({reach:0.00} m), his step back refused {d.Refusals} frame(s), last by {d.Refused}");
            }
            else
            {
                Plugin.Logger.LogWarning($"{what}: ended too close, inside its reach ({reach:0.00} m){cutWhy}{shortBy}");
            }
        }

        /// <summary>
        /// A null reason means nothing was refused. The count grows only while a dodge watch is
        /// open for this Kelvin, and only the latest reason is kept.
        /// </summary>
        static void DodgeRefused(VailActor kelvin, string why)
        {
            if (why == null) return;
            if (Dodges.TryGetValue(kelvin.Pointer, out var d)) { d.Refusals++; d.Refused = why; }
        }

        // The dodge that takes Kelvin back out of the enemy's reach. Null when he is not inside it.
        static MoveTable.Strike PickCovering(VailActor kelvin, VailActor enemy, string style, Fighter f, IReadOnlyList<DodgeWay> ways)
        {
            // Only the flat distance counts, so height differences between the two do not change
            // the result.
            var gap = kelvin.transform.position - enemy.transform.position;
            gap.y = 0f;
            // How far inside the reach he stands: reach 1.5 m plus girth 0.5 m, less a gap of 1.4
            // m, gives 0.6 m; zero or less returns null with no move picked.
            _coverMissing = Plugin.EnemyReachMeters.Value + Girth(kelvin, enemy) - gap.magnitude;
            if (_coverMissing <= 0f) return null;
            var hips = CannibalSteps.StandHips(kelvin);
            // A hips value below 0.3 is replaced by 1, and the trace below scales the move's share
            // of travel back by this value.
            _coverStand = hips >= 0.3f ? hips : 1f;
            var picked = Plugin.Strikes.PickDefence(style, f.LastUsed, CoversNow, StrikeEffect.Dodge, ways);
            if (picked != null && ModLog.Full)
                ModLog.Trace($"{ActionLog.Who(kelvin)} picks {picked.Name}: {_coverMissing:0.00} m inside {ActionLog.Who(enemy)}'s reach, its own travel back {MovePlayer.BackShare(picked) * _coverStand:0.00} m");
            return picked;
        }

        static float DefenceLevel(VailActor kelvin) { return Level(kelvin, LiveLayer.Defence); }

        // One layer of Kelvin's own notepad, as a share between its soft and strong settings.
        static float Level(VailActor kelvin, LiveLayer layer)
        { return LiveLevels.Share(LiveBody.LevelOf(kelvin, (int)layer), Plugin.LiveNotepadSoftShare.Value, Plugin.LiveNotepadStrongShare.Value); }

        // ===== An attack he saw: did he defend =====

        static void WatchAttacks(float now)
        {
            // Each watched attack ends when its enemy is gone, its watch is older than
            // DefendWatchSeconds, OnEnemyAttack reports it done or throws; ends are gathered in
            // AttacksDone because the dictionary cannot be changed while it is enumerated.
            foreach (var kv in Attacks)
            {
                var (enemy, since, group) = kv.Value;
                if (enemy == null || now - since > Plugin.DefendWatchSeconds.Value) { AttacksDone.Add(kv.Key); continue; }
                try { if (OnEnemyAttack(enemy, since, group, now)) AttacksDone.Add(kv.Key); }
                catch (Exception e) { Plugin.Logger.LogError($"Kelvin's defence failed: {e.Message}"); AttacksDone.Add(kv.Key); }
            }
            // Every attack that ends also drops the defence plans made against that enemy.
            foreach (var k in AttacksDone) { Attacks.Remove(k); ForgetPlans(k); }
            AttacksDone.Clear();
        }

        // Plans made against an enemy whose attack is no longer watched are dropped.
        static void ForgetPlans(IntPtr enemy)
        {
            // Only plans that came from this enemy are cleared; plans against other enemies stay.
            foreach (var f in Fighters.Values)
                if (f.PlanDefence != null && f.PlanFrom == enemy) { f.PlanDefence = null; }
        }

        // An attack nobody answered, on the record with why.
        static void Unanswered(VailActor enemy, string group)
        {
            // The whole method only feeds the trace, so it does nothing when full logging is off.
            if (!ModLog.Full) return;
            // Only the nearest Kelvin in a fight reports it.
            Fighter owner = null;
            var bestGap = float.MaxValue;
            foreach (var f in Fighters.Values)
            {
                // Only Kelvins engaged right now compete; if none is, nothing is written.
                if (f.Kelvin == null || !EngagedNow.Contains(f.Kelvin.Pointer)) continue;
                var g = Vector3.Distance(f.Kelvin.transform.position, enemy.transform.position);
                if (g < bestGap) { bestGap = g; owner = f; }
            }
            if (owner == null) return;
            var kelvin = owner.Kelvin;
            var apart = enemy.transform.position - kelvin.transform.position; apart.y = 0f;
            var toward = enemy.transform.forward; toward.y = 0f;
            // The first cause that matches wins. The facing test measures the angle between the
            // enemy's flat forward and the direction from the enemy to Kelvin, so an enemy looking
            // away from him exceeds DefendFacingDegrees.
            var why = owner.Held ? "held by the game (hit reaction, down)"
                : MovePlayer.IsPlaying(kelvin, false) ? "playing a move"
                : bestGap > Plugin.DefendMeters.Value ? $"beyond DefendMeters ({Plugin.DefendMeters.Value:0.0} m)"
                : Vector3.Angle(toward, -apart) > Plugin.DefendFacingDegrees.Value ? "enemy not turned to him"
                : "cooldown or DefendChance roll";
            // Written again only when the cause changes.
            if (ModLog.Changed(enemy.GetInstanceID(), "unanswered", HashCode.Combine(kelvin.GetInstanceID(), group, why)) && ModLog.Full)
                ModLog.Trace($"{ActionLog.Who(kelvin)} did not answer {ActionLog.Who(enemy)}'s attack {group} ({bestGap:0.0} m): {why} (written again when the cause changes)");
        }

        // The strongest clip the enemy plays right now, on the first layer the game marks as a swing when
        // that is read from the game, else on the base layer. Empty when no clip is playing.
        static string EnemyClip(VailActor enemy)
        {
            var animator = enemy._animator;
            // No animator, or one with no layers, gives the empty result.
            if (animator == null || animator.layerCount == 0) return "";
            var layer = 0;
            // With swings read from the game, layers are scanned from 0 and the first whose
            // current state has game swing windows is used; when none has them, layer 0 stays.
            if (Plugin.EnemySwingsFromGame.Value)
            {
                for (var i = 0; i < animator.layerCount; i++)
                {
                    if (GameWindows(animator, enemy.TypeId, i, animator.GetCurrentAnimatorStateInfo(i).fullPathHash, false).Length != 0)
                    {
                        layer = i;
                        break;
                    }
                }
            }
            var clip = StrongestClip(animator.GetCurrentAnimatorClipInfo(layer));
            // The "no clip" text from StrongestClip is turned into the empty result.
            return clip == "no clip" ? "" : clip;
        }

        static bool Defend(VailActor kelvin, Fighter f, string style, VailActor enemy, StrikeEffect? effect, float now, string why, MoveTable.Strike chosen = null)
        {
            // A fighter that does not defend can still play a move already chosen for him.
            if (!f.Defends && chosen == null) return false;
            // The move falls back in order: the chosen one, then a defence of the asked effect,
            // then any playable defence.
            var defence = chosen
                ?? Plugin.Strikes.PickDefence(style, f.LastUsed, MovePlayer.Playable, effect, null)
                ?? Plugin.Strikes.PickDefence(style, f.LastUsed, MovePlayer.Playable, null, null);
            if (defence == null) return false;
            // Not facing the enemy stops the defence here, and it returns false.
            if (!Faces(kelvin, enemy, defence.Name)) return false;
            f.LastUsed[defence.Move] = now;
            if (!MovePlayer.Play(kelvin, defence.Parts, 0f, enemy, defence, 0f, false, false, false, false)) return false;
            // A new defence against this enemy replaces any ended one still recorded for it.
            EndedDefences.Remove(enemy.Pointer);
            GuestView.Strike(kelvin, style, defence, enemy, false);
            f.ReadyAt = now + MovePlayer.Duration(defence);
            var length = MovePlayer.Duration(defence);
            // The blow is expected at the move's evade share of its length, and the evade starts
            // DefendLeadSeconds before that: length 1.0 s, share 0.4 and lead 0.1 s at 10 s give
            // EvadeAt 10.3 s and BlowAt 10.4 s.
            var evadeAt = now + defence.EvadeShare * length - Plugin.DefendLeadSeconds.Value;
            // A defence played while a hit holds him ends that hold, and HitBrokenUntil marks
            // until the move ends.
            if (f.HitHeld)
            {
                f.HitBrokenUntil = now + length;
                f.Held = f.HitHeld = false;
                PoseSmoother.Mark(kelvin);
                if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} breaks out of his hit reaction to answer {ActionLog.Who(enemy)}'s next blow: {defence.Name}");
            }
            // A planned answer is used only with a chosen move and a plan other than Take;
            // otherwise the move's effect decides between Block and Dodge.
            var planned = chosen != null && f.PlanAnswer != Answer.Take;
            var answer = planned ? f.PlanAnswer : defence.Effect == StrikeEffect.Block ? Answer.Block : Answer.Dodge;
            // The limb the enemy is seen swinging wins over the limb in the plan.
            var limb = SwingLimb.TryGetValue(enemy.Pointer, out var swung) ? swung : f.PlanLimb;
            // Works is rolled once here. Until is the earlier of the move's end and the evade
            // start (not before now) plus DefendSeconds and the lead: with the numbers above and
            // DefendSeconds 0.5 s, min(11.0, 10.9) is 10.9 s. AttackSince is -1 when no attack of
            // this enemy is watched.
            Guards.Add(new Guard
            {
                Kelvin = kelvin,
                Effect = defence.Effect,
                From = enemy,
                Defence = defence,
                EvadeAt = evadeAt,
                Start = now,
                BlowAt = evadeAt + Plugin.DefendLeadSeconds.Value,
                Works = Exchange.Succeeds(Situations.DefenceSuccess(Plugin.PerfectDodges.Value, Plugin.DefenceSuccess.Value * Level(kelvin, LiveLayer.DefenceSuccess)), UnityEngine.Random.value),
                Kind = planned ? f.PlanKind : BlowKind.Unknown,
                Limb = limb,
                Answer = answer,
                AttackSince = Attacks.TryGetValue(enemy.Pointer, out var attack) ? attack.Item2 : -1f,
                Until = Math.Min(now + length, Math.Max(evadeAt, now) + Plugin.DefendSeconds.Value + Plugin.DefendLeadSeconds.Value),
            });
            var toEnemy = enemy.transform.position - kelvin.transform.position;
            toEnemy.y = 0f;
            // The why text is a format string whose {0} takes the enemy's name.
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} {string.Format(why, ActionLog.Who(enemy))}: {defence.Name} ({defence.Effect}) at {toEnemy.magnitude:0.0} m");
            // Only dodges open a watch; the planned closing speed is passed only when the move was
            // chosen for him, else 0.
            if (defence.Effect == StrikeEffect.Dodge)
                StartDodge(kelvin, enemy, defence, chosen != null ? f.PlanClosing : 0f, now);
            return true;
        }

        /// <summary>
        /// Sets the stance, turns whole cannibal steps on only for the "cannibal" style, and tells
        /// guests about the guard.
        /// </summary>
        static void RaiseGuard(VailActor kelvin, string style)
        {
            MovePlayer.Stance(kelvin, style);
            CannibalSteps.Whole(kelvin, style == "cannibal");
            GuestView.Guard(kelvin, style);
        }

        static void LowerGuard(VailActor kelvin)
        {
            MovePlayer.Stance(kelvin, null);
            GuestView.Guard(kelvin, null);
            // Guests are told of the body pose only when BodyPose.Set reports that it applied it.
            if (BodyPose.Set(kelvin, 1f, 0f)) GuestView.Body(kelvin, 1f, 0f);
        }

        // A guard whose time is up is dropped; one that never saw the blow is kept as an ended defence.
        static void EndGuards(float now)
        {
            // The list is walked backwards so RemoveAt does not shift an entry that has not been
            // checked yet.
            for (var i = Guards.Count - 1; i >= 0; i--)
            {
                var g = Guards[i];
                if (now < g.Until) continue;
                // Only a guard that never saw its blow is kept as an ended defence, keyed by the
                // enemy, and a later one replaces an earlier one.
                if (!g.BlowSeen && g.From != null && g.Defence != null)
                    EndedDefences[g.From.Pointer] = (g.Kelvin, g.Until, g.Defence.Name, g.AttackSince);
                Guards.RemoveAt(i);
            }
        }

        internal static void Forget(VailActor kelvin)
        {
            // Fight health and knock settings are put back before the fighter record is removed.
            EndFightHealth(kelvin, false);
            RestoreKnock(kelvin);
            Fighters.Remove(kelvin.Pointer);
            EngagedNow.Remove(kelvin.Pointer);
            FullHealth.Remove(kelvin.Pointer);
            Dodges.Remove(kelvin.Pointer);
        }

        internal static bool IsFoe(VailActor actor)
        {
            // An actor is a foe only when some engaged fighter has it as its target.
            foreach (var kv in Fighters)
                if (kv.Value.Target == actor.Pointer && EngagedNow.Contains(kv.Key)) return true;
            return false;
        }

        internal static bool Engaged(VailActor kelvin)
        {
            return kelvin != null && EngagedNow.Contains(kelvin.Pointer);
        }

        internal static bool EnemyAtHand(VailActor kelvin)
        {
            // Counts as true when engaged or when NearestEnemy finds any enemy near him.
            return kelvin != null && (Engaged(kelvin) || NearestEnemy(kelvin, out _) != null);
        }

        internal static VailActor EnemyOf(VailActor kelvin)
        {
            // Null for a Kelvin without a fighter record, as well as for a null Kelvin.
            if (kelvin == null || !Fighters.TryGetValue(kelvin.Pointer, out var f)) return null;
            return f.Enemy;
        }

        void Update()
        {
            // Stopping the meter in finally counts the frame's cost even when Tick throws.
            var started = CostMeter.Start();
            GameSlot.Track(LocalPlayer.Inventory != null);
            try { Tick(); }
            finally { CostMeter.Stop(CostMeter.Part.Fight, started); }
        }

        internal static int EngagedCount => EngagedNow.Count;

        void Tick()
        {
            var now = UnityEngine.Time.time;
            // Steering, guard and dodge ends and attack watching run every frame; the thinking
            // below runs only every ThinkSeconds.
            if (EngagedNow.Count > 0 && Plugin.Enabled.Value && !Plugin.IsGuest) Steer(UnityEngine.Time.deltaTime);
            if (Guards.Count > 0) EndGuards(now);
            if (Dodges.Count > 0) EndDodges(now);
            if (Attacks.Count > 0 && Plugin.Enabled.Value && !Plugin.IsGuest) WatchAttacks(now);
            if (now < _nextThink) return;
            _nextThink = now + Plugin.ThinkSeconds.Value;
            if (Enemies.Clean() > 0) ForgetGoneEnemies();
            // While the mod is off or this is a guest, every think stands all fighters down and
            // empties the engaged set again.
            if (!Plugin.Enabled.Value || Plugin.IsGuest)
            {
                foreach (var f in Fighters.Values)
                {
                    if (f.Kelvin == null) continue;
                    EndFightHealth(f.Kelvin, false);
                    LowerGuard(f.Kelvin);
                    TellSteps(f.Kelvin, f, false);
                }
                if (EngagedNow.Count > 0)
                    ModLog.Trace($"{EngagedNow.Count} Kelvin(s) stop fighting: {(Plugin.IsGuest ? "this is a guest, the host runs the fights" : "General.Enabled is off")}");
                EngagedNow.Clear();
                return;
            }
            foreach (var kelvin in Kelvins.All())
            {
                // Each Kelvin is thought for on his own, so one failing does not stop the rest.
                try { Think(kelvin, now); }
                catch (Exception e) { Plugin.Logger.LogError($"{ActionLog.Who(kelvin)}: fight step failed: {e}"); }
            }
        }

        // ===== ending, starting, acting =====

        static bool Over(Fighter f, Situation sit, float now)
        {
            var t = f.Doing.Thought;
            // A DoingUntil of 0 means no time limit, so then only the thought's own stop ends the
            // act.
            if (t.Stops(sit) || (f.DoingUntil > 0f && now >= f.DoingUntil))
                return true;
            // Attacks end once struck with no combo blows left and ready again; block, dodge and
            // taunt end once struck; every other act ends only by its stop or its time.
            return t.Act switch
            {
                Act.Strike or Act.Combo or Act.Lunge or Act.WalkIn or Act.RunAttack or Act.JumpAttack => f.Struck && f.ComboLeft <= 0 && now >= f.ReadyAt,
                Act.Block or Act.Dodge or Act.Taunt => f.Struck,
                _ => false,
            };
        }

        static void EndDoing(Fighter f, float now, bool cool)
        {
            if (f.Doing == null) return;
            // A cooldown for the group is set only when asked, from a random roll.
            if (cool)
                f.CoolUntil[f.Doing.Group.Name] = now + CannibalChoice.Cooldown(f.Doing.Group, UnityEngine.Random.value);
            f.Doing = null;
            f.DoingUntil = 0f;
            f.ComboLeft = 0;
            f.Struck = false;
            f.Circle = 0;
            f.BackOffUntil = 0f;
            f.BackOffTo = 0f;
            f.Flanking = false;
            f.WalkInBlockedUntil = 0f;
            f.CameMoving = false;
        }

        static void Start(VailActor kelvin, string style, Fighter f, VailActor target, Choice c, Situation sit, float now, float seconds = -1f)
        {
            var t = c.Thought;
            f.Doing = c;
            f.DoingSince = now;
            f.Struck = false;
            f.ComboLeft = 0;
            // A negative seconds is the group's own dwell; 0 lasts until the act ends.
            if (seconds < 0f) seconds = CannibalChoice.Seconds(t, UnityEngine.Random.value);
            // A dwell of 0 or less gives no deadline.
            f.DoingUntil = seconds > 0f ? now + seconds : 0f;
            var slack = Plugin.GiveUpChecks.Value * Plugin.StuckSeconds.Value;
            switch (t.Act)
            {
                case Act.Strike:
                case Act.Lunge:
                case Act.WalkIn:
                case Act.RunAttack:
                case Act.JumpAttack:
                case Act.MoveCloser:
                    // Approaches replace the dwell with a time to reach the enemy: GiveUpChecks 3
                    // times StuckSeconds 1 s gives 3 s slack, 4 m at 2 m/s adds 2 s, plus
                    // StartSeconds and StopSeconds of 0.3 s each, 5.6 s in all; the 0.1 floor
                    // keeps a zero speed from dividing by zero.
                    f.DoingUntil = now + slack + sit.Distance / Math.Max(0.1f, Plugin.WalkInMetersPerSecond.Value) + Plugin.StartSeconds.Value + Plugin.StopSeconds.Value;
                    break;
                case Act.Combo:
                    // One or two more blows after the first.
                    f.ComboLeft = UnityEngine.Random.value < 0.5f ? 1 : 2;
                    f.DoingUntil = now + slack + sit.Distance / Math.Max(0.1f, Plugin.WalkInMetersPerSecond.Value) + Plugin.StartSeconds.Value + Plugin.StopSeconds.Value;
                    break;
                case Act.CircleLeft:
                case Act.CircleRight:
                    f.Circle = t.Act == Act.CircleLeft ? -1 : 1;
                    // The circle keeps his current distance plus girth, never less than
                    // LungeStopMeters.
                    f.CircleRadius = Math.Max(sit.Distance + Girth(kelvin, target), Plugin.LungeStopMeters.Value);
                    break;
                case Act.BackAway:
                case Act.StepBack:
                    // Backing off lasts as long as the dwell and starts from no distance covered.
                    f.BackOffUntil = f.DoingUntil;
                    f.BackOffTo = 0f;
                    break;
                case Act.Block:
                case Act.Dodge:
                    // A defence or taunt that cannot start ends the act with a cooldown and
                    // returns before the pick is logged.
                    if (!Defend(kelvin, f, style, target, t.Act == Act.Block ? StrikeEffect.Block : StrikeEffect.Dodge, now, "anticipates (" + c.Group.Name + ")"))
                    {
                        EndDoing(f, now, cool: true);
                        return;
                    }
                    f.Struck = true;
                    break;
                case Act.Taunt:
                    if (!Taunt(kelvin, f, target, now))
                    {
                        EndDoing(f, now, cool: true);
                        return;
                    }
                    f.Struck = true;
                    break;
                case Act.FlankRun:
                case Act.FlankWalk:
                case Act.FlankWalkBack:
                {
                    // A point off to one side of the enemy, further out than Kelvin stands now.
                    var g = kelvin.transform.position - target.transform.position; g.y = 0f;
                    // The point lies between OutMin and OutMax further out than his current
                    // distance, on a random side at an angle between AngleMin and AngleMax.
                    var dist = g.magnitude + t.OutMin + UnityEngine.Random.value * (t.OutMax - t.OutMin);
                    var side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                    var ang = side * (t.AngleMin + UnityEngine.Random.value * (t.AngleMax - t.AngleMin));
                    // When he stands on the enemy's spot, the direction behind him is used
                    // instead.
                    var dir = g.sqrMagnitude > 0.0001f ? g.normalized : -kelvin.transform.forward;
                    f.FlankPoint = target.transform.position + Quaternion.Euler(0f, ang, 0f) * dir * dist;
                    f.FlankStop = t.ToMeters;
                    f.FlankRun = t.Act == Act.FlankRun;
                    f.Flanking = true;
                    // Flanking has only the slack as its deadline, whatever the dwell was.
                    f.DoingUntil = now + slack;
                    break;
                }
            }
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} picks '{c.Group.Name}' ({t.Act}) at {sit.Distance:0.0} m, facing {sit.Facing:0} deg, {sit.FightSeconds:0} s into the fight" + (f.DoingUntil > 0f ? $", for {f.DoingUntil - now:0.0} s at most" : ""));
        }
    }
}
