namespace BrileTec.Simulation;

/// <summary>
/// Sprint (hold Shift / gamepad RS): movement speed multiplier and Energy drain while moving.
/// </summary>
internal static class PlayerRunTuning
{
    /// <summary>Energy drained per simulation second while sprinting and actually moving.</summary>
    public const float RunEnergyDrainPerSecond = 18f;
    /// <summary>
    /// Sprint needs at least 10% Energy to start. The same ratio clears the exhaustion lockout.
    /// </summary>
    public const float RunStartEnergyRatio = 0.1f;
    public const float RunReenableEnergyRatio = 0.1f;
    public const float RunRampSeconds = 0.15f;
    public const float MovementDeadzone = 0.08f;
    /// <summary>
    /// Must equal MovementDeadzone squared: 0.08² = 0.0064. Update both together.
    /// </summary>
    public const float MovementDeadzoneSq = 0.0064f;

    /// <summary>Movement speed multiplier while sprinting.</summary>
    public static float RunSpeedMultiplier = 1.4144f;
}
