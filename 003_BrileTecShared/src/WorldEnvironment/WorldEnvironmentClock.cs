/*
 * Converts world age ticks into a game clock and day phases for atmosphere code. Every tick-based
 * method first passes the day length through NormalizeDayLength and shifts world age by the
 * seven-hour offset, so tick 0 reads 07:00 on day 1. TicksSinceMidnight, HourStartTick and PhaseAt
 * stay in integer ticks for exact boundary checks. HourOfDay yields a float hour, which
 * HourMinute, Phase, NightFactor and RealSecondsToNextPhase take and fold into [0, 24) through
 * WrapHour.
 */
using System;
using System.Numerics;

namespace BrileTec.Shared.WorldEnvironment;

/// <summary>Fixed pacing for world atmosphere: maps world age ticks to clock hours and
/// day phases.</summary>
public static class WorldEnvironmentClock
{
    public const int TicksPerGameHour = 3000;
    public const int DayLengthTicks = TicksPerGameHour * 24;
    public const int DayClockOffsetHours = 7;
    public const int DawnStartHour = 5;
    public const int DayStartHour = 7;
    public const int DuskStartHour = 19;
    public const int NightStartHour = 21;

    /// <summary>Normalizes a day length ticks value, falling back to the canonical
    /// 24-hour day for non-positive values.</summary>
    public static int NormalizeDayLength(int dayLengthTicks)
    {
        return dayLengthTicks > 0 ? dayLengthTicks : DayLengthTicks;
    }

    public static long TicksSinceMidnight(long worldAgeTicks, int dayLengthTicks = DayLengthTicks)
    {
        int length = NormalizeDayLength(dayLengthTicks);
        long clockTicks = worldAgeTicks + OffsetTicks(length);
        // FloorMod keeps negative world ages in range: -21005 plus the 21000 offset is -5, which
        // wraps to 71995.
        return FloorMod(clockTicks, length);
    }

    public static long HourStartTick(int hour, int dayLengthTicks = DayLengthTicks)
    {
        int length = NormalizeDayLength(dayLengthTicks);
        // Multiplies before dividing, in long, so the hour scales with the day length: hour 5 of
        // 72000 gives 15000, and hour 21 gives 63000.
        return (long)length * hour / 24L;
    }

    public static long DayNumber(double worldAgeTicks, int dayLengthTicks = DayLengthTicks)
    {
        int length = NormalizeDayLength(dayLengthTicks);
        // Floors rather than truncates, so negative positions fall on earlier days; world age
        // 51000 reaches 72000 clock ticks and becomes day 2.
        return (long)Math.Floor((worldAgeTicks + OffsetTicks(length)) / length) + 1L;
    }

    public static float HourOfDay(double worldAgeTicks, int dayLengthTicks = DayLengthTicks)
    {
        int length = NormalizeDayLength(dayLengthTicks);
        double clockTicks = worldAgeTicks + OffsetTicks(length);
        double dayPosition = clockTicks / length;
        double dayFraction = dayPosition - Math.Floor(dayPosition);
        float hour = (float)(dayFraction * 24.0);
        // Float rounding of a fraction just under 1 can produce exactly 24, which is folded back
        // to midnight.
        return hour >= 24f ? 0f : hour;
    }

    public static (int Hour, int Minute) HourMinute(float hourOfDay)
    {
        float wrapped = WrapHour(hourOfDay);
        int hour = Math.Clamp((int)wrapped, 0, 23);
        // 13.75 gives hour 13 and minute 45; the clamps hold both values in range against float
        // rounding.
        int minute = Math.Clamp((int)((wrapped - hour) * 60f), 0, 59);
        return (hour, minute);
    }

    /// <summary>The cycle phase for a world age tick, from integer ticks so server checks
    /// never round-trip through floating point near a phase boundary.</summary>
    public static DayPhase PhaseAt(long worldAgeTicks, int dayLengthTicks = DayLengthTicks)
    {
        int length = NormalizeDayLength(dayLengthTicks);
        long t = TicksSinceMidnight(worldAgeTicks, length);
        if (t < HourStartTick(DawnStartHour, length))
        {
            return DayPhase.Night;
        }

        if (t < HourStartTick(DayStartHour, length))
        {
            return DayPhase.Dawn;
        }

        if (t < HourStartTick(DuskStartHour, length))
        {
            return DayPhase.Day;
        }

        return t < HourStartTick(NightStartHour, length) ? DayPhase.Dusk : DayPhase.Night;
    }

    public static DayPhase Phase(float hourOfDay)
    {
        float h = WrapHour(hourOfDay);
        if (h < DawnStartHour)
        {
            return DayPhase.Night;
        }

        if (h < DayStartHour)
        {
            return DayPhase.Dawn;
        }

        if (h < DuskStartHour)
        {
            return DayPhase.Day;
        }

        return h < NightStartHour ? DayPhase.Dusk : DayPhase.Night;
    }

    /// <summary>0 during full day, 1 during full night, smooth ramps across dawn/dusk.</summary>
    public static float NightFactor(float hourOfDay)
    {
        float h = WrapHour(hourOfDay);
        // The ramps run from 19 to 21 and from 5 to 7 through smoothstep, so 20.0 and 6.0 both
        // give 0.5; hour 19 itself takes this first branch and returns 0.
        if (h >= DayStartHour && h <= DuskStartHour)
        {
            return 0f;
        }

        if (h > DuskStartHour && h < NightStartHour)
        {
            return SmoothStep((h - DuskStartHour) / 2f);
        }

        if (h >= DawnStartHour && h < DayStartHour)
        {
            return 1f - SmoothStep((h - DawnStartHour) / 2f);
        }

        return 1f;
    }

    /// <summary>Real seconds until the next phase boundary, scaled by the day length.</summary>
    public static float RealSecondsToNextPhase(float hourOfDay, int dayLengthTicks = DayLengthTicks)
    {
        float h = WrapHour(hourOfDay);
        // After 21 the next boundary is the next day's dawn, written as 21 + 8 = 29 so the
        // subtraction stays positive across midnight: h = 22 leaves 7 hours.
        float nextBoundary = h < DawnStartHour ? DawnStartHour :
                             h < DayStartHour ? DayStartHour :
                             h < DuskStartHour ? DuskStartHour :
                             h < NightStartHour ? NightStartHour : NightStartHour + 8f;
        // With the canonical 72000 ticks this is 72000 / 24 / 50 = 60 real seconds per game hour,
        // so h = 22 yields 420.
        float realSecondsPerHour = NormalizeDayLength(dayLengthTicks) / 24f / 50f;
        return MathF.Max(0f, (nextBoundary - h) * realSecondsPerHour);
    }

    public static DayPhase NextPhase(DayPhase phase) => phase switch
    {
        DayPhase.Dawn => DayPhase.Day,
        DayPhase.Day => DayPhase.Dusk,
        DayPhase.Dusk => DayPhase.Night,
        _ => DayPhase.Dawn,
    };

    private static long OffsetTicks(int dayLengthTicks)
    {
        // Casting to long before multiplying scales the offset with the day length: 72000 gives
        // 21000.
        return dayLengthTicks * (long)DayClockOffsetHours / 24L;
    }

    private static float WrapHour(float hour)
    {
        if (!float.IsFinite(hour))
        {
            // NaN or infinity maps to noon, which every float method reads as full day.
            return 12f;
        }

        float wrapped = hour % 24f;
        return wrapped < 0f ? wrapped + 24f : wrapped;
    }

    private static float SmoothStep(float x)
    {
        float t = Math.Clamp(x, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static long FloorMod(long value, long modulus)
    {
        long mod = value % modulus;
        return mod < 0 ? mod + modulus : mod;
    }
}
