/*
 * Status effect ids stored as a byte: None is 0, debuffs run from 1 to 17 and buffs from 50 to 57.
 * StatusEffectTypeExtensions relies on that split, treating 1..49 as debuffs and 50 and up as
 * buffs. The trailing names are aliases that share existing values.
 */
namespace CombatCore.Status;

public enum StatusEffectType : byte
{
    None = 0,
    Slow = 1,
    Burn = 2,
    Poison = 3,
    Stun = 4,
    Root = 5,
    Vulnerable = 6,
    Blind = 7,
    Frostbite = 8,
    Slippery = 9,
    PeriodicBleed = 10,
    PeriodicEnergyLeak = 11,
    PlagueRot = 12,
    LightningTag = 13,
    VolatilitySurgeActive = 14,
    EnemyAttackDown = 15,
    EnemyDefenseDown = 16,
    WeaponDisarm = 17,

    /// <summary>
    /// Every value from here upward counts as a buff, so new buffs belong at 50 or above.
    /// </summary>
    Haste = 50,
    Shield = 51,
    Regen = 52,
    DamageBoost = 53,
    DamageReduction = 54,
    AttackSpeedBuff = 55,
    Nectarized = 56,
    Raid = 57,

    // Other names the callers give the same effects.
    Burning = Burn,
    DamageOverTime = Burn,
    ExpiringPeriodicDamage = Burn,
    Poisoned = Poison,
    Stunned = Stun,
    Stop = Stun,
    SelfBlind = Blind,
    Speed = Haste,
    Swift = Haste,
    Regeneration = Regen,
    PeriodicRegeneration = Regen,
    GateRegen = Regen,
    Strength = DamageBoost,
    StatBoost = DamageBoost,
    AttackUp = DamageBoost,
    Empower = DamageBoost,
    DefenseUp = DamageReduction,
    Defend = DamageReduction,
    Guard = DamageReduction,
    GuardStance = DamageReduction,
}
