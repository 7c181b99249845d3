/*
 * String keys for named combat stats: core ratings, secondary modifiers, restore amounts, resource
 * maxima and regeneration, movement speed, and one resistance per element. Because these are const
 * fields, the strings are compiled into every caller, so changing a value requires rebuilding
 * those callers.
 */
namespace BrileTec.Shared.Combat;

public static class StatKeys
{
    public const string Attack = "Attack";
    public const string Defense = "Defense";
    public const string MagicPower = "MagicPower";
    public const string MagicResistance = "MagicResistance";

    public const string CritChance = "CritChance";
    public const string CritMultiplier = "CritMultiplier";
    public const string AttackSpeed = "AttackSpeed";
    public const string LifeSteal = "LifeSteal";
    public const string ArmorPen = "ArmorPen";
    public const string SpellPen = "SpellPen";
    public const string DamageAmp = "DamageAmp";
    public const string DamageReduction = "DamageReduction";
    public const string Thorns = "Thorns";

    public const string Heal = "Heal";
    public const string ManaRestore = "ManaRestore";
    public const string EnergyRestore = "EnergyRestore";

    public const string MaxHealth = "MaxHealth";
    public const string MaxMana = "MaxMana";
    public const string MaxEnergy = "MaxEnergy";
    public const string MoveSpeed = "MoveSpeed";
    public const string ManaRegen = "ManaRegen";
    public const string EnergyRegen = "EnergyRegen";

    /// <summary>
    /// One key for each of the six elements DamageType names from Fire to Shadow; Bleed, Explosion
    /// and True have no resistance key here.
    /// </summary>
    public const string FireResist = "FireResist";
    public const string IceResist = "IceResist";
    public const string LightningResist = "LightningResist";
    public const string PoisonResist = "PoisonResist";
    public const string HolyResist = "HolyResist";
    public const string ShadowResist = "ShadowResist";
}
