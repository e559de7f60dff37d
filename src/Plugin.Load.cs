/*
 * Loads the plugin once at startup. It first sets up the per-Kelvin choices file and the slot-move
 * handler, then binds every setting of the .cfg, then brings settings still at an earlier default
 * up to the current ones. After that it reads the settings and starts the runtime. Each migration
 * is a one-shot step guarded by a marker file, and the steps run in the order written, so one
 * value can pass through several steps in a single start. Settings are read once after the
 * migrations and section moves, and again after every later change through the SettingChanged
 * handler. Only then are the three injected component types registered and placed on one hidden,
 * persistent object, and the Harmony patch classes installed one by one, each failure logged
 * without stopping the load.
 */
using BelneTro.SotfCommon;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using KelvinFights.Logic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace KelvinFights;

public partial class Plugin : BasePlugin
{
    /// <summary>
    /// BepInEx calls this once when it loads the plugin. The order inside matters: the logger comes
    /// before anything logs, and the choices file before the slot handler. Every Bind comes before
    /// the migrations that rewrite those entries, and the migrations and moves come before the
    /// first ReadSettings. The SettingChanged handler is attached after all of them, and type
    /// registration comes before AddComponent. An exception from any step outside a try leaves Load
    /// at that point, so nothing after it runs, the patches included.
    /// </summary>
    public override void Load()
    {
        // Logger is set first so that the self-checks and every step after them can log through
        // it.
        Logger = Log;
        // Runs before any setting is bound or read, so it can rely only on Logger, set just above.
        // An exception thrown here ends Load before the config file is touched.
        ClipFilter.SelfCheck();
        // Runs before the Texts entry is bound further down, whose description is built from
        // Texts.Keys.
        Texts.SelfCheck();
        // The choices file sits in BepInEx's config folder beside the .cfg, under a fixed name.
        // Choices is set before the Moved subscription below, so no Moved event can reach Kelvins
        // before it exists.
        Kelvins.Choices = new KelvinChoices(Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.kelvins.txt"));
        // KelvinSettings receives the same ConfigFile the binds below write into, before any of
        // them runs.
        KelvinSettings.Config = Config;
        // The handler is a static method, attached once per Load and before any setting is bound.
        GameSlot.Moved += Kelvins.SlotMoved;

        // Each line the choices file could not parse is logged once per start. The message says
        // such lines stay in the file and have no effect.
        foreach (string line in Kelvins.Choices.BadLines)
            Log.LogError($"Kelvin choices file: line '{line}' not understood (kept, ignored)");

        // LoadStrikes runs before any setting is bound, so it cannot read these entries' values at
        // this point.
        LoadStrikes();
        // Enabled, the Sounds entries and the Texts, Performance and Debug entries are bound with
        // a plain description and so carry no tag. Most fight, weapon and multiplayer entries
        // carry the "HostDecides" tag on their ConfigDescription.
        Enabled = Config.Bind("General", "Enabled", true,
            "True = Kelvin's notepad gets a Fight page (a style per Kelvin; a fighting Kelvin no longer flees, he goes for the enemies near him) and his give bag takes weapons. False = Kelvin as in the game (a weapon he holds can still be taken back).");

        // BepInEx replaces a value outside an AcceptableValueList with the list's first entry, and
        // the default goes through the same check. "none" therefore stays the default only while
        // it is in Styles.All. A mistyped style becomes Styles.All's first entry, not "none".
        _defaultStyle = Config.Bind("Fight", "DefaultStyle", "none",
            new ConfigDescription("Style of every Kelvin until his own notepad's Fight page gives him one (each Kelvin keeps his own). none = as in the game.", new AcceptableValueList<string>(Styles.All), "HostDecides"));
        // The default offers every style in Styles.All's order, joined with commas and no spaces.
        // Adding a style to Styles.All adds it here only for configs still at the default.
        _notepadStyles = Config.Bind("Fight", "NotepadStyles", string.Join(",", Styles.All),
            new ConfigDescription($"Styles offered on the Fight page of Kelvin's notepad, in this order, separated by commas (from: {string.Join(", ", Styles.All)}). Empty = no Fight page.", null, "HostDecides"));

        // Bound as a string with the default "auto". Its description allows three forms: the word
        // auto, a comma list of the game's page names, or an empty value. No migration step below
        // rewrites it, so changing this default reaches only configs that lack the key.
        _givePages = Config.Bind("Weapons", "GivePages", "auto",
            new ConfigDescription("Pages of the give bag added when you give Kelvin something (the game only shows clothes). auto = every page of your bag that holds something he can fight with, and on those pages everything else is greyed out. Or the game's pages separated by commas (MeleeWeapons, Throwables, Tinker…; Virginia's pages are never added: their take-back slots are hers). Empty = as in the game.", null, "HostDecides"));
        // A bool entry, true by default. No marker step touches it, so a value already saved stays
        // as written.
        WeaponPlaces = Config.Bind("Weapons", "WeaponPlaces", true,
            new ConfigDescription("When you give Kelvin something, the weapons the game's give bag has no place for (katana, machete, guns, bows, chainsaw…) get one of their own, at real size, on the page of their type or on another page with room; only the weapons you own show. Those that fit nowhere (crossbow, crafted bow, spear, fire axe: too large for any page) cannot be given. Off = only the game's places. Default: on.", null, "HostDecides"));
        // A bool, default true. Its description ties it to ArmedStyles: it applies to a weapon
        // whose word maps to a style other than none. A new default here reaches only configs
        // without this key.
        GivenWeaponFights = Config.Bind("Weapons", "GivenWeaponFights", true,
            new ConfigDescription("A weapon you give Kelvin that has a fighting style (see ArmedStyles) makes him fight with that style, even when his notepad's Combat page says none. Bare hands with Combat none: he still does not fight. Off = Combat none always means he does not fight. Default: on.", null, "HostDecides"));
        // A bool, default true. It refers to GuardDropMetersPerSecond, bound further down, for the
        // speed at which he lowers his arms.
        ArmedHoldLikePlayer = Config.Bind("Weapons", "ArmedHoldLikePlayer", true,
            new ConfigDescription("In a fight with a weapon, between strikes and while he walks, his arms hold it as you hold it (the first pose of that weapon's attack). Off = his arms follow his walk and stance, the weapon in his closed hand. He lowers them when he runs (GuardDropMetersPerSecond). Default: on.", null, "HostDecides"));
        // The default lists longer words ahead of shorter words they contain: tacticalaxe before
        // axe, smallrock before rock, crossbow and tacticalbow before bow, timebomb before bomb.
        // The description has the first matching word pick, so keep that order when adding words.
        // The leading =none words keep those items from ever being taken.
        _armedStyles = Config.Bind("Weapons", "ArmedStyles",
            "ammo=none,armour=none,armor=none,rail=none,suppressor=none,devil=none,blueprint=none,stone=none,machete=machete,katana=katana,sword=katana,chainsaw=chainsaw,spear=spear,taser=taser,pickaxe=pickaxe,tacticalaxe=tacticalaxe,tactical axe=tacticalaxe,axe=heavyaxe,knife=knife,putter=putter,club=club,severedarm=severedarm,severed arm=severedarm,severedleg=severedleg,severed leg=severedleg,stick=stick,bone=bone,torch=torch,smallrock=smallrock,small rock=smallrock,golfball=smallrock,golf ball=smallrock,rock=rock,flare=flare,stungun=stungun,stun gun=stungun,pistol=pistol,revolver=revolver,shotgun=shotgun,rifle=rifle,crossbow=crossbow,slingshot=slingshot,tacticalbow=tacticalbow,tactical bow=tacticalbow,bow=bow,grenade=grenade,timebomb=timebomb,time bomb=timebomb,bomb=grenade,molotov=molotov",
            new ConfigDescription("While he holds a weapon, the first word its name contains picks his strikes, as word=style separated by commas (styles of the move table: one per weapon: machete, katana, heavyaxe, tacticalaxe, knife, club, stick, bone, torch, putter, taser, pickaxe, severedarm, severedleg, rock, spear, chainsaw, and what shoots or is thrown; each plays the attacks the game plays for that weapon, with the weapon's damage; none = he never takes it). No match = he never takes it. Empty = he takes no weapon.", null, "HostDecides"));
        // The default names two of the game's item types, comma-separated with no spaces. Kelvin
        // holds one item at a time whatever this list holds.
        _acceptedTypes = Config.Bind("Weapons", "AcceptedItemTypes", "Weapon,RangedWeapon",
            new ConfigDescription("Item types Kelvin takes from the bag and holds, one at a time, separated by commas (the game's item types).", null, "HostDecides"));
        // These three sound entries carry no "HostDecides" tag, unlike the fight settings around
        // them.
        _strikeSounds = Config.Bind("Sounds", "StrikeSounds", "auto",
            "Sounds of his strikes, heard where the move is seen; never a voice. auto = the game's swing whoosh (SwingSound) for every strike, armed or not; a shot or a throw makes the weapon's own sound. Or the game's sound names (event:/...) separated by commas, played together. Empty = silent. The sound of a blow landing always comes from the game.");
        // SwingSound is also the destination of the FallbackSound move near the end of Load. That
        // move runs after this Bind, so the entry already exists when it is handed over. It has a
        // plain description, so it carries no HostDecides tag.
        SwingSound = Config.Bind("Sounds", "SwingSound", "event:/SotF Events/Mutant SFX/mutantWhooshes/whoosh_medium",
            "The game's whoosh each strike makes (event:/...). Empty = silent. Others that fit: event:/SotF Events/Mutant SFX/mutantWhooshes/whoosh_fast.");
        // Has a plain description and no HostDecides tag, like the other Sounds entries. An empty
        // string is a valid value and is described as silence.
        ImpactSound = Config.Bind("Sounds", "ImpactSound", "event:/combat/weapons/club/limb_hits_flesh",
            "The game's sound (event:/...) heard where a blow of Kelvin touches its enemy, for every machine that has the mod. Empty = silent. Others that fit: event:/combat/weapons/club/arm_hits_flesh, event:/combat/weapons/rock/rock_hits_flesh.");

        // The default is the older list with Robby Attack Reaction appended, which is exactly what
        // the 0.1.50 step appends. A migrated config and a fresh one therefore hold the same
        // string.
        _fleeBehaviours = Config.Bind("Advanced", "FleeBehaviours",
            "Robby Cower,Flee From Enemies,Robby Back Away,Hide Behind Player,Watch Enemy,Point At Enemy,Robby Attack Reaction",
            new ConfigDescription("Kelvin's own behaviours (names as the FullLogging log shows them) that a fighting Kelvin no longer runs, however the game reaches them, separated by commas.", null, "HostDecides"));
        // Bound under Advanced, so the section loop near the end also offers it a move from Fight
        // and from Sounds under the key IdleBehaviours.
        _idleBehaviours = Config.Bind("Advanced", "IdleBehaviours", "Robby Stand Idle",
            new ConfigDescription("Kelvin's own idle behaviours (his gestures; names as the FullLogging log shows them, separated by commas) that a fighting Kelvin never runs while an enemy is within EngageMeters, even when he pauses a fight. Default: Robby Stand Idle.", null, "HostDecides"));
        // A bool under Fight, default true. DemoMoves and DemoDelaySeconds, bound next, only
        // describe the demo this switch turns on.
        DemoOnPick = Config.Bind("Fight", "DemoOnPick", true,
            new ConfigDescription("True = picking a style in Kelvin's notepad shows a very short demo of it (seen by the host and by the player who picked).", null, "HostDecides"));
        // The default is the same string the lot 3 demo step writes. On a start where the 0.1.48
        // marker is still absent, that step removes the cannibal entry from this default, because
        // here the entry is followed by "; ". A fresh config therefore ends without it. The
        // replace of cmu_56_03_1523_punch_left_hand further down also runs on every start,
        // whatever the markers say.
        _demoMoves = Config.Bind("Advanced", "DemoMoves",
            "brawler=cmu_13_17_215_punch_right_hand+cmu_13_18_1375_punch_left_hand; boxing=cmu_14_02_1967_punch_left_hand+cmu_14_02_4437_punch_right_hand; karate=cmu_135_09_1281_punch_right_hand+cmu_144_06_848_kick_right_foot; kickboxing=cmu_15_13_1575_punch_right_hand+accad_g9_1_54_kick_right_foot; taekwondo=cmu_143_24_92_kick_left_foot+cmu_144_05_2196_kick_right_foot; wrestling=cmu_144_05_731_kick_right_foot+cmu_90_07_670_kick_left_foot; cannibal=cmu_13_17_215_punch_right_hand+cmu_13_18_1375_punch_left_hand; muaythai=cmu_86_06_6473_knee_right_knee+mixamo_c9c7a323_47_knee_right_knee; wingchun=cmu_14_02_1967_punch_left_hand+cmu_14_02_4437_punch_right_hand; mma=cmu_15_13_1776_punch_right_hand+cmu_143_24_92_kick_left_foot; capoeira=mixamo_m121200901_4_kick_left_foot+mixamo_c9cba193_4_kick_right_foot",
            new ConfigDescription("Moves each style's demo plays, as style=move+move; style=move (move names from the mod's move list; only the moves shipped with this version play).", null, "HostDecides"));
        // A float in seconds with no AcceptableValueRange attached, so a negative or very large
        // value is taken as written. The Advised range is only text, as for every numeric entry in
        // this method.
        DemoDelaySeconds = Config.Bind("Advanced", "DemoDelaySeconds", 1f,
            new ConfigDescription("Wait after the pick before the demo starts, in seconds (he puts his notepad away). Advised: 0.5 to 2.", null, "HostDecides"));
        // A name outside the list falls back to the list's first entry, "None", not to the default
        // Cower.
        StopGesture = Config.Bind("Fight", "StopGesture", "Cower",
            new ConfigDescription("His own animation when 'none' is picked (one of his animator switches). None = nothing.", new AcceptableValueList<string>("None", "Cower", "Hide", "BackAway", "ShakeHead", "ThumbsUp", "PointAtEnemies", "RefuseOrder"), "HostDecides"));
        // A float, default 1.5 seconds. It matters only when StopGesture is not None, but the two
        // are bound independently and neither Bind checks the other.
        StopGestureSeconds = Config.Bind("Advanced", "StopGestureSeconds", 1.5f,
            new ConfigDescription("How long that animation lasts, in seconds. Advised: 1 to 3.", null, "HostDecides"));

        // A comma-separated string list under Fight, defaulting to the two kinds Cannibal and
        // Creepy. No migration step rewrites it.
        _enemyKinds = Config.Bind("Fight", "EnemyKinds", "Cannibal,Creepy",
            new ConfigDescription("Creatures a fighting Kelvin goes for, separated by commas (the game's kinds: Cannibal, Creepy = mutants, Animal, Other).", null, "HostDecides"));
        // A float in metres, default 25. IdleBehaviours above names this distance in its
        // description; binding order does not link the two entries.
        EngageMeters = Config.Bind("Fight", "EngageMeters", 25f,
            new ConfigDescription("A fighting Kelvin goes for enemies this close to him, in metres. Advised: 10 to 40.", null, "HostDecides"));
        // A bool, default true. Its description keeps a given weapon in his hand even when this
        // drops what he carries.
        DropCarriedToFight = Config.Bind("Fight", "DropCarriedToFight", true,
            new ConfigDescription("True = when a fight starts he drops what he carries (logs, sticks, stones), as he does when you open your notepad; a weapon you gave him stays in his hand. False = he keeps carrying it. Default true.", null, "HostDecides"));
        // A bool, default true. No migration below touches it, so an old config keeps whatever it
        // held.
        AttackFrozenEnemies = Config.Bind("Fight", "AttackFrozenEnemies", true,
            new ConfigDescription("True = he also goes for enemies whose AI is switched off (frozen by another mod, such as Enemy AI Toggle). False = he leaves them alone.", null, "HostDecides"));
        // A bool, default true. When false, its description has him wait in guard by a downed
        // enemy. What counts as downed comes from EnemyDownBehaviours, EnemyDownClips and
        // EnemyUprightShare further down.
        StrikeDownedEnemies = Config.Bind("Fight", "StrikeDownedEnemies", true,
            new ConfigDescription("True = an enemy lying on the ground (as the game itself sees it) gets his style's ground strikes: a kick into the body bare-handed, the weapon's own ground attack armed, a shot downward. False = he waits by it in guard until it gets up. Default true.", null, "HostDecides"));
        // A bool under Fight, default true. Its description treats the cannibal style apart from
        // every other style.
        CannibalSteps = Config.Bind("Fight", "CannibalSteps", true,
            new ConfigDescription("True = while he fights, his legs take the cannibals' combat steps (no sliding feet); with the cannibal style his whole body moves like theirs (hunched run, stance), with any other style his upper body stays his own or his style's guard. False = his own run and stance.", null, "HostDecides"));
        // A bool, default true. The roles, speeds and stride timings it relies on are
        // OwnStepClips, OwnLoopSpeeds and OwnLoopCycles, bound under Advanced below.
        OwnSteps = Config.Bind("Fight", "OwnSteps", true,
            new ConfigDescription("True = in a fight he walks, runs, steps back and turns with his own animations (with their starts, stops and turns), and his body goes where they take it, as the game moves its cannibals. False = the mod moves him and fits cannibal steps under him, as before 2.0.0.", null, "HostDecides"));
        // The property is GuardStepsOn but the file key is GuardSteps. Changing the key string
        // would leave every value already saved under the old key unread.
        GuardStepsOn = Config.Bind("Fight", "GuardSteps", true,
            new ConfigDescription("True = while he moves slowly in guard (stepping in, back or around his enemy), his legs take his style's own guard steps (boxing, kickboxing and MMA: a boxer's steps forward, back, left and right) and his arms keep his guard. False = his own walk under his guard, as before 2.13.0.", null, "HostDecides"));
        // A float multiple, default 2. Per its description, 0 turns the guard steps off,
        // separately from the GuardSteps switch above.
        GuardStepsUpTo = Config.Bind("Advanced", "GuardStepsUpTo", 2f,
            new ConfigDescription("His guard steps show up to this many times the speed they were captured at (each step's own length over its own time, 0.3 to 0.55 m per second); faster, he walks. 0 = never. Default 2. Advised: 1.5 to 3.", null, "HostDecides"));
        // A bool, default true. SwingsFromAnimatorEvents further down covers the enemies whose
        // blows are timed by other animation events.
        EnemySwingsFromGame = Config.Bind("Fight", "EnemySwingsFromGame", true,
            new ConfigDescription("True = he times his blocks and dodges on the moment each enemy blow lands as the game writes it in that enemy's attack, from its very first blow. False = he learns that moment from the blows he sees, as before 2.1.0.", null, "HostDecides"));
        // A bool, default true. A change to it reaches ReadSettings through the SettingChanged
        // handler attached later in Load.
        HumanoidRetarget = Config.Bind("Fight", "HumanoidRetarget", true,
            new ConfigDescription("True = the game's animations he borrows (cannibals, creatures) are fitted to his body by Unity's own humanoid retargeting, his height and limbs sized to him. False = they are copied bone by bone, as before 2.2.0.", null, "HostDecides"));
        // The default gives start and stop roles too; the description says they are accepted and
        // ignored.
        OwnStepClips = Config.Bind("Advanced", "OwnStepClips", "WalkStart=IdleToWalkForward, Walk=WalkForward, WalkStop=WalkForwardToIdle, RunStart=IdleToRunForward, Run=RunForward, RunStop=RunForwardToIdle, SprintStart=RobbyIdleToSprintForward, Sprint=RobbySprintForward, SprintStop=RobbySprintForwardToIdle, BackStart=RobbyIdleToWalkBack, Back=RobbyWalkBack, BackStop=RobbyWalkBackToIdle, Left=WalkLeft, Right=WalkRight, TurnLeft=IdleTurnLeft, TurnRight=IdleTurnRight, TurnAround=IdleTurnAround",
            new ConfigDescription("His own animations for each way of moving in a fight (role=animation, separated by commas; roles: Walk, Run, Sprint (blended by his speed), Back, Left, Right, TurnLeft, TurnRight, TurnAround). Start and stop roles of older versions are accepted and ignored. Default: his own animations from the game.", null, "HostDecides"));
        // Role=speed pairs joined by ", ", using the same loop role names as OwnStepClips above.
        // No migration step rewrites it, so editing this default reaches only configs that lack
        // the key.
        OwnLoopSpeeds = Config.Bind("Advanced", "OwnLoopSpeeds", "Walk=1.54, Run=2.24, Sprint=5.99, Back=1.06, Left=1.27, Right=1.47",
            new ConfigDescription("How fast each of his animations carries him, in metres per second (animation=speed, separated by commas): the walk, run and sprint are mixed so his feet match the ground at his real speed. Default: measured on his own animations.", null, "HostDecides"));
        // A float, default 40. It is the spring strength paired with OwnStepSpringInertia just
        // below.
        OwnStepSpringAccel = Config.Bind("Advanced", "OwnStepSpringAccel", 40f,
            new ConfigDescription("How hard his speed pulls toward the speed the fight asks (higher = he gets going and stops quicker). Default 40. Advised: 20 to 80.", null, "HostDecides"));
        // Its description bounds it to 0 to 1, but no AcceptableValueRange is attached, so a value
        // such as 1.2 is saved and passed on as written.
        OwnStepSpringInertia = Config.Bind("Advanced", "OwnStepSpringInertia", 0.85f,
            new ConfigDescription("How much of his change of speed carries over from one frame to the next, 0 to 1 (higher = smoother, slower to settle). Default 0.85. Advised: 0.7 to 0.95.", null, "HostDecides"));
        OwnLoopCycles = Config.Bind("Advanced", "OwnLoopCycles", "Walk=1@0.95, Run=1@0.40, Sprint=2@0.20, Back=2@0.56, Left=1@0.00, Right=1@0.96",
            new ConfigDescription("How many strides each of his animations holds and where in it his left foot is furthest forward (animation=strides@share of the animation, separated by commas): his walk, run and sprint are mixed with the same foot forward at the same time. Default: measured on his own animations.", null, "HostDecides"));
        // A float in metres per second, default 0.3. It is a separate key from
        // StepRunAboveMetersPerSecond, even though both have the same default.
        OwnStepStillBelow = Config.Bind("Advanced", "OwnStepStillBelow", 0.3f,
            new ConfigDescription("Below this speed, in metres per second, he stands (his guard shows). Default 0.3. Advised: 0.2 to 0.6.", null, "HostDecides"));
        // A float in seconds, default 0.25. No migration rewrites it.
        OwnStepFadeSeconds = Config.Bind("Advanced", "OwnStepFadeSeconds", 0.25f,
            new ConfigDescription("How long one of his animations fades in or out, in seconds. Default 0.25. Advised: 0.15 to 0.4.", null, "HostDecides"));
        // A bool under Fight, default true. Its run clip comes from StepRunClip, bound next, and
        // its speed threshold from GuardDropMetersPerSecond.
        RunLikeCannibals = Config.Bind("Fight", "RunLikeCannibals", true,
            new ConfigDescription("When he runs in a fight (faster than GuardDropMetersPerSecond, his guard down), his body takes the cannibals' run (StepRunClip: bent forward), his arms his own (theirs throw the elbows back; the cannibal style takes them too), instead of their legs under his upright body. Standing and stepping keep his style's guard. False = their legs only, as 0.1.60 to 0.1.68. Default: on.", null, "HostDecides"));
        // A value outside the list falls back to its first entry, MaleCannibalRunAggressive, which
        // is also the default.
        StepRunClip = Config.Bind("Advanced", "StepRunClip", "MaleCannibalRunAggressive",
            new ConfigDescription("The cannibals' animation his body takes while he runs to his enemy (it follows the ground he covers). Default MaleCannibalRunAggressive (0.1.49: his own run does not play while the mod carries him, his feet slid; his guard holds his arms). None = his own run.", new AcceptableValueList<string>("MaleCannibalRunAggressive", "MaleCannibalWalkAggressive", "None"), "HostDecides"));
        // The first entry, not the default, is the fallback: a value outside the list becomes
        // MaleCannibalIdleAgitated, while the default is idleAggressive.
        StepStanceClip = Config.Bind("Advanced", "StepStanceClip", "idleAggressive",
            new ConfigDescription("The cannibals' animation his body takes between his strikes, in reach of his enemy. Default idleAggressive (0.1.32: MaleCannibalIdleAgitated holds the elbows further back and the head tossing). None = his own stance.", new AcceptableValueList<string>("MaleCannibalIdleAgitated", "idleAggressive", "None"), "HostDecides"));
        // A float, default 0.3 m/s. Per its description, the stance clip applies below this speed
        // and the step clips above it.
        StepRunAboveMetersPerSecond = Config.Bind("Advanced", "StepRunAboveMetersPerSecond", 0.3f,
            new ConfigDescription("While he fights, his body takes the cannibals' steps (run, walk, back, side, circle) above this ground speed and their stance below it, in metres per second. Default 0.3. Advised: 0.2 to 0.8.", null, "HostDecides"));
        // A float, default 2.4. Its description makes it count only when StepRunClip is None.
        StepOwnRunAboveMetersPerSecond = Config.Bind("Advanced", "StepOwnRunAboveMetersPerSecond", 2.4f,
            new ConfigDescription("With StepRunClip None: above this ground speed his own run shows instead of the cannibals' walking steps, in metres per second (their walks go 1 to 1.5). Default 2.4. Advised: 1.8 to 3.", null, "HostDecides"));
        // Nine clip names joined by commas with no spaces. An empty value leaves only StepRunClip,
        // as described.
        StepMoveClips = Config.Bind("Advanced", "StepMoveClips", "MaleCannibalWalkAggressive,MaleCannibalWalkForwardStrafe,MaleCannibalWalkBack,MaleCannibalWalkSideStrafeLeft,MaleCannibalWalkSideStrafeRight,MaleCannibalWalkForwardSideStrafeLeft,MaleCannibalWalkForwardSideStrafeRight,MaleCannibalWalkBackStrafeLeft,MaleCannibalWalkBackStrafeRight",
            new ConfigDescription("The cannibals' step animations his body may take while he fights, besides StepRunClip, separated by commas (the game's clip names). Each one's direction and speed are read from the clip itself; the one that goes the way he really moves, at the nearest speed, is shown, so his feet follow his body. Empty = the run only.", null, "HostDecides"));
        // A float in degrees, default 25. It sets a band around the best-matching direction, and
        // inside that band speed picks the clip.
        StepDirectionDegrees = Config.Bind("Advanced", "StepDirectionDegrees", 25f,
            new ConfigDescription("Among the step animations whose direction is within this many degrees of the best one, the one nearest his speed is shown, in degrees. Default 25. Advised: 15 to 40.", null, "HostDecides"));
        // A float in seconds, default 0.15. It is the hold time that stops the display flickering
        // between two step clips.
        StepSwitchSeconds = Config.Bind("Advanced", "StepSwitchSeconds", 0.15f,
            new ConfigDescription("A new step animation shows only once it has stayed the right one this long, in seconds (no flicker between two). Default 0.15. Advised: 0.1 to 0.3.", null, "HostDecides"));
        // A float in metres, default 3. A body movement larger than this within one frame is not
        // treated as a step.
        StepTeleportMeters = Config.Bind("Advanced", "StepTeleportMeters", 3f,
            new ConfigDescription("A jump of his body farther than this in one frame (a teleport, a respawn) is not taken as a step, in metres. Default 3. Advised: 2 to 6.", null, "HostDecides"));
        // A float in seconds under Fight, default 0.3. Per its description, 0 disables the fade.
        TransitionSeconds = Config.Bind("Fight", "TransitionSeconds", 0.3f,
            new ConfigDescription("Every change of what moves his body (a strike starts or is cut, a hit reaction, a step change, the fight starts or ends) fades from the pose he had over this time, in seconds, so his body never jumps. 0 = no fade. Default 0.3. Advised: 0.15 to 0.5.", null, "HostDecides"));
        // Measured in the game's own speed units, not in metres per second, unlike
        // RunMetersPerSecond further down.
        ApproachSpeed = Config.Bind("Advanced", "ApproachSpeed", 1f,
            new ConfigDescription("How fast he runs to an enemy, in the game's speed units (0.3 = walk, 0.6 = the jog he uses to follow you, 1 = his full run). Advised: 0.6 to 1.", null, "HostDecides"));
        // A float in metres, default 1. LungeStopMeters, bound later with a default of 0.9, also
        // limits how close he gets.
        StopMetersFromEnemy = Config.Bind("Advanced", "StopMetersFromEnemy", 1f,
            new ConfigDescription("He stops running this far from the enemy, in metres. Advised: 0.8 to 1.6.", null, "HostDecides"));
        // A float in metres, default 1.1. Per its description, it is used only for strikes that
        // have no measured reach.
        StrikeFromMeters = Config.Bind("Advanced", "StrikeFromMeters", 1.1f,
            new ConfigDescription("For a strike without a measured reach (a strike with one starts where his hand or foot lands on the enemy's body): he starts it only once the enemy is this close (plus the strike's own run-up for a dropkick, a spear…), in metres; farther he closes in. His blows touch only with his limb, so a strike thrown from farther hits the air. Default 1.1. Advised: 1 to 1.4 (more with StrikeStepMeters).", null, "HostDecides"));
        // A float in metres, default 0, which adds no push. LungeStopMeters still sets the nearest
        // he can get.
        StrikeStepMeters = Config.Bind("Advanced", "StrikeStepMeters", 0f,
            new ConfigDescription("Each strike pushes him in toward the enemy before its blow, at most this far (plus the strike's own run-up), in metres, eased, never closer than LungeStopMeters. His legs do not step for it, so above 0 he slides. Default 0 = only the strike's own steps move him. Advised: 0 to 0.3.", null, "HostDecides"));
        // A float in metres, default 0.35, measured from the end of the striking limb.
        // BodyStrikeReachMeters below does the same from the chest.
        HitboxReachMeters = Config.Bind("Advanced", "HitboxReachMeters", 0.35f,
            new ConfigDescription("His blow touches what is this close to the end of his striking limb (fist, foot, knee, elbow), toward the body part it aims at, in metres; farther = a miss. Advised: 0.2 to 0.5.", null, "HostDecides"));
        // A float in metres, default 0.7, measured from the chest for body strikes.
        BodyStrikeReachMeters = Config.Bind("Advanced", "BodyStrikeReachMeters", 0.7f,
            new ConfigDescription("A body strike (spear, splash, shoulder) touches what is this close to his chest, toward the body part it aims at, in metres. Advised: 0.5 to 0.9.", null, "HostDecides"));
        // A float multiplier under Fight, default 2, where 1 keeps the game's health.
        // HealthAfterFight and HitsToDown, bound later, set the health he leaves a fight with and
        // the cap on each hit.
        FightHealthMultiplier = Config.Bind("Fight", "FightHealthMultiplier", 2f,
            new ConfigDescription("While he fights an enemy his health (the game's own, 100 for Kelvin in this version) is multiplied by this, and brought back in proportion when the fight ends, at least HealthAfterFight if he is standing (0.1.10 run: a cannibal blow does about 50, so one blow sent him to the ground). 1 = as in the game. Default 2 (0.1.16: 4 made him too hard to beat). Advised: 1 to 4.", null, "HostDecides"));
        // A float, default 1. It applies to unarmed strikes only; a weapon keeps the game's
        // damage.
        StrikeDamageMultiplier = Config.Bind("Fight", "StrikeDamageMultiplier", 1f,
            new ConfigDescription("Multiplies the damage of every unarmed strike (1 = as set in the move table, 2 = twice as hard). A weapon keeps the game's own damage. Advised: 0.5 to 3.", null, "HostDecides"));
        // The 0.1.32 step below raises an exact 1.0 to this default of 1.5, once.
        StrikeImpactWeight = Config.Bind("Fight", "StrikeImpactWeight", 1.5f,
            new ConfigDescription("Impact weight of his blows, which the game uses to decide whether the enemy staggers or falls (a cannibal's heavy blow on Kelvin weighs 2). Lower = enemies fall less. Never above the game's own weight for that blow. Default 1.5 (0.1.32: at 1 no enemy ever fell). Advised: 0.5 to 3.", null, "HostDecides"));
        // A float, default 20. By the proportional rule its description states, with the defaults
        // a blow of 10 damage weighs 10 / 20 × 1.5 = 0.75. A value of 0 makes every blow weigh
        // StrikeImpactWeight.
        HeavyStrikeDamage = Config.Bind("Fight", "HeavyStrikeDamage", 20f,
            new ConfigDescription("A blow of this damage weighs StrikeImpactWeight; a lighter blow weighs less in proportion (a jab of 7 about a third), so jabs stagger less than kicks. 0 = every blow weighs StrikeImpactWeight. Default 20. Advised: 15 to 30.", null, "HostDecides"));
        // A bool, default false. It is one of the few switches in this method that default to off.
        StrikeCriticalKnockdown = Config.Bind("Fight", "StrikeCriticalKnockdown", false,
            new ConfigDescription("True = his blows keep the game's critical knockdown (a sure fall). False (default) = the game decides the fall from damage and weight only.", null, "HostDecides"));
        // GroupWeightsDefault is declared elsewhere in the class. No marker step compares against
        // it, so changing it reaches only configs without this key.
        _groupWeights = Config.Bind("Fight", "GroupWeights", GroupWeightsDefault,
            new ConfigDescription("What he does between and around his strikes, chosen as a cannibal chooses (the same distances, angles, chances and waits as the game's cannibals): how often each of their combat behaviours is picked when several could run, as 'name=weight' separated by commas (0 = never; a missing name = 1). Default: how often the cannibals picked each one in real games. Idle Face Enemy is only picked when nothing else can run.", null, "HostDecides"));
        // TauntDefault is also what the 0.1.32 step writes over the full six-taunt list.
        TauntClips = Config.Bind("Advanced", "TauntClips", TauntDefault,
            new ConfigDescription("The cannibals' taunts he may play, separated by commas (the game's clip names), one picked at random each time. Default without TauntB and TauntD (0.1.32: elbows held behind the back).", null, "HostDecides"));
        // DownFallDefault is also the value the 0.1.57, 0.1.62, 0.1.69 and 2.16.0 steps write.
        // Changing the constant changes what those steps give old configs that have not yet run
        // them. The description lists the default by hand.
        DownFallClips = Config.Bind("Advanced", "DownFallClips", DownFallDefault,
            new ConfigDescription("When a heavy blow (DownHeavyWeight or more, or the game's critical knockdown) puts a fighting Kelvin down: the cannibals' fall he plays first, one picked at random (the game's clip names, separated by commas; use falls that end on the back, as the ground clips lie on it). Empty = straight to DownGroundClips. A|B = A if the game has loaded it, else B. Default MaleCannibalHitKnockoutLeftA,MaleCannibalHitFallRight,MaleCannibalDeathStomachHitFallBack,HeavyMaleCannibalDeathHeadHitFallOnBack|MaleCannibalDeathHeadHitFallBack (since 0.1.56 his body turns with the end of the clip).", null, "HostDecides"));
        // DownFallLightDefault is also written by the 0.1.69 and 2.16.0 steps over their earlier
        // defaults.
        DownFallLightClips = Config.Bind("Advanced", "DownFallLightClips", DownFallLightDefault,
            new ConfigDescription("When a lighter blow, or one from behind, puts him down: the fall he plays first, picked the same way (the cannibals' own fall when they go down after a hit is MaleCannibalHitFallStraightFromStanding). Empty = DownFallClips. Default MaleCannibalHitFallStraightFromStanding,MaleCannibalDeathHeadHitFallBack,MaleCannibalHitHeadFallBack,FingersHitFallDownBack|MaleCannibalHitFallStraightFromStanding.", null, "HostDecides"));
        // A float, default 2. Per its description, a knockdown blow weighing 2 or more plays
        // DownFallClips, and a lighter one plays DownFallLightClips.
        DownHeavyWeight = Config.Bind("Advanced", "DownHeavyWeight", 2f,
            new ConfigDescription("A blow that puts him down with this impact weight or more throws him (DownFallClips); a lighter one makes him collapse (DownFallLightClips). The cannibals' heavy blows weigh 2, their light ones 1 (0.1.60 run). Default 2. Advised: 1.5 to 3.", null, "HostDecides"));
        // DownGroundDefault is both what the 0.1.55 step compares against and what the 0.1.57 step
        // writes back.
        DownGroundClips = Config.Bind("Advanced", "DownGroundClips", DownGroundDefault,
            new ConfigDescription("While he stays down: the cannibals' clips of lying hurt on the ground he plays, one picked at random each time one ends. Empty with DownFallClips empty = his own animations. Default MaleCannibalInjuredOnBack. The game has: MaleCannibalInjuredOnBack, MaleCannibalInjuredCrawlBack, MaleCannibalJawOpenScared.", null, "HostDecides"));
        // A bool under Fight, default true. The four Stagger clip lists below hold its animations.
        StaggerLikeCannibals = Config.Bind("Fight", "StaggerLikeCannibals", true,
            new ConfigDescription("True = when the game staggers a fighting Kelvin (the same rule as for the cannibals: enough blows in a row), he is thrown back or spun with the cannibals' own stagger animations for that side. False = only the game's 0.3 m push. Default true.", null, "HostDecides"));
        // StaggerFrontDefault is also what the 0.1.57 step writes into an empty value, so a front
        // list emptied before that marker exists is refilled once.
        StaggerFrontClips = Config.Bind("Advanced", "StaggerFrontClips", StaggerFrontDefault,
            new ConfigDescription("The cannibals' stagger animations for a blow from the front (the game's clip names, separated by commas), one picked at random, as their own animator does. Empty = none. Default MaleCannibalKnockbackA,MaleCannibalKnockbackB,MaleCannibalHitKnockBackC,MaleCannibalHitKnockbackD.", null, "HostDecides"));
        // Unlike the front and behind lists, this default is a literal and no step refills it, so
        // an emptied right list stays empty.
        StaggerRightClips = Config.Bind("Advanced", "StaggerRightClips", "MaleCannibalHitStaggerRightA,MaleCannibalHitStaggerSpinRightA",
            new ConfigDescription("Same, for a blow the game counts as from his right (its hit direction -1). Empty = none.", null, "HostDecides"));
        // Like the right list, the default is a literal and no refill step applies, so emptying it
        // sticks.
        StaggerLeftClips = Config.Bind("Advanced", "StaggerLeftClips", "MaleCannibalHitStaggerSpinLeftA,MaleCannibalHitStaggerSpinLeftB",
            new ConfigDescription("Same, for a blow the game counts as from his left (its hit direction 1). Empty = none.", null, "HostDecides"));
        // StaggerBehindDefault is also the refill the 0.1.57 step writes into an empty value while
        // its marker is absent.
        StaggerBehindClips = Config.Bind("Advanced", "StaggerBehindClips", StaggerBehindDefault,
            new ConfigDescription("Same, for a blow from behind (its hit direction -2). Empty = none. Default MaleCannibalHitBehindTurnA,MaleCannibalHitBehindTurnB (his body turns with the clip, 0.1.56).", null, "HostDecides"));
        // A float share of fight health, default 0.6. With the default, a hit that leaves him
        // under 60 % of his fight health starts a back-off. A value of 0 means never, and 1 means
        // after every hit.
        BackOffBelowHealth = Config.Bind("Fight", "BackOffBelowHealth", 0.6f,
            new ConfigDescription("When a hit leaves him under this share of his fight health, he steps back from his enemy for BackOffSeconds, then comes back to it, as a hurt cannibal does (0.6 = under 60 %). 0 = never, 1 = after every hit. Default 0.6. Advised: 0.3 to 0.8.", null, "HostDecides"));
        // A float in seconds, default 1.2. It is paired with BackOffMeters and
        // BackOffMetersPerSecond just below.
        BackOffSeconds = Config.Bind("Advanced", "BackOffSeconds", 1.2f,
            new ConfigDescription("How long he steps back after being hurt, in seconds. Default 1.2. Advised: 0.6 to 2.", null, "HostDecides"));
        // A float in metres, default 2.5. It is the distance at which stepping back stops.
        BackOffMeters = Config.Bind("Advanced", "BackOffMeters", 2.5f,
            new ConfigDescription("He stops stepping back once this far from his enemy, in metres. Default 2.5. Advised: 1.5 to 4.", null, "HostDecides"));
        // A bool, default false. When it is off, BackOffMetersPerSecond below sets how fast he
        // steps back instead of the game's push.
        KeepGamePushApart = Config.Bind("Advanced", "KeepGamePushApart", false,
            new ConfigDescription("On: the game keeps pushing a fighting Kelvin away from the people near him in one frame (he slides). Off: while he fights he steps back himself instead (BackOffMetersPerSecond). Default off.", null, "HostDecides"));
        // The 0.1.58 step below lowers an exact 1.2 to this default of 1, once.
        BackOffMetersPerSecond = Config.Bind("Advanced", "BackOffMetersPerSecond", 1f,
            new ConfigDescription("How fast he steps back, in metres per second, after being hurt and when an enemy walks into him (the cannibals' walk back: 0.84 m/s played 1.2 times as fast). Default 1. Advised: 0.7 to 1.6.", null, "HostDecides"));
        // A float in metres, default 0.25. It is a dead zone: a gap smaller than this starts no
        // back-off.
        BackOffStartMeters = Config.Bind("Advanced", "BackOffStartMeters", 0.25f,
            new ConfigDescription("Between his strikes he steps back to keep his distance only once he stands this much too close, in metres; once started he goes the whole way. Smaller gaps are left alone (no walk started and stopped for a few centimetres). Default 0.25. Advised: 0.15 to 0.4.", null, "HostDecides"));
        // A float in metres per second, default 1. No migration rewrites it.
        CircleMetersPerSecond = Config.Bind("Advanced", "CircleMetersPerSecond", 1f,
            new ConfigDescription("How fast he circles his enemy, in metres per second (the cannibals' side steps: 0.84 m/s played 1.2 times as fast). Default 1. Advised: 0.6 to 1.6.", null, "HostDecides"));
        // A float in metres, default 0.5. It is the look-ahead for obstacles while he circles,
        // backs off or runs in.
        WanderLookAheadMeters = Config.Bind("Advanced", "WanderLookAheadMeters", 0.5f,
            new ConfigDescription("While he circles, steps back or runs in on his own, a wall, a tree or a rock this close on his way turns him the other way or stops him, in metres. Default 0.5. Advised: 0.3 to 1.", null, "HostDecides"));
        // A float in seconds under Fight, default 10. A value of 0 means no pause after another
        // notepad order.
        OrderPauseSeconds = Config.Bind("Fight", "OrderPauseSeconds", 10f,
            new ConfigDescription("After you give him another order in his notepad (follow, stay, gather…), he leaves the fight and follows it for this long before fighting again, in seconds. 0 = he goes straight back to fighting. Default 10. Advised: 5 to 30.", null, "HostDecides"));
        // Bound as an int, because the default literal is 1. The 3.11.0 step below lowers an exact
        // 2 to 1. A 0, which means no limit, is left alone.
        MaxKelvinsPerEnemy = Config.Bind("Fight", "MaxKelvinsPerEnemy", 1,
            new ConfigDescription("At most this many Kelvins fight the same enemy while another enemy is free; when none is free, they share. 0 = no limit. Default 1. Advised: 1 to 4.", null, "HostDecides"));
        // A float in seconds, default 6. Together with AnswerHitMaxSeconds (default 10), it bounds
        // a wait drawn between the two.
        AnswerHitMinSeconds = Config.Bind("Advanced", "AnswerHitMinSeconds", 6f,
            new ConfigDescription("Hit while he rests or sizes his enemy up, he goes in at once, like a cannibal striking back; then not again for a time picked between this and AnswerHitMaxSeconds, in seconds (the cannibals' 6 to 10). Default 6. Advised: 3 to 10.", null, "HostDecides"));
        // A float in seconds, default 10. It is the upper end of that range.
        AnswerHitMaxSeconds = Config.Bind("Advanced", "AnswerHitMaxSeconds", 10f,
            new ConfigDescription("See AnswerHitMinSeconds. Default 10. Advised: 5 to 15.", null, "HostDecides"));
        // A float in seconds, default 0.3. It is the blend into or out of the cannibal steps and
        // stance.
        StanceBlendSeconds = Config.Bind("Advanced", "StanceBlendSeconds", 0.3f,
            new ConfigDescription("How long his body takes to blend into or out of the cannibals' combat steps and stance (and his style's captured guard, when it has one), in seconds. Advised: 0.2 to 0.5.", null, "HostDecides"));
        // A float in metres per second, default 2.5. That lies between his walk-in speed and his
        // run speed as its description gives them. A value of 0 keeps his guard up while running.
        GuardDropMetersPerSecond = Config.Bind("Advanced", "GuardDropMetersPerSecond", 2.5f,
            new ConfigDescription("Moving faster than this he lowers his style's guard and runs with his own arms; walking or standing in range he keeps it up, in metres per second (his walk-in is 1.55, his run 5.7). 0 = guard kept even when running (before 0.1.62). Default 2.5. Advised: 2 to 4.", null, "HostDecides"));
        // A float in metres, default 5. Within this distance the guard and guard steps stay;
        // beyond it the game's own steps take over.
        StanceMeters = Config.Bind("Advanced", "StanceMeters", 5f,
            new ConfigDescription("Closer than this to his enemy, in metres, he keeps his fighting guard and his guard steps while he walks (GuardDropMetersPerSecond: he lowers it to run); farther, he walks and runs on the game's steps. Default 5. Advised: 3 to 8.", null, "HostDecides"));
        // A float in metres, default 0.3. He waits until the enemy is this far inside a strike's
        // range before he throws it.
        ReachMarginMeters = Config.Bind("Advanced", "ReachMarginMeters", 0.3f,
            new ConfigDescription("He strikes only once the enemy is this far inside the strike's range, in metres (his moves play in place: a strike at the far end of its range hits the air). Advised: 0 to 0.6.", null, "HostDecides"));
        // A float in degrees, default 12. It is the facing tolerance between strikes;
        // MoveHeadingDegrees (default 25) is the one used to start a move.
        FaceToleranceDegrees = Config.Bind("Advanced", "FaceToleranceDegrees", 12f,
            new ConfigDescription("Between strikes he turns to face the enemy when he is more than this off, in degrees. Advised: 5 to 25.", null, "HostDecides"));
        // A float in seconds, default 0.12. It is the blend from one move to the next within a
        // combination.
        ComboBlendSeconds = Config.Bind("Advanced", "ComboBlendSeconds", 0.12f,
            new ConfigDescription("In a combination (one-two-low kick…), how long each next move blends from where the previous one ended, in seconds. Advised: 0.05 to 0.25.", null, "HostDecides"));
        // A float in metres, default 0.9, where 0 removes the limit. StrikeStepMeters and
        // HoldRangeMeters both refer to it.
        LungeStopMeters = Config.Bind("Advanced", "LungeStopMeters", 0.9f,
            new ConfigDescription("He never gets closer than this to his enemy (his run, a strike's step-in or run-up, a move's own travel), nor to another fighting Kelvin, in metres (0.1.17: he walked into the enemy's body). 0 = no limit. Default 0.9. Advised: 0.7 to 1.2.", null, "HostDecides"));
        // A float in metres, default 2.2. Per its description, a value below LungeStopMeters
        // counts as LungeStopMeters.
        HoldRangeMeters = Config.Bind("Advanced", "HoldRangeMeters", 2.2f,
            new ConfigDescription("Between his strikes, for a style without a distance band (its strikes start from no distance), he steps back to this far from his enemy (from its skin, like LungeStopMeters), in metres; a style with a band keeps a distance drawn in it (StyleRangeNearShare, StyleRangeFarShare). Below LungeStopMeters = LungeStopMeters. Default 2.2. Advised: 2 to 2.6.", null, "HostDecides"));
        // A float in seconds, default 0.25. It is the blend into and back out of a strike.
        StrikeBlendSeconds = Config.Bind("Advanced", "StrikeBlendSeconds", 0.25f,
            new ConfigDescription("How long a strike takes to blend from and back to his own animation, in seconds (longer = smoother, less snappy). Advised: 0.15 to 0.4.", null, "HostDecides"));
        // Bound under the key FearAnimatorSwitches, not under the field's name. These are animator
        // switch names, the same kind of names StopGesture offers.
        _fearSwitches = Config.Bind("Advanced", "FearAnimatorSwitches", "Cower,Hide,BackAway,PointAtEnemies",
            new ConfigDescription("His animator switches for fear poses, kept off while he fights an enemy, separated by commas (the game's names). Empty = none.", null, "HostDecides"));
        // A float in metres, default 2.5. The enemy must move this far before his run is aimed
        // again, and ReaimSeconds limits how often that can happen.
        ReaimMeters = Config.Bind("Advanced", "ReaimMeters", 2.5f,
            new ConfigDescription("His run is aimed again once the enemy has moved this far from where it was at his last order, in metres. Advised: 1.5 to 4.", null, "HostDecides"));
        // A float in seconds, default 1. It is the shortest time between two run orders.
        ReaimSeconds = Config.Bind("Advanced", "ReaimSeconds", 1f,
            new ConfigDescription("Shortest time between two orders of his run, in seconds (each new order makes the game search a path again). Advised: 0.6 to 2.", null, "HostDecides"));
        // A float in metres, default 2. Another enemy must be this much closer than his current
        // one before he switches targets.
        SwitchTargetMeters = Config.Bind("Advanced", "SwitchTargetMeters", 2f,
            new ConfigDescription("He keeps fighting his enemy unless another one is this much closer, in metres. Advised: 1 to 4.", null, "HostDecides"));
        // A float in seconds, default 1. It is the length of one stuck check, which
        // StuckMinProgressMeters and GiveUpChecks build on.
        StuckSeconds = Config.Bind("Advanced", "StuckSeconds", 1f,
            new ConfigDescription("Length of one check of his run to an enemy (see StuckMinProgressMeters and GiveUpChecks), in seconds. Default 1. Advised: 0.6 to 2.", null, "HostDecides"));
        // A float in metres, default 0.3. With the defaults, a run that covers less than 0.3 m
        // during one 1-second check counts as stuck.
        StuckMinProgressMeters = Config.Bind("Advanced", "StuckMinProgressMeters", 0.3f,
            new ConfigDescription("A run that moves him less than this far over that time counts as stuck (his own ground covered: an enemy running away does not count), in metres. Advised: 0.2 to 0.6.", null, "HostDecides"));
        // Bound as an int, default 5. With the defaults, five stuck checks of 1 second each, about
        // 5 seconds, pass before he gives up. A value of 0 means he never gives up.
        GiveUpChecks = Config.Bind("Advanced", "GiveUpChecks", 5,
            new ConfigDescription("If his run does not move him for this many checks in a row (each StuckSeconds long), he lets the fight go for a while instead of standing frozen. 0 = never. Advised: 3 to 8.", null, "HostDecides"));
        // A float in seconds, default 3. It is how long a given-up fight is left alone;
        // DownWaitSeconds reuses it.
        GiveUpSeconds = Config.Bind("Advanced", "GiveUpSeconds", 3f,
            new ConfigDescription("How long he leaves that fight to his own behaviours, in seconds. Advised: 2 to 6.", null, "HostDecides"));
        // A float in metres, default 0.6 per check.
        StepUpMeters = Config.Bind("Advanced", "StepUpMeters", 0.6f,
            new ConfigDescription("When he steps in himself, the highest step or slope he follows up or down per check, in metres. Advised: 0.3 to 1.", null, "HostDecides"));
        // The 0.1.58 step below turns an exact 270 into this default of 220, once.
        TurnDegreesPerSecond = Config.Bind("Advanced", "TurnDegreesPerSecond", 220f,
            new ConfigDescription("How fast he turns at most, to face his enemy or the way he moves, in degrees per second (TurnAccelerationDegrees ramps it up and down). Default 220: the cannibals' turn clips at their animator speed. Advised: 150 to 400.", null, "HostDecides"));
        // A float, default 32. Its description puts the game's lay-down line at 30 and its get-up
        // point at 32, so a value under 32 can leave him on the ground.
        HealthAfterFight = Config.Bind("Advanced", "HealthAfterFight", 32f,
            new ConfigDescription("When a fight ends with him on his feet, his health is brought back to at least this, never above his full health (35). The game lays Kelvin down at 30 or less and gets him up at 32, so a lower value sends him to the ground as the fight ends. Default 32. Advised: 31 to 35.", null, "HostDecides"));
        // A float share, default 1. HitsToDown still caps each hit on top of it.
        DamageTakenMultiplier = Config.Bind("Advanced", "DamageTakenMultiplier", 1f,
            new ConfigDescription("Share of the damage he takes while he fights (1 = as in the game, the default since 0.1.16; HitsToDown still caps each hit). Advised: 0.3 to 1.", null, "HostDecides"));
        // Bound as an int, default 4. As its description states, each hit is capped at the health
        // above the down line divided by this count. For example, with 50 above the line and a
        // count of 4, no single hit takes more than 12.5.
        HitsToDown = Config.Bind("Advanced", "HitsToDown", 4,
            new ConfigDescription("While he fights, no single hit takes more than his full health, or what he has above the game's down line (30) when the fight starts, divided by this: it takes at least this many hits to bring him down, even when he starts a fight weak (0.1.8 run: one cannibal blow sent him dying; 0.1.62: after getting up at 32). 1 = as in the game. Advised: 3 to 8.", null, "HostDecides"));
        // A float in metres, default 2.4. It is a coarse distance gate checked before
        // HitboxReachMeters decides whether the blow touches.
        HitReachMeters = Config.Bind("Advanced", "HitReachMeters", 2.4f,
            new ConfigDescription("A blow is tried only if the enemy is still this close when it comes, in metres (farther = a miss without trying); it then lands only where his limb touches (HitboxReachMeters). Advised: 1.5 to 3.", null, "HostDecides"));
        // A float in metres, default 1.1. It is the landing height used when the enemy has none of
        // the AimBones.
        HitHeightMeters = Config.Bind("Advanced", "HitHeightMeters", 1.1f,
            new ConfigDescription("Height above the enemy's feet where his blows land, in metres. Advised: 0.8 to 1.5.", null, "HostDecides"));
        // Default 0. The 0.1.48 and 3.11.0 steps below carry an exact 15 through 2 down to 0 in a
        // single start.
        DownWaitSeconds = Config.Bind("Advanced", "DownWaitSeconds", 0f,
            new ConfigDescription("When his only enemy lies on the ground this long without getting up (frozen, staying down), he lets the fight go for GiveUpSeconds (his own behaviours, following you); meanwhile he neither backs off, circles nor taunts by it. 0 = he waits in his guard as long as it lies there (no idle gestures while an enemy is there). Default 0. Advised: 0 to 15.", null, "HostDecides"));
        // The default is the longer list that the 0.1.49 step writes over the older three-name
        // list, so both paths end on the same string.
        _enemyDownBehaviours = Config.Bind("Advanced", "EnemyDownBehaviours", "Dying,Dying Recover,Dying Dismembered,CrawlBackwards,Slip And Fall",
            new ConfigDescription("What an enemy does while it lies on the ground (the game's behaviour names, separated by commas), besides the game's own down state: he never strikes it: he turns to an enemy still standing, or waits by it until it gets up.", null, "HostDecides"));
        // A comma list of words found in clip names, not full clip names. An empty value leaves
        // only the behaviours to say an enemy is down.
        _enemyDownClips = Config.Bind("Advanced", "EnemyDownClips", "Knockout,Fall,OnBack,OnStomach,SitOnGround,Standup,Crawl,Death",
            new ConfigDescription("Words of the game's animations (clip names, separated by commas) that show an enemy falling, lying or getting up: knocked down by a blow, the game keeps it in its hit reaction, so its behaviour alone does not say it is down. While one plays, he does not strike it: he waits by it in guard. Empty = behaviours only (before 0.1.62).", null, "HostDecides"));
        // A float share, default 0.65. With the default, an enemy whose highest standing head
        // height was 1.8 m counts as down below 1.17 m during a hit reaction. A value of 0 turns
        // this check off.
        EnemyUprightShare = Config.Bind("Advanced", "EnemyUprightShare", 0.65f,
            new ConfigDescription("An enemy in its hit reaction whose head is lower than this share of its standing head height (the highest seen outside hit reactions and attacks) is falling, lying or getting up: he does not strike it, he waits by it in guard (0.1.69: blows at enemies getting up all missed). 0 = only its animations and behaviours say it. Default 0.65. Advised: 0.5 to 0.8.", null, "HostDecides"));
        // Bone-name endings joined by commas. An enemy with none of them is hit at
        // HitHeightMeters.
        _aimBones = Config.Bind("Advanced", "AimBones", "C_head0_SC,C_spine2_SC,c_hip_SC,L_leg1_SC,R_leg1_SC",
            new ConfigDescription("Enemy body parts his strikes aim at (ends of the enemy's bone names, separated by commas: head, chest, hips, knees of the cannibals); each blow goes to the one nearest his striking limb. Enemies without them are hit HitHeightMeters up.", null, "HostDecides"));
        // A float in metres, default 0.5. It is used only for wrestling leaps over a downed enemy.
        LeapFeetPastKneesMeters = Config.Bind("Advanced", "LeapFeetPastKneesMeters", 0.5f,
            new ConfigDescription("Wrestling leaps over an enemy on the ground: how far its feet reach past its knees, in metres (the body he must clear is measured from its head to its knees, then this). Advised: 0.4 to 0.6.", null, "HostDecides"));
        // A float in metres, default 0.15. It is the clearance margin a wrestling leap must keep
        // around the body.
        LeapBodyThicknessMeters = Config.Bind("Advanced", "LeapBodyThicknessMeters", 0.15f,
            new ConfigDescription("Wrestling leaps over an enemy on the ground: margin around its bones (flesh, clothes), in metres; a leap is taken only when it clears the body with this margin. Advised: 0.1 to 0.25.", null, "HostDecides"));
        // A bool, default true. ArmourGapMeters below sets its distance.
        AimPastArmour = Config.Bind("Advanced", "AimPastArmour", true,
            new ConfigDescription("He aims each blow at a body part no unbroken armour piece covers (a blow on the game's armour does no damage until that piece breaks: bone armour breaks after 100 damage). When every part is covered he strikes the armour and wears it down, as your own blows do. Default: on.", null, "HostDecides"));
        // A float in metres, default 0.15. Per its description, it is read only when AimPastArmour
        // is on.
        ArmourGapMeters = Config.Bind("Advanced", "ArmourGapMeters", 0.15f,
            new ConfigDescription("With AimPastArmour: a body part this close to an unbroken armour piece counts as covered, in metres. Default 0.15. Advised: 0.05 to 0.3.", null, "HostDecides"));
        // The 0.1.38 step below raises an exact 0.6 to this default of 0.8, once.
        DefendChance = Config.Bind("Advanced", "DefendChance", 0.8f,
            new ConfigDescription("When an enemy starts an attack on him, the chance that he blocks or dodges it with his style's defence (0 = never, 1 = always). Default 0.8 (0.1.38: \"réflexe, réactif\"). Advised: 0.3 to 0.9.", null, "HostDecides"));
        // The 0.1.44 step below raises an exact 2.5 to this default of 3.5, once.
        DefendMeters = Config.Bind("Advanced", "DefendMeters", 3.5f,
            new ConfigDescription("He answers an enemy's blow only when that enemy is this close to him when its attack starts, in metres (lunges start 3 to 5 m away). Default 3.5. Advised: 2 to 5.", null, "HostDecides"));
        // A float in degrees, default 70. Its description continues that of DefendMeters: both
        // conditions must hold before he answers a blow.
        DefendFacingDegrees = Config.Bind("Advanced", "DefendFacingDegrees", 70f,
            new ConfigDescription("…and only when that enemy faces him within this angle, in degrees (a blow thrown elsewhere is not for him). Advised: 45 to 100.", null, "HostDecides"));
        // A float in seconds, default 0.6. It is the longest he holds the evasive pose.
        DefendSeconds = Config.Bind("Advanced", "DefendSeconds", 0.6f,
            new ConfigDescription("How long a block or a dodge lasts once he reaches its evasive pose, in seconds: he holds that pose until the enemy's blow is over, at most this long. A blow that still touches him through a dodge hits him whole; through a block, BlockDamageShare of it. Default 0.6. Advised: 0.4 to 0.9.", null, "HostDecides"));
        // A float in seconds, default 0.35, counted after a blow lands.
        HitDefendAfterSeconds = Config.Bind("Advanced", "HitDefendAfterSeconds", 0.35f,
            new ConfigDescription("After a blow lands on him, how long the game's hit reaction keeps him from defending, in seconds; then he may block or dodge the next blow of a combo instead of taking them all. Default 0.35. Advised: 0.2 to 0.8.", null, "HostDecides"));
        // A float in seconds, default 0.15. It is the protection he has before reaching the
        // evasive pose.
        DefendLeadSeconds = Config.Bind("Advanced", "DefendLeadSeconds", 0.15f,
            new ConfigDescription("A block or a dodge already protects him this long before he reaches its evasive pose, in seconds; a blow that comes earlier goes through and the game's hit reaction plays. Default 0.15. Advised: 0 to 0.3.", null, "HostDecides"));
        // A float, default 0.8. It is the lower bound on a defence's play speed; DefendWarpMax is
        // the upper bound.
        DefendWarpMin = Config.Bind("Advanced", "DefendWarpMin", 0.8f,
            new ConfigDescription("A block or a dodge plays a little slower or faster so that its evasive pose meets the enemy's blow: never slower than this share of its own speed (below 0.8 a hop looks like it floats). Default 0.8. Advised: 0.6 to 1.", null, "HostDecides"));
        // A float, default 1.25. With both defaults, a defence plays between 0.8 and 1.25 times
        // its own speed.
        DefendWarpMax = Config.Bind("Advanced", "DefendWarpMax", 1.25f,
            new ConfigDescription("Never faster than this share of its own speed; a blow that comes sooner than that leaves no defence: he keeps his guard and takes it. Default 1.25. Advised: 1 to 1.4.", null, "HostDecides"));
        // A float in seconds, default 0.15. It caps the time that slowing a defence may add.
        DefendWarpAddedSeconds = Config.Bind("Advanced", "DefendWarpAddedSeconds", 0.15f,
            new ConfigDescription("At most this many seconds added to a defence by slowing it, in seconds. Default 0.15. Advised: 0.05 to 0.25.", null, "HostDecides"));
        // A float in metres, default 0.35. With the default, two fighters stay at least 0.7 m
        // apart, root to root. Its description says the value is read when the game starts.
        BodyRadiusMeters = Config.Bind("Advanced", "BodyRadiusMeters", 0.35f,
            new ConfigDescription("Half the width of a fighter's body, in metres: two fighters never stand closer than twice this (root to root), and a punch or a kick is thrown only where his hand or foot ends on the enemy's body. Read when the game starts. Default 0.35. Advised: 0.25 to 0.45.", null, "HostDecides"));
        // A float in degrees, default 25. It is the heading within which a strike or a defence may
        // start.
        MoveHeadingDegrees = Config.Bind("Advanced", "MoveHeadingDegrees", 25f,
            new ConfigDescription("A strike or a defence starts only when he faces his enemy within this angle, in degrees; otherwise he turns first (a move never turns his body while it plays). Default 25. Advised: 15 to 45.", null, "HostDecides"));
        // A float in seconds, default 0.8. It is the shortest gap between two defences.
        DefendEverySeconds = Config.Bind("Advanced", "DefendEverySeconds", 0.8f,
            new ConfigDescription("Shortest time between two of his defences, in seconds. Advised: 0.5 to 1.5.", null, "HostDecides"));
        // Bound under the key DodgeShareByStyle. It holds style=share pairs separated by commas
        // with no spaces. The key armed stands for any weapon, and per its description a style not
        // listed gets 0.5.
        _dodgeShares = Config.Bind("Advanced", "DodgeShareByStyle", "boxing=0.8,muaythai=0.25,karate=0.25,armed=0.15",
            new ConfigDescription("For each style, the share of blows he dodges rather than parries (0 = always parries, 1 = always dodges); armed = any weapon in his hand (he parries with it); a style not listed: 0.5; the brawler takes blows head-on. Default boxing=0.8,muaythai=0.25,karate=0.25,armed=0.15.", null, "HostDecides"));
        // A float, default 0.15. Per its description, it is added to or taken from the style's
        // dodge share depending on the kind of blow.
        DodgeKindShift = Config.Bind("Advanced", "DodgeKindShift", 0.15f,
            new ConfigDescription("How much the kind of blow moves that share: a thrust or a kick is dodged this much more often, a blow from above parried this much more often. 0 = the style alone decides. Default 0.15. Advised: 0 to 0.3.", null, "HostDecides"));
        // A float chance, default 1, so every timely defence works unless this is lowered.
        DefenceSuccess = Config.Bind("Advanced", "DefenceSuccess", 1f,
            new ConfigDescription("Chance that a parry or a dodge he starts in time works (1 = always; below, a failed one still plays but the blow reaches him). Default 1. Advised: 0.6 to 1.", null, "HostDecides"));
        // HeavyEnemiesDefault is also what the 2.10.0 step writes over OldHeavyEnemiesDefault.
        _heavyEnemies = Config.Bind("Advanced", "HeavyEnemies", HeavyEnemiesDefault,
            new ConfigDescription("Enemies whose blows are too heavy to parry (the game's creature names, separated by commas): against them he never parries nor trades blows, he sways back out of the swing and counters at its end. Default: the big cannibals and the big mutants.", null, "HostDecides"));
        // A float in seconds, default 0.2. A blow outside this window meets his held guard and
        // BlockDamageShare.
        ParryWindowSeconds = Config.Bind("Advanced", "ParryWindowSeconds", 0.2f,
            new ConfigDescription("How long a parry is active around the blow, in seconds (Overgrowth: 0.2 for its AI); a blow outside it meets his held guard, which lets BlockDamageShare through and costs more of his guard. Default 0.2. Advised: 0.1 to 0.4.", null, "HostDecides"));
        // A float weight, default 1.
        ParryPoseWeight = Config.Bind("Advanced", "ParryPoseWeight", 1f,
            new ConfigDescription("How fully the limb that parries is placed across the blow (1 = his forearm, shin or weapon meets it where it comes; 0 = his parry pose exactly as recorded). Default 1. Advised: 0.5 to 1.", null, "HostDecides"));
        // A float share, default 0.2. With the default, five active parries spend a full guard;
        // GuardRechargePerSecond refills it.
        ParryGuardCost = Config.Bind("Advanced", "ParryGuardCost", 0.2f,
            new ConfigDescription("Share of his full guard each active parry spends. Default 0.2. Advised: 0.1 to 0.4.", null, "HostDecides"));
        // A float share, default 0.35. With the default, three blows on the held guard spend 1.05,
        // so the third blow breaks it.
        PassiveGuardCost = Config.Bind("Advanced", "PassiveGuardCost", 0.35f,
            new ConfigDescription("Share of his full guard a blow on his held guard (outside the parry window) spends. Default 0.35. Advised: 0.2 to 0.6.", null, "HostDecides"));
        // A float in seconds, default 2. The guard stays down this long before it returns full.
        GuardBrokenSeconds = Config.Bind("Advanced", "GuardBrokenSeconds", 2f,
            new ConfigDescription("Once his guard is spent, it stays down this long, in seconds (he cannot parry; he may still dodge), then comes back full. Default 2. Advised: 1 to 4.", null, "HostDecides"));
        // A float share per second, default 0.15. With the default, an empty guard refills in
        // about 6.7 seconds.
        GuardRechargePerSecond = Config.Bind("Advanced", "GuardRechargePerSecond", 0.15f,
            new ConfigDescription("Share of his full guard that comes back each second. Default 0.15. Advised: 0.05 to 0.3.", null, "HostDecides"));
        // A float in metres per second, default 2. A value of 0 disables the push.
        ShoveMetersPerSecond = Config.Bind("Advanced", "ShoveMetersPerSecond", 2f,
            new ConfigDescription("A parried attacker is pushed back at this speed by the game's own knockback, in metres per second (Overgrowth: 2). 0 = not pushed. Default 2. Advised: 0 to 3.", null, "HostDecides"));
        // A float in degrees, default 20. A value of 0 disables the tilt.
        ShoveTiltDegrees = Config.Bind("Advanced", "ShoveTiltDegrees", 20f,
            new ConfigDescription("And its upper body tips back this far, in degrees, forward against a low blow (Overgrowth: 20), springing back. 0 = no tilt. Default 20. Advised: 0 to 30.", null, "HostDecides"));
        // A float in seconds, default 0.3, shared by the push and the tilt.
        ShoveSeconds = Config.Bind("Advanced", "ShoveSeconds", 0.3f,
            new ConfigDescription("How long that push and tilt last, in seconds. Default 0.3. Advised: 0.2 to 0.5.", null, "HostDecides"));
        // A float in seconds, default 0.5. It is the opening after a dodge in which he counters.
        OpeningSeconds = Config.Bind("Advanced", "OpeningSeconds", 0.5f,
            new ConfigDescription("After he dodges a blow, its attacker is open this long (Overgrowth: 0.5): he counters in it. Default 0.5. Advised: 0.3 to 0.8.", null, "HostDecides"));
        // A bool, default true. FeintSeconds below sets how long the signal lasts.
        FeintLikePlayer = Config.Bind("Advanced", "FeintLikePlayer", true,
            new ConfigDescription("On: each of his strikes is shown to the cannibals as a player's swing is (the game's melee attack signal), so they may block or dodge it as they do yours; nothing else of their behaviour changes. Default on.", null, "HostDecides"));
        // A float in seconds, default 0.6.
        FeintSeconds = Config.Bind("Advanced", "FeintSeconds", 0.6f,
            new ConfigDescription("How long that signal lasts, in seconds. Default 0.6. Advised: 0.3 to 1.", null, "HostDecides"));
        // A float weight, default 0, which makes no blow light. By the descriptions of the Live
        // recoil, flinch and reel entries below, those entries act only once this is raised.
        LightBlowBelowWeight = Config.Bind("Advanced", "LightBlowBelowWeight", 0f,
            new ConfigDescription("A blow he takes that weighs less than this (the game's own impact weight; most cannibal punches weigh 1 to 2, a heavy's kick 5 or more) is light: he recoils and flinches by the mod's springs instead of the game's hit animation. Heavier blows and the game's critical knockdowns keep the game's reaction. 0 = every blow keeps the game's reaction (the default: the mod's own light reaction was only a push, « il se prend le coup sans réagir »). Default 0. Advised: 0, or 2 to 5.", null, "HostDecides"));
        // A bool, default true. It matters only for blows that LightBlowBelowWeight counts as
        // light.
        LightReactionsReplaceGame = Config.Bind("Advanced", "LightReactionsReplaceGame", true,
            new ConfigDescription("On: on a light blow the game's hit animation is left out and only his own reaction shows. Off: the game's hit animation stays and his reaction is added on top (players without the mod then still see the game's reaction on every blow). Default on.", null, "HostDecides"));
        // A bool, default true. LiveRecoilIntensity, RecoilMetersPerSecond and RecoilSeconds set
        // its size.
        LiveRecoil = Config.Bind("Advanced", "LiveRecoil", true,
            new ConfigDescription("On: a light blow pushes him back along the way the blow travels (a right hook pushes him toward the attacker's left), by the game's own push. Default on.", null, "HostDecides"));
        // A float, default 1. Per their descriptions, the Kelvin section level multiplies it
        // through LiveNotepadSoftShare or LiveNotepadStrongShare.
        LiveRecoilIntensity = Config.Bind("Advanced", "LiveRecoilIntensity", 1f,
            new ConfigDescription("Strength of that push: 0 = none, 1 = as set below. His level in his Kelvin section multiplies it. Default 1. Advised: 0.5 to 1.5.", null, "HostDecides"));
        // A float in metres per second, default 2.
        RecoilMetersPerSecond = Config.Bind("Advanced", "RecoilMetersPerSecond", 2f,
            new ConfigDescription("Speed of that push, in metres per second (Overgrowth: 2). Default 2. Advised: 1 to 3.", null, "HostDecides"));
        // A float in seconds, default 0.3. With the defaults, a push at 2 m/s for 0.3 s covers
        // about 0.6 m before the intensity scales it.
        RecoilSeconds = Config.Bind("Advanced", "RecoilSeconds", 0.3f,
            new ConfigDescription("How long that push lasts, in seconds. Default 0.3. Advised: 0.15 to 0.5.", null, "HostDecides"));
        // A float share, default 0.7. It weighs a sideways push against a straight-back one.
        ImpactSideShare = Config.Bind("Advanced", "ImpactSideShare", 0.7f,
            new ConfigDescription("How much a swing or a kick pushes sideways rather than straight back (0 = always straight back, 1 = fully sideways); thrusts and blows from above always push straight back. Default 0.7. Advised: 0.4 to 0.9.", null, "HostDecides"));
        // A bool, default true. The chest and head springs that shape the flinch follow just
        // below.
        LiveFlinch = Config.Bind("Advanced", "LiveFlinch", true,
            new ConfigDescription("On: a light blow snaps his chest and head along it, then they spring back (folded over a low blow). Default on.", null, "HostDecides"));
        // A float, default 1. Like the other Intensity entries, it is multiplied by the Kelvin
        // section level.
        LiveFlinchIntensity = Config.Bind("Advanced", "LiveFlinchIntensity", 1f,
            new ConfigDescription("Strength of that flinch: 0 = none, 1 = the angles set below. His level in his Kelvin section multiplies it. Default 1. Advised: 0.5 to 1.5.", null, "HostDecides"));
        // A float in degrees, default 20. Together with the head, it is capped by
        // FlinchMaxDegrees.
        FlinchChestDegrees = Config.Bind("Advanced", "FlinchChestDegrees", 20f,
            new ConfigDescription("His chest tips this far at most under a light blow, in degrees (Overgrowth: 20). Default 20. Advised: 10 to 30.", null, "HostDecides"));
        // A float, default 150. It is a spring strength: higher means a shorter flinch.
        FlinchChestSpringAccel = Config.Bind("Advanced", "FlinchChestSpringAccel", 150f,
            new ConfigDescription("How hard his chest springs back (higher = shorter flinch). Default 150. Advised: 80 to 250.", null, "HostDecides"));
        // A float, default 0.78. Its description gives this per-frame retention at 60 frames a
        // second.
        FlinchChestSpringInertia = Config.Bind("Advanced", "FlinchChestSpringInertia", 0.78f,
            new ConfigDescription("How much of his chest's flinch motion each frame keeps (at 60 per second; lower = less sway). Default 0.78. Advised: 0.7 to 0.88.", null, "HostDecides"));
        // A float in degrees, default 25, added on top of the chest's tip.
        FlinchHeadDegrees = Config.Bind("Advanced", "FlinchHeadDegrees", 25f,
            new ConfigDescription("His head snaps this far at most under a light blow, in degrees, on top of his chest. Default 25. Advised: 10 to 35.", null, "HostDecides"));
        // A float, default 250. It is stronger than the chest spring's 150.
        FlinchHeadSpringAccel = Config.Bind("Advanced", "FlinchHeadSpringAccel", 250f,
            new ConfigDescription("How hard his head springs back. Default 250. Advised: 120 to 400.", null, "HostDecides"));
        // A float, default 0.75, a little below the chest's 0.78.
        FlinchHeadSpringInertia = Config.Bind("Advanced", "FlinchHeadSpringInertia", 0.75f,
            new ConfigDescription("How much of his head's flinch motion each frame keeps (at 60 per second). Default 0.75. Advised: 0.65 to 0.85.", null, "HostDecides"));
        // A float in degrees, default 35. The chest's 20 plus the head's 25 would reach 45, so
        // this cap is what bounds the two together.
        FlinchMaxDegrees = Config.Bind("Advanced", "FlinchMaxDegrees", 35f,
            new ConfigDescription("However many blows land, his chest and head never tip further than this from a flinch, in degrees. Default 35. Advised: 20 to 45.", null, "HostDecides"));
        // A bool, default true. ReelFromKnockdownShare decides when reeling starts.
        LiveReel = Config.Bind("Advanced", "LiveReel", true,
            new ConfigDescription("On: when a light blow brings him close to being knocked down (the game decides the fall), he reels: his upper body sways wide and slow before steadying. Default on.", null, "HostDecides"));
        // A float, default 1, multiplied by the Kelvin section level.
        LiveReelIntensity = Config.Bind("Advanced", "LiveReelIntensity", 1f,
            new ConfigDescription("Strength of that reel: 0 = none, 1 = as set below. His level in his Kelvin section multiplies it. Default 1. Advised: 0.5 to 1.5.", null, "HostDecides"));
        // A float share, default 0.6. Per its description, 1 disables reeling.
        ReelFromKnockdownShare = Config.Bind("Advanced", "ReelFromKnockdownShare", 0.6f,
            new ConfigDescription("He reels once a light blow leaves his knockdown level at this share of the game's knockdown line or more (1 = never). Default 0.6. Advised: 0.4 to 0.8.", null, "HostDecides"));
        // A float in degrees, default 25.
        ReelDegrees = Config.Bind("Advanced", "ReelDegrees", 25f,
            new ConfigDescription("How far his upper body sways when he reels, in degrees. Default 25. Advised: 10 to 35.", null, "HostDecides"));
        // A float, default 40. It is a soft spring, so the sway lasts.
        ReelSpringAccel = Config.Bind("Advanced", "ReelSpringAccel", 40f,
            new ConfigDescription("How hard he steadies after reeling (lower = a longer sway). Default 40. Advised: 20 to 80.", null, "HostDecides"));
        // A float, default 0.9 retention at 60 frames a second.
        ReelSpringInertia = Config.Bind("Advanced", "ReelSpringInertia", 0.9f,
            new ConfigDescription("How much of his reeling motion each frame keeps (at 60 per second). Default 0.9. Advised: 0.85 to 0.95.", null, "HostDecides"));
        // A float under Fight, default 1. MissPauseMaxSeconds and ThreatBaitAbove both name it,
        // and 0 leaves him only defending.
        Aggression = Config.Bind("Fight", "Aggression", 1f,
            new ConfigDescription("How keen he is to attack: higher = he keeps nearer within his style's distance band, pauses less after a missed blow and waits less for an enemy's blow. 0 = he only defends. His AggressionLevel in his Kelvin section multiplies it. Default 1. Advised: 0.5 to 2.", null, "HostDecides"));
        // A bool, default true. Its description says the host's value counts in multiplayer.
        FriendlyFire = Config.Bind("Fight", "FriendlyFire", true,
            new ConfigDescription("On: his blows also hurt a player who stands in their way (he never aims at a player). Off = they pass through players. In multiplayer the host's setting counts. Default on.", null, "HostDecides"));
        // A bool, default true. No migration rewrites it.
        SprintTransitions = Config.Bind("Advanced", "SprintTransitions", true,
            new ConfigDescription("On: far from his enemy he starts his sprint with his own start animation and ends it with his own stop animation, both following his speed. Off = his run and sprint blend alone (before 2.10.0). Default on.", null, "HostDecides"));
        // A float in metres, default 3. A value of 0 keeps him where he stands.
        FallClearMeters = Config.Bind("Advanced", "FallClearMeters", 3f,
            new ConfigDescription("Below an enemy out of his reach (in a tree, on a rock), he waits in guard at least this far from under it, in metres, out of where it lands. 0 = where he stands. Default 3. Advised: 2 to 5.", null, "HostDecides"));
        // A bool, default true.
        CounterMissedBlows = Config.Bind("Advanced", "CounterMissedBlows", true,
            new ConfigDescription("On: when his enemy's blow falls without touching him (out of reach, dodged or not), he counters at once, as after a dodge. Off = he counters only after his own dodge (before 2.10.0). Default on.", null, "HostDecides"));
        // A bool under Fight, default true. StunnedStates below lists the game states it counts as
        // stunned.
        PunishStunned = Config.Bind("Fight", "PunishStunned", true,
            new ConfigDescription("On: when his enemy is stunned or reels from a blow (and stays on its feet), he follows up at once with a combination of his style. Off = he goes on as before 2.12.0. Default on.", null, "HostDecides"));
        // A bool under Fight, default true. It only matters when several enemies are near.
        TargetWhoAttacks = Config.Bind("Fight", "TargetWhoAttacks", true,
            new ConfigDescription("On: against several enemies, the one swinging at him becomes his target while it attacks. Off = he keeps his target (before 2.12.0). Default on.", null, "HostDecides"));
        // A bool under Fight, default true. InFrontDegrees and InFrontMeters below define what
        // counts as behind him.
        KeepEnemiesInFront = Config.Bind("Fight", "KeepEnemiesInFront", true,
            new ConfigDescription("On: against several enemies, he steps out from between them so that none stands behind him. Off = he only faces his target (before 2.12.0). Default on.", null, "HostDecides"));
        // A bool, default false. When on, its description puts it above DefendChance,
        // DefenceSuccess and the dodge shares for melee blows.
        PerfectDodges = Config.Bind("Fight", "PerfectDodges", false,
            new ConfigDescription("On: he dodges every melee blow aimed at him, always on time, and is never touched by one. Off = his defences follow his style and settings. Default off.", null, "HostDecides"));
        // A bool under Fight, default true.
        ComboEnders = Config.Bind("Fight", "ComboEnders", true,
            new ConfigDescription("On: the last blow of each of his combinations counts as a combo finisher, as a player's: the game may stagger the enemy it lands on. Off = every blow counts alike (before 2.12.0). Default on.", null, "HostDecides"));
        // A comma list, default Stunned,Hit. It holds game state names; its description adds the
        // hit reaction on top of them.
        _stunnedStates = Config.Bind("Advanced", "StunnedStates", "Stunned,Hit",
            new ConfigDescription("Enemies in one of these states of the game (names separated by commas) count as stunned for PunishStunned, as do enemies playing the game's hit reaction. Default: stunned, hit.", null, "HostDecides"));
        // A float in degrees, default 100. An enemy further than this from the way to his target
        // counts as behind him.
        InFrontDegrees = Config.Bind("Advanced", "InFrontDegrees", 100f,
            new ConfigDescription("For KeepEnemiesInFront: another enemy more than this many degrees away from the way to his target counts as behind him. Default 100. Advised: 80 to 130.", null, "HostDecides"));
        // A float in metres, default 4. A value of 0 counts no enemy, which in effect turns the
        // rule off.
        InFrontMeters = Config.Bind("Advanced", "InFrontMeters", 4f,
            new ConfigDescription("For KeepEnemiesInFront: only enemies within this many metres of him count. 0 = none. Default 4. Advised: 3 to 6.", null, "HostDecides"));
        // A bool, default true.
        DefendOnlyAimedBlows = Config.Bind("Advanced", "DefendOnlyAimedBlows", true,
            new ConfigDescription("On: he defends against a blow only when the game says the enemy is aiming at him, never against one aimed at another Kelvin or creature; when the game does not say, an enemy turned toward him counts. Off = any enemy turned toward him (before 2.12.0). Default on.", null, "HostDecides"));
        // A bool, default true. Its description ties it to LineOfSight, bound further down, but
        // neither Bind checks the other.
        DefendClearLine = Config.Bind("Advanced", "DefendClearLine", true,
            new ConfigDescription("On: he does not defend against a blow from behind a wall, a tree or a rock (nothing it can reach him through). Needs LineOfSight. Default on.", null, "HostDecides"));
        // A bool, default true. It complements EnemySwingsFromGame.
        SwingsFromAnimatorEvents = Config.Bind("Advanced", "SwingsFromAnimatorEvents", true,
            new ConfigDescription("On: for the few enemies whose blows the game times with its other animation events, he reads their blow's time there too, from their first swing. Off = he learns it from their first blows (before 2.12.0). Default on.", null, "HostDecides"));
        // A bool, default true. The ThreatBait and ThreatSpring entries below tune it.
        ThreatRead = Config.Bind("Advanced", "ThreatRead", true,
            new ConfigDescription("On: he reads an enemy's blow on its way as a threat; when it is high he comes to the near edge of his distance band, raises his guard and starts no blow of his own until it passes. Off = he ignores it (before 2.9.0). Default on.", null, "HostDecides"));
        // A float, default 0.5. With ThreatBaitBelow at 0.3 the two form a hysteresis band: he
        // starts waiting above 0.5 and stops only under 0.3.
        ThreatBaitAbove = Config.Bind("Advanced", "ThreatBaitAbove", 0.5f,
            new ConfigDescription("Above this threat (0 = none, 1 = a blow on its way) he waits for the blow instead of attacking; Aggression multiplies it. 0 = never. Default 0.5 (Overgrowth). Advised: 0.3 to 0.8.", null, "HostDecides"));
        // A float, default 0.3. It is the lower edge of that band.
        ThreatBaitBelow = Config.Bind("Advanced", "ThreatBaitBelow", 0.3f,
            new ConfigDescription("He goes back to attacking once the threat falls below this. Default 0.3. Advised: 0.1 to 0.4.", null, "HostDecides"));
        // A float in seconds, default 0.5. It is the shortest wait once he starts waiting for a
        // blow.
        ThreatBaitHoldSeconds = Config.Bind("Advanced", "ThreatBaitHoldSeconds", 0.5f,
            new ConfigDescription("Once he waits for a blow, he waits at least this long, in seconds (so his guard never pumps). Default 0.5. Advised: 0.3 to 1.", null, "HostDecides"));
        // A float, default 1, which means a full guard.
        ThreatGuard = Config.Bind("Advanced", "ThreatGuard", 1f,
            new ConfigDescription("While he waits for a blow, his guard is raised to at least this (0 = his style's guard, 1 = full). Default 1. Advised: 0.6 to 1.", null, "HostDecides"));
        // A float, default 200. It is the spring for the threat falling back.
        ThreatSpringAccel = Config.Bind("Advanced", "ThreatSpringAccel", 200f,
            new ConfigDescription("How fast the threat he reads falls back once a blow has passed. Default 200 (Overgrowth). Advised: 100 to 300.", null, "HostDecides"));
        // A float, default 150. It is the spring for the threat rising, weaker than the fall-back
        // spring at 200.
        ThreatSpringRiseAccel = Config.Bind("Advanced", "ThreatSpringRiseAccel", 150f,
            new ConfigDescription("How fast the threat he reads rises while a blow comes. Default 150 (Overgrowth). Advised: 80 to 300.", null, "HostDecides"));
        // A float, default 0.89 retention at 60 frames a second.
        ThreatSpringInertia = Config.Bind("Advanced", "ThreatSpringInertia", 0.89f,
            new ConfigDescription("How much of the threat's motion each frame keeps (at 60 per second). Default 0.89 (Overgrowth). Advised: 0.8 to 0.95.", null, "HostDecides"));
        // A float in seconds, default 1.4. The pause is drawn between 0 and this value, and 0
        // turns it off.
        MissPauseMaxSeconds = Config.Bind("Advanced", "MissPauseMaxSeconds", 1.4f,
            new ConfigDescription("After one of his blows misses, he starts no new blow for a pause drawn between 0 and this, in seconds (divided by Aggression). 0 = no pause. Default 1.4 (Overgrowth). Advised: 0.5 to 2.", null, "HostDecides"));
        // Default 5.6. The 0.1.58 and 2.12.0 steps below carry an exact 5 through 5.7 to 5.6 in
        // one start.
        RunMetersPerSecond = Config.Bind("Fight", "RunMetersPerSecond", 5.6f,
            new ConfigDescription("How fast he runs to his enemy, in metres per second (his run steps follow it). Default 5.6: the fastest of the cannibals' own run (3.8 to 5.6). Above 5.6 he reaches his sprint (6). Advised: 3.8 to 6.", null, "HostDecides"));
        // A float in seconds, default 1.1. A value of 0 means full speed at once.
        StartSeconds = Config.Bind("Advanced", "StartSeconds", 1.1f,
            new ConfigDescription("How long he takes to reach full speed from a standstill, in seconds (the cannibals' start clips: 1.1 s to a run, 1 s to a walk). 0 = at full speed at once (before 0.1.58). Default 1.1. Advised: 0.5 to 1.5.", null, "HostDecides"));
        // A float in seconds, default 1.4. A value of 0 means he stops dead.
        StopSeconds = Config.Bind("Advanced", "StopSeconds", 1.4f,
            new ConfigDescription("How long he takes to stop from full speed, in seconds; he starts slowing in time to stop where he is going (the cannibals' stop clips: 1.6 s from a run, about 1.3 s from a walk). 0 = he stops dead (before 0.1.58). Default 1.4. Advised: 0.6 to 2.", null, "HostDecides"));
        // A float in degrees per second gained each second, default 600. With the defaults he
        // reaches TurnDegreesPerSecond's 220 in about 0.37 s.
        TurnAccelerationDegrees = Config.Bind("Advanced", "TurnAccelerationDegrees", 600f,
            new ConfigDescription("How fast his turning picks up and slows down, in degrees per second gained each second; he slows down before he faces the way he turns to (the cannibals' turn clips reach about 220 degrees per second in 0.3 s). 0 = at full turning speed at once (before 0.1.58). Default 600. Advised: 300 to 1200.", null, "HostDecides"));
        // A float in seconds, default 3.8.
        HitHoldMaxSeconds = Config.Bind("Advanced", "HitHoldMaxSeconds", 3.8f,
            new ConfigDescription("A blow's hit reaction holds him while his hit animation plays, at most this long after the blow, in seconds. Default 3.8: his longest hit animation in the game (3.77 s). Advised: 1.5 to 4.", null, "HostDecides"));
        // A float in metres, default 0.84. It is the reference half-width; a wider enemy is fought
        // from farther away.
        GirthReferenceMeters = Config.Bind("Advanced", "GirthReferenceMeters", 0.84f,
            new ConfigDescription("Half-width of an ordinary cannibal, in metres (as the mod measures it: renderer bounds); an enemy wider than this is fought that much farther from its centre. Default 0.84: the painted cannibals measured in game. Advised: 0.7 to 1.", null, "HostDecides"));
        // A bool under Fight, default true.
        KnockdownLikeOthers = Config.Bind("Fight", "KnockdownLikeOthers", true,
            new ConfigDescription("True = a blow he does not dodge (blocked ones too) may stagger, push or knock him down as it does the AIs: while he fights he takes his enemy's footing (the game's stagger, knockdown and knockback values) and the game's critical knockdown is kept; false = only his health puts him down (0.1.9 to 0.1.47). Default: on.", null, "HostDecides"));
        // A float share, default 0.3. With the default, a blocked blow of 40 damage still deals
        // 12.
        BlockDamageShare = Config.Bind("Advanced", "BlockDamageShare", 0.3f,
            new ConfigDescription("Share of a blow's damage that still reaches him through a block. Advised: 0 to 0.5.", null, "HostDecides"));
        // A float in seconds, default 0.2 before the blow. AimFollowSeconds covers the time after
        // it.
        AimLeadSeconds = Config.Bind("Advanced", "AimLeadSeconds", 0.2f,
            new ConfigDescription("How long before a blow his striking limb starts reaching for the enemy's body, in seconds. Advised: 0.1 to 0.35.", null, "HostDecides"));
        // A float in seconds, default 0.15 after the blow.
        AimFollowSeconds = Config.Bind("Advanced", "AimFollowSeconds", 0.15f,
            new ConfigDescription("How long after the blow it lets go, in seconds. Advised: 0.1 to 0.3.", null, "HostDecides"));
        // A float weight, default 1.
        AimWeight = Config.Bind("Advanced", "AimWeight", 1f,
            new ConfigDescription("How fully his limb follows the aim (1 = it reaches the body part, 0 = the move as recorded). Advised: 0.6 to 1.", null, "HostDecides"));
        // A float in degrees, default 10. A value of 0 plays the move as recorded.
        AimMaxDegrees = Config.Bind("Advanced", "AimMaxDegrees", 10f,
            new ConfigDescription("Around a blow his striking arm or leg may turn toward the enemy's body part by at most this angle, in degrees, as a whole limb (its elbow or knee stays as the motion capture has it). 0 = the move exactly as recorded. Default 10. Advised: 0 to 20.", null, "HostDecides"));
        // A float in metres, default 0.25, for punches, elbows and weapon blows. PartFitLegMeters
        // is the value for kicks and knees.
        PartFitArmMeters = Config.Bind("Advanced", "PartFitArmMeters", 0.25f,
            new ConfigDescription("A punch, elbow or weapon blow is only picked for a body part of the enemy (head, chest, hips, legs) when its recorded blow lands in that part or at most this far above or below it, in metres; it is never bent toward a part farther away. Default 0.25. Advised: 0.1 to 0.35.", null, "HostDecides"));
        // A float in metres, default 0.15. Per its description it is tighter than the arm's 0.25,
        // because AimMaxDegrees turns the leg.
        PartFitLegMeters = Config.Bind("Advanced", "PartFitLegMeters", 0.15f,
            new ConfigDescription("The same for a kick or a knee, in metres (his leg's own turn covers it, AimMaxDegrees). Default 0.15. Advised: 0.05 to 0.25.", null, "HostDecides"));
        // A float in metres, default 0.6. It is how close he gets to a path corner before turning
        // to the next one.
        PathCornerMeters = Config.Bind("Advanced", "PathCornerMeters", 0.6f,
            new ConfigDescription("Running to his enemy along the game's path, he turns to the next corner once this close to the current one, in metres. Default 0.6. Advised: 0.3 to 1.5.", null, "HostDecides"));
        // A float in metres, default 2. It is the look-ahead along the path.
        PathLookAheadMeters = Config.Bind("Advanced", "PathLookAheadMeters", 2f,
            new ConfigDescription("Running along the game's path, he heads for the point this far ahead on it, in metres, rather than its next corner: his run curves smoothly instead of braking and speeding up at each corner. Default 2. Advised: 1 to 4.", null, "HostDecides"));
        // A float in metres, default 1.2. Farther than this from where the strike starts, he runs
        // instead of walking.
        WalkInMaxMeters = Config.Bind("Advanced", "WalkInMaxMeters", 1.2f,
            new ConfigDescription("Going to strike, he walks in only the last metres: farther than this from where his strike starts, in metres, he runs. Default 1.2. Advised: 0.5 to 3.", null, "HostDecides"));
        // The 0.1.48 step below raises an exact 1.2 to this default of 1.55, once.
        WalkInMetersPerSecond = Config.Bind("Advanced", "WalkInMetersPerSecond", 1.55f,
            new ConfigDescription("How fast he walks in, in metres per second (his cannibal walk steps follow it). Default 1.55: the cannibals' walk (1.37 m/s played 1.15 times as fast). Advised: 0.8 to 2.", null, "HostDecides"));
        // EnemyAttackGroupsDefault is the end of the migration chain EnemyAttackGroupsOld → 0159 →
        // default run further down. It must stay the value the 2.11.0 step writes.
        _enemyAttackGroups = Config.Bind("Advanced", "EnemyAttackGroups", EnemyAttackGroupsDefault,
            new ConfigDescription("The enemies' attack behaviours (the game's names, separated by commas): when one starts close to him (DefendMeters), he may block or dodge before the blow comes out.", null, "HostDecides"));
        // WindupsDefault is also what the 0.1.69 step writes over OldWindupsDefault.
        _enemyWindups = Config.Bind("Advanced", "EnemyWindups", WindupsDefault,
            new ConfigDescription("How long after an enemy attack behaviour starts its blow comes, in seconds (behaviour=seconds, separated by commas; Other = any behaviour not listed). He starts his dodge or block so that it clears the blow at that moment, until he has seen that kind of enemy strike with that attack once: from then on he times it on the enemy's own swing. Default: measured in the game's logs.", null, "HostDecides"));
        // Behaviour=seconds pairs, with one pair by default. Per its description, a behaviour not
        // listed strikes once. No migration step touches it.
        _enemyLastBlows = Config.Bind("Advanced", "EnemyLastBlows", "Combo Attack Reaction=2.3",
            new ConfigDescription("How long after an enemy attack behaviour starts more of its blows may still come, in seconds (behaviour=seconds, separated by commas; a behaviour not listed strikes once). After dodging a blow he holds his counter until then, so that he never strikes into the rest of a combo. Default: measured in the game's logs (combos strike up to 3 times, the last up to 2.3 s in).", null, "HostDecides"));
        // A clip name string, default PlayerASmallRockThrowMP. An empty value leaves his hands
        // open.
        FistClip = Config.Bind("Advanced", "FistClip", "PlayerASmallRockThrowMP",
            new ConfigDescription("The game's animation whose first frame closes his fingers when he fights or shows a style bare-handed (the player's hand around a small stone: the most closed of the player's 1231 clips, both hands). Empty = his own open hands, as up to 0.1.68. Default PlayerASmallRockThrowMP.", null, "HostDecides"));
        // A float in metres, default 2. A value of 0 lets timing alone decide.
        EnemyReachMeters = Config.Bind("Advanced", "EnemyReachMeters", 2f,
            new ConfigDescription("He dodges or blocks an enemy's blow only once that enemy is this close (metres, centre to centre), or will be by the time his dodge reaches its evasive pose (an enemy stepping in, once he has seen that kind of enemy strike with that attack), even when the blow's measured time has come: a blow thrown from farther cannot reach him yet (0.1.69: dodges at 2 to 3.5 m ended before the blow came). The cannibals strike from 1.9 m. 0 = time only. Default 2. Advised: 1.8 to 2.6.", null, "HostDecides"));
        // A comma list of the game's state names, six of them by default.
        _outOfReachStates = Config.Bind("Advanced", "OutOfReachStates", "OnTree,OnRock,Ceiling,WallWalking,Flying,FlyingCombat",
            new ConfigDescription("Enemies in one of these states of the game (names separated by commas) are out of his reach: he never strikes them; he takes another enemy within reach, or waits in guard below, facing it, until it comes down. Default: on a tree, on a rock, on a ceiling, on a wall, flying.", null, "HostDecides"));
        // A float in metres, default 1.2. A value of 0 turns the height test off, and
        // ReachSlopeDegrees adds the slope condition.
        ReachHeightMeters = Config.Bind("Advanced", "ReachHeightMeters", 1.2f,
            new ConfigDescription("An enemy standing higher or lower than his feet by more than this, in metres, is out of his reach (perched, on a roof, below a floor) when the slope between them is steeper than ReachSlopeDegrees: he does not strike it. 0 = height not read. Default 1.2. Advised: 1 to 1.6.", null, "HostDecides"));
        // A float in degrees, default 0. Per its description, 0 means the slope read from the
        // game's pathfinding, not a flat zero.
        ReachSlopeDegrees = Config.Bind("Advanced", "ReachSlopeDegrees", 0f,
            new ConfigDescription("An enemy more than ReachHeightMeters above or below him is out of his reach only when the slope between them is steeper than this, in degrees (a gentle hillside is walked). 0 = the slope the game's own walkers climb (read from its pathfinding). Default 0. Advised: 0, or 30 to 50.", null, "HostDecides"));
        // A bool, default true. DefendClearLine depends on it.
        LineOfSight = Config.Bind("Advanced", "LineOfSight", true,
            new ConfigDescription("True = he strikes an enemy only when nothing solid stands between his chest and its chest (a wall, a fence, a tree); otherwise he goes round it by the game's path. False = as before 2.0.0. Default true.", null, "HostDecides"));
        // A float in seconds, default 4, counted from the start of the attack.
        DefendWatchSeconds = Config.Bind("Advanced", "DefendWatchSeconds", 4f,
            new ConfigDescription("How long an enemy's attack is watched for, from its start, in seconds (a run or jump attack comes from afar). Default 4. Advised: 2 to 6.", null, "HostDecides"));
        // A float in metres, default 0.04. A value of 0 never plants a foot.
        FootLockHeightMeters = Config.Bind("Advanced", "FootLockHeightMeters", 0.04f,
            new ConfigDescription("While the mod poses him (his stance, a strike, a dodge), a foot this close to its lowest point, in metres, is planted: it stays where it is, his leg bending to keep it there, until it steps (FootAnchors). 0 = never planted. Default 0.04. Advised: 0.02 to 0.08.", null, "HostDecides"));
        // A float in metres, default 0.1. Unlike most entries, it is turned off by a negative
        // value, not by 0.
        FeetFloorToleranceMeters = Config.Bind("Advanced", "FeetFloorToleranceMeters", 0.1f,
            new ConfigDescription("While the mod poses him (fight steps, strikes, guards), his lower foot is never left lower than where it is when he stands by more than this, in metres: his hips rise by the rest, so he never sinks into the ground whatever lowered him, and he is brought down when both feet are in the air unless the move jumps (a warning in the log says it once per fight). A negative value = off. Default 0.1. Advised: 0.05 to 0.2.", null, "HostDecides"));
        // A float in metres, default 0.75. A negative value turns the check off, so 0 is a live,
        // strict setting.
        BodyUnderRootMeters = Config.Bind("Advanced", "BodyUnderRootMeters", 0.75f,
            new ConfigDescription("Last check of each frame, on every machine: if what is shown of his body has its hips more than this many metres under the ground where he stands, it is put back standing where he is (seen on a guest: Kelvins in a fight drawn under the ground, invisible). A negative value = off. Default 0.75. Advised: 0.5 to 1.", null, "HostDecides"));
        // A float in metres, default 4. It is the sideways twin of BodyUnderRootMeters and is also
        // off below 0.
        BodyAwayMeters = Config.Bind("Advanced", "BodyAwayMeters", 4f,
            new ConfigDescription("The same check sideways: hips shown more than this many metres beside where he stands are put back over him. A negative value = off. Default 4. Advised: 3 to 6.", null, "HostDecides"));
        // A float in metres, default 0.5, applied on a guest. A negative value means no limit.
        GuestBodyFromRootMeters = Config.Bind("Advanced", "GuestBodyFromRootMeters", 0.5f,
            new ConfigDescription("On a guest, while a move carries him, his body is shown where the move has him, never more than this many metres beside where the host's game has him (when the network is late). A negative value = no limit. Default 0.5. Advised: 0.3 to 1.", null, "HostDecides"));
        // A float in metres, default 1. A negative value means no log line is written.
        BodyFromRootLogMeters = Config.Bind("Advanced", "BodyFromRootLogMeters", 1f,
            new ConfigDescription("A line in the log for each move whose body was shown more than this many metres beside where the game has him (on a guest: before the limit above). A negative value = no line. Default 1. Advised: 0.5 to 1.5.", null, "HostDecides"));
        // A bool, default true. The two NoSlide speeds below tune it.
        NoSlide = Config.Bind("Advanced", "NoSlide", true,
            new ConfigDescription("True = while the mod poses him, a foot planted on the ground never slides: whatever moves his body (a push, a step back, a clip) is refused as far as it would slide that foot. False = his body may move under planted feet. Default true.", null, "HostDecides"));
        // A float in metres per second, default 0.1. It is the slide a planted foot is allowed to
        // keep.
        NoSlideMetersPerSecond = Config.Bind("Advanced", "NoSlideMetersPerSecond", 0.1f,
            new ConfigDescription("Slide a planted foot may keep, in metres per second (the small wobble of a captured foot); past it his body is held back. Default 0.1. Advised: 0.05 to 0.3.", null, "HostDecides"));
        // A float in metres per second, default 0.8. A foot moving faster than this, both in the
        // world and relative to his body, counts as swinging and holds nothing.
        NoSlideSwingMetersPerSecond = Config.Bind("Advanced", "NoSlideSwingMetersPerSecond", 0.8f,
            new ConfigDescription("A low foot moving faster than this, in metres per second, both in the world and against his body, is swinging (a sweep, a walking step) and holds nothing. Default 0.8. Advised: 0.5 to 1.2.", null, "HostDecides"));
        // A bool, default true. FootGroundMaxMeters below limits how far a foot may follow the
        // ground.
        FootGround = Config.Bind("Advanced", "FootGround", true,
            new ConfigDescription("True = while he fights, the ground is read under each of his feet: on a bump or a slope his body settles between his feet and the leg on the higher ground bends, so that no foot sinks into the ground. False = one ground only, under his body. Default true.", null, "HostDecides"));
        // A float in metres, default 0.2.
        FootGroundMaxMeters = Config.Bind("Advanced", "FootGroundMaxMeters", 0.2f,
            new ConfigDescription("A ground more than this many metres over or under the ground under his body is no place for a foot (a ledge, a hole): that foot keeps its pose. Default 0.2. Advised: 0.1 to 0.3.", null, "HostDecides"));
        // A bool, default true. The FootAnchor entries below tune its steps.
        FootAnchors = Config.Bind("Advanced", "FootAnchors", true,
            new ConfigDescription("True = while the mod poses him (his stance, a strike, a dodge), a foot on the ground stays where it is when his body is pushed, lunges or turns, and his feet step after it one at a time. False = his feet follow the pose and slide with his body. Default true.", null, "HostDecides"));
        // A float in metres, default 0.1. It is the distance a foot's place may drift before that
        // foot steps.
        FootAnchorStepMeters = Config.Bind("Advanced", "FootAnchorStepMeters", 0.1f,
            new ConfigDescription("A foot steps once the place his pose gives it is this far from where it is planted, in metres. Default 0.1. Advised: 0.05 to 0.2.", null, "HostDecides"));
        // A float, default 2 steps per second, the minimum.
        FootAnchorMinStepsPerSecond = Config.Bind("Advanced", "FootAnchorMinStepsPerSecond", 2f,
            new ConfigDescription("His feet take at least this many steps per second when they follow his body. Default 2. Advised: 1.5 to 4.", null, "HostDecides"));
        // A float, default 1.5 steps per second added for each metre per second of speed.
        FootAnchorStepsPerSpeed = Config.Bind("Advanced", "FootAnchorStepsPerSpeed", 1.5f,
            new ConfigDescription("Steps per second added for each metre per second his body moves. Default 1.5. Advised: 1 to 3.", null, "HostDecides"));
        // A float, default 1. By the descriptions of these three entries, at 2 m/s the rate is 1 +
        // 1.5 × 2 = 4 steps per second. At 0.5 m/s it would be 1.75, which is raised to the
        // minimum of 2.
        FootAnchorBaseStepsPerSecond = Config.Bind("Advanced", "FootAnchorBaseStepsPerSecond", 1f,
            new ConfigDescription("Steps per second his speed adds to, before the minimum applies. Default 1. Advised: 0 to 2.", null, "HostDecides"));
        // A float in metres, default 0.1. It caps the lift set by the next entry.
        FootAnchorLiftMaxMeters = Config.Bind("Advanced", "FootAnchorLiftMaxMeters", 0.1f,
            new ConfigDescription("A stepping foot never rises higher than this, in metres. Default 0.1. Advised: 0.05 to 0.2.", null, "HostDecides"));
        // A float, default 0.005. By its description, at 3 m/s a step rises 0.005 × 9 = 0.045 m;
        // at 5 m/s the 0.125 m it gives is capped at 0.1.
        FootAnchorLiftPerSpeedSquared = Config.Bind("Advanced", "FootAnchorLiftPerSpeedSquared", 0.005f,
            new ConfigDescription("How high a stepping foot rises: this many metres times the square of his speed in metres per second, at most the highest rise. Default 0.005. Advised: 0.003 to 0.02.", null, "HostDecides"));
        // A float in metres, default 0.4. A planted foot farther than this from its place steps at
        // once.
        FootAnchorReachMeters = Config.Bind("Advanced", "FootAnchorReachMeters", 0.4f,
            new ConfigDescription("A planted foot farther than this from the place his pose gives it steps at once, in metres. Default 0.4. Advised: 0.3 to 0.5.", null, "HostDecides"));
        // A float in seconds, default 0.1.
        FootReleaseSeconds = Config.Bind("Advanced", "FootReleaseSeconds", 0.1f,
            new ConfigDescription("When the game's own animation takes his legs back, his feet go back to its pose in this many seconds (a step lasts 0.3 s and more). Default 0.1. Advised: 0.05 to 0.2.", null, "HostDecides"));
        // A float in seconds, default 0.125. A value of 0 uses the raw speed of each frame.
        FootSpeedSmoothingSeconds = Config.Bind("Advanced", "FootSpeedSmoothingSeconds", 0.125f,
            new ConfigDescription("His feet time their steps on his body's speed, smoothed over about this many seconds (0 = the speed of each frame, jerkier). Default 0.125. Advised: 0.08 to 0.25.", null, "HostDecides"));
        // A float in metres, default 0.15. It is the most his hips may drop so a leg reaches a
        // planted foot.
        FootAnchorHipsDropMeters = Config.Bind("Advanced", "FootAnchorHipsDropMeters", 0.15f,
            new ConfigDescription("His hips come down by at most this, in metres, so that a leg reaches a planted foot. Default 0.15. Advised: 0.05 to 0.25.", null, "HostDecides"));
        // A bool, default true. The close, low and moving thresholds follow just below.
        StrikeClasses = Config.Bind("Advanced", "StrikeClasses", true,
            new ConfigDescription("True = he picks the kind of strike the moment calls for, as in Overgrowth: a moving one when he runs or lunges in, a close one (knee, elbow, uppercut) when the enemy is near, a low one against a low enemy or now and then, else a standing one; among those, the one he used least recently. False = any strike that fits the distance. Default true.", null, "HostDecides"));
        // A float in metres, default 1, measured from the enemy's skin.
        CloseAttackMeters = Config.Bind("Advanced", "CloseAttackMeters", 1f,
            new ConfigDescription("An enemy nearer than this (metres, from its skin) gets his close strikes. Default 1 (Overgrowth's close attack range). Advised: 0.7 to 1.3.", null, "HostDecides"));
        // A float share, default 0.33, so about one standing strike in three goes low.
        LowAttackShare = Config.Bind("Advanced", "LowAttackShare", 0.33f,
            new ConfigDescription("Share of his standing strikes that go low (low kicks, sweeps) when his style has some: 0.33 = one in three, as Overgrowth's fighters. 0 = only against a low enemy. Default 0.33. Advised: 0 to 0.5.", null, "HostDecides"));
        // A float in metres, default 1, the head height below which an enemy counts as low.
        LowTargetHeadBelowMeters = Config.Bind("Advanced", "LowTargetHeadBelowMeters", 1f,
            new ConfigDescription("An enemy whose head is lower than this above its feet, in metres (a crawling or crouching creature), gets his low strikes. Default 1 (a standing cannibal's hips height). Advised: 0.8 to 1.2.", null, "HostDecides"));
        // A float in metres per second, default 0.71.
        MovingAttackAboveMetersPerSecond = Config.Bind("Advanced", "MovingAttackAboveMetersPerSecond", 0.71f,
            new ConfigDescription("Moving at least this fast when he strikes, in metres per second, he throws a moving strike (it steps or runs into the blow). Default 0.71 (Overgrowth: a third of a full run, of his own run 2.24 m/s). Advised: 0.5 to 1.5.", null, "HostDecides"));
        // A float share, default 0.5. Per its description, weapon strikes are never mirrored.
        MirrorShare = Config.Bind("Advanced", "MirrorShare", 0.5f,
            new ConfigDescription("Share of his bare-handed strikes thrown with the other side (a left hook becomes a right hook): 0.5 = half, as Overgrowth's fighters. 0 = always as recorded. Weapon strikes always keep his weapon hand. Default 0.5. Advised: 0 to 0.5.", null, "HostDecides"));
        // A float, default 120. It is the spring for his height and crouch.
        BodySpringAccel = Config.Bind("Advanced", "BodySpringAccel", 120f,
            new ConfigDescription("How hard his body moves toward a new height or crouch (a spring, as Overgrowth's crouch: 120). Default 120. Advised: 60 to 200.", null, "HostDecides"));
        // A float, default 0.89 retention at 60 frames a second.
        BodySpringInertia = Config.Bind("Advanced", "BodySpringInertia", 0.89f,
            new ConfigDescription("How much of that movement each frame keeps (at 60 per second; Overgrowth: 0.89): higher = softer, slower to settle. Default 0.89. Advised: 0.8 to 0.95.", null, "HostDecides"));
        // A float in metres, default 0.3. StyleStances and BrawlerMoods give crouch as a share of
        // this value.
        CrouchMeters = Config.Bind("Advanced", "CrouchMeters", 0.3f,
            new ConfigDescription("A crouched fighter (the brawler's charge) has his hips this much lower, in metres, his knees bending. Default 0.3. Advised: 0.15 to 0.4.", null, "HostDecides"));
        // A float in degrees, default 20. It is the lean paired with CrouchMeters.
        CrouchDegrees = Config.Bind("Advanced", "CrouchDegrees", 20f,
            new ConfigDescription("A crouched fighter leans forward this much, in degrees. Default 20. Advised: 10 to 30.", null, "HostDecides"));
        // A float share, default 1. With StyleRangeFarShare at 2, the band runs from the median
        // start distance to twice it; for a median of 1.2 m that is 1.2 to 2.4 m.
        StyleRangeNearShare = Config.Bind("Advanced", "StyleRangeNearShare", 1f,
            new ConfigDescription("Between strikes he keeps a distance drawn in his style's band: from this times the distance his style's strikes start from (its median)… Default 1 (Overgrowth: from its attack range). Never nearer than HoldRangeMeters. Advised: 0.8 to 1.2.", null, "HostDecides"));
        // A float share, default 2. It sets the far edge of the band.
        StyleRangeFarShare = Config.Bind("Advanced", "StyleRangeFarShare", 2f,
            new ConfigDescription("…to this times it. Default 2 (Overgrowth: to twice its attack range). Advised: 1.2 to 2.5.", null, "HostDecides"));
        // A float in seconds, default 2.5. It is the average time between two draws of the
        // distance.
        StyleRangeSeconds = Config.Bind("Advanced", "StyleRangeSeconds", 2.5f,
            new ConfigDescription("How often that distance is drawn again, in seconds on average (Overgrowth: about 2.5). Default 2.5. Advised: 1.5 to 5.", null, "HostDecides"));
        // Three mood=kind/guard/crouch/defends entries joined by ", ". In the default, charge
        // crouches at 0.3 and planted at 0.
        _brawlerMoods = Config.Bind("Advanced", "BrawlerMoods", "charge=moving/0.3/1/yes, planted=stationary/0/0/no, dirty=close/0.3/0/yes",
            new ConfigDescription("The brawler's three moods, read from the fight: charge (far from his enemy), planted (in contact), dirty (hurt or among several enemies). Each one = kind of strike (stationary, moving, low, close) / guard (0 = arms down, 1 = full guard) / crouch (0 to 1) / defends (yes or no), separated by commas.", null, "HostDecides"));
        _styleStances = Config.Bind("Advanced", "StyleStances", "",
            new ConfigDescription("A style's guard weight and crouch while he fights, other than full guard and upright: style=guard (0 = arms down, 1 = full guard)/crouch (0 to 1, hips down and lean: CrouchMeters, CrouchDegrees), separated by commas, for example wrestling=1/0.5. Empty = every style's guard as recorded, upright (each style's capture already holds its stance). The brawler's come from BrawlerMoods.", null, "HostDecides"));
        // A float in metres, default 4.
        BrawlerChargeFromMeters = Config.Bind("Advanced", "BrawlerChargeFromMeters", 4f,
            new ConfigDescription("The brawler charges an enemy at least this far, in metres. Default 4 (the cannibals run to attack from 4 m). Advised: 3 to 8.", null, "HostDecides"));
        // A float share of his health, default 0.5.
        BrawlerDirtyBelowHealth = Config.Bind("Advanced", "BrawlerDirtyBelowHealth", 0.5f,
            new ConfigDescription("Under this share of his health the brawler fights dirty. Default 0.5. Advised: 0.3 to 0.7.", null, "HostDecides"));
        // Bound as an int, default 2. A value of 0 disables this trigger.
        BrawlerDirtyEnemies = Config.Bind("Advanced", "BrawlerDirtyEnemies", 2,
            new ConfigDescription("With at least this many enemies near him the brawler fights dirty; 0 = never for that. Default 2. Advised: 2 to 4.", null, "HostDecides"));
        // A float in metres, default 5. It is the radius within which enemies count toward the
        // dirty mood.
        BrawlerNearMeters = Config.Bind("Advanced", "BrawlerNearMeters", 5f,
            new ConfigDescription("Enemies within this many metres count as near him for the brawler's mood. Default 5. Advised: 3 to 8.", null, "HostDecides"));
        // A float, default 0.5. A value of 0 plays strikes exactly as recorded.
        StrikeCurveIntensity = Config.Bind("Advanced", "StrikeCurveIntensity", 0.5f,
            new ConfigDescription("How much his strikes snap: the windup lingers then the limb arrives faster, and after the blow it goes on past its farthest pose then springs back. 0 = each strike exactly as recorded. Default 0.5. Advised: 0 to 1.", null, "HostDecides"));
        // A float in metres, default 0.15. Per its description, it only writes a warning and
        // changes nothing in the fight.
        ContactMaxMeters = Config.Bind("Advanced", "ContactMaxMeters", 0.15f,
            new ConfigDescription("A blow whose hand or foot ends farther than this from the aimed part, in metres, while the part was within the limb's reach, is written as a warning in the log. Default 0.15. Advised: 0.05 to 0.3.", null, "HostDecides"));
        // A bool, default true.
        LiveKeyPoses = Config.Bind("Advanced", "LiveKeyPoses", true,
            new ConfigDescription("On: in a fight, each of his blows, defences, staggers, falls and leaps passes through a marked key pose (wider swing, the striking limb further out, the body behind the blow), then eases back into the animation. Default on.", null, "HostDecides"));
        // A float, default 1. Per its description, values above 1 go past the measured poses.
        LiveKeyPosesIntensity = Config.Bind("Advanced", "LiveKeyPosesIntensity", 1f,
            new ConfigDescription("Strength of those key poses: 0 = the animations as recorded, 1 = the poses as measured within a human body's range; above 1 goes past what was measured. His level in his Kelvin section multiplies it. Default 1. Advised: 0.5 to 1.", null, "HostDecides"));
        // A bool, default true. The Lean entries below set its angles.
        LiveLean = Config.Bind("Advanced", "LiveLean", true,
            new ConfigDescription("On: while he fights, his upper body leans into where he speeds up and back as he brakes (his weight kept over his feet). Default on.", null, "HostDecides"));
        // A float, default 1, multiplied by the Kelvin section level.
        LiveLeanIntensity = Config.Bind("Advanced", "LiveLeanIntensity", 1f,
            new ConfigDescription("Strength of that lean: 0 = none, 1 = as set below, 2 = twice. His level in his Kelvin section multiplies it. Default 1. Advised: 0.5 to 1.5.", null, "HostDecides"));
        // A bool, default true. The Bob entries below set its depth and timing.
        LiveBob = Config.Bind("Advanced", "LiveBob", true,
            new ConfigDescription("On: while his own steps carry him in a fight, his body bounces with his stride, wider walking and flatter running. Default on.", null, "HostDecides"));
        // A float, default 1, multiplied by the Kelvin section level.
        LiveBobIntensity = Config.Bind("Advanced", "LiveBobIntensity", 1f,
            new ConfigDescription("Strength of that bounce: 0 = none, 1 = as set below. His level in his Kelvin section multiplies it. Default 1. Advised: 0.5 to 2.", null, "HostDecides"));
        // A bool, default true. The Arm spring entries below drive it.
        LiveArms = Config.Bind("Advanced", "LiveArms", true,
            new ConfigDescription("On: while he fights, his arms follow his poses by a spring and never stop dead (not during a strike or a defence). Default on.", null, "HostDecides"));
        // A float, default 1, multiplied by the Kelvin section level.
        LiveArmsIntensity = Config.Bind("Advanced", "LiveArmsIntensity", 1f,
            new ConfigDescription("How much of that follow shows: 0 = arms exactly as posed, 1 = the whole spring. His level in his Kelvin section multiplies it. Default 1. Advised: 0.5 to 1.5.", null, "HostDecides"));
        // A bool, default true. The Absorb entries below set its size.
        LiveAbsorb = Config.Bind("Advanced", "LiveAbsorb", true,
            new ConfigDescription("On: while he fights, his knees give under a landing or a blow he takes (a spring in his crouch, no animation of its own). Default on.", null, "HostDecides"));
        // A float, default 1, multiplied by the Kelvin section level.
        LiveAbsorbIntensity = Config.Bind("Advanced", "LiveAbsorbIntensity", 1f,
            new ConfigDescription("Strength of that give: 0 = none, 1 = as set below. His level in his Kelvin section multiplies it. Default 1. Advised: 0.5 to 2.", null, "HostDecides"));
        // A bool, default true. The Head and Chest spring entries below drive it.
        LiveLook = Config.Bind("Advanced", "LiveLook", true,
            new ConfigDescription("On: while he fights, his chest then his head turn toward his enemy. Default on.", null, "HostDecides"));
        // A float, default 1, multiplied by the Kelvin section level.
        LiveLookIntensity = Config.Bind("Advanced", "LiveLookIntensity", 1f,
            new ConfigDescription("How far they turn: 0 = not at all, 1 = all the way to his enemy (within the limits below). His level in his Kelvin section multiplies it. Default 1. Advised: 0.5 to 1.", null, "HostDecides"));
        // A float, default 0.5. Under the Soft level, a layer at intensity 1 runs at 0.5.
        LiveNotepadSoftShare = Config.Bind("Advanced", "LiveNotepadSoftShare", 0.5f,
            new ConfigDescription("The level Soft (in each Kelvin's section of the settings) multiplies a layer's strength by this. Default 0.5. Advised: 0.3 to 0.7.", null, "HostDecides"));
        // A float, default 1.5. Under the Strong level, a LiveLeanIntensity of 1 becomes 1.5.
        LiveNotepadStrongShare = Config.Bind("Advanced", "LiveNotepadStrongShare", 1.5f,
            new ConfigDescription("The level Strong (in each Kelvin's section of the settings) multiplies a layer's strength by this. Default 1.5. Advised: 1.2 to 2.", null, "HostDecides"));
        // A float, default 0.5 degrees per metre per second.
        LeanDegreesPerSpeed = Config.Bind("Advanced", "LeanDegreesPerSpeed", 0.5f,
            new ConfigDescription("He leans this many degrees per metre per second of his speed (Overgrowth: 0.5). Default 0.5. Advised: 0 to 1.", null, "HostDecides"));
        // A float, default 2 degrees per metre per second squared. With both defaults, running at
        // 4 m/s while speeding up at 2 m/s² gives 0.5 × 4 + 2 × 2 = 6 degrees, under
        // LeanMaxDegrees' 15.
        LeanDegreesPerAccel = Config.Bind("Advanced", "LeanDegreesPerAccel", 2f,
            new ConfigDescription("And this many degrees per metre per second squared of his acceleration (Overgrowth: 2). Default 2. Advised: 1 to 4.", null, "HostDecides"));
        // A float, default 0.95 retention at 60 frames a second.
        LeanAccelSmoothing = Config.Bind("Advanced", "LeanAccelSmoothing", 0.95f,
            new ConfigDescription("How much of the acceleration he felt the frame before each frame keeps (at 60 per second; Overgrowth: 0.95): higher = smoother, later lean. Default 0.95. Advised: 0.85 to 0.98.", null, "HostDecides"));
        // A float, default 0.9.
        LeanInertia = Config.Bind("Advanced", "LeanInertia", 0.9f,
            new ConfigDescription("How much of his lean each frame keeps (at 60 per second; Overgrowth: 0.9): higher = slower to lean. Default 0.9. Advised: 0.8 to 0.95.", null, "HostDecides"));
        // A float in degrees, default 15, the cap on his lean.
        LeanMaxDegrees = Config.Bind("Advanced", "LeanMaxDegrees", 15f,
            new ConfigDescription("He never leans more than this, in degrees. Default 15. Advised: 8 to 25.", null, "HostDecides"));
        // A float share, default 0.1.
        BobShare = Config.Bind("Advanced", "BobShare", 0.1f,
            new ConfigDescription("His bounce: this share of a free fall over half a step (half a step lasts longer walking, so he bounces more). His own steps already bounce: only a share is added. Default 0.1. Advised: 0.05 to 0.3.", null, "HostDecides"));
        // A float in metres, default 0.05, the cap on the bounce.
        BobMaxMeters = Config.Bind("Advanced", "BobMaxMeters", 0.05f,
            new ConfigDescription("His bounce never goes deeper than this, in metres. Default 0.05. Advised: 0.02 to 0.1.", null, "HostDecides"));
        // A float share of a step, default 0.1.
        BobPhase = Config.Bind("Advanced", "BobPhase", 0.1f,
            new ConfigDescription("His bounce is lowest this share of a step after each foot is most forward. Default 0.1. Advised: 0 to 0.3.", null, "HostDecides"));
        // A float, default 400.
        ArmSpringAccel = Config.Bind("Advanced", "ArmSpringAccel", 400f,
            new ConfigDescription("How hard his arms are pulled to their pose (a spring; Overgrowth's fighting arm: 400, its loosest: 115). Default 400. Advised: 115 to 600.", null, "HostDecides"));
        // A float, default 0.83.
        ArmSpringInertia = Config.Bind("Advanced", "ArmSpringInertia", 0.83f,
            new ConfigDescription("How much of his arms' motion each frame keeps (at 60 per second; Overgrowth's fighting arm: 0.83, its loosest: 0.89). Default 0.83. Advised: 0.75 to 0.9.", null, "HostDecides"));
        // A float in degrees, default 35, the cap on how far his arms lag.
        ArmMaxLagDegrees = Config.Bind("Advanced", "ArmMaxLagDegrees", 35f,
            new ConfigDescription("His arms are never more than this behind their pose, in degrees. Default 35. Advised: 15 to 60.", null, "HostDecides"));
        // A float in degrees per second, default 1150.
        ArmMaxDegreesPerSecond = Config.Bind("Advanced", "ArmMaxDegreesPerSecond", 1150f,
            new ConfigDescription("His arms never turn faster than this, in degrees per second. Default 1150. Advised: 600 to 1500.", null, "HostDecides"));
        // A float in metres per second, default 1.5.
        AbsorbLandFromSpeed = Config.Bind("Advanced", "AbsorbLandFromSpeed", 1.5f,
            new ConfigDescription("A fall faster than this, in metres per second, is a landing his knees absorb. Default 1.5. Advised: 1 to 3.", null, "HostDecides"));
        // A float, default 0.3. With the default, a landing at 4 m/s pushes his crouch at 1.2
        // crouches per second, under the cap of 3 set below.
        AbsorbLandShare = Config.Bind("Advanced", "AbsorbLandShare", 0.3f,
            new ConfigDescription("His crouch is pushed down by this share of his landing speed (in crouches per second: 1 = his full crouch, CrouchMeters; Overgrowth: 0.3). Default 0.3. Advised: 0.15 to 0.5.", null, "HostDecides"));
        // A float, default 1 crouch per second for each blow.
        AbsorbBlowCrouchPerSecond = Config.Bind("Advanced", "AbsorbBlowCrouchPerSecond", 1f,
            new ConfigDescription("A blow he takes pushes his crouch down this fast (crouches per second). Default 1. Advised: 0.5 to 2.", null, "HostDecides"));
        // A float, default 3 crouches per second, the cap.
        AbsorbMaxCrouchPerSecond = Config.Bind("Advanced", "AbsorbMaxCrouchPerSecond", 3f,
            new ConfigDescription("No landing or blow pushes his crouch faster than this (crouches per second). Default 3. Advised: 2 to 5.", null, "HostDecides"));
        // A float, default 48.
        HeadSpringAccel = Config.Bind("Advanced", "HeadSpringAccel", 48f,
            new ConfigDescription("How hard his head turns toward his enemy (a spring; Overgrowth: 48). Default 48. Advised: 30 to 80.", null, "HostDecides"));
        // A float, default 0.9.
        HeadSpringInertia = Config.Bind("Advanced", "HeadSpringInertia", 0.9f,
            new ConfigDescription("How much of his head's motion each frame keeps (at 60 per second; Overgrowth: 0.9). Default 0.9. Advised: 0.8 to 0.95.", null, "HostDecides"));
        // A float, default 0.6. A value of 0 gives a head pull with no carry-over from frame to
        // frame.
        HeadAccelKeep = Config.Bind("Advanced", "HeadAccelKeep", 0.6f,
            new ConfigDescription("How much of its pull his head keeps from one frame to the next (at 60 per second): above 0 his head starts turning softly, then settles (0 = Overgrowth's fighting head). Default 0.6. Advised: 0 to 0.8.", null, "HostDecides"));
        // A float, default 0.9.
        HeadAccelDamping = Config.Bind("Advanced", "HeadAccelDamping", 0.9f,
            new ConfigDescription("How much of that kept pull is left each frame (at 60 per second). Default 0.9. Advised: 0.8 to 0.95.", null, "HostDecides"));
        // HeadMaxDefault is also what the 3.6.0 step writes over OldHeadMaxDefault. The "Default
        // 52" in the description is typed by hand and does not follow the constant.
        HeadMaxDegrees = Config.Bind("Advanced", "HeadMaxDegrees", HeadMaxDefault,
            new ConfigDescription("His head turns at most this far from his chest, in degrees (Overgrowth: 0.91 radian for a human). Default 52. Advised: 45 to 75.", null, "HostDecides"));
        // A float in degrees, default 45, up or down.
        HeadPitchMaxDegrees = Config.Bind("Advanced", "HeadPitchMaxDegrees", 45f,
            new ConfigDescription("His head looks up or down at most this far, in degrees (Overgrowth: 0.8 radian). Default 45. Advised: 20 to 50.", null, "HostDecides"));
        // A float, default 30.
        ChestSpringAccel = Config.Bind("Advanced", "ChestSpringAccel", 30f,
            new ConfigDescription("How hard his chest turns toward his enemy (a spring; Overgrowth: 30). Default 30. Advised: 20 to 60.", null, "HostDecides"));
        // A float, default 0.93.
        ChestSpringInertia = Config.Bind("Advanced", "ChestSpringInertia", 0.93f,
            new ConfigDescription("How much of his chest's motion each frame keeps (at 60 per second; Overgrowth: 0.93). Default 0.93. Advised: 0.85 to 0.97.", null, "HostDecides"));
        // A float in degrees, default 57, measured from his hips. HeadMaxDegrees then adds the
        // head's own limit on top of the chest's.
        ChestMaxDegrees = Config.Bind("Advanced", "ChestMaxDegrees", 57f,
            new ConfigDescription("His chest turns at most this far from his hips, in degrees (Overgrowth: 1 radian). Default 57. Advised: 30 to 60.", null, "HostDecides"));
        // A float in degrees, default 126.
        LookFlipDegrees = Config.Bind("Advanced", "LookFlipDegrees", 126f,
            new ConfigDescription("An enemy who goes round behind him past this angle does not swing his head to his other side (Overgrowth: 2.2 radians). Default 126. Advised: 110 to 150.", null, "HostDecides"));
        // A float share, default 0.5 of the head's turn, kept while he blocks.
        LookWhileBlocking = Config.Bind("Advanced", "LookWhileBlocking", 0.5f,
            new ConfigDescription("Share of his head's turn toward his enemy kept while he blocks or parries (Overgrowth: half). In a dodge, a reaction or a hit taken he does not look; in a strike only his head does. Default 0.5. Advised: 0.3 to 1.", null, "HostDecides"));
        // A float in degrees per second, default 860.
        LookMaxDegreesPerSecond = Config.Bind("Advanced", "LookMaxDegreesPerSecond", 860f,
            new ConfigDescription("His head and chest never turn faster than this, in degrees per second (Overgrowth: 15 radians). Default 860. Advised: 400 to 900.", null, "HostDecides"));
        // A float in seconds, default 0.12. With the default, a blow can touch from 0.06 s before
        // to 0.06 s after its moment.
        HitWindowSeconds = Config.Bind("Advanced", "HitWindowSeconds", 0.12f,
            new ConfigDescription("How long each blow can touch, in seconds, centred on the blow; it closes as soon as it has touched one body. Advised: 0.08 to 0.2.", null, "HostDecides"));
        // A float multiplier, default 1.
        RecoveryScale = Config.Bind("Advanced", "RecoveryScale", 1f,
            new ConfigDescription("Multiplies every strike's own recovery in guard (move table): 1 = as set, 2 = twice as slow a rhythm, 0.5 = twice as fast. Advised: 0.5 to 2.", null, "HostDecides"));
        // The default is the old list with "Wait Here," removed. It is the same string the 0.1.62
        // step writes over the old default, so fresh and migrated configs match.
        _allowedWhileFighting = Config.Bind("Advanced", "AllowedWhileFighting", OldAllowedWhileFighting.Replace("Wait Here,", ""),
            new ConfigDescription("While he fights an enemy he runs none of his own behaviours (chores, wandering, following you, his slow kick reaction…) except these, separated by commas (names as the FullLogging log shows them): getting hit, falling, burning, swimming, and talking to him. One already running stops as soon as he engages.", null, "HostDecides"));
        // A float in seconds, default 0.2.
        SoundLeadSeconds = Config.Bind("Advanced", "SoundLeadSeconds", 0.2f,
            new ConfigDescription("The first sound of a strike starts this long before the blow lands, in seconds; the others follow with the gaps they have in his own animation. Advised: 0 to 0.5.", null, "HostDecides"));
        // A comma list of move kinds. The default holds eight of the twelve its description lists;
        // block, dodge, duck and guard are left out.
        _soundKinds = Config.Bind("Advanced", "SoundKinds", "punch,kick,knee,elbow,leg,body,weapon_swing,weapon_combo",
            new ConfigDescription("Kinds of moves that make these sounds, separated by commas (kinds of the mod's move list: punch, kick, knee, elbow, leg, body, block, dodge, duck, guard, weapon_swing, weapon_combo).", null, "HostDecides"));

        // The key list in this description is built from Texts.Keys when the entry is bound. The
        // text is written once per start and follows the keys of that build.
        _texts = Config.Bind("Texts", "Texts", "",
            $"Your own texts, as key=text; key=text (keys: {string.Join(", ", Texts.Keys)}). Empty = automatic, in the game's language.");
        // Has a plain description, so it carries no HostDecides tag. SettingMove near the end is
        // given Display as the old section for this key.
        MessageSeconds = Config.Bind("Texts", "MessageSeconds", 3f,
            "How long the on-screen confirmations stay, in seconds. 0 = no message. Default 3. Advised: 1 to 6.");
        // Bound with the enum member Everyone as its default. BepInEx writes an enum entry to the
        // file by its member name.
        WhoCanChange = Config.Bind("Multiplayer", "WhoCanChange", Who.Everyone,
            new ConfigDescription("Who can change a Kelvin's fight style and give or take back his weapon. Everyone = whoever can talk to him, as in the game. HostOnly = only the host. The host's value applies to everyone (guests learn it through the game's lobby); guests show nothing when the host does not run this mod.", null, "HostDecides"));
        // A bool under Multiplayer, default true.
        ShowMovesToGuests = Config.Bind("Multiplayer", "ShowMovesToGuests", true,
            new ConfigDescription("True = guests who also run this mod see Kelvin's strikes, blocks, dodges, guard, his own steps, style demos and the weapon in his hand (the host sends them; players without the mod see his body slide in his standing pose). False = only the host sees them.", null, "HostDecides"));
        // The Performance and Debug entries take effect for every player on their own machine;
        // they carry no "HostDecides" tag.
        ClipSearchSeconds = Config.Bind("Performance", "ClipSearchSeconds", 20f,
            "When a strike's game clip is not loaded yet (a cannibal's, before the first cannibal appears), the game's clips are searched again once a new kind of creature or a player appears, at most this often, in seconds (one search of all the game's clips). Advised: 10 to 60.");
        // A float in seconds, default 0.1. It applies on each machine and carries no tag.
        ThinkSeconds = Config.Bind("Performance", "ThinkSeconds", 0.1f,
            "How often each fighting Kelvin decides what to do, in seconds (lower = quicker reactions, a little more work). Advised: 0.1 to 0.5.");
        // A float in seconds, default 2. It applies on each machine.
        GuestCheckSeconds = Config.Bind("Performance", "GuestCheckSeconds", 2f,
            "Multiplayer: how often the host looks for guests that run the mod, and a guest for the weapon in each Kelvin's hand, in seconds. Advised: 1 to 5.");
        // A bool, default false. It is bound here, just before ModLog.Init is handed it.
        FullLogging = Config.Bind("Debug", "FullLogging", false,
            "True = logs every step useful to find a problem (styles picked, orders, moves and sounds played, behaviours refused, gives, what each Kelvin and the enemies near him do, the cost per frame). False = only loading, version, problems, errors, and one line per weapon he takes.");
        // Init comes right after FullLogging is bound, the first point it can be handed the entry.
        // ModLog.Full, printed in the last line of Load, comes from here.
        ModLog.Init(Logger, FullLogging);
        // This is bound after ModLog.Init, so it is not part of what Init receives.
        CostLogSeconds = Config.Bind("Debug", "CostLogSeconds", 10f,
            "With FullLogging: how often the log says what the mod cost per frame (average and worst, per part), in seconds. Advised: 5 to 30.");
        // the ArmedStyles words added in 0.1.30, brought into the setting once; the marker file
        // keeps it from overriding what was set afterwards
        string marker30 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.armedstyles-0.1.30.done");
        // Each step below leaves a marker file beside the .cfg in BepInEx's config folder, and the
        // step runs only while its marker is missing. A step only ever rewrites a value equal to
        // an earlier default, so deleting a marker reruns that step and still leaves customised
        // values alone. The exceptions are the 0.1.30 upgrade, the 0.1.57 refill of empty lists
        // and the unguarded demo replace.
        if (!File.Exists(marker30))
        {
            // Assigning Value goes through BepInEx, which saves the file when SaveOnConfigSet is
            // on (its default). This runs before the SettingChanged handler further down is
            // attached, so ReadSettings and Advertise do not fire for any of these writes.
            _armedStyles.Value = ArmedStyles.Upgraded(_armedStyles.Value);
            // The marker is written only after the new value is assigned. If Upgraded throws, no
            // marker exists and the whole step is tried again at the next start.
            File.WriteAllText(marker30, "ArmedStyles past defaults migrated once (see NOTES).");
        }
        // each changed default below is brought up once, only where the old default was kept
        string marker32 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.32.done");
        // The whole 0.1.32 step runs only while its marker file is absent, and every rewrite
        // inside compares against one exact older value.
        if (!File.Exists(marker32))
        {
            // This step and the 0.1.49 step undo each other on a config still at the default.
            // MaleCannibalRunAggressive becomes None here, then None becomes
            // MaleCannibalRunAggressive again at 0.1.49 in the same start. Keep this step ahead of
            // 0.1.49, or a fresh config would end on None. A None chosen by hand before 0.1.49
            // runs is also turned back.
            if (StepRunClip.Value == "MaleCannibalRunAggressive") StepRunClip.Value = "None";
            // Only the exact old stance value moves. A value outside the list was already replaced
            // by the list's first entry, MaleCannibalIdleAgitated, when the entry was bound, so it
            // is moved on to idleAggressive here too.
            if (StepStanceClip.Value == "MaleCannibalIdleAgitated") StepStanceClip.Value = "idleAggressive";
            // Matches only the full six-taunt string in this order. Any edit to it keeps the
            // user's list.
            if (TauntClips.Value == "MaleCannibalTauntA,MaleCannibalTauntB,MaleCannibalTauntC,MaleCannibalTauntD,MaleCannibalTauntFullBodyA,MaleCannibalTauntFullBodyB")
                TauntClips.Value = TauntDefault;
            // Exact == on a float holds here because the value read from the file and the literal
            // are the same float for the same written number. A hand-typed 1.00 parses to the same
            // 1.0f and is migrated too.
            if (StrikeImpactWeight.Value == 1.0f) StrikeImpactWeight.Value = 1.5f;
            // The marker is written after all four rewrites. An exception in any of them leaves
            // the marker absent, so the step runs again.
            File.WriteAllText(marker32, "0.1.32 changed defaults migrated once (see NOTES).");
        }
        // The 0.1.38 marker sits in BepInEx's config folder like the others.
        string marker38 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.38.done");
        // Runs once, on a config without the 0.1.38 marker.
        if (!File.Exists(marker38))
        {
            // Only an exact 0.6 moves to 0.8.
            if (DefendChance.Value == 0.6f) DefendChance.Value = 0.8f;
            // Written even when nothing matched, so the check is not repeated.
            File.WriteAllText(marker38, "0.1.38 changed defaults migrated once (see NOTES).");
        }
        // 0.1.44 default: how far an enemy's blow is watched for
        string marker44 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.44.done");
        // Runs once, while the 0.1.44 marker is absent.
        if (!File.Exists(marker44))
        {
            // Only an exact 2.5 moves to 3.5.
            if (DefendMeters.Value == 2.5f) DefendMeters.Value = 3.5f;
            // Written whether or not the value changed.
            File.WriteAllText(marker44, "0.1.44 changed defaults migrated once (see NOTES).");
        }
        // 0.1.48 defaults: a demo move left the set
        _demoMoves.Value = _demoMoves.Value.Replace("cmu_56_03_1523_punch_left_hand", "cmu_13_18_1375_punch_left_hand");
        // Path of the 0.1.48 marker. The demo replace just above does not depend on it.
        string marker48 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.48.done");
        // Three rewrites follow, each acting on one exact earlier value.
        if (!File.Exists(marker48))
        {
            // DownWaitSeconds 15 becomes 2 here, and the 3.11.0 step further down turns 2 into 0.
            // An old config at 15 therefore ends at 0 in a single start. A 2 typed by hand is also
            // turned into 0 there.
            if (DownWaitSeconds.Value == 15f) DownWaitSeconds.Value = 2f;
            // Only an exact 1.2 moves to 1.55.
            if (WalkInMetersPerSecond.Value == 1.2f) WalkInMetersPerSecond.Value = 1.55f;
            // This removes only the exact cannibal entry together with the "; " that follows it.
            // An entry with other moves, other spacing, or in last place (no trailing "; ") stays.
            // On a config still at the bound default, the cannibal entry is taken out here.
            _demoMoves.Value = _demoMoves.Value.Replace("cannibal=cmu_13_17_215_punch_right_hand+cmu_13_18_1375_punch_left_hand; ", "");
            // Written after the demo edit, so an exception there leaves the step to run again.
            File.WriteAllText(marker48, "0.1.48 changed defaults migrated once (see NOTES).");
        }
        // Path of the 0.1.49 marker.
        string marker49 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.49.done");
        // Must stay after the 0.1.32 step, whose output it reads within the same start.
        if (!File.Exists(marker49))
        {
            // This relies on the 0.1.32 step above having already run in this start. A value it
            // set to None is brought back here, so a config left at the default ends on
            // MaleCannibalRunAggressive.
            if (StepRunClip.Value == "None") StepRunClip.Value = "MaleCannibalRunAggressive";
            // Only the exact three-name list gains Dying Dismembered and Slip And Fall. The result
            // equals the bound default.
            if (_enemyDownBehaviours.Value == "Dying,Dying Recover,CrawlBackwards") _enemyDownBehaviours.Value = "Dying,Dying Recover,Dying Dismembered,CrawlBackwards,Slip And Fall";
            // Written once both comparisons have run.
            File.WriteAllText(marker49, "0.1.49 changed defaults migrated once (see NOTES).");
        }
        // Path of the 0.1.59 marker.
        string marker59 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.59.done");
        // Must stay ahead of the 2.11.0 step, which completes this chain.
        if (!File.Exists(marker59))
        {
            // This is the first link of a chain finished by the 2.11.0 step below:
            // EnemyAttackGroupsOld becomes EnemyAttackGroups0159 here, then
            // EnemyAttackGroupsDefault there, in one start. Both steps compare against these
            // constants, so they must keep the texts those versions wrote.
            if (_enemyAttackGroups.Value == EnemyAttackGroupsOld) _enemyAttackGroups.Value = EnemyAttackGroups0159;
            // Written whether or not the list matched.
            File.WriteAllText(marker59, "0.1.59 changed defaults migrated once (see NOTES).");
        }
        // Steps run in the order written here, not by version number: 2.11.0 and 3.11.0 come
        // before the 0.1.50 to 0.1.69 steps. What matters is that each step comes after the step
        // whose output it compares against. This one must stay after 0.1.59.
        string marker2110 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-2.11.0.done");
        // Runs after the 0.1.59 step within the same start, so it sees that step's result.
        if (!File.Exists(marker2110))
        {
            // A config still holding EnemyAttackGroupsOld is moved on here too, because the 0.1.59
            // step above has just turned it into EnemyAttackGroups0159.
            if (_enemyAttackGroups.Value == EnemyAttackGroups0159) _enemyAttackGroups.Value = EnemyAttackGroupsDefault;
            // Written whether or not the list matched.
            File.WriteAllText(marker2110, "2.11.0 changed defaults migrated once (see NOTES).");
        }
        // Path of the 3.11.0 marker.
        string marker3110 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-3.11.0.done");
        // Must stay after the 0.1.48 step, whose value of 2 it catches.
        if (!File.Exists(marker3110))
        {
            // This also catches the 2 that the 0.1.48 step wrote earlier in this same start. 15 →
            // 2 → 0.
            if (DownWaitSeconds.Value == 2f) DownWaitSeconds.Value = 0f;
            // Only an exact 2 is lowered to 1. A 0 (no limit) or any other count is kept.
            if (MaxKelvinsPerEnemy.Value == 2) MaxKelvinsPerEnemy.Value = 1;
            // Written after both comparisons.
            File.WriteAllText(marker3110, "3.11.0 changed defaults migrated once (see NOTES).");
        }
        // Path of the 0.1.50 marker.
        string marker50 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.50.done");
        // Runs once, while that marker is absent.
        if (!File.Exists(marker50))
        {
            // Only the exact old list gets the new name appended, which yields the current
            // default. A reordered or edited list is kept as it is.
            if (_fleeBehaviours.Value == "Robby Cower,Flee From Enemies,Robby Back Away,Hide Behind Player,Watch Enemy,Point At Enemy")
                _fleeBehaviours.Value += ",Robby Attack Reaction";
            // Written whether or not the list matched.
            File.WriteAllText(marker50, "0.1.50 changed defaults migrated once (see NOTES).");
        }
        // Path of the 0.1.55 marker.
        string marker55 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.55.done");
        // Must stay ahead of the 0.1.57 step, which refills what this step empties.
        if (!File.Exists(marker55))
        {
            // For a config still at OldDownFallDefault with no markers, DownFallClips is emptied
            // here and the 0.1.57 step refills it with DownFallDefault in the same start. The net
            // effect is Old → current default. DownGroundClips is emptied here and refilled with
            // the same DownGroundDefault there, so it comes out unchanged.
            if (DownFallClips.Value == OldDownFallDefault) DownFallClips.Value = "";
            // Compares against the current DownGroundDefault, not an older one. A list equal to it
            // is emptied here and refilled by the 0.1.57 step.
            if (DownGroundClips.Value == DownGroundDefault) DownGroundClips.Value = "";
            // Written after both lists have been checked.
            File.WriteAllText(marker55, "0.1.55 changed defaults migrated once (see NOTES).");
        }
        // Path of the 0.1.57 marker.
        string marker57 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.57.done");
        // Must come after the 0.1.55 step, so the values it emptied are refilled in the same
        // start.
        if (!File.Exists(marker57))
        {
            // empty fall, lying and stagger lists get their defaults back
            if (DownFallClips.Value == "") DownFallClips.Value = DownFallDefault;
            // An empty value here is taken to be one the 0.1.55 step emptied and is refilled. Once
            // this marker exists, a list emptied on purpose stays empty, as the setting
            // descriptions allow.
            if (DownGroundClips.Value == "") DownGroundClips.Value = DownGroundDefault;
            // An empty front stagger list is given StaggerFrontDefault. The right and left lists
            // are not touched.
            if (StaggerFrontClips.Value == "") StaggerFrontClips.Value = StaggerFrontDefault;
            // An empty behind stagger list is given StaggerBehindDefault.
            if (StaggerBehindClips.Value == "") StaggerBehindClips.Value = StaggerBehindDefault;
            // Once this is written, a list emptied on purpose stays empty on later starts.
            File.WriteAllText(marker57, "0.1.57 changed defaults migrated once (see NOTES).");
        }
        // Path of the 0.1.58 marker.
        string marker58 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.58.done");
        // Must stay ahead of the 2.12.0 step, which lowers the 5.7 written here.
        if (!File.Exists(marker58))
        {
            // RunMetersPerSecond 5 becomes 5.7 here and 5.7 becomes 5.6 at the 2.12.0 step, so a
            // config at 5 ends at 5.6 in one start. A 5.7 typed by hand is also lowered there.
            if (RunMetersPerSecond.Value == 5f) RunMetersPerSecond.Value = 5.7f;
            // Only an exact 1.2 moves to the current 1.
            if (BackOffMetersPerSecond.Value == 1.2f) BackOffMetersPerSecond.Value = 1f;
            // Only an exact 270 moves to 220.
            if (TurnDegreesPerSecond.Value == 270f) TurnDegreesPerSecond.Value = 220f;
            // Written after the three comparisons.
            File.WriteAllText(marker58, "0.1.58 changed defaults migrated once (see NOTES).");
        }
        // Path of the 0.1.62 marker.
        string marker62 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.62.done");
        // Runs once, while that marker is absent.
        if (!File.Exists(marker62))
        {
            // This produces the same string the AllowedWhileFighting bind uses as its default, so
            // migrated and fresh configs match. Replace removes "Wait Here," only with its
            // trailing comma.
            if (_allowedWhileFighting.Value == OldAllowedWhileFighting)
                _allowedWhileFighting.Value = OldAllowedWhileFighting.Replace("Wait Here,", "");
            // On a start where 0.1.55 and 0.1.57 also ran, this comparison no longer matches: the
            // value was already emptied and refilled with DownFallDefault. It only acts on a
            // config that already had the 0.1.55 and 0.1.57 markers.
            if (DownFallClips.Value == OldDownFallDefault) DownFallClips.Value = DownFallDefault;
            // Written after both comparisons.
            File.WriteAllText(marker62, "0.1.62 changed defaults migrated once (see NOTES).");
        }
        // Path of the 0.1.69 marker.
        string marker69 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-0.1.69.done");
        // Runs once, while that marker is absent.
        if (!File.Exists(marker69))
        {
            // Each of these three comparisons replaces one specific earlier default with the
            // current one. A value equal to neither is untouched.
            if (_enemyWindups.Value == OldWindupsDefault) _enemyWindups.Value = WindupsDefault;
            // PrevDownFallDefault is a second earlier value, compared here on its own, apart from
            // OldDownFallDefault.
            if (DownFallClips.Value == PrevDownFallDefault) DownFallClips.Value = DownFallDefault;
            // The light fall list moves only from its exact earlier default.
            if (DownFallLightClips.Value == PrevDownFallLightDefault) DownFallLightClips.Value = DownFallLightDefault;
            // Written after all three comparisons.
            File.WriteAllText(marker69, "0.1.69 changed defaults migrated once (see NOTES).");
        }
        // Path of the 2.10.0 marker.
        string marker2100 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-2.10.0.done");
        // Runs once, while that marker is absent.
        if (!File.Exists(marker2100))
        {
            // Only the exact earlier default is replaced, so a user's own list of heavy enemies is
            // kept.
            if (_heavyEnemies.Value == OldHeavyEnemiesDefault) _heavyEnemies.Value = HeavyEnemiesDefault;
            // Written whether or not the list matched.
            File.WriteAllText(marker2100, "2.10.0 changed defaults migrated once (see NOTES).");
        }
        // Path of the 2.12.0 marker.
        string marker2120 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-2.12.0.done");
        // Must stay after the 0.1.58 step.
        if (!File.Exists(marker2120))
        {
            // This also takes the 5.7 just written by the 0.1.58 step in the same start, which is
            // why it must stay below that step.
            if (RunMetersPerSecond.Value == 5.7f) RunMetersPerSecond.Value = 5.6f;
            // Written whether or not the value matched.
            File.WriteAllText(marker2120, "2.12.0 changed defaults migrated once (see NOTES).");
        }
        // Path of the 3.6.0 marker.
        string marker360 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-3.6.0.done");
        // Runs once, while that marker is absent.
        if (!File.Exists(marker360))
        {
            // 3.6.0: new default limit of his head's turn
            if (HeadMaxDegrees.Value == OldHeadMaxDefault) HeadMaxDegrees.Value = HeadMaxDefault;
            // Written whether or not the value matched.
            File.WriteAllText(marker360, "3.6.0 changed defaults migrated once (see NOTES).");
        }
        // Path of the lot 3 demos marker. Unlike the other marker names, it carries no version
        // number.
        string markerDemos = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-lot3-demos.done");
        // Runs after the 0.1.48 step, which may already have removed the cannibal entry. A string
        // changed that way no longer equals the one compared here.
        if (!File.Exists(markerDemos))
        {
            // the previous demo default is replaced by the current one; any other value is untouched
            if (_demoMoves.Value == "brawler=cmu_13_17_215_punch_right_hand+cmu_13_18_1375_punch_left_hand; boxing=cmu_14_02_1967_punch_left_hand+cmu_14_02_4437_punch_right_hand; karate=cmu_135_09_1281_punch_right_hand+cmu_135_04_764_kick_right_foot; kickboxing=cmu_15_13_1575_punch_right_hand+cmu_135_07_70_kick_right_foot; taekwondo=cmu_143_24_92_kick_left_foot+cmu_135_11_312_kick_right_foot; wrestling=cmu_144_05_731_kick_right_foot+cmu_90_07_670_kick_left_foot; cannibal=cmu_13_17_215_punch_right_hand+cmu_13_18_1375_punch_left_hand; muaythai=cmu_86_06_6473_knee_right_knee+cmu_135_02_4364_knee_right_knee; wingchun=cmu_14_02_1967_punch_left_hand+cmu_14_02_4437_punch_right_hand; mma=cmu_15_13_1776_punch_right_hand+cmu_143_24_92_kick_left_foot; capoeira=cmu_135_07_70_kick_right_foot+cmu_135_04_331_kick_right_foot")
            {
                // Writes the same string as the bound default of DemoMoves, cannibal entry
                // included.
                _demoMoves.Value = "brawler=cmu_13_17_215_punch_right_hand+cmu_13_18_1375_punch_left_hand; boxing=cmu_14_02_1967_punch_left_hand+cmu_14_02_4437_punch_right_hand; karate=cmu_135_09_1281_punch_right_hand+cmu_144_06_848_kick_right_foot; kickboxing=cmu_15_13_1575_punch_right_hand+accad_g9_1_54_kick_right_foot; taekwondo=cmu_143_24_92_kick_left_foot+cmu_144_05_2196_kick_right_foot; wrestling=cmu_144_05_731_kick_right_foot+cmu_90_07_670_kick_left_foot; cannibal=cmu_13_17_215_punch_right_hand+cmu_13_18_1375_punch_left_hand; muaythai=cmu_86_06_6473_knee_right_knee+mixamo_c9c7a323_47_knee_right_knee; wingchun=cmu_14_02_1967_punch_left_hand+cmu_14_02_4437_punch_right_hand; mma=cmu_15_13_1776_punch_right_hand+cmu_143_24_92_kick_left_foot; capoeira=mixamo_m121200901_4_kick_left_foot+mixamo_c9cba193_4_kick_right_foot";
            }
            // Written whether or not the demo string matched.
            File.WriteAllText(markerDemos, "Lot 3 changed demo defaults migrated once (see NOTES).");
        }
        // Path of the 2.16.0 marker.
        string marker2160 = Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.defaults-2.16.0.done");
        // Runs once, while that marker is absent.
        if (!File.Exists(marker2160))
        {
            // the previous fall lists' defaults are replaced by the current ones; a customised list is never touched
            if (DownFallClips.Value == Prev2DownFallDefault) DownFallClips.Value = DownFallDefault;
            // The light fall list moves only from its exact Prev2 default.
            if (DownFallLightClips.Value == Prev2DownFallLightDefault) DownFallLightClips.Value = DownFallLightDefault;
            // Written after both comparisons.
            File.WriteAllText(marker2160, "2.16.0 changed defaults migrated once (see NOTES).");
        }
        // settings moved to their own sections
        SettingMove.Move(Config, "Display", "Texts", _texts);
        // Given Display as the old section and the MessageSeconds key, with the entry bound under
        // Texts as the target.
        SettingMove.Move(Config, "Display", "MessageSeconds", MessageSeconds);
        // ToList takes a snapshot, so the loop does not enumerate Config while SettingMove works
        // on it. Only entries already bound in Advanced are seen, so a new Advanced setting must
        // be bound above this point.
        foreach (ConfigEntryBase entry in Config.Values.Where(e => e.Definition.Section == "Advanced").ToList())
        {
            // Every Advanced entry is offered both Fight and Sounds as the section to move from,
            // under its own key. A key absent from one of them is still passed.
            SettingMove.Move(Config, "Fight", entry.Definition.Key, entry);
            // Runs for every Advanced entry, right after the Fight call for the same key.
            // FallbackSound is handled separately below, since it changes key.
            SettingMove.Move(Config, "Sounds", entry.Definition.Key, entry);
        }
        // Unlike the moves above, the key changes here: FallbackSound under Sounds is moved into
        // SwingSound.
        SettingMove.Move(Config, "Sounds", "FallbackSound", SwingSound);
        // Settings are read once here, after the migrations and the section moves, so this first
        // read already sees the rewritten and carried-over values.
        ReadSettings();
        // This is attached only after every migration and move above, so none of those writes
        // fires it. From here on, any entry change reads every setting again, checks the living
        // body's layers again and calls HostInfo.Advertise again, so what it sends follows the change.
        Config.SettingChanged += (_, _) =>
        {
            // Runs first, so the two calls after it see the new values.
            ReadSettings();
            // Runs on every entry change, not only changes to Live entries, because the handler
            // does not look at which entry changed.
            LiveBody.SayLayers();
            // Runs last in the handler, after the settings it sends have been read again.
            HostInfo.Advertise();
        };

        // Il2CppInterop must register an injected type before Unity can create it. These
        // registrations therefore come before the AddComponent calls for the same types below.
        ClassInjector.RegisterTypeInIl2Cpp<MovePlayer>();
        // Called once here, after the first ReadSettings, and again from the SettingChanged
        // handler on each change.
        LiveBody.SayLayers();
        // Registered before the host object is created, like MovePlayer, so the AddComponent below
        // can create it.
        ClassInjector.RegisterTypeInIl2Cpp<FightDriver>();
        // The last of the three registrations, all of which precede the AddComponent calls.
        ClassInjector.RegisterTypeInIl2Cpp<GuestView>();
        // This object has a fixed name and carries the plugin's three components for the whole
        // session.
        GameObject host = new GameObject("KelvinFights");
        // DontDestroyOnLoad keeps the object and its components across scene loads, so they are
        // created once per game start rather than per scene.
        UnityEngine.Object.DontDestroyOnLoad(host);
        // HideAndDontSave keeps it out of the hierarchy, out of scene saving, and out of
        // Resources.UnloadUnusedAssets.
        host.hideFlags = HideFlags.HideAndDontSave;
        // AddComponent on this active object runs each component's Awake at once, so Awake follows
        // the order MovePlayer, FightDriver, GuestView. All three share one object and live and
        // die together.
        host.AddComponent<MovePlayer>();
        // Added second, so its Awake runs after MovePlayer's.
        host.AddComponent<FightDriver>();
        // Added last, so its Awake runs after those of the other two.
        host.AddComponent<GuestView>();

        // The patch list is taken once and reused for the count and the names logged at the end.
        var patches = PatchClasses();
        // This is the Harmony owner id for every patch installed below; it matches the prefix of
        // the config and marker file names.
        var harmony = new Harmony("galteno.sotf.kelvinfights");
        // Counts only the classes whose Patch call returned, and is compared with patches.Count in
        // the summary line.
        int installed = 0;
        // Creates one Harmony class processor per patch class, in the order PatchClasses returned
        // them.
        foreach (var patch in patches)
        {
            // Each patch class is installed on its own. One that throws is logged with its name
            // and skipped, and the others still go in, so a single failing hook does not stop the
            // plugin loading. The installed count covers only classes whose Patch returned.
            try { harmony.CreateClassProcessor(patch).Patch(); installed++; }
            catch (System.Exception e) { Log.LogError($"Patch {patch.DeclaringType?.Name}.{patch.Name} not installed: {e.Message}"); }
        }
        // DeclaringType is null for a top-level patch class, so such a name prints with a leading
        // dot. The same list was used for the loop, so the count and the names match.
        Log.LogInfo($"Patches installed: {installed} of {patches.Count} ({string.Join(", ", patches.Select(p => p.DeclaringType?.Name + "." + p.Name))})");
        // ModLog.Full reflects FullLogging as Init read it above.
        Log.LogInfo($"KelvinFights {Version} loaded (notepad fight page, Kelvin fights the enemies near him, weapons; full logging {(ModLog.Full ? "on" : "off")})");
    }
}
