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
    /// <summary>Kelvin's defence: the enemy blows he reads, answers, meets or lets fall past him.</summary>
    public partial class FightDriver : MonoBehaviour
    {
        /// <summary>
        /// When an enemy's blow last reached each Kelvin through the game's impact, whatever his guard made
        /// of it; a blow whose blade goes off later than this without a new impact fell past him.
        /// </summary>
        private static readonly Dictionary<nint, float> ReachedAt = new Dictionary<nint, float>();

        // ===== An attack he saw: did he defend =====

        /// <summary>
        /// One watched attack, every frame: each fighting Kelvin it may be meant for plans his answer to its
        /// blow (once per blow), times it on the enemy's swing when that can be read, and starts it once the
        /// plan's time has come and the enemy is in reach. True once a Kelvin has answered it.
        /// </summary>
        static bool OnEnemyAttack(VailActor enemy, float since, string group, float now)
        {
            if (enemy.IsDead()) return false;
            var answered = false;
            foreach (var f in Fighters.Values)
            {
                var kelvin = f.Kelvin;
                if (kelvin == null || !EngagedNow.Contains(kelvin.Pointer) || !Kelvins.Fights(kelvin)) continue;
                // A plan against another attacker stands until that attack is over.
                if (f.PlanDefence != null && f.PlanFrom != enemy.Pointer) continue;
                var apart = enemy.transform.position - kelvin.transform.position;
                apart.y = 0f;
                var distance = apart.magnitude;
                if (distance > Plugin.DefendMeters.Value) continue;
                var toward = enemy.transform.forward;
                toward.y = 0f;
                var turned = Vector3.Angle(toward, -apart) <= Plugin.DefendFacingDegrees.Value;
                // With DefendOnlyAimedBlows the game's aim decides, and an enemy turned to him counts only
                // when the aim cannot be read.
                if (!(Plugin.DefendOnlyAimedBlows.Value ? Situations.DefendsAgainst(AimOf(enemy, kelvin), turned) : turned)) continue;
                var lineChecked = Plugin.DefendClearLine.Value && Plugin.LineOfSight.Value;
                if (!Situations.LineLetsDefend(lineChecked, lineChecked && BlockedBy(kelvin, enemy, kelvin.transform.position, apart, distance, false) != null)) continue;
                // A guard he raised for this same attack still holds: it meets this blow too.
                if (GuardsAttack(kelvin, enemy, now)) continue;
                var style = FightStyle(kelvin, f);
                // A blow that fell at or after the planned time is gone; the next one is planned anew.
                if ((f.PlanDefence == null || NextBlowOf(enemy, f.PlanAt)) && !MakePlan(kelvin, f, style, enemy, since, group, now)) continue;

                var evade = MovePlayer.EvadeTime(f.PlanDefence, MovePlayer.Duration(f.PlanDefence));
                // Once the enemy's own swing can be read, it times the answer instead of EnemyWindups.
                var blowIn = SwingBlowIn(enemy, out _);
                if (blowIn >= 0f)
                {
                    f.PlanAt = now + blowIn - evade;
                    f.PlanOnSwing = true;
                }
                // How fast the enemy closes on him since the plan was made, along the line between them.
                if (now > f.PlanEnemyAt)
                {
                    var moved = enemy.transform.position - f.PlanEnemyPos;
                    f.PlanClosing = Blows.Approach(moved.x, moved.z, -apart.x, -apart.z, now - f.PlanEnemyAt);
                }
                var until = Math.Max(0f, f.PlanAt + evade - now);
                var reach = Plugin.EnemyReachMeters.Value > 0f ? Plugin.EnemyReachMeters.Value + Girth(kelvin, enemy) : 0f;
                if (!Blows.ReadyToDefend(now, f.PlanAt, distance, f.PlanClosing, until, reach, f.PlanOnSwing)) continue;

                // The game's hit reaction keeps him from answering for HitDefendAfterSeconds after a blow;
                // any other hold (down) keeps him from it altogether.
                if ((f.HitAt > 0f && now - f.HitAt < Plugin.HitDefendAfterSeconds.Value) || (f.Held && !f.HitHeld)) continue;
                // A move of his own plays on, unless it is a defence whose blow has passed.
                if (MovePlayer.IsPlaying(kelvin, false) && !MovePlayer.DefencePassed(kelvin)) continue;
                if (now < f.NextDefendAt) continue;
                // A blow read on the swing that comes sooner than the defence can reach its evasive pose, at its
                // fastest, leaves no defence: he keeps his guard and takes it.
                if (f.PlanOnSwing && !GesturePilot.CanMeet(evade, until, Plugin.DefendLeadSeconds.Value,
                        MovePlayer.Duration(f.PlanDefence) - evade, 0f, Plugin.Warp)) continue;
                // A lost roll waits out DefendEverySeconds like a defence, so it is not drawn again every frame.
                if (!Exchange.Succeeds(Situations.DefendChance(Plugin.PerfectDodges.Value, Plugin.DefendChance.Value * DefenceLevel(kelvin)), UnityEngine.Random.value))
                {
                    f.NextDefendAt = now + Plugin.DefendEverySeconds.Value;
                    continue;
                }
                if (!Defend(kelvin, f, style, enemy, f.PlanDefence.Effect, now,
                        $"answers {{0}}'s {group} ({f.PlanAnswer}, {f.PlanKind} blow{(f.PlanOnSwing ? ", timed on its swing" : ", timed by EnemyWindups")})", f.PlanDefence))
                    continue;
                f.NextDefendAt = now + Plugin.DefendEverySeconds.Value;
                // The defence's clock is warped so that its evasive pose meets the blow when it comes, and the
                // guard it raised (the last one) is up from that pose, not from its unwarped one.
                MovePlayer.BlowComes(kelvin, enemy, f.PlanAt + evade);
                Guards[^1].BlowAt = f.PlanAt + evade;
                Guards[^1].EvadeAt = Guards[^1].BlowAt - Plugin.DefendLeadSeconds.Value;
                answered = true;
            }
            return answered;
        }

        /// <summary>
        /// His answer to the coming blow and the defence that plays it: his style's lean toward dodging
        /// (DodgeShareByStyle), moved by the kind of blow (DodgeKindShift); a heavy enemy is never parried,
        /// nor is anything while his guard is spent. Timed first by the attack's EnemyWindups. False when his
        /// style has no defence for it.
        /// </summary>
        static bool MakePlan(VailActor kelvin, Fighter f, string style, VailActor enemy, float since, string group, float now)
        {
            GuardNow(f, now);
            var kind = Blows.Of(EnemyClip(enemy));
            var heavy = Plugin.HeavyEnemies.Contains(enemy.TypeId.ToString());
            var lean = Exchange.ParryLean(Exchange.StyleLean(style, f.ArmedStyle != null, Plugin.DodgeShares), f.Stamina.Up(now) ? 1f : 0f);
            var answer = Situations.PerfectAnswer(Plugin.PerfectDodges.Value,
                Exchange.Choose(lean, kind, heavy, Plugin.DodgeKindShift.Value, UnityEngine.Random.value));
            var defence = answer switch
            {
                Answer.Dodge => Plugin.Strikes.PickDefence(style, f.LastUsed, MovePlayer.Playable, StrikeEffect.Dodge,
                    Blows.Ways(kind, UnityEngine.Random.value < 0.5f)),
                // Swaying back: the dodge that takes him out of its reach, else any dodge backwards.
                Answer.StepBack => PickCovering(kelvin, enemy, style, f, StepBackWay)
                    ?? Plugin.Strikes.PickDefence(style, f.LastUsed, MovePlayer.Playable, StrikeEffect.Dodge, StepBackWay),
                // A parry, or a blow taken head-on, meets it on his guard.
                _ => Plugin.Strikes.PickDefence(style, f.LastUsed, MovePlayer.Playable, StrikeEffect.Block),
            };
            if (defence == null) return false;
            f.PlanFrom = enemy.Pointer;
            f.PlanDefence = defence;
            f.PlanAnswer = answer;
            f.PlanKind = kind;
            f.PlanLimb = LimbNow(enemy);
            f.PlanOnSwing = false;
            f.PlanAt = PlannedAt(enemy, since, group, defence);
            f.PlanEnemyPos = enemy.transform.position;
            f.PlanEnemyAt = now;
            f.PlanClosing = 0f;
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} reads {ActionLog.Who(enemy)}'s {group} ({kind} blow{(heavy ? ", too heavy to parry" : "")}): {answer} with {defence.Name}, from {f.PlanAt - now:0.00} s");
            return true;
        }

        /// <summary>
        /// When a defence must start to meet the attack's next blow by EnemyWindups: its windup after the
        /// attack's start, or after its last blow when one has fallen, less the defence's time to its evasive pose.
        /// </summary>
        static float PlannedAt(VailActor enemy, float since, string group, MoveTable.Strike defence)
        {
            var windup = Blows.Windup(Plugin.EnemyWindups, group, Blows.Windup(Plugin.EnemyWindups, "Other", 0f));
            return Blows.PlanStart(since, LastBlowAt.TryGetValue(enemy.Pointer, out var last) ? last : since,
                windup, MovePlayer.EvadeTime(defence, MovePlayer.Duration(defence)));
        }

        /// <summary>Whether a guard he raised for the enemy's attack now watched still holds.</summary>
        static bool GuardsAttack(VailActor kelvin, VailActor enemy, float now)
        {
            foreach (var g in Guards)
                if (g.Kelvin != null && g.Kelvin.Pointer == kelvin.Pointer && g.From != null && g.From.Pointer == enemy.Pointer
                    && now <= g.Until && SameAttack(g.AttackSince, enemy)) return true;
            return false;
        }

        /// <summary>His guard bar brought up to now: GuardRechargePerSecond of it comes back each second since it was last read.</summary>
        static void GuardNow(Fighter f, float now)
        {
            f.Stamina.Tick(now, f.StaminaAt >= 0f ? Math.Max(0f, now - f.StaminaAt) : 0f, Plugin.GuardRechargePerSecond.Value);
            f.StaminaAt = now;
        }

        // ===== The enemy's blade: the blow on its way, and the blow that fell past =====

        /// <summary>
        /// An enemy's blade turned on: its blow is on its way. Its time is kept (combos and counters wait on
        /// it), its place in the swing learned from the first blow of the swing, and the guards up against it
        /// see it, with the limb and kind it is thrown with.
        /// </summary>
        static void BlowComes(VailActor enemy, int stateHash)
        {
            var now = UnityEngine.Time.time;
            LastBlowAt[enemy.Pointer] = now;
            // SwingStarts ends with the blade, so only a swing's first blow is measured from its start.
            if (SwingStarts.TryGetValue(enemy.Pointer, out var swing)) LearnSwing(enemy, now - swing.Item1, swing.Item2);
            // The state's windows were probed for this blow: its limb is read from them.
            var limb = LimbNow(enemy);
            if (limb != null) SwingLimb[enemy.Pointer] = limb;
            var kind = Blows.Of(EnemyClip(enemy));
            foreach (var g in Guards)
            {
                if (g.From == null || g.From.Pointer != enemy.Pointer || g.Kelvin == null || now < g.Start || now > g.Until) continue;
                g.BlowSeen = true;
                if (limb != null) g.Limb = limb;
                if (g.Kind == BlowKind.Unknown) g.Kind = kind;
            }
            // A defence of this attack that ended before its blow was timed too early.
            if (EndedDefences.Remove(enemy.Pointer, out var ended) && ended.Item1 != null && ModLog.Full)
                ModLog.Trace($"{ActionLog.Who(ended.Item1)}'s {ended.Item3} ended {now - ended.Item2:0.00} s before {ActionLog.Who(enemy)}'s blow came (state {stateHash})");
        }

        /// <summary>
        /// An enemy's blade turned off. For each Kelvin fighting it whom its blow did not reach (out of reach,
        /// dodged or not), the attacker is open: his counter is marked, with CounterMissedBlows always,
        /// without it only after his own dodge.
        /// </summary>
        static void MissedBlow(VailActor enemy)
        {
            if (!LastBlowAt.TryGetValue(enemy.Pointer, out var blowAt)) return;
            var now = UnityEngine.Time.time;
            foreach (var f in Fighters.Values)
            {
                var kelvin = f.Kelvin;
                if (kelvin == null || f.Enemy == null || f.Enemy.Pointer != enemy.Pointer || !EngagedNow.Contains(kelvin.Pointer)) continue;
                // A blow the game's impact brought to him touched him; a clean dodge already opened its
                // counter in Resolve.
                if (ReachedAt.TryGetValue(kelvin.Pointer, out var reached) && reached >= blowAt) continue;
                if (AimOf(enemy, kelvin) == Aim.Away) continue;
                var dodged = Dodges.TryGetValue(kelvin.Pointer, out var d) && d.Enemy != null && d.Enemy.Pointer == enemy.Pointer;
                if (!dodged && !Plugin.CounterMissedBlows.Value) continue;
                f.OpeningFrom = enemy.Pointer;
                f.OpeningAt = now;
                f.CounterPending = true;
                if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(enemy)}'s blow falls past {ActionLog.Who(kelvin)}{(dodged ? " (dodged)" : "")}: it is open, he counters");
            }
        }

        /// <summary>
        /// Whether his counter on the enemy goes now: an opening on it marked less than OpeningSeconds ago,
        /// and nothing left to wait for (his defence still playing before its blow has passed, its blade on, more
        /// of its combo to come). An opening that has passed is dropped.
        /// </summary>
        static bool CounterDue(Fighter f, VailActor enemy, float now)
        {
            if (!f.CounterPending || enemy == null || f.OpeningFrom != enemy.Pointer) return false;
            if (!Exchange.InOpening(now, f.OpeningAt, Plugin.OpeningSeconds.Value))
            {
                f.CounterPending = false;
                if (ModLog.Full && f.Kelvin != null) ModLog.Trace($"{ActionLog.Who(f.Kelvin)}'s opening on {ActionLog.Who(enemy)} passes without a counter (OpeningSeconds {Plugin.OpeningSeconds.Value:0.0})");
                return false;
            }
            return f.Kelvin != null && !Exchange.CounterWaits(MovePlayer.Defending(f.Kelvin) && !MovePlayer.DefencePassed(f.Kelvin),
                BlowOn(enemy, now), AttackSeconds(enemy, now), LastBlowAfter(enemy));
        }

        // ===== Blows that reach him =====

        /// <summary>
        /// The guard of his that meets a blow now: the latest defence whose protection has begun (its evade
        /// point less DefendLeadSeconds) and not ended, against the blow's attacker when that is known; null
        /// when none. His guard bar is brought up to now for the blow to spend.
        /// </summary>
        static Guard GuardOf(VailActor kelvin, float now, VailActor source)
        {
            ReachedAt[kelvin.Pointer] = now;
            if (Fighters.TryGetValue(kelvin.Pointer, out var f)) GuardNow(f, now);
            // Kelvin given as his own source says no more than no source.
            var anyone = source == null || source.Pointer == kelvin.Pointer;
            for (var i = Guards.Count - 1; i >= 0; i--)
            {
                var g = Guards[i];
                if (g.Kelvin == null || g.Kelvin.Pointer != kelvin.Pointer || now < g.EvadeAt || now > g.Until) continue;
                if (!anyone && (g.From == null || g.From.Pointer != source.Pointer)) continue;
                g.BlowSeen = true;
                return g;
            }
            return null;
        }

        /// <summary>
        /// A blow reached him with no guard up while its attack goes on (a combo): he steps back out of the
        /// attacker's reach as soon as its hit reaction lets him, so that its next blow finds him gone.
        /// </summary>
        static void LateDodge(VailActor kelvin, float now)
        {
            if (!Fighters.TryGetValue(kelvin.Pointer, out var f) || f.Enemy == null || !EngagedNow.Contains(kelvin.Pointer)) return;
            var enemy = f.Enemy;
            // Only an attack still watched, with more of its blows to come, leaves something to step back from.
            if (!Attacks.TryGetValue(enemy.Pointer, out var attack) || (!MoreBlowsComing(enemy) && AttackSeconds(enemy, now) >= LastBlowAfter(enemy))) return;
            var back = PickCovering(kelvin, enemy, FightStyle(kelvin, f), f, StepBackWay);
            if (back == null) return;
            f.PlanFrom = enemy.Pointer;
            f.PlanDefence = back;
            f.PlanAnswer = Answer.StepBack;
            f.PlanKind = Blows.Of(EnemyClip(enemy));
            f.PlanLimb = LimbNow(enemy);
            f.PlanOnSwing = false;
            // Timed for the combo's next blow; OnEnemyAttack holds it until the hit reaction lets him go.
            f.PlanAt = PlannedAt(enemy, attack.Since, attack.Group, back);
            f.PlanEnemyPos = enemy.transform.position;
            f.PlanEnemyAt = now;
            f.PlanClosing = 0f;
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} hit by {ActionLog.Who(enemy)} with no guard up: steps back late ({back.Name}) from the rest of its combo");
        }

        /// <summary>
        /// PerfectDodges: the blow is cancelled and he is shown slipping it (the defence already playing, else
        /// a dodge of his style started now); its attacker is open for his counter.
        /// </summary>
        static void PerfectDodge(VailActor kelvin, VailActor source, Guard seen)
        {
            var now = UnityEngine.Time.time;
            Fighters.TryGetValue(kelvin.Pointer, out var f);
            var enemy = source != null && source.Pointer != kelvin.Pointer ? source : seen?.From ?? f?.Enemy;
            var shown = MovePlayer.Defending(kelvin) ? MovePlayer.PlayingName(kelvin)
                : f != null && enemy != null && Defend(kelvin, f, FightStyle(kelvin, f), enemy, StrikeEffect.Dodge, now, "slips {0}'s blow (PerfectDodges)")
                    ? MovePlayer.PlayingName(kelvin) : "no dodge shown";
            if (f != null && enemy != null)
            {
                f.OpeningFrom = enemy.Pointer;
                f.OpeningAt = now;
                f.CounterPending = true;
            }
            if (ModLog.Full) ModLog.Trace($"{ActionLog.Who(kelvin)} dodges {(enemy != null ? ActionLog.Who(enemy) : "an enemy")}'s blow perfectly ({shown}): untouched, he counters");
        }
    }
}
