/*
 * Holds one enemy skill cast as an immutable record: the positional parameters carry the
 * serialized cast data, while the init-only properties are set through object initializers or
 * with-expressions and are left out of JSON.
 */
using System.Numerics;
using System.Text.Json.Serialization;
using CombatCore.Animation;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills;

/// <summary>
/// Executed defaults to false, and record equality compares every positional value and init
/// property, including those hidden from JSON.
/// </summary>
public sealed record EnemySkillCast(
    int CastId,
    int SkillId,
    SkillEffectType EffectType,
    SkillVisualTheme Theme,
    int TeamId,
    int ArenaIndex,
    int TargetId,
    Vector2 Target,
    Vector2 Direction,
    int StartTick,
    int HitTick,
    int EndTick,
    ResolvedSkillCastTuning Tuning,
    DamageType DamageType,
    StatusEffectType StatusEffect,
    StatusEffectStackMode StackMode,
    int MaxStacks,
    int StatusDurationTicks,
    int PeriodicPulseCount,
    CombatAnimationPreset AnimationPreset,
    int OriginalWindupTicks,
    int OriginalStrikeTicks,
    int OriginalRecoveryTicks,
    bool Executed = false)
{
    /// <summary>
    /// After JSON deserialization, this and the other ignored properties keep their declared
    /// defaults.
    /// </summary>
    [JsonIgnore]
    public Vector2 Origin { get; init; }

    [JsonIgnore]
    public float TravelDistance { get; init; }

    [JsonIgnore]
    public int TravelTicks { get; init; }

    [JsonIgnore]
    public int RecoveryTicks { get; init; }

    /// <summary>
    /// Defaults to 5 when no initializer sets it.
    /// </summary>
    [JsonIgnore]
    public int MaximumTargets { get; init; } = 5;

    [JsonIgnore]
    public float HealingMagicCoefficient { get; init; }

    [JsonIgnore]
    public SkillWeaponRequirement WeaponRequirement { get; init; }

    [JsonIgnore]
    public float ManaSpent { get; init; }

    [JsonIgnore]
    public float SteeringDegrees { get; init; }

    /// <summary>
    /// Starts at -1 unless an initializer sets it.
    /// </summary>
    [JsonIgnore]
    public int LastTravelTick { get; init; } = -1;
}
