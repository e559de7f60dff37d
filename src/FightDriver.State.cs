/*
 * Holds the shared fight state for Kelvin and the Harmony patches that keep it current as enemies
 * attack and hits land. Per-actor tables are keyed by the actor's Pointer: Fighters by Kelvin's,
 * and the attack and swing tables by the enemy's. An enemy's attack starts in the PerformAction
 * postfix. Each SetMeleeWeaponEnabled toggle then marks one blow live or ended, and a toggle off
 * either re-arms the attack for a further blow or closes it. ServerProcessImpact is patched both
 * ways: the prefix rescales Kelvin's own blows and resolves guards and dodges for hits on Kelvin,
 * then hands pre-hit health through __state and a light blow through Pending to the postfix.
 */
using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using Sons.Items.Core;
using UnityEngine;

namespace KelvinFights
{
    public partial class FightDriver : MonoBehaviour
    {
        /// <summary>
        /// One record per Kelvin, keyed by Kelvin's actor Pointer, as the impact postfix looks it
        /// up with the hit Kelvin's own pointer.
        /// </summary>
        private static readonly Dictionary<nint, Fighter> Fighters = new Dictionary<nint, Fighter>();
        private static readonly HashSet<nint> EngagedNow = new HashSet<nint>();
        private static readonly SwingTimes<(VailActorTypeId, int, int)> Swings = new SwingTimes<(VailActorTypeId, int, int)>(2, 0.15f);
        private static readonly HashSet<(VailActorTypeId, string)> KnownSwings = new HashSet<(VailActorTypeId, string)>();
        /// <summary>
        /// Start time and group name of the enemy's current swing. An attack start sets it, and the
        /// blade switching off clears it.
        /// </summary>
        private static readonly Dictionary<nint, (float, string)> SwingStarts = new Dictionary<nint, (float, string)>();
        /// <summary>
        /// Cleared for an enemy whenever that enemy starts a new attack group, so nothing from an
        /// earlier defence carries into the next attack.
        /// </summary>
        private static readonly Dictionary<nint, (VailActor, float, string, float)> EndedDefences = new Dictionary<nint, (VailActor, float, string, float)>();
        private static readonly Dictionary<nint, float> LastBlowAt = new Dictionary<nint, float>();
        private static readonly HashSet<nint> BlowLive = new HashSet<nint>();
        /// <summary>
        /// Set at each attack start but not cleared when the blade switches off. This keeps a
        /// multi-blow swing's first start time, so later blows can re-arm Attacks with the same
        /// Since.
        /// </summary>
        private static readonly Dictionary<nint, (float Since, string Group)> AttackSince = new Dictionary<nint, (float Since, string Group)>();
        private static readonly HashSet<(VailActorTypeId, int)> ProbedStates = new HashSet<(VailActorTypeId, int)>();
        private static readonly Dictionary<(VailActorTypeId, int, int), float[]> StateWindows = new Dictionary<(VailActorTypeId, int, int), float[]>();
        private static readonly Dictionary<nint, int> ReadSwings = new Dictionary<nint, int>();
        /// <summary>
        /// Shared empty window array, returned in place of a fresh zero-length array.
        /// </summary>
        private static readonly float[] NoWindows = new float[0];
        private static readonly List<(float, float)> FoundWindows = new List<(float, float)>();
        private static readonly Dictionary<(VailActorTypeId, int, int), string> StateLimbs = new Dictionary<(VailActorTypeId, int, int), string>();
        private static readonly Dictionary<nint, string> SwingLimb = new Dictionary<nint, string>();
        private static readonly List<(string, float)> SmbActions = new List<(string, float)>();
        private static readonly Dictionary<(VailActorTypeId, int, int), float[]> GuardWindows = new Dictionary<(VailActorTypeId, int, int), float[]>();
        private static readonly List<Guard> Guards = new List<Guard>();
        private static readonly Dictionary<nint, DodgeWatch> Dodges = new Dictionary<nint, DodgeWatch>();
        private static readonly List<nint> DodgesDone = new List<nint>();
        /// <summary>
        /// Attacks still open, keyed by enemy Pointer. Since is the Time.time at which the attack
        /// group began, and SameAttack compares against it.
        /// </summary>
        private static readonly Dictionary<nint, (VailActor Enemy, float Since, string Group)> Attacks = new Dictionary<nint, (VailActor, float, string)>();
        private static readonly List<nint> AttacksDone = new List<nint>();
        /// <summary>
        /// Reused two-element scratch array and single-entry dodge list. They are static and
        /// shared, so whatever reads them must not keep them across calls.
        /// </summary>
        private static readonly float[] FirstPair = new float[2];
        private static readonly KelvinFights.Logic.DodgeWay[] StepBackWay = new[] { KelvinFights.Logic.DodgeWay.Back };

        /// <summary>
        /// Everything the fight logic remembers about one Kelvin between frames: target, movement,
        /// pathing, plans, guard stamina, mood and pending reactions.
        /// </summary>
        private sealed class Fighter
        {
            public nint Target;
            public VailActor Kelvin, Enemy;
            public float ReadyAt, NextApproachAt;
            public string PendingMove;
            public bool PendingMirror;
            public float FaceOffset, FaceTurn;
            /// <summary>
            /// int.MinValue differs from any item id normally in use, so the first armed item
            /// always counts as a change.
            /// </summary>
            public int ArmedItem = int.MinValue;
            /// <summary>
            /// Start ten frames before frame 0, so a frame-gap check made on the first frames finds
            /// no recent move or turn.
            /// </summary>
            public int MovedFrame = -10, TurnedFrame = -10;
            public Vector3 OrderedAt;
            public float ProgressFrom, ProgressCheckAt;
            public Vector3 ProgressPos;
            public bool InReach;
            public float NextNoStrikeLog, NextDefendAt;
            public bool Held;
            public float HeldPushed;
            public int StalledChecks;
            public int Lying;
            public nint DownTarget;
            public float DownSince;
            public float PauseUntil;
            public bool Ordered;
            public float NextAnswerAt;
            public readonly Dictionary<string, float> LastUsed = new Dictionary<string, float>();
            public object ArmedMap;
            public string ArmedStyle;
            public MeleeWeaponData Weapon;
            public int Circle;
            public float CircleRadius;
            public float BackOffUntil, BackOffTo;
            public bool BackOffPending;
            public bool StepsOn, WalkingIn;
            public float WalkInTo, WalkInBlockedUntil;
            public float NextStepsTell;
            public float Speed, TurnRate;
            public Vector3 Clear;
            public float ApartSpeed;
            public int Corner;
            public float PathAgainAt;
            public Vector3 PathGoal;
            public bool NoPathLogged;
            public nint LookedAt;
            public float HeldSince;
            public float HitAt;
            public bool HitHeld;
            public float HitBrokenUntil;
            public Vector3 LastSteerPos;
            public int LastSteerFrame;
            public bool LastHitHeavy;
            public float NextJumpLog;
            public bool StandLogged;
            public readonly List<Vector3> Path = new List<Vector3>();
            /// <summary>
            /// Fixed 32-slot coordinate buffers kept next to Path. A path longer than 32 corners
            /// would need them grown.
            /// </summary>
            public float[] PathX = new float[32];
            public float[] PathY = new float[32];
            public float[] PathZ = new float[32];
            public readonly Dictionary<string, float> CoolUntil = new Dictionary<string, float>();
            public bool CameMoving;
            public Vector3 SeenPos, SeenVel;
            public float StyleKeep, StyleKeepAgainAt;
            public Goal Goal;
            public float GoalSince;
            public float WaitUntil;
            public float BandNear;
            public int ComboLeft;
            public bool Struck;
            public Choice Doing;
            public float DoingUntil, DoingSince;
            public float FightStart;
            public bool EnterTaunt, EnterTauntPlaying;
            public bool Defends = true;
            public bool Revenge;
            public bool CounterPending;
            public nint PlanFrom;
            public MoveTable.Strike PlanDefence;
            public float PlanAt, PlanClosing;
            public Vector3 PlanEnemyPos;
            /// <summary>
            /// The -1 defaults on the time fields lie below any Time.time value, which is never
            /// negative.
            /// </summary>
            public float PlanEnemyAt = -1f;
            public bool PlanOnSwing;
            public string PlanLimb;
            public nint OpeningFrom;
            public float OpeningAt = -1f;
            public readonly Threat Threat = new Threat();
            public float ThreatAt = -1f, ClassRoll = -1f;
            public float SeenAt = -1f;
            public readonly GuardStamina Stamina = new GuardStamina();
            public float StaminaAt = -1f;
            public Mood Mood, MoodBefore;
            public float MoodAt = -1f;
            public bool MoodStruck;
            public bool Flanking, FlankRun;
            public Vector3 FlankPoint;
            public float FlankStop;
            public Answer PlanAnswer;
            public BlowKind PlanKind;
        }

        /// <summary>
        /// Accepts a playable strike only if Spacing.Covers says its backward share scaled by
        /// _coverStand, over its duration, can cover _coverMissing. Its inputs come from static
        /// fields, not parameters, so those fields must be set before each use.
        /// </summary>
        private static readonly Func<MoveTable.Strike, bool> CoversNow = s => MovePlayer.Playable(s) &&
            Spacing.Covers(MovePlayer.BackShare(s) * _coverStand, MovePlayer.Duration(s), _coverMissing, 0f, 0f);
        private static float _walkableSlope = -1f;
        private static readonly Dictionary<int, string> StateNames = new Dictionary<int, string>();
        /// <summary>
        /// Reach tier read by FitsNow; 1 unless set otherwise before the check.
        /// </summary>
        private static float _fitTier = 1f;
        // Whether a strike still lands when Kelvin has to turn and move in to
        // it: the one place in the game that looks at where the enemy stands.
        private static readonly Func<MoveTable.Strike, bool> FitsNow = s =>
        {
            // An unplayable strike is rejected before any reach or height test.
            if (!MovePlayer.Playable(s)) return false;
            // For animation-driven strikes with a known shape, reach is tested where the enemy
            // will be when the first blow lands. That is the current distance moved on by the
            // closing speed over the first-blow time, floored at 0 s. If the strike's min-max
            // reach at this tier misses that point, it is refused.
            if (s.ReachAt(_fitTier) != null && s.From == DamageSource.Animation && Plugin.Shapes != null &&
                Plugin.Shapes.Of.TryGetValue(s.Move, out var shape) &&
                !StrikeReach.Lands(s.MinAt(_fitTier), s.MaxAt(_fitTier),
                    StrikeReach.AtBlow(_fitDistance, _fitClosing, Math.Max(0f, shape.FirstBlowSeconds))))
                return false;
            // Heights are shares of standing height, one per blow.
            var heights = s.HeightsAt(_fitTier);
            // Without body zones, a positive stand height, an animation-driven strike or any
            // heights, the height test cannot run, so the strike is accepted.
            if (_fitZones == null || _fitStand <= 0f || s.From != DamageSource.Animation || heights.Length == 0) return true;
            for (int i = 0; i < heights.Length; i++)
            {
                // A strike may list fewer parts than heights; the index is clamped, so with three
                // heights and one part all three use Parts[0]. Leg moves get the leg margin,
                // everything else the arm margin.
                float margin = PartFit.LegMove(s.Parts[Math.Min(i, s.Parts.Length - 1)]) ? Plugin.PartFitLegMeters.Value : Plugin.PartFitArmMeters.Value;
                // The aimed point is feet plus share times stand height. For example, feet 0,
                // stand 1.8 and share 0.5 give 0.9 m. If that point falls in no zone within the
                // margin (PartOf gives Auto), the blow would hit nothing and the strike is
                // refused.
                if (PartFit.PartOf(_fitFeet + heights[i] * _fitStand, _fitZones, margin, out _) == StrikeTarget.Auto) return false;
            }
            return true;
        };
        /// <summary>
        /// A defence Kelvin has committed to against one enemy's blow: its time window, the chosen
        /// defence and how it should end.
        /// </summary>
        private sealed class Guard
        {
            public VailActor Kelvin, From;
            public float Start, Until, EvadeAt, BlowAt;
            /// <summary>
            /// -1 never passes SameAttack, so a guard not tied to an attack start matches no
            /// tracked attack.
            /// </summary>
            public float AttackSince = -1f;
            public StrikeEffect Effect;
            public MoveTable.Strike Defence;
            public bool BlowSeen, Works = true;
            public BlowKind Kind;
            public string Limb;
            public Answer Answer;
        }
        /// <summary>
        /// True only when the enemy has an open attack whose start matches since within a
        /// millisecond. Because Attacks is re-armed with the original start for later blows, all
        /// blows of one multi-blow swing count as the same attack.
        /// </summary>
        private static bool SameAttack(float since, VailActor enemy)
        {
            // A negative since is refused even if a tracked attack exists.
            return Attacks.TryGetValue(enemy.Pointer, out var tracked) &&
                since >= 0f && Math.Abs(tracked.Since - since) < 0.001f;
        }
        private sealed class DodgeWatch
        {
            public VailActor Kelvin, Enemy;
            public MoveTable.Strike Defence;
            public float Start, EndAt, EvadeAt;
            public float GapFrom;
            public float Closing;
            public Vector3 KelvinFrom, EnemyFrom;
            public string Refused;
            public int Refusals;
            public float HeldFrom;
            public string Names;
        }
        [HarmonyPatch(typeof(VailActor), nameof(VailActor.PerformAction))]
        internal static class EnemyAttacks
        {
            /// <summary>
            /// Runs after the game starts an enemy's action group and opens a tracked attack when
            /// that group is one of the configured attack groups.
            /// </summary>
            private static void Postfix(VailActor __instance, Sons.Ai.Vail.Group group)
            {
                // Nothing is tracked while no fight is engaged, and Kelvin's own actions never
                // count as enemy attacks.
                if (group == null || EngagedNow.Count == 0 || __instance == null || Kelvins.Is(__instance)) return;
                // A null name is treated as empty, and whitespace is trimmed before the configured
                // group list is checked.
                string name = (group._name ?? "").Trim();
                if (!Plugin.EnemyAttackGroups.Contains(name)) return;
                var enemy = __instance.Pointer;
                // Plans made against the enemy's previous attack are dropped before the new one is
                // recorded.
                ForgetPlans(enemy);
                // The same Time.time stamps all three tables, so SameAttack and the swing data
                // agree on the start.
                Attacks[enemy] = (__instance, UnityEngine.Time.time, name);
                AttackSince[enemy] = (UnityEngine.Time.time, name);
                SwingStarts[enemy] = (UnityEngine.Time.time, name);
                EndedDefences.Remove(enemy);
                ReadSwings.Remove(enemy);
            }
        }
        [HarmonyPatch(typeof(VailActor), nameof(VailActor.SetMeleeWeaponEnabled))]
        internal static class EnemySwings
        {
            /// <summary>
            /// Runs after the game switches an enemy's weapon hitbox on or off. On marks a blow as
            /// live; off ends it.
            /// </summary>
            private static void Postfix(VailActor __instance, bool value, int stateHash)
            {
                if (__instance == null || Kelvins.Is(__instance)) return;
                // Windows are probed before BlowComes and MovePlayer see the blow, so they work
                // from this state's windows.
                if (value)
                {
                    BlowLive.Add(__instance.Pointer);
                    ProbeWindows(__instance, stateHash);
                    BlowComes(__instance, stateHash);
                    MovePlayer.BlowNow(__instance);
                }
                else
                {
                    // The blade is off: the blow is no longer live and any holds tied to it end.
                    BlowLive.Remove(__instance.Pointer);
                    MovePlayer.EndHolds(__instance);
                    // The swing's own start and reach numbers end with it.
                    SwingStarts.Remove(__instance.Pointer);
                    ReadSwings.Remove(__instance.Pointer);
                    // MissedBlow runs on every blade-off, including ones followed by another blow
                    // in the same swing.
                    MissedBlow(__instance);
                    // If another blow follows in this swing, the attack stays open under its first
                    // start time and group. The early return also keeps the current plans.
                    if (MoreBlowsComing(__instance) && AttackSince.TryGetValue(__instance.Pointer, out var first))
                    {
                        Attacks[__instance.Pointer] = (__instance, first.Since, first.Group);
                        if (ModLog.Full)
                            ModLog.Trace($"{ActionLog.Who(__instance)}'s {first.Group}: another blow comes in this swing, watched for it");
                        return;
                    }
                    // Only when the swing is over is the attack closed. Unanswered runs only if an
                    // open attack existed, and plans against this enemy are dropped.
                    if (Attacks.Remove(__instance.Pointer, out var ended)) Unanswered(__instance, ended.Group);
                    ForgetPlans(__instance.Pointer);
                }
            }
        }
        /// <summary>
        /// Rolls come from UnityEngine.Random.value, so they follow Unity's global random state.
        /// </summary>
        private static readonly Dice MindDice = new Dice(() => UnityEngine.Random.value);
        private static readonly Dictionary<string, float> Typical = new Dictionary<string, float>();
        private static readonly Dictionary<int, int> BodyOwners = new Dictionary<int, int>();
        private static readonly Dictionary<int, string> OwnerNames = new Dictionary<int, string>();
        private static readonly Dictionary<nint, Knock> OwnKnock = new Dictionary<nint, Knock>();
        private static readonly Dictionary<nint, float> HalfWidths = new Dictionary<nint, float>();
        private static readonly HashSet<nint> LiveEnemies = new HashSet<nint>();
        private static readonly List<nint> GoneKeys = new List<nint>();
        private static readonly Dictionary<nint, float> Radii = new Dictionary<nint, float>();
        /// <summary>
        /// Preallocated buffer that holds at most eight ground hits per cast.
        /// </summary>
        private static readonly Il2CppStructArray<RaycastHit> GroundHits = new Il2CppStructArray<RaycastHit>(8);
        private static readonly Dictionary<nint, float> FullHealth = new Dictionary<nint, float>();
        /// <summary>
        /// Saved and Boost multiply to the health used as full during a fight, as the impact
        /// postfix reads it.
        /// </summary>
        private static readonly Dictionary<nint, (float Saved, float Boost)> Boosted = new Dictionary<nint, (float, float)>();
        private static readonly Dictionary<nint, float> HitCap = new Dictionary<nint, float>();
        private static readonly Dictionary<nint, bool> PushApartBefore = new Dictionary<nint, bool>();
        private static readonly Dictionary<nint, (float Saved, float Boost, float Health)> SavedAtSave = new Dictionary<nint, (float, float, float)>();

        private sealed class Knock
        {
            public bool Enabled, OnlyPlayer;
            public float Amount, Recover;
            public float StaggerPerHit, StaggerRecover;
            public float Distance, Time, MinReact;
        }

        [HarmonyPatch(typeof(VailActor), nameof(VailActor.ServerProcessImpact))]
        internal static class TakesHits
        {
            /// <summary>
            /// Runs before the game applies any impact. __2 is damage, __9 impact weight, __12
            /// critical knockdown, and __13 the game's combo-finisher flag. Returning false skips
            /// the game's impact.
            /// </summary>
            private static bool Prefix(VailActor __instance, ref float __2, MonoBehaviourStimuli __3, ImpactType __5, Vector3 __8,
                ref float __9, bool __10, bool __11, ref bool __12, ref bool __13, out float __state)
            {
                // __state stays -1 on every path that should leave the postfix idle. Only a hit on
                // Kelvin that goes ahead sets it to his health.
                __state = -1f;
                // Clears any light blow left from an earlier impact, so the postfix only reacts to
                // one set during this call.
                Pending = null;
                // With the mod off, the game handles the impact untouched and the postfix does
                // nothing.
                if (!Plugin.Enabled.Value) return true;
                if (!Kelvins.Is(__instance))
                {
                    // For an enemy target, only blows that MovePlayer reports as Kelvin's landing
                    // strike are changed; all other impacts pass through.
                    if (!MovePlayer.BlowLanding(__instance, SourceOf(__3), out float damage, out bool finisher)) return true;
                    // The last blow of Kelvin's combination is marked as a finisher unless the
                    // game already marked it.
                    if (finisher && !__13)
                    {
                        __13 = true;
                        if (ModLog.Full)
                            ModLog.Trace(ActionLog.Who(__instance) + " takes the last blow of Kelvin's combination: combo finisher (the game may stagger it)");
                    }
                    float gameWeight = __9;
                    bool gameCritical = __12;
                    // Scales impact weight by how heavy the strike is, capped at 1. With
                    // HeavyStrikeDamage 40, damage 20 gives 0.5 and damage 60 gives 1. If either
                    // value is not positive, the full weight is used.
                    float heavyShare = Plugin.HeavyStrikeDamage.Value > 0f && damage > 0f ? Math.Min(1f, damage / Plugin.HeavyStrikeDamage.Value) : 1f;
                    float gate = ReactGate(__instance);
                    __9 = Blows.ImpactWeight(Plugin.StrikeImpactWeight.Value * heavyShare, gate, __9);
                    // A weight left under the enemy's reaction gate means the game will play no
                    // hit reaction, so it is logged as a warning.
                    if (__9 < gate)
                        Plugin.Logger.LogWarning($"{ActionLog.Who(__instance)} takes a blow of Kelvin without the game's hit reaction: the game's own weight for it {gameWeight:0.##} is under its gate {gate:0.##}");
                    if (!Plugin.StrikeCriticalKnockdown.Value) __12 = false;
                    MovePlayer.ImpactTaken(__instance, SourceOf(__3), $"the game's impact, weight {gameWeight:0.##} -> {__9:0.##} (its hit reaction from {gate:0.##})");
                    if (ModLog.Full)
                        ModLog.Trace($"{ActionLog.Who(__instance)} hit by Kelvin: {__2:0.#} damage, weight {gameWeight:0.##} -> {__9:0.##}, critical knockdown {gameCritical} -> {__12}, blocked {__10}, by armour {__11}");
                    return true;
                }
                // The trace at the end indexes FullHealth directly for this Kelvin, so it relies
                // on an entry being there.
                NoteHealth(__instance);
                // A guard is looked up only for damaging hits while Kelvin is fighting.
                Guard guard = Kelvins.Fights(__instance) && __2 > 0f ? GuardOf(__instance, UnityEngine.Time.time, SourceOf(__3)) : null;
                // With perfect dodges on, every damaging melee hit during a fight is dodged,
                // whatever the guard says.
                bool perfectDodge = Plugin.PerfectDodges.Value && __5 == ImpactType.Melee && __2 > 0f && Kelvins.Fights(__instance);
                // LateDodge runs only for a damaging hit during a fight that no guard covered and
                // no perfect dodge will take.
                if (guard == null && __2 > 0f && Kelvins.Fights(__instance) && !perfectDodge)
                    LateDodge(__instance, UnityEngine.Time.time);
                // Keeps the guard for the enemy, limb and blow kind even when the guard below
                // fails and is cleared.
                Guard seen = guard;
                if (guard != null)
                {
                    Outcome outcome = Resolve(__instance, guard, UnityEngine.Time.time);
                    // An evaded or parried blow skips the game's impact entirely; __state is still
                    // -1, so the postfix does nothing.
                    if (outcome == Outcome.Evaded || outcome == Outcome.Parried) return false;
                    // A failed guard lets the full hit through. Any other outcome keeps the guard,
                    // so the block damage share applies below.
                    if (outcome == Outcome.Hit) guard = null;
                }
                // Checked after the guard, so a guard that evaded or parried has already returned.
                if (perfectDodge)
                {
                    PerfectDodge(__instance, SourceOf(__3), seen);
                    return false;
                }
                // Health before the hit, passed to the postfix to detect a real health loss.
                __state = __instance.GetHealth();
                // Outside a fight or for harmless impacts the game proceeds unchanged, but the
                // postfix still runs stagger and reactions.
                if (!Kelvins.Fights(__instance) || __2 <= 0f) return true;
                if (Fighters.TryGetValue(__instance.Pointer, out var fighter)) fighter.HitAt = UnityEngine.Time.time;
                LiveBody.Jolt(__instance);
                float damageIn = __2, weightIn = __9;
                // If reading the direction throws, the hit is marked non-melee and LastHitDir
                // keeps its earlier value.
                LastHitMelee = __5 == ImpactType.Melee;
                try
                {
                    LastHitDir = __instance.CalculateImpactDirection(__8);
                }
                catch (Exception ex)
                {
                    LastHitMelee = false;
                    Plugin.Logger.LogWarning($"Hit direction not read: {ex.Message}");
                }
                // With damage 30, multiplier 0.5 and block share 0.4, a blocked hit drops to 15
                // (unless Capped lowers it) and then to 6.
                __2 = Capped(__instance, __2 * Plugin.DamageTakenMultiplier.Value);
                if (guard != null) __2 *= Plugin.BlockDamageShare.Value;
                __9 *= Plugin.DamageTakenMultiplier.Value;
                bool critical = __12;
                if (fighter != null)
                    fighter.LastHitHeavy = (critical || weightIn >= Plugin.DownHeavyWeight.Value) && LastHitDir != -2;
                // Clearing happens after critical was captured, so the heavy check and the log
                // still see the game's value.
                if (!Plugin.KnockdownLikeOthers.Value) __12 = false;
                // Light melee blows are queued here and played in the postfix after the game has
                // applied the hit.
                if (__5 == ImpactType.Melee && Reactions.Light(weightIn, critical, Plugin.LightBlowBelowWeight.Value))
                {
                    VailActor from = SourceOf(__3);
                    // A missing source, or Kelvin as his own source, falls back to the guarded
                    // enemy, then to the fighter's enemy.
                    if (from == null || from.Pointer == __instance.Pointer)
                        from = seen?.From ?? fighter?.Enemy;
                    var blow = new Blow { From = from, Weight = weightIn };
                    blow.Limb = seen?.Limb ?? (from != null ? LimbNow(from) : null);
                    // A blow kind known from the guard wins; otherwise it is read from the enemy's
                    // current clip.
                    blow.Kind = seen != null && seen.Kind != BlowKind.Unknown ? seen.Kind
                        : from != null ? Blows.Of(EnemyClip(from)) : BlowKind.Unknown;
                    Pending = blow;
                }
                if (ModLog.Full)
                    ModLog.Trace($"{ActionLog.Who(__instance)} {(guard != null ? "blocks a blow, pushed by it" : "hit while fighting")}: {damageIn:0.#} -> {__2:0.#} damage, weight {weightIn:0.##} -> {__9:0.##}{(critical ? __12 ? ", critical knockdown kept" : ", critical knockdown removed" : "")} (health {__instance.GetHealth():0.#} of {FullHealth[__instance.Pointer]:0.#}," +
                        $" knockdown level {__instance._knockdownLevel:0.##} of {__instance._knockdownAmount:0.##} before it)");
                return true;
            }

            /// <summary>
            /// Runs after the game applied an impact that the prefix let through on Kelvin. It
            /// turns the hit into stagger or reaction and into pause, retreat or revenge decisions.
            /// </summary>
            private static void Postfix(VailActor __instance, float __state)
            {
                if (__state < 0f) return;
                // Pending is taken and cleared at once, so one queued blow is reacted to at most
                // once.
                Blow blow = Pending;
                Pending = null;
                // A stagger replaces the light reaction; React runs only if Stagger returned
                // false.
                bool staggered = Stagger(__instance);
                if (blow != null && !staggered) React(__instance, blow);
                float health = __instance.GetHealth();
                // Only a real drop in health during a fight with a known fighter changes his
                // plans.
                if (health < __state && Kelvins.Fights(__instance) && Fighters.TryGetValue(__instance.Pointer, out var fighter))
                {
                    // A hit ends a pause early so he fights back at once.
                    if (fighter.PauseUntil > UnityEngine.Time.time)
                    {
                        fighter.PauseUntil = 0f;
                        ModLog.Trace(ActionLog.Who(__instance) + " is hit during his pause: he fights back");
                    }
                    // Full health is the boosted fight health if present, else the recorded full
                    // health, else 0, which turns off the retreat test.
                    float full = Boosted.TryGetValue(__instance.Pointer, out var boost) ? boost.Saved * boost.Boost
                        : FullHealth.TryGetValue(__instance.Pointer, out var max) ? max : 0f;
                    float backOffBelow = KelvinSettings.Get<float>(__instance, Plugin.BackOffBelowHealth);
                    // Retreat fires only when this hit crosses the threshold downward. With full
                    // 100 and threshold 0.3, 35 to 25 crosses; 25 to 20 does not and falls through
                    // to revenge.
                    if (fighter.Enemy != null && full > 0f && __state / full >= backOffBelow && health / full < backOffBelow)
                    {
                        fighter.BackOffPending = true;
                    }
                    else if (fighter.Enemy != null && UnityEngine.Time.time >= fighter.NextAnswerAt)
                    {
                        // The next answer is allowed after a random wait between the min and max
                        // settings, e.g. 2 to 4 s for settings of 2 and 4. A hit that triggers a
                        // retreat neither sets revenge nor moves this time.
                        fighter.NextAnswerAt = UnityEngine.Time.time + Plugin.AnswerHitMinSeconds.Value +
                            UnityEngine.Random.value * (Plugin.AnswerHitMaxSeconds.Value - Plugin.AnswerHitMinSeconds.Value);
                        fighter.Revenge = true;
                        if (ModLog.Full)
                            ModLog.Trace(ActionLog.Who(__instance) + " is hit: he strikes back once the game lets him go (Attack On Damaged)");
                    }
                }
                // The rest only builds a trace, so it is skipped unless full logging is on.
                if (!ModLog.Full) return;
                Sons.Ai.Vail.Group group = __instance.GetActiveGroup();
                ModLog.Trace($"{ActionLog.Who(__instance)} after the hit: health {__state:0.#} -> {__instance.GetHealth():0.#}{(Boosted.ContainsKey(__instance.Pointer) ? " (fight health)" : "")}, doing '{group?._name}'" +
                    $", knockdown level {__instance._knockdownLevel:0.##} of {__instance._knockdownAmount:0.##}");
            }
        }
    }
}
