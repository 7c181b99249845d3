using CombatCore.Animation;
using CombatCore.Attacks;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// A DEFINITION, not state: a weapon's family (how its hit box is defined), its
/// attack-animation preset, and the attack style it primarily uses. The family decides
/// the hit shape, the preset decides the wind-up/active/recovery feel, and the style
/// decides the telegraph.
/// </summary>
public readonly record struct WeaponAttackArchetype(
    WeaponType WeaponType,
    CombatAnimationPreset Preset,
    AttackStyleId PrimaryStyle)
{
    /// <summary>The telegraph of the primary style, via AttackTelegraphProfileExtensions.Resolve.</summary>
    public AttackTelegraphProfile Telegraph => PrimaryStyle.Resolve();

    /// <summary>The weapon's BASE hit-box family shape.</summary>
    public MeleeWeaponShape ResolveBaseShape() => MeleeWeaponShapes.Resolve(WeaponType);
}
