using CombatCore.Damage;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Describes whether a request came from direct melee contact or another authoritative action.
/// This identity is never inferred from the base damage value.
/// </summary>
internal enum DamageSourceKind {
    /// <summary>
    /// Kept at zero so default(DamageRequest), which skips the property initializer, still reads as
    /// Unspecified rather than melee.
    /// </summary>
    Unspecified = 0,
    MeleeWeapon,
    OutgoingDot,
    ProjectileDot,
    PlayerSkill,
    ThrownProjectile
}

/// <summary>
/// SourceKind is not a positional parameter, so callers set it with an initializer and Deconstruct
/// never returns it.
/// </summary>
public readonly record struct DamageRequest(
    int TargetId,
    int SourceId,
    float BaseDamage,
    DamageType DamageType,
    DamageScalingMode ScalingMode,
    bool CanCrit = true,
    bool CanReflect = true,
    bool CanLifeSteal = true,
    long EventId = 0,
    long OriginEventId = 0,
    DamageImpactProfile ImpactProfile = default,
    float SourceOutputMultiplier = 1.0f,
    int SourceSkillId = 0)
{
    /// <summary>Defaults to Unspecified so bare numeric equality cannot assert melee identity.</summary>
    internal DamageSourceKind SourceKind { get; init; } = DamageSourceKind.Unspecified;
}
