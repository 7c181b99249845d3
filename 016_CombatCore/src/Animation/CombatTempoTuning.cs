/*
 * Slows combat by rescaling movement speed and attack cycle lengths. The cycle methods divide tick
 * counts by rate scales below 1, so cycles grow longer. Each of them treats a count below 1 as 1
 * and floors its result at 3 ticks.
 */
using System;

namespace CombatCore.Animation;

/// <summary>
/// Authoritative combat speed shaping for slower movement and readable attack cycles.
/// </summary>
public static class CombatTempoTuning
{
    public const float MovementSpeedScale = 0.552f;

    public const float AttackRateScale = 0.46f;

    public const float PlayerAttackRateScale = 0.58f;

    /// <summary>Quicker unarmed cadence (50% speed up) than weapon attacks.</summary>
    public const float UnarmedAttackSpeedMultiplier = 1.5f;

    /// <summary>Attack movement remains 50% slower.</summary>
    public const float AttackMovementSpeedScale = 0.5f;

    /// <summary>Shifts attack timing toward windup.</summary>
    public const float AttackWindupBiasShare = 0.06f;

    /// <summary>
    /// Speed 10 gives 5.52, or 2.76 when the attack slow is applied.
    /// </summary>
    public static float ScaleMovementSpeed(float speed, bool applyAttackSlow = false)
    {
        float scaled = speed * MovementSpeedScale;
        if (applyAttackSlow)
        {
            scaled *= AttackMovementSpeedScale;
        }

        return scaled;
    }

    /// <summary>
    /// Keeps the strike within 0.05..0.6 and windup plus strike at most 0.9. For example, windup
    /// 0.30 and strike 0.70 give strike 0.60 and a windup limit of 0.30, so the biased windup of
    /// 0.36 is clamped to 0.30.
    /// </summary>
    public static (float WindupRatio, float StrikeRatio) ApplyAttackWindupBias(
        float windupRatio,
        float strikeRatio)
    {
        float clampedStrike = Math.Clamp(strikeRatio, 0.05f, 0.6f);
        float maxWindup = Math.Max(0.1f, 0.9f - clampedStrike);
        float biasedWindup = Math.Clamp(windupRatio + AttackWindupBiasShare, 0.1f, maxWindup);
        return (biasedWindup, clampedStrike);
    }

    /// <summary>
    /// Base 10 gives ceil(10 / 0.46) = 22 ticks, while a base of 0 becomes 1 and then 3.
    /// </summary>
    public static int ScaleAttackCycleTicks(int baseCycleTicks)
    {
        int safeBase = Math.Max(1, baseCycleTicks);
        int scaled = (int)MathF.Ceiling(safeBase / AttackRateScale);
        return Math.Max(3, scaled);
    }

    /// <summary>
    /// Base 10 gives ceil(10 / 0.58) = 18 ticks.
    /// </summary>
    public static int ScalePlayerAttackCycleTicks(int baseCycleTicks)
    {
        int safeBase = Math.Max(1, baseCycleTicks);
        int scaled = (int)MathF.Ceiling(safeBase / PlayerAttackRateScale);
        return Math.Max(3, scaled);
    }

    /// <summary>
    /// Takes the already scaled weapon count and rounds rather than rounding up: 22 gives
    /// round(14.67) = 15.
    /// </summary>
    public static int ScaleUnarmedAttackCycleTicks(int scaledWeaponCycleTicks)
    {
        int safeScaled = Math.Max(1, scaledWeaponCycleTicks);
        // Unarmed reads quicker while still staying above a readable floor.
        int scaled = (int)MathF.Round(safeScaled / UnarmedAttackSpeedMultiplier);
        return Math.Max(3, scaled);
    }
}
