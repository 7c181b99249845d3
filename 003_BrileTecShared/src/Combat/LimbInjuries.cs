/*
 * Defines injured-limb records and the fixed penalties for injuries, and maps each limb id to one
 * bit of a uint mask.
 */
using BrileTec.Shared.World;

namespace BrileTec.Shared.Combat;

/// <summary>An injured limb and the tick at which the injury expires.</summary>
public readonly record struct LimbInjury(LimbId Limb, int ExpiryTick);

public static class LimbInjuryRules
{
    public const int LimbCount = 17;
    public const float HealthCapacity = 0.7f;
    public const float MovementMultiplier = 0.85f;
    public const float DamageMultiplier = 0.85f;
    public const float HealingMultiplier = 0.5f;
    public const float CourageMultiplier = 0.75f;
    public const int DurationSeconds = 30;

    /// <summary>
    /// Ids of 17 or more map to an empty mask, so Missing reports them as present.
    /// </summary>
    public static uint Bit(LimbId limb) => (byte)limb < LimbCount ? 1u << (byte)limb : 0;
    public static bool Missing(uint mask, LimbId limb) => (mask & Bit(limb)) != 0;
}
