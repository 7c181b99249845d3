/*
 * Classifies status effects by numeric range and by exact members. Because aliases share values,
 * Stunned is treated exactly like Stun.
 */
namespace CombatCore.Status;

public static class StatusEffectTypeExtensions
{
    /// <summary>
    /// None is neither a debuff nor a buff.
    /// </summary>
    public static bool IsDebuff(this StatusEffectType type)
        => type > StatusEffectType.None && type < StatusEffectType.Haste;

    public static bool IsBuff(this StatusEffectType type)
        => type >= StatusEffectType.Haste;

    public static bool PreventsMovement(this StatusEffectType type)
        => type is StatusEffectType.Stun or StatusEffectType.Root;

    public static bool PreventsAttacking(this StatusEffectType type)
        => type == StatusEffectType.Stun;

    public static bool IsDamageOverTime(this StatusEffectType type)
        => type is StatusEffectType.Burn or StatusEffectType.Poison;
}
