/*
 * Describes one damage hit as an immutable value: who hits whom, the base amount, its type and
 * scaling, and which follow-up effects (crit, reflect, life steal) are allowed.
 */
using CombatCore.Damage;

namespace BrileTec.Simulation.Combat;

public readonly record struct DamageRequest(
    int TargetId,
    int SourceId,
    float BaseDamage,
    CombatCore.Damage.DamageType DamageType,
    CombatCore.Damage.DamageScalingMode ScalingMode,
    bool CanCrit = true,
    bool CanReflect = true,
    bool CanLifeSteal = true,
    long EventId = 0,
    long OriginEventId = 0,
    CombatCore.Damage.DamageImpactProfile ImpactProfile = default,
    float SourceOutputMultiplier = 1.0f,
    int SourceSkillId = 0)
{
    public int SourceCastId { get; init; } = 0;

    /// <summary>
    /// Defaults to -1, unlike SourceCastId's 0; neither is in the positional constructor, so both
    /// are set through object initializers or with-expressions.
    /// </summary>
    public int SourceAttackSequence { get; init; } = -1;

    /// <summary>
    /// These internal init-only members can be set only inside this assembly; when unset they stay
    /// Unspecified, false or null.
    /// </summary>
    internal DamageSourceKind SourceKind { get; init; } = DamageSourceKind.Unspecified;

    internal bool SourceCaptured { get; init; } = false;

    internal bool RequiresPlayerSession { get; init; } = false;

    internal PlayerState ResponsiblePlayerSession { get; init; } = null;

    internal string ResponsiblePrincipalKey { get; init; } = null;

    internal string OriginalTargetPrincipalKey { get; init; } = null;

    internal PlayerState OriginalTargetOwnerSession { get; init; } = null;
}
