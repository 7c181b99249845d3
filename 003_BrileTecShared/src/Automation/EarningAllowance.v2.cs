/*
 * Tracks an account's earning budget as an immutable record. The budget is a daily allowance of
 * time, which extensions can raise, and a weekly quota caps those extensions. Each public
 * operation first calls Advance, which validates the state, rolls the day and week over in UTC,
 * and charges each tracked character's activity up to now. Only then does the operation apply its
 * own change. A character counts as active for five minutes after its last reward. Callers must
 * keep the returned record, since no method changes the current one.
 */
using System;
using System.Collections.Immutable;

namespace BrileTec.Shared.Automation;

public sealed record EarningAllowance
{
    /// <summary>
    /// Three hours of earning time per UTC day.
    /// </summary>
    public const long DailyMilliseconds = 10_800_000;
    /// <summary>
    /// Each extension adds two hours to the current day's budget.
    /// </summary>
    public const long ExtensionMilliseconds = 7_200_000;
    /// <summary>
    /// Five minutes of charged activity after each recorded reward.
    /// </summary>
    public const long IdleTailMilliseconds = 300_000;
    public const int WeeklyExtensions = 3;

    public int Version { get; init; } = 2;
    public DateOnly DayUtc { get; init; }
    public DateOnly WeekUtc { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
    public ImmutableDictionary<string, DateTimeOffset> LastRewardUtcByCharacter { get; init; } =
        ImmutableDictionary<string, DateTimeOffset>.Empty;
    public long UsedTicks { get; init; }
    public int DailyExtensions { get; init; }
    public int WeeklyExtensionsUsed { get; init; }

    public long UsedMilliseconds => UsedTicks / TimeSpan.TicksPerMillisecond;
    /// <summary>
    /// The budget is the daily amount plus two hours per extension taken today, in ticks, minus
    /// usage, and is never negative. With one extension and four hours used, 5h − 4h leaves one
    /// hour.
    /// </summary>
    public long RemainingTicks => Math.Max(0, (DailyMilliseconds + (long)DailyExtensions * ExtensionMilliseconds) *
        TimeSpan.TicksPerMillisecond - UsedTicks);
    public long RemainingMilliseconds => RemainingTicks / TimeSpan.TicksPerMillisecond;
    public int ExtensionsRemaining => WeeklyExtensions - WeeklyExtensionsUsed;

    public static EarningAllowance Create(DateTimeOffset now)
    {
        // The day comes from the UTC date, so the budget rolls over at UTC midnight whatever
        // offset the caller passes.
        var day = DateOnly.FromDateTime(now.UtcDateTime);
        return new EarningAllowance { DayUtc = day, WeekUtc = Week(day), UpdatedUtc = now.ToUniversalTime() };
    }

    public EarningAllowance Advance(DateTimeOffset now)
    {
        Validate();
        now = now.ToUniversalTime();
        // Refusing a clock that moved backwards keeps UpdatedUtc from decreasing.
        if (now < UpdatedUtc)
            throw new InvalidOperationException("Earning clock moved backwards; refuse rewards until it catches up.");
        var day = DateOnly.FromDateTime(now.UtcDateTime);
        var week = Week(day);
        var nextDay = day != DayUtc;
        var used = nextDay ? 0 : UsedTicks;
        var dailyExtensions = nextDay ? 0 : DailyExtensions;
        // On a new day, charging starts at that day's UTC midnight. With a last reward at 23:58
        // and now at 00:10 the next day, the tail ends at 00:03 and only 3 minutes are charged.
        var interval = nextDay ? new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) : UpdatedUtc;
        var last = LastRewardUtcByCharacter;
        // Each character is charged on its own, so two characters active over the same ten minutes
        // use twenty minutes of budget. Usage is capped at the budget, and the checked add throws
        // on overflow.
        foreach (var (key, value) in LastRewardUtcByCharacter)
        {
            var tail = value.AddMilliseconds(IdleTailMilliseconds);
            if (tail > now) tail = now;
            if (tail > interval)
                used = Math.Min((DailyMilliseconds + (long)dailyExtensions * ExtensionMilliseconds) *
                    TimeSpan.TicksPerMillisecond, checked(used + (tail - interval).Ticks));
            // An entry is dropped once its idle tail has fully passed, because it can add no
            // further charge.
            if (value.AddMilliseconds(IdleTailMilliseconds) <= now) last = last.Remove(key);
        }
        return this with
        {
            DayUtc = day, WeekUtc = week, UpdatedUtc = now, UsedTicks = used,
            LastRewardUtcByCharacter = last, DailyExtensions = dailyExtensions,
            WeeklyExtensionsUsed = week == WeekUtc ? WeeklyExtensionsUsed : 0,
        };
    }

    public bool TryRecordReward(string characterKey, DateTimeOffset now, out EarningAllowance next)
    {
        ValidateCharacterKey(characterKey);
        next = Advance(now);
        // On failure, next still holds the advanced state with elapsed time charged.
        if (next.RemainingTicks == 0) return false;
        const int maximumTrackedCharacters = 128;
        // An already tracked character can still refresh its timestamp at the 128 limit that
        // Validate accepts.
        if (next.LastRewardUtcByCharacter.Count == maximumTrackedCharacters &&
            !next.LastRewardUtcByCharacter.ContainsKey(characterKey))
            throw new InvalidOperationException("Too many active earning characters for one account.");
        // Storing UpdatedUtc, the UTC-normalised now, keeps every timestamp at or before
        // UpdatedUtc, as Validate requires.
        next = next with { LastRewardUtcByCharacter = next.LastRewardUtcByCharacter.SetItem(characterKey, next.UpdatedUtc) };
        return true;
    }

    public bool TryActivateExtension(DateTimeOffset now, out EarningAllowance next)
    {
        next = Advance(now);
        // At most three extensions per week. Each one widens only today's budget, since
        // DailyExtensions resets on the next day.
        if (next.ExtensionsRemaining == 0) return false;
        next = next with { DailyExtensions = next.DailyExtensions + 1, WeeklyExtensionsUsed = next.WeeklyExtensionsUsed + 1 };
        return true;
    }

    public EarningAllowance Suspend(string characterKey, DateTimeOffset now)
    {
        ValidateCharacterKey(characterKey);
        var next = Advance(now);
        // Advancing first charges this character's tail up to now, before it stops being tracked.
        return next with { LastRewardUtcByCharacter = next.LastRewardUtcByCharacter.Remove(characterKey) };
    }

    public EarningAllowance SuspendAll(DateTimeOffset now) =>
        Advance(now) with { LastRewardUtcByCharacter = ImmutableDictionary<string, DateTimeOffset>.Empty };

    public EarningAllowance ResumeAfterRestart(DateTimeOffset now)
    {
        Validate();
        // Clearing the characters before advancing means no idle tail is charged across the
        // restart gap. Validate runs first, so a corrupt saved state throws instead of being
        // replaced.
        return (this with { LastRewardUtcByCharacter = ImmutableDictionary<string, DateTimeOffset>.Empty }).Advance(now);
    }

    public void Validate()
    {
        // Throws on a wrong version, a day or week that doesn't match UpdatedUtc, extension counts
        // outside 0–3, daily extensions above weekly, usage outside the budget, or more than 128
        // tracked characters.
        if (Version != 2 || UpdatedUtc < DateTimeOffset.UnixEpoch || DayUtc != DateOnly.FromDateTime(UpdatedUtc.UtcDateTime) ||
            WeekUtc != Week(DayUtc) || DailyExtensions is < 0 or > WeeklyExtensions ||
            WeeklyExtensionsUsed is < 0 or > WeeklyExtensions || DailyExtensions > WeeklyExtensionsUsed ||
            UsedTicks < 0 || UsedTicks > (DailyMilliseconds + (long)DailyExtensions * ExtensionMilliseconds) * TimeSpan.TicksPerMillisecond ||
            LastRewardUtcByCharacter is null || LastRewardUtcByCharacter.Count > 128)
            throw new InvalidOperationException("Invalid earning allowance; refusing a fresh account budget.");
        foreach (var (key, value) in LastRewardUtcByCharacter)
            if (!IsValidCharacterKey(key) || value > UpdatedUtc || value < DateTimeOffset.UnixEpoch)
                throw new InvalidOperationException("Invalid earning activity; refusing a fresh account budget.");
    }

    private static void ValidateCharacterKey(string characterKey)
    {
        if (!IsValidCharacterKey(characterKey)) throw new ArgumentException("A stable character key is required.", nameof(characterKey));
    }

    /// <summary>
    /// A key must be non-blank, at most 128 characters long, and contain no CR or LF.
    /// </summary>
    private static bool IsValidCharacterKey(string characterKey) =>
        !string.IsNullOrWhiteSpace(characterKey) && characterKey.Length <= 128 &&
        characterKey.AsSpan().IndexOfAny('\r', '\n') < 0;

    /// <summary>
    /// Maps a date to the Monday of its week. Sunday gives (0+6)%7 = 6 days back, and Monday gives
    /// 0.
    /// </summary>
    private static DateOnly Week(DateOnly day) => day.AddDays(-((int)day.DayOfWeek + 6) % 7);
}
