namespace CombatCore.Damage;

/// <summary>
/// Which source stat is added to a hit's base damage. Default picks by damage type, None adds
/// nothing (nor the source's amplification and status multipliers), Attack adds Attack and
/// MagicPower adds MagicPower.
/// </summary>
public enum DamageScalingMode : byte
{
    None = 0,
    Default = 1,
    Attack = 2,
    MagicPower = 3,

    // Other names the callers give the same modes.
    Mixed = None,
    Neutral = None,
    Static = None,
    Fixed = None,
    FixedPower = None,
    Custom = None,
    FlatPower = None,
    FlatPreScaled = None,
    Destruction = None,
    Magnitude = None,
    TrueDamage = None,
    OutputOnly = None,
    OutputMultiplierOnly = None,
    SkillPowerOnly = None,
    Scaled = Default,
    Standard = Default,
    Full = Default,
    BaseDamageAndOutput = Default,
    StatusWeaponMastery = Default,
    IntervalWeapon = Default,
    Physical = Attack,
    PhysicalArmor = Attack,
    ArmorScaled = Attack,
    Magical = MagicPower,
    Magic = MagicPower,
    Owner = MagicPower,
}
