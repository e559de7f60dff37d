namespace KelvinFights.Logic;

// The numbers each rule is run with, read from the settings by the host and handed in whole, so
// a rule never reaches for a setting itself.

/// <summary>How a foot steps after the body (<see cref="FootAnchors"/>).</summary>
public struct AnchorLaw
{
    /// <summary>A planted foot steps once its pose's place is this far from it.</summary>
    public float StepMeters;
    /// <summary>The fewest steps per second.</summary>
    public float MinRate;
    /// <summary>Steps per second added for each metre per second of the body.</summary>
    public float RatePerSpeed;
    /// <summary>Steps per second the speed adds to, before the minimum.</summary>
    public float RateBase;
    /// <summary>The highest a stepping foot rises, in metres.</summary>
    public float LiftMax;
    /// <summary>A step's rise per square of the body's speed, up to <see cref="LiftMax"/>.</summary>
    public float LiftPerSpeedSquared;
    /// <summary>A planted foot farther than this from its pose's place steps at once, hurried.</summary>
    public float ReachMeters;
    /// <summary>How long a foot takes to go back to the pose when let go.</summary>
    public float ReleaseSeconds;
}

/// <summary>How a strike class is drawn (<see cref="AttackClass"/>).</summary>
public struct AttackClassLaw
{
    /// <summary>Share of standing draws that go low.</summary>
    public float LowShare;
    /// <summary>A stationary or moving draw nearer than this becomes close.</summary>
    public float CloseMeters;
}

/// <summary>How a height offset is split between the hips and the spine (<see cref="BodyShape.Split"/>).</summary>
public struct BodyLaw
{
    /// <summary>The least ground distance the tilt is taken over.</summary>
    public float LeverMinMeters;
    /// <summary>The deepest hips drop for a low blow, and the share of the height it takes.</summary>
    public float HipsMaxMeters, HipsShare;
    /// <summary>The most the spine pitches forward, and back.</summary>
    public float SpineMaxDegrees, BackMaxDegrees;
    /// <summary>What a full crouch adds to the drop and the pitch.</summary>
    public float CrouchMeters, CrouchDegrees;
}

/// <summary>The bait bars of <see cref="KelvinMind.Read"/>, before aggression scales them.</summary>
public struct GoalLaw
{
    /// <summary>He baits above this threat; 0 or less never.</summary>
    public float BaitAbove;
    /// <summary>He stops baiting below this threat, never above the bait bar.</summary>
    public float BaitBelow;
    /// <summary>The least time a bait lasts.</summary>
    public float BaitHoldSeconds;
}

/// <summary>The spring of a flinch or a reel (<see cref="ImpactSpring"/>), per 1/60 s tick.</summary>
public struct ImpactLaw
{
    public float Accel, Inertia, MaxDegrees;
}

/// <summary>When a brawler turns dirty or charges (<see cref="BrawlerMood.Read"/>).</summary>
public struct MoodLaw
{
    /// <summary>Dirty below this share of health.</summary>
    public float DirtyBelowHealth;
    /// <summary>Dirty among at least this many enemies; 0 or less never.</summary>
    public int DirtyEnemies;
    /// <summary>Charging from this far off.</summary>
    public float ChargeFromMeters;
}

/// <summary>The overshoot spring of a strike (<see cref="StrikeCurve.Overshoot"/>).</summary>
public struct StrikeCurveLaw
{
    public float Intensity, Seconds, SpringAccel, SpringInertia;
}

/// <summary>How the threat rises while a blow comes and falls after (<see cref="Threat.Step"/>).</summary>
public struct ThreatLaw
{
    /// <summary>The pull toward 0 once nothing comes, and toward 1 while a blow comes.</summary>
    public float Accel, RiseAccel;
    /// <summary>Velocity kept per 1/60 s tick, 0 to 1.</summary>
    public float Inertia;
}
