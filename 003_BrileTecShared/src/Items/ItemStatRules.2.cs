using BrileTec.Shared.UI;

namespace BrileTec.Shared.Items;

public static class ItemStatRules
{
    /// <summary>
    /// Stats stored as fractions, where 0.25 means 25%; matching ignores case.
    /// </summary>
    public static bool IsFraction(string key)
        => key.Equals("CritChance", StringComparison.OrdinalIgnoreCase)
            || key.Equals("CritMultiplier", StringComparison.OrdinalIgnoreCase)
            || key.Equals("DamageAmp", StringComparison.OrdinalIgnoreCase)
            || key.Equals("DamageReduction", StringComparison.OrdinalIgnoreCase)
            || key.Equals("LifeSteal", StringComparison.OrdinalIgnoreCase)
            || key.Equals("ArmorPen", StringComparison.OrdinalIgnoreCase)
            || key.Equals("SpellPen", StringComparison.OrdinalIgnoreCase)
            || key.Equals("Thorns", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A fraction stat above 1 in magnitude is read as a percent, so 25 becomes 0.25; exactly 1 or
    /// 100% entered as 1 is left as is.
    /// </summary>
    public static float Normalize(string key, float value)
        => IsFraction(key) && MathF.Abs(value) > 1f ? value / 100f : value;

    /// <summary>
    /// A carried weapon or shield must be usable, not merely stored. A lost arm therefore suppresses
    /// the equipment's passive and active combat effects while retaining its inventory slot.
    /// </summary>
    public static bool IsEquipmentActive(ItemTemplate item, EquipmentSlot slot, uint missingLimbs)
        => item.WeaponType == CombatCore.Attacks.WeaponType.None
            ? slot != EquipmentSlot.Offhand || !Combat.LimbInjuryRules.Missing(missingLimbs, Combat.LimbId.LeftArm)
            : Combat.CuttingRules.CanUseWeapon(missingLimbs, item.WeaponType, item.Cutting.RequiresBothArms);
}
