namespace KelvinFights.Logic;

// The named kinds the rules sort things into. Several are parsed from text (settings, the move
// table, the move library, the wire), so their spelling is part of the file formats; only the
// kinds that are never parsed by name carry second names, and those are one value each.

/// <summary>The shape of an enemy blow, read from its clip name by <see cref="Blows.Of"/>.</summary>
public enum BlowKind
{
    /// <summary>No word of any list in the name; also what an unplanned blow starts as.</summary>
    Unknown,
    Horizontal,
    Vertical,
    Straight,
    Low,
}

/// <summary>Which way a dodge takes the fighter, read from the dodge's name.</summary>
public enum DodgeWay
{
    /// <summary>The name says no side.</summary>
    Any,
    Back,
    Left,
    Right,
    /// <summary>A duck or a sprawl.</summary>
    Down,
}

/// <summary>The answer chosen to one blow (<see cref="Exchange.Choose"/>).</summary>
public enum Answer
{
    /// <summary>First, so a plan that never set an answer plans none.</summary>
    Take,
    StepBack,
    Dodge,
    Parry,
    /// <summary>A blocking defence is the parry answer under the move table's name.</summary>
    Block = Parry,
}

/// <summary>How a blow came out (<see cref="Exchange.Resolve"/>): dodge over parry over a held guard.</summary>
public enum Outcome
{
    /// <summary>Dodged on time: the blow lands on nothing.</summary>
    Untouched,
    /// <summary>The same result, as the impact patch names it.</summary>
    Evaded = Untouched,
    Parried,
    GuardedPassive,
    Hit,
}

/// <summary>The limb that meets a parried blow.</summary>
public enum ParryLimb
{
    Weapon,
    LeftForearm,
    RightForearm,
    LeftShin,
    RightShin,
}

/// <summary>Whom an enemy's live threat is on.</summary>
public enum Aim
{
    /// <summary>The record cannot be read.</summary>
    Unknown,
    Him,
    /// <summary>Someone or something else.</summary>
    Away,
}

/// <summary>What landed on him: the world, the player, or an enemy.</summary>
public enum Touched
{
    Object,
    Player,
    Enemy,
}

/// <summary>How much of his look reaches head and chest (<see cref="LookGate"/>).</summary>
public enum LookState
{
    Free,
    Striking,
    Blocking,
    /// <summary>No look at all: he is dying or the game holds him.</summary>
    Off,
}

/// <summary>
/// A behaviour group's priority. Ordered by value from low to high: the picker walks down from
/// VeryHigh, and the tier just above VeryHigh is none at all.
/// </summary>
public enum Tier
{
    Low,
    High,
    VeryHigh,
}

/// <summary>What one thought does. The six attacks come first, as 0 to 5: the movement code tests them by number.</summary>
public enum Act
{
    Strike,
    Combo,
    Lunge,
    WalkIn,
    RunAttack,
    JumpAttack,
    MoveCloser,
    BackAway,
    StepBack,
    CircleLeft,
    CircleRight,
    Block,
    Dodge,
    Taunt,
    Watch,
    WatchLong,
    FlankRun,
    FlankWalk,
    FlankWalkBack,
    IdleFace,
}

/// <summary>The goal Kelvin fights toward (<see cref="KelvinMind.Read"/>).</summary>
public enum Goal
{
    /// <summary>First, so a fighter that has read no goal yet presses.</summary>
    Press,
    /// <summary>Pressing, as the bait-to-guard warning names it.</summary>
    Guard = Press,
    Bait,
    Wait,
}

/// <summary>A brawler's mood; parsed by name from the BrawlerMoods setting.</summary>
public enum Mood
{
    /// <summary>No mood: the mood table is skipped.</summary>
    None,
    Dirty,
    Charge,
    Planted,
}

/// <summary>
/// What the target is doing to the gap he keeps (<see cref="Spacing.Wanted"/>). An attacking
/// fighter is passed as 1, which has no name here, so it keeps only the least gap.
/// </summary>
public enum SpacingState
{
    Pursuing = 0,
    Dodging = 2,
}

/// <summary>
/// A strike's class; parsed by name. The values index <see cref="AttackClass"/>'s substitution
/// rows, so they are fixed.
/// </summary>
public enum StrikeClass
{
    Stationary = 0,
    Moving = 1,
    Low = 2,
    Close = 3,
}

/// <summary>The move table's effect column: what a defence row does.</summary>
public enum StrikeEffect
{
    /// <summary>An attack, or a defence with no effect of its own.</summary>
    None,
    Block,
    Dodge,
}

/// <summary>The move table's when column; parsed by name.</summary>
public enum StrikeWhen
{
    /// <summary>First, so a row that never set it counts as standing.</summary>
    Standing,
    Any,
    /// <summary>Against a downed target.</summary>
    Down,
    /// <summary>On the ground, with the ground reach.</summary>
    Ground,
    /// <summary>A defence.</summary>
    Defend,
    /// <summary>The style's guard.</summary>
    Stance,
    /// <summary>Footwork.</summary>
    Step,
}

/// <summary>
/// The part a strike aims at; parsed by name. Head to legs are <see cref="PartFit"/>'s bands 0 to
/// 3 plus one, so their order is fixed.
/// </summary>
public enum StrikeTarget
{
    /// <summary>No part: the strike aims wherever it lands.</summary>
    Auto,
    Head,
    Chest,
    Hips,
    Legs,
}

/// <summary>
/// Where a strike's damage comes from. Numeric damage is the default source; the table's words
/// <c>item</c>, <c>heavy</c> and <c>shot</c> name the others.
/// </summary>
public enum DamageSource
{
    /// <summary>The number in the table, dealt as the animation lands.</summary>
    Animation = 0,
    /// <summary>The numeric source, as the hand-blow code names it.</summary>
    Hand = Animation,
    /// <summary>The numeric source, as the table-damage code names it.</summary>
    Table = Animation,
    /// <summary>The held item's damage.</summary>
    Item,
    /// <summary>The held item's heavy (charged) damage.</summary>
    Heavy,
    /// <summary>The same source, as the armed and dismember tests name it.</summary>
    ItemHeavy = Heavy,
    /// <summary>A ranged shot's damage.</summary>
    Shot,
}

/// <summary>How a move table row names its clips.</summary>
public enum ClipKind
{
    /// <summary>A bank move, no clip.</summary>
    None,
    /// <summary><c>clip:</c>, player clips played one at a time.</summary>
    Sequence,
    /// <summary>The same kind, as the player code names it.</summary>
    Player = Sequence,
    /// <summary><c>cannibal:</c>, cannibal clips played several at once.</summary>
    Concurrent,
    /// <summary>The same kind, as the player code names it.</summary>
    Cannibal = Concurrent,
}

/// <summary>A move library entry's kind; parsed from the JSON's <c>kind</c>.</summary>
public enum MoveKind
{
    Punch,
    Kick,
    Knee,
    Elbow,
    Head,
    WeaponSwing,
    WeaponCombo,
    Block,
    Duck,
    Dodge,
    /// <summary>The style's guard, neither attack nor defence.</summary>
    Guard,
}

/// <summary>Which defence a library move is.</summary>
public enum Defence
{
    Block,
    Duck,
    Slip,
    Sway,
    Roll,
    /// <summary>A dodge that names no slip, sway or roll.</summary>
    Dodge,
}

/// <summary>A body layer's level; stored as its number, so the values are <see cref="LiveLevels"/>'s.</summary>
public enum BodyLevel
{
    Off = LiveLevels.Off,
    Soft = LiveLevels.Soft,
    Normal = LiveLevels.Normal,
    Strong = LiveLevels.Strong,
}

/// <summary>The body layers, in the order of <see cref="LiveLevels.Keys"/>, which their values index.</summary>
public enum LiveLayer
{
    Lean,
    Bob,
    Arms,
    Absorb,
    Look,
    Defence,
    Recoil,
    Flinch,
    Reel,
    Aggression,
    Strength,
    Parries,
    DefenceSuccess,
    Endurance,
    KeyPoses,
}

/// <summary>What a foot is doing under <see cref="FootAnchors"/>.</summary>
public enum FootMode
{
    /// <summary>Glued to its spot on the ground.</summary>
    Planted,
    /// <summary>On its way from its spot to where the pose puts it.</summary>
    Stepping,
    /// <summary>Given back to the pose.</summary>
    Free,
}

/// <summary>
/// One movement animation per role; parsed by name (OwnStepClips) and sent as text, so no value
/// has a second name.
/// </summary>
public enum StepRole
{
    None,
    Walk,
    Run,
    Sprint,
    Back,
    Left,
    Right,
    TurnLeft,
    TurnRight,
    TurnAround,
    SprintStart,
    SprintStop,
    // Start and stop roles of older versions: still read from old settings, never played.
    WalkStart,
    WalkStop,
    RunStart,
    RunStop,
    BackStart,
    BackStop,
}

/// <summary>Which way a heading is, against where the creature faces (<see cref="StepEngine"/>).</summary>
public enum Way
{
    Forward,
    Back,
    Left,
    Right,
}
