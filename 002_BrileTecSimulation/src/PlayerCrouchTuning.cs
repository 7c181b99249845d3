namespace BrileTec.Simulation;

/// <summary>
/// Crouch tuning: movement speed multiplier and damage bonus while crouching.
/// </summary>
internal static class PlayerCrouchTuning
{
    /// <summary>
    /// Time for CrouchRampFactor to go from 0 to 1.
    /// </summary>
    public const float CrouchRampSeconds = 0.08f;
    /// <summary>
    /// Crouching halves movement speed. These values are mutable statics, so changes are
    /// process-wide.
    /// </summary>
    public static float SpeedMultiplier = 0.5f;
    public static float DamageBonus = 0.1f;
}
