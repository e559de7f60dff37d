/*
 * Registers the KelvinFights plugin with BepInEx under one id, display name and version. It also
 * gives the partial Plugin class one place for its settings: static ConfigEntry fields holding
 * bool, float, int, string and Who values. Private constant strings hold comma-separated name
 * lists and Name=value lists. Nothing here assigns the ConfigEntry fields, Logger or
 * AcceptedTypes, so each reads as null until set, and reading .Value before then throws a
 * NullReferenceException.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using Il2CppInterop.Runtime.Injection;
using Sons.Ai.Vail;
using Sons.Items.Core;
using UnityEngine;

namespace KelvinFights
{
    [BepInPlugin("galteno.sotf.kelvinfights", "KelvinFights", Version)]
    public partial class Plugin : BasePlugin
    {
        /// <summary>
        /// This is const because the BepInPlugin attribute above takes it as an argument, and
        /// attribute arguments must be compile-time constants; a static readonly field would not
        /// compile there. BepInEx reads this text as a version number, so it has to stay in dotted
        /// numeric form such as 3.16.0.
        /// </summary>
        internal const string Version = "3.16.0";
        /// <summary>
        /// Being static, it lets code anywhere in the assembly log without a Plugin instance.
        /// Inside Plugin this name hides the BepInEx.Logging.Logger class imported by the using
        /// directive above, so reaching that class from here needs its full name.
        /// </summary>
        internal static ManualLogSource Logger;
        /// <summary>
        /// Other classes in the assembly read internal entries like this one through
        /// Plugin.Name.Value. ConfigEntry returns its current setting on each read, so code that
        /// reads Value when it needs it sees later changes, while code that copies Value once keeps
        /// the old setting.
        /// </summary>
        internal static ConfigEntry<bool> StaggerLikeCannibals;
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Private string entries such as this one are visible only inside Plugin. Other classes
        /// can reach their text only through members of this partial class.
        /// </summary>
        private static ConfigEntry<string> _defaultStyle;
        private static ConfigEntry<string> _notepadStyles;
        private static ConfigEntry<string> _fleeBehaviours;
        private static ConfigEntry<string> _idleBehaviours;
        private static ConfigEntry<string> _demoMoves;
        internal static ConfigEntry<bool> DemoOnPick;
        internal static ConfigEntry<bool> DropCarriedToFight;
        internal static ConfigEntry<bool> ArmedHoldLikePlayer;
        internal static ConfigEntry<float> HoldRangeMeters;
        internal static ConfigEntry<string> StopGesture;
        internal static ConfigEntry<bool> KeepGamePushApart;
        internal static ConfigEntry<bool> AimPastArmour;
        internal static ConfigEntry<float> ArmourGapMeters;
        internal static ConfigEntry<float> DemoDelaySeconds;
        internal static ConfigEntry<float> StopGestureSeconds;
        private static ConfigEntry<string> _enemyKinds;
        private static ConfigEntry<string> _allowedWhileFighting;
        /// <summary>
        /// The state names in this list contain spaces, as in Got Hit Melee, so the text must be
        /// split on commas alone. Splitting on white space would break Run From Explosion into
        /// three words. It is private and const, so the list is fixed at compile time.
        /// </summary>
        private const string OldAllowedWhileFighting = "Wait For Interaction,Run From Explosion,Burning,Electrocuted,Got Hit Explosion,Got Hit Melee,Got Hit Projectile,Die,Drop Now,Dying,Dying Recover,Recover,Find Water,Burning Reaction,Ragdoll Death,Robby Recover Injured,Wait Here,Sleeping Got Hit,Sleeping Hear Noise,Sleeping Player Interact,Wake up,Force Exit Golf Cart,Got Hit Golf Cart,Exit Golf Cart,Got Hit Additive,Dying Raft,Exit Raft,Raft Negative React,Raft Idle Fidget,Swim To Raft,Swim To Player,Explore";
        internal static ConfigEntry<float> AimLeadSeconds;
        internal static ConfigEntry<float> AimFollowSeconds;
        internal static ConfigEntry<float> AimWeight;
        internal static ConfigEntry<float> AimMaxDegrees;
        internal static ConfigEntry<float> PartFitArmMeters;
        internal static ConfigEntry<float> PartFitLegMeters;
        internal static ConfigEntry<bool> KnockdownLikeOthers;
        internal static ConfigEntry<float> RunMetersPerSecond;
        internal static ConfigEntry<float> HitHoldMaxSeconds;
        internal static ConfigEntry<float> GirthReferenceMeters;
        internal static ConfigEntry<float> StartSeconds;
        internal static ConfigEntry<float> StopSeconds;
        internal static ConfigEntry<float> TurnAccelerationDegrees;
        internal static ConfigEntry<float> WalkInMaxMeters;
        internal static ConfigEntry<float> WalkInMetersPerSecond;
        internal static ConfigEntry<float> PathCornerMeters;
        internal static ConfigEntry<float> PathLookAheadMeters;
        internal static ConfigEntry<float> DefendWatchSeconds;
        internal static ConfigEntry<float> FootLockHeightMeters;
        internal static ConfigEntry<float> FeetFloorToleranceMeters;
        internal static ConfigEntry<float> BodyUnderRootMeters;
        internal static ConfigEntry<float> BodyAwayMeters;
        internal static ConfigEntry<float> GuestBodyFromRootMeters;
        internal static ConfigEntry<float> BodyFromRootLogMeters;
        internal static ConfigEntry<bool> FootAnchors;
        internal static ConfigEntry<bool> NoSlide;
        internal static ConfigEntry<float> StanceMeters;
        internal static ConfigEntry<float> NoSlideMetersPerSecond;
        internal static ConfigEntry<float> NoSlideSwingMetersPerSecond;
        internal static ConfigEntry<bool> FootGround;
        internal static ConfigEntry<float> FootGroundMaxMeters;
        internal static ConfigEntry<float> FootAnchorStepMeters;
        internal static ConfigEntry<float> FootAnchorMinStepsPerSecond;
        internal static ConfigEntry<float> FootAnchorStepsPerSpeed;
        internal static ConfigEntry<float> FootAnchorBaseStepsPerSecond;
        internal static ConfigEntry<float> FootAnchorLiftMaxMeters;
        internal static ConfigEntry<float> FootAnchorLiftPerSpeedSquared;
        internal static ConfigEntry<float> FootAnchorReachMeters;
        internal static ConfigEntry<float> FootAnchorHipsDropMeters;
        internal static ConfigEntry<float> FootReleaseSeconds;
        internal static ConfigEntry<float> FootSpeedSmoothingSeconds;
        internal static ConfigEntry<bool> StrikeClasses;
        internal static ConfigEntry<float> CloseAttackMeters;
        internal static ConfigEntry<float> LowAttackShare;
        internal static ConfigEntry<float> LowTargetHeadBelowMeters;
        internal static ConfigEntry<float> MovingAttackAboveMetersPerSecond;
        internal static ConfigEntry<float> MirrorShare;
        internal static ConfigEntry<float> BodySpringAccel;
        internal static ConfigEntry<float> BodySpringInertia;
        internal static ConfigEntry<float> CrouchMeters;
        internal static ConfigEntry<float> CrouchDegrees;
        internal static ConfigEntry<float> StyleRangeNearShare;
        internal static ConfigEntry<float> StyleRangeFarShare;
        internal static ConfigEntry<float> StyleRangeSeconds;
        internal static ConfigEntry<float> BrawlerChargeFromMeters;
        internal static ConfigEntry<float> BrawlerDirtyBelowHealth;
        internal static ConfigEntry<float> BrawlerNearMeters;
        /// <summary>
        /// This is the only int among the Brawler entries; the other three are floats, so this
        /// setting holds only whole numbers.
        /// </summary>
        internal static ConfigEntry<int> BrawlerDirtyEnemies;
        internal static ConfigEntry<float> StrikeCurveIntensity;
        internal static ConfigEntry<float> ContactMaxMeters;
        /// <summary>
        /// Each Live toggle in this run has a float partner with the same stem plus Intensity:
        /// LiveLean with LiveLeanIntensity, LiveBob with LiveBobIntensity, and so on through
        /// LiveKeyPoses. The toggle and its float are separate entries, so switching one off leaves
        /// the other's stored value as it was.
        /// </summary>
        internal static ConfigEntry<bool> LiveLean;
        internal static ConfigEntry<bool> LiveBob;
        internal static ConfigEntry<bool> LiveArms;
        internal static ConfigEntry<bool> LiveAbsorb;
        internal static ConfigEntry<bool> LiveLook;
        internal static ConfigEntry<bool> LiveKeyPoses;
        internal static ConfigEntry<float> LiveKeyPosesIntensity;
        internal static ConfigEntry<float> LiveLeanIntensity;
        internal static ConfigEntry<float> LiveBobIntensity;
        internal static ConfigEntry<float> LiveArmsIntensity;
        internal static ConfigEntry<float> LiveAbsorbIntensity;
        internal static ConfigEntry<float> LiveLookIntensity;
        internal static ConfigEntry<float> LiveNotepadSoftShare;
        internal static ConfigEntry<float> LiveNotepadStrongShare;
        internal static ConfigEntry<float> LeanDegreesPerSpeed;
        internal static ConfigEntry<float> LeanDegreesPerAccel;
        internal static ConfigEntry<float> LeanAccelSmoothing;
        internal static ConfigEntry<float> LeanInertia;
        internal static ConfigEntry<float> LeanMaxDegrees;
        internal static ConfigEntry<float> BobShare;
        internal static ConfigEntry<float> BobMaxMeters;
        internal static ConfigEntry<float> BobPhase;
        internal static ConfigEntry<float> ArmSpringAccel;
        internal static ConfigEntry<float> ArmSpringInertia;
        internal static ConfigEntry<float> ArmMaxLagDegrees;
        internal static ConfigEntry<float> ArmMaxDegreesPerSecond;
        internal static ConfigEntry<float> AbsorbLandFromSpeed;
        internal static ConfigEntry<float> AbsorbLandShare;
        internal static ConfigEntry<float> AbsorbBlowCrouchPerSecond;
        internal static ConfigEntry<float> AbsorbMaxCrouchPerSecond;
        internal static ConfigEntry<float> HeadSpringAccel;
        internal static ConfigEntry<float> HeadSpringInertia;
        internal static ConfigEntry<float> HeadAccelKeep;
        internal static ConfigEntry<float> HeadAccelDamping;
        internal static ConfigEntry<float> HeadMaxDegrees;
        internal static ConfigEntry<float> HeadPitchMaxDegrees;
        internal static ConfigEntry<float> ChestSpringAccel;
        internal static ConfigEntry<float> ChestSpringInertia;
        internal static ConfigEntry<float> ChestMaxDegrees;
        internal static ConfigEntry<float> LookFlipDegrees;
        internal static ConfigEntry<float> LookMaxDegreesPerSecond;
        internal static ConfigEntry<float> LookWhileBlocking;
        /// <summary>
        /// These two private const floats, 52 and 75, can be compared against a stored value only
        /// by members of this partial class.
        /// </summary>
        private const float HeadMaxDefault = 52f;
        private const float OldHeadMaxDefault = 75f;
        private static ConfigEntry<string> _brawlerMoods;
        private static ConfigEntry<string> _styleStances;
        private static ConfigEntry<string> _enemyAttackGroups;
        /// <summary>
        /// Each of the three attack group lists is a prefix of the next. This one has seven names;
        /// EnemyAttackGroups0159 adds Kick Attack Reaction for eight; EnemyAttackGroupsDefault adds
        /// Heavy Run To Attack and Counter Reaction for ten. Any edit that keeps this layering must
        /// append at the end rather than reorder.
        /// </summary>
        private const string EnemyAttackGroupsOld = "Attack Reaction,Combo Attack Reaction,Attack,Run To Attack,Jump Attack,Attack On Damaged,Low Attack React";
        private const string EnemyAttackGroups0159 = "Attack Reaction,Combo Attack Reaction,Attack,Run To Attack,Jump Attack,Attack On Damaged,Low Attack React,Kick Attack Reaction";
        private const string EnemyAttackGroupsDefault = "Attack Reaction,Combo Attack Reaction,Attack,Run To Attack,Jump Attack,Attack On Damaged,Low Attack React,Kick Attack Reaction,Heavy Run To Attack,Counter Reaction";
        /// <summary>
        /// Each entry is Name=whole number, and one name, Step Back Cautious, carries 0. The list
        /// runs largely from high to low but not strictly, since Idle Face Enemy=1 follows the 0.
        /// There are fourteen entries, and their values add up to 2126.
        /// </summary>
        private const string GroupWeightsDefault = "Attack Reaction=1006,Combo Attack Reaction=274,Circle Enemy Reaction=175,Attack=172,Taunt=141,Run To Attack=101,Back Away Reaction=99,Dodge Anticipate=64,Flank Enemy=47,Move Closer=19,Block Anticipate=17,Watch Enemy=10,Step Back Cautious=0,Idle Face Enemy=1";
        private static ConfigEntry<string> _groupWeights;
        private static ConfigEntry<string> _enemyWindups;
        private static ConfigEntry<string> _enemyLastBlows;
        internal static ConfigEntry<float> DefendChance;
        internal static ConfigEntry<float> DefendMeters;
        internal static ConfigEntry<float> DefendSeconds;
        internal static ConfigEntry<float> DefendEverySeconds;
        internal static ConfigEntry<float> BlockDamageShare;
        internal static ConfigEntry<float> DefendWarpMin;
        internal static ConfigEntry<float> DefendWarpMax;
        internal static ConfigEntry<float> DefendWarpAddedSeconds;
        internal static ConfigEntry<float> MoveHeadingDegrees;
        internal static ConfigEntry<float> BodyRadiusMeters;
        internal static ConfigEntry<float> DodgeKindShift;
        internal static ConfigEntry<float> DefenceSuccess;
        internal static ConfigEntry<float> ParryWindowSeconds;
        internal static ConfigEntry<float> ParryGuardCost;
        internal static ConfigEntry<float> PassiveGuardCost;
        internal static ConfigEntry<float> GuardBrokenSeconds;
        internal static ConfigEntry<float> GuardRechargePerSecond;
        internal static ConfigEntry<float> ShoveMetersPerSecond;
        internal static ConfigEntry<float> ShoveTiltDegrees;
        internal static ConfigEntry<float> ShoveSeconds;
        internal static ConfigEntry<float> OpeningSeconds;
        internal static ConfigEntry<float> FeintSeconds;
        internal static ConfigEntry<float> ParryPoseWeight;
        internal static ConfigEntry<bool> FeintLikePlayer;
        /// <summary>
        /// The toggle-and-Intensity pairing applies here as well: LiveRecoil, LiveFlinch and
        /// LiveReel each have a float entry named with the same stem plus Intensity, declared a few
        /// lines below.
        /// </summary>
        internal static ConfigEntry<bool> LiveRecoil;
        internal static ConfigEntry<bool> LiveFlinch;
        internal static ConfigEntry<bool> LiveReel;
        internal static ConfigEntry<bool> LightReactionsReplaceGame;
        internal static ConfigEntry<float> LiveRecoilIntensity;
        internal static ConfigEntry<float> LiveFlinchIntensity;
        internal static ConfigEntry<float> LiveReelIntensity;
        internal static ConfigEntry<float> LightBlowBelowWeight;
        internal static ConfigEntry<float> RecoilMetersPerSecond;
        internal static ConfigEntry<float> RecoilSeconds;
        internal static ConfigEntry<float> ImpactSideShare;
        internal static ConfigEntry<float> FlinchChestDegrees;
        internal static ConfigEntry<float> FlinchChestSpringAccel;
        internal static ConfigEntry<float> FlinchChestSpringInertia;
        internal static ConfigEntry<float> FlinchHeadDegrees;
        internal static ConfigEntry<float> FlinchHeadSpringAccel;
        internal static ConfigEntry<float> FlinchHeadSpringInertia;
        internal static ConfigEntry<float> FlinchMaxDegrees;
        internal static ConfigEntry<float> ReelFromKnockdownShare;
        internal static ConfigEntry<float> ReelDegrees;
        internal static ConfigEntry<float> ReelSpringAccel;
        internal static ConfigEntry<float> ReelSpringInertia;
        internal static ConfigEntry<bool> ThreatRead;
        internal static ConfigEntry<float> Aggression;
        internal static ConfigEntry<float> ThreatSpringAccel;
        internal static ConfigEntry<float> ThreatSpringRiseAccel;
        internal static ConfigEntry<float> ThreatSpringInertia;
        internal static ConfigEntry<float> ThreatBaitAbove;
        internal static ConfigEntry<float> ThreatBaitBelow;
        internal static ConfigEntry<float> ThreatBaitHoldSeconds;
        internal static ConfigEntry<float> ThreatGuard;
        internal static ConfigEntry<float> MissPauseMaxSeconds;
        private static ConfigEntry<string> _dodgeShares;
        private static ConfigEntry<string> _heavyEnemies;
        /// <summary>
        /// This list has ten names. HeavyEnemiesDefault holds the same ten in the same order, with
        /// HeavyMale and FatMale placed in front, for twelve. Names here contain no spaces, so they
        /// are single tokens between commas.
        /// </summary>
        private const string OldHeavyEnemiesDefault = "Fingers,Twins,Armsy,BossMutant,Demon,DemonBoss,MrPuffy,MissPuffy,PuffyBossMale,PuffyBossFemale";
        private const string HeavyEnemiesDefault = "HeavyMale,FatMale,Fingers,Twins,Armsy,BossMutant,Demon,DemonBoss,MrPuffy,MissPuffy,PuffyBossMale,PuffyBossFemale";
        private static ConfigEntry<string> _enemyDownBehaviours;
        private static ConfigEntry<string> _aimBones;
        private static ConfigEntry<string> _enemyDownClips;
        internal static ConfigEntry<float> EnemyUprightShare;
        internal static ConfigEntry<bool> RunLikeCannibals;
        internal static ConfigEntry<float> EnemyReachMeters;
        internal static ConfigEntry<float> ReachHeightMeters;
        internal static ConfigEntry<float> ReachSlopeDegrees;
        internal static ConfigEntry<bool> OwnSteps;
        internal static ConfigEntry<bool> GuardStepsOn;
        internal static ConfigEntry<float> GuardStepsUpTo;
        internal static ConfigEntry<bool> EnemySwingsFromGame;
        internal static ConfigEntry<bool> HumanoidRetarget;
        internal static ConfigEntry<string> OwnStepClips;
        internal static ConfigEntry<float> OwnStepStillBelow;
        internal static ConfigEntry<float> OwnStepFadeSeconds;
        internal static ConfigEntry<string> OwnLoopSpeeds;
        internal static ConfigEntry<float> OwnStepSpringAccel;
        internal static ConfigEntry<float> OwnStepSpringInertia;
        internal static ConfigEntry<string> OwnLoopCycles;
        internal static ConfigEntry<bool> LineOfSight;
        internal static ConfigEntry<bool> FriendlyFire;
        internal static ConfigEntry<bool> SprintTransitions;
        internal static ConfigEntry<bool> CounterMissedBlows;
        internal static ConfigEntry<float> FallClearMeters;
        internal static ConfigEntry<bool> PunishStunned;
        internal static ConfigEntry<bool> TargetWhoAttacks;
        internal static ConfigEntry<bool> KeepEnemiesInFront;
        internal static ConfigEntry<bool> DefendOnlyAimedBlows;
        internal static ConfigEntry<bool> DefendClearLine;
        internal static ConfigEntry<bool> PerfectDodges;
        internal static ConfigEntry<bool> ComboEnders;
        internal static ConfigEntry<bool> SwingsFromAnimatorEvents;
        internal static ConfigEntry<float> InFrontDegrees;
        internal static ConfigEntry<float> InFrontMeters;
        private static ConfigEntry<string> _stunnedStates;
        private static ConfigEntry<string> _outOfReachStates;
        /// <summary>
        /// FistClip and the internal string entries further down, such as TauntClips and
        /// DownFallClips, expose their raw text to the whole assembly. The private string entries,
        /// by contrast, keep their text inside Plugin.
        /// </summary>
        internal static ConfigEntry<string> FistClip;
        /// <summary>
        /// The entries are Name=decimal, with '.' as the decimal mark and ',' between entries, so
        /// the two separators never clash inside this text. Both windup lists end with Other=0.5.
        /// </summary>
        private const string OldWindupsDefault = "Attack Reaction=0.45,Combo Attack Reaction=0.62,Attack=1.19,Run To Attack=1.52,Kick Attack Reaction=0.54,Other=0.5";
        /// <summary>
        /// Compared with OldWindupsDefault, Attack Reaction moves from 0.45 to 0.52, Combo Attack
        /// Reaction from 0.62 to 0.63, Attack from 1.19 to 1.6 and Run To Attack from 1.52 to 1.4.
        /// Kick Attack Reaction stays 0.54, and three names are new. Eight of the ten names in
        /// EnemyAttackGroupsDefault appear here; Attack On Damaged and Low Attack React do not, and
        /// Other is none of those ten.
        /// </summary>
        private const string WindupsDefault = "Attack Reaction=0.52,Combo Attack Reaction=0.63,Attack=1.6,Run To Attack=1.4,Heavy Run To Attack=2.57,Jump Attack=2.26,Kick Attack Reaction=0.54,Counter Reaction=0.87,Other=0.5";
        internal static ConfigEntry<float> EngageMeters;
        internal static ConfigEntry<float> StopMetersFromEnemy;
        internal static ConfigEntry<float> HitReachMeters;
        internal static ConfigEntry<float> HitHeightMeters;
        internal static ConfigEntry<float> HitWindowSeconds;
        internal static ConfigEntry<float> ApproachSpeed;
        internal static ConfigEntry<float> ReaimSeconds;
        internal static ConfigEntry<float> ReaimMeters;
        internal static ConfigEntry<float> SwitchTargetMeters;
        internal static ConfigEntry<float> StuckSeconds;
        internal static ConfigEntry<float> StuckMinProgressMeters;
        internal static ConfigEntry<float> StepUpMeters;
        internal static ConfigEntry<float> TurnDegreesPerSecond;
        internal static ConfigEntry<float> DamageTakenMultiplier;
        internal static ConfigEntry<float> RecoveryScale;
        /// <summary>
        /// HitsToDown, GiveUpChecks and MaxKelvinsPerEnemy are int entries among floats, so their
        /// settings hold whole numbers only.
        /// </summary>
        internal static ConfigEntry<int> HitsToDown;
        internal static ConfigEntry<int> GiveUpChecks;
        internal static ConfigEntry<float> GiveUpSeconds;
        internal static ConfigEntry<float> ReachMarginMeters;
        internal static ConfigEntry<float> FaceToleranceDegrees;
        internal static ConfigEntry<float> StrikeBlendSeconds;
        internal static ConfigEntry<float> LungeStopMeters;
        internal static ConfigEntry<float> ComboBlendSeconds;
        internal static ConfigEntry<float> LeapFeetPastKneesMeters;
        internal static ConfigEntry<float> LeapBodyThicknessMeters;
        internal static ConfigEntry<float> HitboxReachMeters;
        internal static ConfigEntry<float> BodyStrikeReachMeters;
        internal static ConfigEntry<float> StrikeFromMeters;
        internal static ConfigEntry<float> StrikeStepMeters;
        internal static ConfigEntry<float> FightHealthMultiplier;
        internal static ConfigEntry<float> HealthAfterFight;
        internal static ConfigEntry<float> AnswerHitMinSeconds;
        internal static ConfigEntry<float> AnswerHitMaxSeconds;
        internal static ConfigEntry<float> DefendFacingDegrees;
        internal static ConfigEntry<float> StanceBlendSeconds;
        internal static ConfigEntry<float> StrikeDamageMultiplier;
        internal static ConfigEntry<float> StrikeImpactWeight;
        internal static ConfigEntry<float> GuardDropMetersPerSecond;
        internal static ConfigEntry<float> DefendLeadSeconds;
        internal static ConfigEntry<float> DownHeavyWeight;
        internal static ConfigEntry<float> HitDefendAfterSeconds;
        internal static ConfigEntry<int> MaxKelvinsPerEnemy;
        internal static ConfigEntry<bool> StrikeCriticalKnockdown;
        private static ConfigEntry<string> _fearSwitches;
        internal static ConfigEntry<bool> AttackFrozenEnemies;
        internal static ConfigEntry<bool> CannibalSteps;
        internal static ConfigEntry<bool> StrikeDownedEnemies;
        internal static ConfigEntry<string> StepRunClip;
        internal static ConfigEntry<string> StepStanceClip;
        internal static ConfigEntry<string> StepMoveClips;
        /// <summary>
        /// This holds four clip names separated by commas, with no spaces, so each comma-separated
        /// piece is one full name.
        /// </summary>
        private const string TauntDefault = "MaleCannibalTauntA,MaleCannibalTauntC,MaleCannibalTauntFullBodyA,MaleCannibalTauntFullBodyB";
        internal static ConfigEntry<string> TauntClips;
        /// <summary>
        /// The earlier fall lists grow by appending. This one has two names, Prev2DownFallDefault
        /// adds MaleCannibalDeathStomachHitFallBack for three, and DownFallDefault adds a fourth
        /// entry. The light lists follow the same two, three, four pattern.
        /// </summary>
        private const string PrevDownFallDefault = "MaleCannibalHitKnockoutLeftA,MaleCannibalHitFallRight";
        private const string PrevDownFallLightDefault = "MaleCannibalHitFallStraightFromStanding,MaleCannibalDeathHeadHitFallBack";
        private const string Prev2DownFallDefault = "MaleCannibalHitKnockoutLeftA,MaleCannibalHitFallRight,MaleCannibalDeathStomachHitFallBack";
        private const string Prev2DownFallLightDefault = "MaleCannibalHitFallStraightFromStanding,MaleCannibalDeathHeadHitFallBack,MaleCannibalHitHeadFallBack";
        /// <summary>
        /// The last entry holds two clip names joined by '|'. Splitting this text on commas alone
        /// leaves that '|' inside the fourth piece, so any reader of the list has to deal with it.
        /// The name after the '|' also appears in the light fall lists.
        /// </summary>
        private const string DownFallDefault = "MaleCannibalHitKnockoutLeftA,MaleCannibalHitFallRight,MaleCannibalDeathStomachHitFallBack,HeavyMaleCannibalDeathHeadHitFallOnBack|MaleCannibalDeathHeadHitFallBack";
        internal static ConfigEntry<string> DownFallClips;
        /// <summary>
        /// This holds a single name with no comma, so splitting it on commas yields one piece.
        /// </summary>
        private const string DownGroundDefault = "MaleCannibalInjuredOnBack";
        /// <summary>
        /// As in DownFallDefault, the fourth entry joins two names with '|'. The name after the
        /// '|', MaleCannibalHitFallStraightFromStanding, is also the first entry, so the list names
        /// that clip twice.
        /// </summary>
        private const string DownFallLightDefault = "MaleCannibalHitFallStraightFromStanding,MaleCannibalDeathHeadHitFallBack,MaleCannibalHitHeadFallBack,FingersHitFallDownBack|MaleCannibalHitFallStraightFromStanding";
        /// <summary>
        /// This two-name list is not a prefix of the newer fall lists: it ends with
        /// MaleCannibalHitKnockoutRightA, while those continue with MaleCannibalHitFallRight.
        /// </summary>
        private const string OldDownFallDefault = "MaleCannibalHitKnockoutLeftA,MaleCannibalHitKnockoutRightA";
        internal static ConfigEntry<string> DownFallLightClips;
        internal static ConfigEntry<string> DownGroundClips;
        /// <summary>
        /// This holds four stagger clip names, and StaggerBehindDefault below holds two. No default
        /// text is declared beside the right and left stagger entries.
        /// </summary>
        private const string StaggerFrontDefault = "MaleCannibalKnockbackA,MaleCannibalKnockbackB,MaleCannibalHitKnockBackC,MaleCannibalHitKnockbackD";
        internal static ConfigEntry<string> StaggerFrontClips;
        internal static ConfigEntry<string> StaggerRightClips;
        internal static ConfigEntry<string> StaggerLeftClips;
        private const string StaggerBehindDefault = "MaleCannibalHitBehindTurnA,MaleCannibalHitBehindTurnB";
        internal static ConfigEntry<string> StaggerBehindClips;
        internal static ConfigEntry<float> StepDirectionDegrees;
        internal static ConfigEntry<float> StepSwitchSeconds;
        internal static ConfigEntry<float> StepTeleportMeters;
        internal static ConfigEntry<float> TransitionSeconds;
        internal static ConfigEntry<float> HeavyStrikeDamage;
        internal static ConfigEntry<float> BackOffBelowHealth;
        internal static ConfigEntry<float> BackOffSeconds;
        internal static ConfigEntry<float> BackOffMeters;
        internal static ConfigEntry<float> BackOffMetersPerSecond;
        internal static ConfigEntry<float> BackOffStartMeters;
        internal static ConfigEntry<float> CircleMetersPerSecond;
        internal static ConfigEntry<float> WanderLookAheadMeters;
        internal static ConfigEntry<float> OrderPauseSeconds;
        internal static ConfigEntry<float> StepRunAboveMetersPerSecond;
        internal static ConfigEntry<float> StepOwnRunAboveMetersPerSecond;
        internal static ConfigEntry<float> DownWaitSeconds;
        private static ConfigEntry<string> _strikeSounds;
        private static ConfigEntry<string> _soundKinds;
        internal static ConfigEntry<string> SwingSound;
        internal static ConfigEntry<string> ImpactSound;
        internal static ConfigEntry<float> SoundLeadSeconds;
        private static ConfigEntry<string> _givePages;
        private static ConfigEntry<string> _acceptedTypes;
        private static ConfigEntry<string> _armedStyles;
        internal static ConfigEntry<float> ThinkSeconds;
        internal static ConfigEntry<float> ClipSearchSeconds;
        internal static ConfigEntry<float> GuestCheckSeconds;
        /// <summary>
        /// This entry is typed by Who rather than string, so its Value yields a Who and callers
        /// need no parsing of their own.
        /// </summary>
        internal static ConfigEntry<Who> WhoCanChange;
        internal static ConfigEntry<bool> ShowMovesToGuests;
        internal static ConfigEntry<bool> WeaponPlaces;
        internal static ConfigEntry<bool> GivenWeaponFights;
        internal static ConfigEntry<float> MessageSeconds;
        private static ConfigEntry<string> _texts;
        internal static ConfigEntry<bool> FullLogging;
        internal static ConfigEntry<float> CostLogSeconds;
        /// <summary>
        /// Unlike the fields around it, this is a plain static field, not a ConfigEntry. BepInEx
        /// therefore does not write it to the config file or reload it from there; it keeps
        /// whatever value was last assigned, and is null before that.
        /// </summary>
        internal static Types AcceptedTypes;
    }
}
