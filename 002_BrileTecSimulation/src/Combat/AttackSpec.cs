using CombatCore.Animation;
using CombatCore.Attacks;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Per-swing capture payload pinned at swing entry by
/// <c>InputCollectionSystem.TryBeginAttack</c> and consumed by the melee
/// resolver / Sweep / Plunge. Sim-side adaptation of
/// <c>CombatCore.Attacks.AttackCaptureSpec</c> + the player
/// <c>MeleeAttackIntent</c>: the project locks <c>MeleeAttackIntent</c>; we
/// carry the parallel value types on the simulation side instead.
/// <para>
/// Ranged swings never populate <see cref="MeleeShape"/>; melee swings never
/// populate <see cref="RangedProfile"/>.
/// </para>
/// </summary>
public readonly record struct AttackSpec(
    AttackSpecKind Kind,
    int StartedAtTick,
    int EquipmentMutationTick,
    int WeaponTemplateId,
    WeaponType WeaponType,
    MeleeWeaponShape MeleeShape,
    AttackStyle MeleeStyle,
    float BaseWeaponDamage,
    BowShotStyle RangedProfile,
    bool AllowsCrouchDamageBonus)
{
    /// <summary>True once a swing has captured an AttackSpec; default-constructed specs are uncaptured.</summary>
    public bool IsCaptured => Kind != AttackSpecKind.None;
    /// <summary>
    /// Kind holds one value, so at most one of IsMelee and IsRanged is true. Both are false on a
    /// default-constructed spec, which is what BeginAttack and the return to Steady leave behind.
    /// </summary>
    public bool IsMelee => Kind == AttackSpecKind.Melee;
    public bool IsRanged => Kind == AttackSpecKind.Ranged;
}
