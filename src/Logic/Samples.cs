namespace KelvinFights.Logic;

/// <summary>One foot over one frame, for the no-slide lock (<see cref="NoSlide"/>).</summary>
public struct FootSample
{
    /// <summary>Low now, and low last frame.</summary>
    public bool Low, WasLow;
    /// <summary>Its move in the world since last frame.</summary>
    public float WorldDx, WorldDz;
    /// <summary>Its move against the body since last frame.</summary>
    public float PoseDx, PoseDz;
}

/// <summary>Heights above the root of ankle, toe and hips when standing (<see cref="ShownPose.Bind"/>).</summary>
public struct Standing
{
    public float Ankle, Toe, Hips;
}
