namespace BrileTec.Shared.Combat;

public enum StatusEffectType : byte
{
    /// <summary>
    /// Byte-sized so it fits ActiveEffectSummary.Type; the gap before 50 is what splits debuffs
    /// from buffs.
    /// </summary>
    None = 0,
    Slow = 1,
    Burn = 2,
    Poison = 3,
    Stun = 4,
    Root = 5,
    Vulnerable = 6,

    Haste = 50,
    Shield = 51,
    Regen = 52,
    DamageBoost = 53,
    DamageReduction = 54,
}
