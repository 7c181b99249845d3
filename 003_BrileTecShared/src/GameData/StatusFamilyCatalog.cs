namespace BrileTec.Shared.GameData;

using CombatCore.Damage;
using CombatCore.Status;
using System;

/// <summary>
/// The two escalating <b>status families</b> - POISON and BURN - with their per-tier rules,
/// authored constants and pulse timing. The family is derived from the status effect type or
/// the skill's visual theme, never from a class name.
/// </summary>
public static class StatusFamilyCatalog
{
    /// <summary>Lowest legal rank tier.</summary>
    public const int MinTier = 1;

    /// <summary>Highest legal rank tier.</summary>
    public const int MaxTier = 3;

    /// <summary>Ticks between two periodic pulses.</summary>
    public const int PeriodicIntervalTicks = 25;

    /// <summary>Window of a burn line authored without a duration, in ticks.</summary>
    public const int DefaultBurnDurationTicks = 150;

    /// <summary>Base authored duration of a tier-1 poison line, in seconds.</summary>
    public const float PoisonBaseDurationSeconds = 5f;

    /// <summary>Base authored duration of a tier-1 burn line, in seconds.</summary>
    public const float BurnBaseDurationSeconds = 3f;

    /// <summary>A poison pulse takes this fraction of the victim's maximum HP.</summary>
    public const float PoisonBitePercent = 0.004f;

    /// <summary>A burn pulse takes this fraction of the victim's maximum HP.</summary>
    public const float BurnBitePercent = 0.005f;

    /// <summary>
    /// The escalation cap: re-application never exceeds this multiple of the first line's
    /// authored bite.
    /// </summary>
    public const float BiteCapMultiplier = 3f;

    /// <summary>Radius of contagion, in world units.</summary>
    public const float ContagionRadius = 1.2f;

    /// <summary>Delay from application to contagion evaluation, in ticks.</summary>
    public const int ContagionDelayTicks = 25;

    /// <summary>Spreads per carrier.</summary>
    public const int ContagionTargetsPerCarrier = 2;

    /// <summary>
    /// Spread applications carry this fraction of the source's magnitude bonus.
    /// </summary>
    public const float ContagionMagnitudeScale = 0.65f;

    /// <summary>Screen-aim tremor, in degrees, of a tier-3 burn.</summary>
    public const float AimTremorDegrees = 6f;

    /// <summary>
    /// Authored pulse count of a periodic line: one pulse per
    /// <see cref="PeriodicIntervalTicks"/> of authored duration, and never fewer than one. An
    /// untimed burn line falls back to <see cref="DefaultBurnDurationTicks"/>. Non-periodic types
    /// return -1.
    /// </summary>
    public static int AuthoredPulseCount(StatusEffectType type, int durationTicks)
    {
        // Only poison and burn pulse. The value -1 marks a non-periodic type and can never be
        // confused with a real count, which is always at least 1.
        if (type is not (StatusEffectType.Poison or StatusEffectType.Burn))
        {
            return -1;
        }

        // A burn line without an authored duration uses the default burn window.
        if (type == StatusEffectType.Burn && durationTicks <= 0)
        {
            // Only burn gets the default window. A poison line with zero or negative duration
            // still yields one pulse through the floor below. An untimed burn gives 150 / 25 = 6
            // pulses.
            durationTicks = DefaultBurnDurationTicks;
        }

        // Integer division floors, so leftover ticks short of a full interval add no pulse: 60
        // ticks gives 2 pulses and the last 10 ticks are dropped. Anything under 25 ticks,
        // including 0 or negative poison, gives 1 pulse.
        return Math.Max(1, durationTicks / PeriodicIntervalTicks);
    }

    /// <summary>Ticks until the next pulse given the remaining window and pulses still to fire.</summary>
    /// <remarks>
    /// Ceiling-divides rather than flooring, so the countdown never undercounts the remaining
    /// window and never drops below one tick.
    /// </remarks>
    public static int NextPulseCountdown(int remainingTicks, int pulsesRemaining)
    {
        // Zero or negative pulses remaining means nothing is pending, so it returns 0. Negative
        // remaining time is treated as 0. Examples: 60 ticks and 4 pulses give (60 + 3) / 4 = 15;
        // 10 ticks and 3 pulses give 12 / 3 = 4; 0 ticks and 2 pulses give 1 / 2 = 0, which the
        // floor lifts to 1, so a pending pulse always fires on a later tick.
        return pulsesRemaining <= 0
            ? 0
            : Math.Max(1, (Math.Max(0, remainingTicks) + pulsesRemaining - 1) / pulsesRemaining);
    }

    /// <summary>Maps a status effect type to its family; non-family types are <see cref="StatusFamily.None"/>.</summary>
    public static StatusFamily Resolve(StatusEffectType type) => type switch
    {
        StatusEffectType.Burn => StatusFamily.Burn,
        StatusEffectType.Poison => StatusFamily.Poison,
        _ => StatusFamily.None
    };

    /// <summary>The status effect type of a family; <see cref="StatusFamily.None"/> is <see cref="StatusEffectType.None"/>.</summary>
    public static StatusEffectType ToEffectType(StatusFamily family) => family switch
    {
        StatusFamily.Poison => StatusEffectType.Poison,
        StatusFamily.Burn => StatusEffectType.Burn,
        _ => StatusEffectType.None
    };

    /// <summary>Tier-1 base duration in seconds; 0 for <see cref="StatusFamily.None"/>.</summary>
    public static float BaseDurationSeconds(StatusFamily family) => family switch
    {
        StatusFamily.Poison => PoisonBaseDurationSeconds,
        StatusFamily.Burn => BurnBaseDurationSeconds,
        _ => 0f
    };

    /// <summary>Authored bite fraction of maximum HP per pulse; 0 for <see cref="StatusFamily.None"/>.</summary>
    public static float BitePercent(StatusFamily family) => family switch
    {
        StatusFamily.Poison => PoisonBitePercent,
        StatusFamily.Burn => BurnBitePercent,
        _ => 0f
    };

    /// <summary>
    /// Maps an authored rank into the tier range: rank 3 is tier 2, anything above is tier 3,
    /// and anything lower is tier 1.
    /// </summary>
    public static int TierForRank(int rank) => rank switch
    {
        3 => 2,
        > 3 => 3,
        _ => 1
    };

    /// <summary>
    /// Duration factor applied to a slot's base duration, per rank and whether the effect
    /// family is the skill's signature.
    /// </summary>
    public static float DurationFactor(int rank, bool signature) => rank switch
    {
        1 => 1.0f,
        2 => 1.4f,
        3 => 2.0f,
        _ => signature ? 3.0f : 2.5f
    };

    /// <summary>
    /// Whether <paramref name="family"/> is the signature reaction of a skill themed
    /// <paramref name="resolvedTheme"/> (poison on a poison skill, burn on a fire skill).
    /// <see cref="StatusFamily.None"/> returns false.
    /// </summary>
    public static bool IsSignature(StatusFamily family, SkillVisualTheme resolvedTheme) => family switch
    {
        StatusFamily.Poison => resolvedTheme == SkillVisualTheme.Poison,
        StatusFamily.Burn => resolvedTheme == SkillVisualTheme.Fire,
        _ => false
    };

    /// <summary>Whether a tier + family carries the bite behavior: tier 2 and up; family None never.</summary>
    public static bool HasBite(StatusFamily family, int tier) =>
        family != StatusFamily.None && tier >= 2;

    /// <summary>Whether a tier + family spreads by contagion: tier 3 and up; family None never.</summary>
    public static bool Spreads(StatusFamily family, int tier) =>
        family != StatusFamily.None && tier >= 3;

    /// <summary>
    /// Tier-3 poison blocks running and jumping. Burn never does.
    /// </summary>
    public static bool BlocksRunAndJump(StatusFamily family, int tier) =>
        family == StatusFamily.Poison && tier >= 3;

    /// <summary>
    /// Tier-3 burn shakes the screen aim by <see cref="AimTremorDegrees"/>. Poison never shakes aim.
    /// </summary>
    public static bool ShakesAim(StatusFamily family, int tier) =>
        family == StatusFamily.Burn && tier >= 3;
}
