using System;
using CombatCore.Status;

namespace BrileTec.Shared.GameData;

/// <summary>Body-status effects share one rank-driven recipe. Duration, DoT, apply, tell,
/// and indicator paths consume this Shared view; a status requests a family, never an exact
/// intensity value.</summary>
public static class StatusFamilyCatalog
{
    /// <summary>
    /// Tiers run from 1 to 3; TierForRank never returns anything outside this range.
    /// </summary>
    public const int MinTier = 1;
    public const int MaxTier = 3;

    // One bite, the DoT pulse, and every FX pulse derive from one interval.
    public const int PeriodicIntervalTicks = 25;
    /// <summary>
    /// 150 ticks at the 25-tick interval gives six burn pulses.
    /// </summary>
    public const int DefaultBurnDurationTicks = 150;
    public const float PoisonBaseDurationSeconds = 5f;
    public const float BurnBaseDurationSeconds = 3f;

    /// <summary>Bite as a fraction of the victim's effective maximum health per periodic.</summary>
    public const float PoisonBitePercent = 0.004f;
    /// <summary>
    /// Burn bites slightly harder per pulse than poison, 0.5% against 0.4% of effective maximum
    /// health.
    /// </summary>
    public const float BurnBitePercent = 0.005f;
    /// <summary>
    /// The bite is limited to three times its base amount.
    /// </summary>
    public const float BiteCapMultiplier = 3f;

    // Contagion: the bite's fixed spread geometry (Tier 3).
    public const float ContagionRadius = 1.2f;
    /// <summary>
    /// Equal to PeriodicIntervalTicks, so spread lands one pulse after the bite.
    /// </summary>
    public const int ContagionDelayTicks = 25;
    public const int ContagionTargetsPerCarrier = 2;
    public const float ContagionMagnitudeScale = 0.65f;

    /// <summary>The aim a burned target can no longer settle.</summary>
    public const float AimTremorDegrees = 6f;

    /// <summary>Authored whole pulses for an ordinary body hit; -1 for a status without
    /// periodic pulses.</summary>
    public static int AuthoredPulseCount(StatusEffectType type, int durationTicks)
    {
        // Only poison and burn pulse; everything else reports -1.
        if (type is not (StatusEffectType.Poison or StatusEffectType.Burn)) return -1;
        // A burn with no positive duration falls back to the default, so it still pulses six
        // times.
        if (type == StatusEffectType.Burn && durationTicks <= 0) durationTicks = DefaultBurnDurationTicks;
        // Integer division drops a partial interval; 60 ticks gives 2 pulses, and anything under
        // 25 still gives 1.
        return Math.Max(1, durationTicks / PeriodicIntervalTicks);
    }

    /// <summary>Ticks until the next pulse, spreading the remaining ticks over the remaining
    /// pulses. Exhausted statuses have no future pulse, so their stored countdown is ignored.</summary>
    public static int NextPulseCountdown(int remainingTicks, int pulsesRemaining)
    {
        // Returns zero rather than dividing by zero once pulses are spent.
        if (pulsesRemaining <= 0) return 0;
        // Ceiling division, so early pulses take the remainder; 60 ticks over 2 pulses gives 30,
        // and a negative remainder still yields at least 1.
        return Math.Max(1, (Math.Max(0, remainingTicks) + pulsesRemaining - 1) / pulsesRemaining);
    }

    /// <summary>Resolves the family a status effect type belongs to.</summary>
    public static StatusFamily Resolve(StatusEffectType type) => type switch
    {
        StatusEffectType.Burn => StatusFamily.Burn,
        StatusEffectType.Poison => StatusFamily.Poison,
        _ => StatusFamily.None,
    };

    /// <summary>Resolves the native effect type a family maps to.</summary>
    public static StatusEffectType ToEffectType(StatusFamily family) => family switch
    {
        StatusFamily.Burn => StatusEffectType.Burn,
        StatusFamily.Poison => StatusEffectType.Poison,
        _ => StatusEffectType.None,
    };

    /// <summary>The family's base duration in seconds, before rank scaling.</summary>
    public static float BaseDurationSeconds(StatusFamily family) => family switch
    {
        StatusFamily.Poison => PoisonBaseDurationSeconds,
        StatusFamily.Burn => BurnBaseDurationSeconds,
        _ => 0f,
    };

    /// <summary>The family's bite fraction per periodic, before cap.</summary>
    public static float BitePercent(StatusFamily family) => family switch
    {
        StatusFamily.Poison => PoisonBitePercent,
        StatusFamily.Burn => BurnBitePercent,
        _ => 0f,
    };

    /// <summary>The Tier a Feat rank selects.</summary>
    public static int TierForRank(int rank) => rank switch
    {
        <= 2 => 1,
        3 => 2,
        _ => 3,
    };

    /// <summary>A rank changes duration only; intensity remains the body recipe.</summary>
    public static float DurationFactor(int rank, bool signature) => rank switch
    {
        1 => 1.0f, 2 => 1.4f, 3 => 2.0f, _ => signature ? 3.0f : 2.5f,
    };

    /// <summary>A body status with an attacker-paid family may request that family's signature
    /// recipe. Only the matching visual foundation is permitted; no integer, color bag, or
    /// asset path becomes live-wire vocabulary.</summary>
    public static bool IsSignature(StatusFamily family, SkillVisualTheme resolvedTheme) => family switch
    {
        StatusFamily.Poison => resolvedTheme == SkillVisualTheme.Poison,
        StatusFamily.Burn => resolvedTheme == SkillVisualTheme.Fire,
        _ => false,
    };

    /// <summary>Tier 2 (and signature) carry a DoT bite.</summary>
    public static bool HasBite(StatusFamily family, int tier) =>
        family != StatusFamily.None && tier >= 2;

    /// <summary>Tier 3 (and signature) carry contagion.</summary>
    public static bool Spreads(StatusFamily family, int tier) =>
        family != StatusFamily.None && tier >= 3;

    /// <summary>Poison Tier 3 (and signature) blocks run and jump.</summary>
    public static bool BlocksRunAndJump(StatusFamily family, int tier) =>
        family == StatusFamily.Poison && tier >= 3;

    /// <summary>Burn Tier 3 (and signature) shakes the target's aim.</summary>
    public static bool ShakesAim(StatusFamily family, int tier) =>
        family == StatusFamily.Burn && tier >= 3;
}
