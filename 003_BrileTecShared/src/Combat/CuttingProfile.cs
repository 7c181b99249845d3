using System;
using CombatCore.Attacks;
using BrileTec.Shared.GameData;
using BrileTec.Shared.World;

namespace BrileTec.Shared.Combat;

public sealed record CuttingProfile
{
    public bool Eligible { get; init; }

    /// <summary>Base cutting chance; valid between 8% and 12%.</summary>
    public float BaseChance { get; init; } = 0.08f;

    /// <summary>Whether the weapon needs both arms.</summary>
    public bool RequiresBothArms { get; init; }

    /// <summary>
    /// Left out of JSON because it is derived from BaseChance; a NaN or infinite chance is invalid.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid => float.IsFinite(BaseChance) && BaseChance is >= 0.08f and <= 0.12f;
}

public static class CuttingRules
{
    /// <summary>Base chance plus bonus, clamped to 20%, scaled by the Strength multiplier and halved for protected ranks.</summary>
    public static float Chance(
        CuttingProfile profile,
        float bonus,
        TraitTier strength,
        bool protectedRank)
    {
        if (!profile.Eligible) return 0;
        // The clamp applies before the multipliers, so Strength III with base 0.12 and bonus 0.1
        // gives 0.2 x 3 = 0.6, and a protected rank makes it 0.3.
        return Math.Clamp(profile.BaseChance + bonus, 0, 0.2f) *
            CreatureTraitRules.CuttingMultiplier(strength) *
            (protectedRank ? 0.5f : 1);
    }

    /// <summary>
    /// Masks use the same bit positions as LimbInjuryRules.Bit; the Spider mask covers bits 9 to
    /// 16, the highest bit below LimbCount.
    /// </summary>
    public static uint BodyLimbs(CreatureClass body) => body switch
    {
        CreatureClass.Wolf => 0b1_1111_0000,
        CreatureClass.Spider => 0b1_1111_1110_0000_0000,
        CreatureClass.Humanoid => 0b1111,
        _ => 0
    };

    /// <summary>
    /// No weapon needs no arm; two-handed weapons, or any weapon when both arms are requested, need both
    /// arms; all others need the right arm.
    /// </summary>
    public static uint RequiredArms(WeaponType weapon, bool bothArms = false) => weapon is
        WeaponType.None ? 0 :
        weapon == WeaponType.TwoHanded || bothArms ?
            LimbInjuryRules.Bit(LimbId.LeftArm) | LimbInjuryRules.Bit(LimbId.RightArm) :
            LimbInjuryRules.Bit(LimbId.RightArm);

    /// <summary>
    /// True only when none of the required arm bits is set in the missing mask; an unarmed weapon
    /// needs no arm, so it is always usable.
    /// </summary>
    public static bool CanUseWeapon(uint missing, WeaponType weapon, bool bothArms = false) =>
        (missing & RequiredArms(weapon, bothArms)) is var required && required == 0;
}
