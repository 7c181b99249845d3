namespace BrileTec.Shared.Combat;

/// <summary>
/// A severed body area and the tick at which the injury expires.
/// </summary>
public readonly record struct LimbInjury(LimbId Limb, int ExpiryTick);

public static class LimbInjuryRules
{
    public const int LimbCount = 17;
    public const float HealthCapacity = 0.70f;
    public const float MovementMultiplier = 0.85f;
    public const float DamageMultiplier = 0.85f;
    public const float HealingMultiplier = 0.50f;
    public const float CourageMultiplier = 0.75f;
    public const int DurationSeconds = 30;

    /// <summary>
    /// Ids at or above LimbCount map to no bit, so Missing always reports false for them. Bits 0 to
    /// 16 fit in a uint mask.
    /// </summary>
    public static uint Bit(LimbId limb) => (byte)limb >= LimbCount ? 0u : 1u << (byte)limb;
    public static bool Missing(uint mask, LimbId limb) => (mask & Bit(limb)) != 0u;
}
