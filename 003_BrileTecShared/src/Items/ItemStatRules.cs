/*
 * Decides how equipment stat values are scaled and whether an equipped item still works given the
 * wearer's missing limbs.
 */
using BrileTec.Shared.Combat;
using BrileTec.Shared.UI;
using CombatCore.Attacks;

namespace BrileTec.Shared.Items;

/// <summary>Equipment stat and usability rules.</summary>
public static class ItemStatRules
{
    /// <summary>
    /// Lists the stat keys stored as fractions, compared case-insensitively; any other key, such as
    /// "Armor", gives false.
    /// </summary>
    public static bool IsFraction(string key) =>
        key.Equals("CritChance", System.StringComparison.OrdinalIgnoreCase) ||
        key.Equals("CritMultiplier", System.StringComparison.OrdinalIgnoreCase) ||
        key.Equals("DamageAmp", System.StringComparison.OrdinalIgnoreCase) ||
        key.Equals("DamageReduction", System.StringComparison.OrdinalIgnoreCase) ||
        key.Equals("LifeSteal", System.StringComparison.OrdinalIgnoreCase) ||
        key.Equals("ArmorPen", System.StringComparison.OrdinalIgnoreCase) ||
        key.Equals("SpellPen", System.StringComparison.OrdinalIgnoreCase) ||
        key.Equals("Thorns", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A fraction stat above 1 in magnitude is read as a percent: CritChance 25 becomes 0.25, while
    /// 0.25 or exactly 1 stay unchanged.
    /// </summary>
    public static float Normalize(string key, float value) =>
        IsFraction(key) && System.MathF.Abs(value) > 1f ? value / 100f : value;

    /// <summary>
    /// A non-weapon fails only in the Offhand slot when the left arm is missing; a weapon defers to
    /// CuttingRules.
    /// </summary>
    public static bool IsEquipmentActive(ItemTemplate item, EquipmentSlot slot, uint missingLimbs) =>
        item.WeaponType == WeaponType.None
            ? slot != EquipmentSlot.Offhand || !LimbInjuryRules.Missing(missingLimbs, LimbId.LeftArm)
            : CuttingRules.CanUseWeapon(missingLimbs, item.WeaponType, item.Cutting.RequiresBothArms);
}
