using System;

namespace BrileTec.Shared.WorldEnvironment;

/// <summary>A command-set duration, valid while <c>worldAgeTicks</c> is inside
/// [<see cref="StartWorldAgeTicks"/>, <see cref="EndWorldAgeTicks"/>).</summary>
public readonly record struct WeatherOverride(
    bool IsActive,
    WeatherKind Weather,
    long StartWorldAgeTicks,
    long EndWorldAgeTicks)
{
    public static WeatherOverride None => default;

    public bool Covers(long worldAgeTicks)
    {
        return IsActive &&
               worldAgeTicks >= StartWorldAgeTicks &&
               worldAgeTicks < EndWorldAgeTicks;
    }
}

/// <summary>
/// A weather transition in progress: <see cref="From"/> before the boundary,
/// <see cref="To"/> after it. A single-kind span reports a blend of <c>1</c> with both
/// kinds equal, so consumers can fade unconditionally.
/// </summary>
public readonly record struct WeatherBlend(WeatherKind From, WeatherKind To, float Blend01)
{
    /// <summary>Whichever side of the blend is closer to done; ties go to <see cref="To"/>.</summary>
    public WeatherKind Dominant => Blend01 >= 0.5f ? To : From;

    /// <summary>This kind's share of the blend: 1 when it is on both sides.</summary>
    public float WeightOf(WeatherKind kind)
    {
        return (From == kind ? 1f - Blend01 : 0f) + (To == kind ? Blend01 : 0f);
    }
}

/// <summary>
/// Deterministic mapping from <c>worldAgeTicks</c> to <see cref="WeatherKind"/>. The
/// only inputs are the world age, the day length and an optional
/// <see cref="WeatherOverride"/>.
/// </summary>
public static class WeatherTimeline
{
    /// <summary>One natural-weather decision slot (ten game hours).</summary>
    public const int SlotLengthTicks = 30000;

    /// <summary>Transition window when the natural weather changes (one game hour).</summary>
    public const int NaturalBlendTicks = 3000;

    /// <summary>Transition window at a weather-command boundary.</summary>
    public const int OverrideBlendTicks = 1000;

    /// <summary>A weather-command duration: one canonical day.</summary>
    public const int OverrideDurationTicks = 72000;

    private const int ClearChancePercent = 55;
    private const int CloudyChancePercent = 30;

    private const ulong ScheduleSalt = 6820506003412221953UL;

    /// <summary>
    /// Ambient weather for <paramref name="worldAgeTicks"/>: always clear at night,
    /// otherwise a deterministic 55% clear / 30% cloudy / 15% rain roll per slot.
    /// </summary>
    public static WeatherKind Natural(long worldAgeTicks, int dayLengthTicks = WorldEnvironmentClock.DayLengthTicks)
    {
        if (WorldEnvironmentClock.PhaseAt(worldAgeTicks, dayLengthTicks) == DayPhase.Night)
        {
            return WeatherKind.Clear;
        }

        // Floor division keeps negative ages in the right slot: -1 is slot -1, not slot 0.
        long slot = FloorDiv(worldAgeTicks, SlotLengthTicks);
        // The slot number is salted and hashed, so every server and client derives the same roll
        // for a slot. The result is 0..99 because the hash is taken mod 100 before the cast to
        // int.
        int roll = (int)(Mix((ulong)(slot ^ unchecked((long)ScheduleSalt))) % 100UL);
        // Rolls 0..54 give clear, 55..84 cloudy and 85..99 rain.
        if (roll < ClearChancePercent)
        {
            return WeatherKind.Clear;
        }

        return roll < ClearChancePercent + CloudyChancePercent ? WeatherKind.Cloudy : WeatherKind.Rain;
    }

    /// <summary>
    /// The weather an active override forces at <paramref name="worldAgeTicks"/>, or the
    /// natural schedule outside its window.
    /// </summary>
    public static WeatherKind At(
        long worldAgeTicks,
        in WeatherOverride weatherOverride,
        int dayLengthTicks = WorldEnvironmentClock.DayLengthTicks)
    {
        return weatherOverride.Covers(worldAgeTicks)
            ? weatherOverride.Weather
            : Natural(worldAgeTicks, dayLengthTicks);
    }

    /// <summary>
    /// The blend in progress at <paramref name="worldAgeTicks"/>. Candidate boundaries
    /// are the current slot seam, the latest night and dawn starts, and an active
    /// override's start and end. Only boundaries within <see cref="NaturalBlendTicks"/>
    /// where the weather actually changes count; the latest one wins. Without such a
    /// boundary the plain single-kind span is reported.
    /// </summary>
    public static WeatherBlend Resolve(
        long worldAgeTicks,
        in WeatherOverride weatherOverride,
        int dayLengthTicks = WorldEnvironmentClock.DayLengthTicks)
    {
        int length = WorldEnvironmentClock.NormalizeDayLength(dayLengthTicks);
        WeatherOverride active = weatherOverride;
        WeatherKind current = At(worldAgeTicks, in active, length);

        long bestBoundary = long.MinValue;
        int bestWindow = NaturalBlendTicks;
        void Consider(long boundary, int window)
        {
            // A boundary counts only if it has passed, lies less than NaturalBlendTicks back, is
            // later than the best so far, and actually changes the weather.
            if (boundary > worldAgeTicks ||
                worldAgeTicks - boundary >= NaturalBlendTicks ||
                boundary <= bestBoundary ||
                At(boundary - 1, in active, length) == At(boundary, in active, length))
            {
                return;
            }

            bestBoundary = boundary;
            bestWindow = window;
        }

        // Candidates are tried in a fixed order, but only the latest qualifying boundary is kept,
        // so the order only matters for equal ticks, where the first one wins.
        Consider(FloorDiv(worldAgeTicks, SlotLengthTicks) * SlotLengthTicks, NaturalBlendTicks);
        // Hours 21 and 5 are the night start and dawn start, where Natural switches between forced
        // clear and the slot roll.
        Consider(LastBoundaryAtHour(worldAgeTicks, WorldEnvironmentClock.NightStartHour, length), NaturalBlendTicks);
        Consider(LastBoundaryAtHour(worldAgeTicks, WorldEnvironmentClock.DawnStartHour, length), NaturalBlendTicks);
        if (active.IsActive)
        {
            // Override boundaries use the shorter window, yet the age cutoff in Consider is still
            // NaturalBlendTicks; t is clamped to 1 once the shorter window has passed.
            Consider(active.StartWorldAgeTicks, OverrideBlendTicks);
            Consider(active.EndWorldAgeTicks, OverrideBlendTicks);
        }

        if (bestBoundary == long.MinValue)
        {
            return new WeatherBlend(current, current, 1f);
        }

        WeatherKind previous = At(bestBoundary - 1, in active, length);
        // For example, 1500 ticks past a natural boundary gives t = 0.5; 1500 ticks past an
        // override boundary clamps to 1.
        float t = MathF.Min(1f, (worldAgeTicks - bestBoundary) / (float)bestWindow);
        return new WeatherBlend(previous, current, t);
    }

    /// <summary>Latest <paramref name="hour"/> boundary at or before
    /// <paramref name="worldAgeTicks"/>; the boundary one day earlier is returned when
    /// the current day's boundary has not happened yet.</summary>
    private static long LastBoundaryAtHour(long worldAgeTicks, int hour, int dayLengthTicks)
    {
        long dayStart = worldAgeTicks - WorldEnvironmentClock.TicksSinceMidnight(worldAgeTicks, dayLengthTicks);
        long boundary = dayStart + WorldEnvironmentClock.HourStartTick(hour, dayLengthTicks);
        // Stepping back one whole day handles the case where today's hour is still ahead.
        return boundary <= worldAgeTicks ? boundary : boundary - dayLengthTicks;
    }

    /// <summary>Floor division, not C#'s toward-zero <c>/</c>.</summary>
    private static long FloorDiv(long value, long divisor)
    {
        long quotient = value / divisor;
        // The quotient is lowered by one only when there is a remainder and the signs differ, for
        // example -1 / 30000 gives -1.
        return value % divisor == 0 || (value < 0) == (divisor < 0) ? quotient : quotient - 1;
    }

    private static ulong Mix(ulong z)
    {
        // The hash must stay bit-exact, because changing any constant or shift reshuffles every
        // slot's weather.
        z += 0x9E37_79B9_7F4A_7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58_476D_1CE4_E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D0_49BB_1331_11EBUL;
        return z ^ (z >> 31);
    }
}
