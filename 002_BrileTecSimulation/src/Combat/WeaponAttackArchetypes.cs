/*
 * Picks the animation preset and attack style for a weapon: each weapon type has a base preset,
 * which its attack style may override.
 */
using CombatCore.Animation;
using CombatCore.Attacks;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Maps weapon types and attack styles to attack animation presets.
/// </summary>
public static class WeaponAttackArchetypes
{
    /// <summary>
    /// Resolves to Blast either way, since the fists base preset is Blast and the Slash style keeps
    /// the base.
    /// </summary>
    public static readonly WeaponAttackArchetype Unarmed = new(
        WeaponType.Fists,
        CombatAnimationPreset.Blast,
        AttackStyleId.Slash);

    public static WeaponAttackArchetype Resolve(WeaponType weaponType)
    {
        // The style is the weapon's default primary style from MeleeWeaponShapes.
        var style = MeleeWeaponShapes.DefaultPrimaryStyle(weaponType);
        return new WeaponAttackArchetype(weaponType, ResolveAttackPreset(weaponType, style), style);
    }

    public static CombatAnimationPreset ResolvePreset(WeaponType weaponType)
        => weaponType switch
        {
            WeaponType.Sword => CombatAnimationPreset.Hit2,
            WeaponType.Spear or WeaponType.Bow => CombatAnimationPreset.Hit1,
            WeaponType.Maces or WeaponType.Fists => CombatAnimationPreset.Blast,
            WeaponType.Axe => CombatAnimationPreset.Slash,
            _ => CombatAnimationPreset.Hit2,
        };

    public static CombatAnimationPreset ResolveAttackPreset(WeaponType weaponType, AttackStyleId style)
    {
        var preset = ResolvePreset(weaponType);
        // A base of Hit3 or Hit4 is returned unchanged, whatever the style.
        if (preset is CombatAnimationPreset.Hit3 or CombatAnimationPreset.Hit4) return preset;
        // Example: a spear's base Hit1 becomes Slash for Cleave, while a sword with an unlisted
        // style keeps Hit2.
        return style switch
        {
            AttackStyleId.Thrust => CombatAnimationPreset.Hit1,
            AttackStyleId.Cleave => CombatAnimationPreset.Slash,
            AttackStyleId.Pommel => CombatAnimationPreset.Blast,
            AttackStyleId.Lunge or AttackStyleId.Skewer => CombatAnimationPreset.Thrust,
            _ => preset,
        };
    }
}
