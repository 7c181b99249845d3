/*
 * Keeps a resident's gameplay time as a count of ticks. Initialize must run on a state's clock
 * first. It sets version 1 and the tick rate, converts ActiveSeconds into ActiveTicks, and
 * re-bases rest, goal deadlines and goal history on the current tick. After that, Advance adds the
 * gap between successive capture ticks. AfterSeconds turns a delay in seconds into an absolute
 * tick.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public enum ResidentActivity
{
    Onboarding,
    Explore,
    Fight,
    Loot,
    Equip,
    Quest,
    Supply,
    Craft,
    Build,
    Rest,
    Recover
}

public sealed class ResidentSimulationClock
{
    public int Version { get; set; }
    public long ElapsedTicks { get; set; }
    public int TicksPerSecond { get; set; } = 50;
    /// <summary>
    /// This field is not serialized, and Copy leaves it unset. So the first Advance on a loaded or
    /// copied clock adds nothing and only records the tick.
    /// </summary>
    [JsonIgnore] private int? _lastCaptureTick;

    public int Advance(int captureTick, int ticksPerSecond)
    {
        if (captureTick < 0
            || ticksPerSecond is < 1 or > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(captureTick));
        }

        // The rate passed in must match the one fixed by Initialize. For example, a clock set to
        // 50 rejects a call with 60.
        if (Version != 1
            || ElapsedTicks < 0
            || TicksPerSecond != ticksPerSecond)
        {
            throw new InvalidOperationException(
                "Resident gameplay clock is not initialized at this tick rate.");
        }

        if (_lastCaptureTick is { } previous && captureTick < previous)
        {
            throw new InvalidOperationException(
                "Resident capture time moved backwards.");
        }

        // The first call yields 0. For example, captures at 100 and then 150 add 50 ticks, which
        // is one second at 50 per second.
        var delta = _lastCaptureTick is { } last
            ? unchecked(captureTick - last)
            : 0;
        ElapsedTicks = checked(ElapsedTicks + delta);
        _lastCaptureTick = captureTick;
        return delta;
    }

    /// <summary>
    /// For example, with ElapsedTicks at 1000, 120 seconds at 50 per second gives 7000.
    /// </summary>
    public long AfterSeconds(int seconds) =>
        checked(ElapsedTicks + (long)seconds * TicksPerSecond);

    public ResidentSimulationClock Copy() => new()
    {
        Version = Version,
        ElapsedTicks = ElapsedTicks,
        TicksPerSecond = TicksPerSecond
    };

    public static void Initialize(
        ResidentState state,
        int ticksPerSecond,
        int restMinutes = 60)
    {
        var clock = state.Clock;
        if (clock.Version == 1)
        {
            return;
        }

        // Only an untouched clock, at version 0 with zero ticks, is migrated here. A version-1
        // clock has already returned above.
        if (!(clock.Version == 0 && clock.ElapsedTicks == 0)
            || restMinutes is < 1 or > 1440
            || ticksPerSecond is < 1 or > 1000
            || !double.IsFinite(state.ActiveSeconds)
            || state.ActiveSeconds < 0)
        {
            throw new InvalidOperationException(
                "Unsupported resident gameplay clock.");
        }

        clock.TicksPerSecond = ticksPerSecond;
        clock.Version = 1;
        // For example, 12.5 active seconds at 50 per second become 625 ticks.
        state.ActiveTicks = checked((long)Math.Round(
            state.ActiveSeconds * ticksPerSecond));
        if (state.Activity == ResidentActivity.Rest)
        {
            state.RestUntilTick = clock.AfterSeconds(checked(
                restMinutes * 60));
        }

        state.RestUntilUtc = null;
        if (state.Goal is { } goal)
        {
            state.Goal = goal with
            {
                DeadlineTick = clock.AfterSeconds(
                    goal.Activity == ResidentActivity.Build ? 600 : 120),
                RetryAfterTick = clock.ElapsedTicks
            };
        }

        state.GoalHistory = state.GoalHistory.Select(
            item => item with { OccurredTick = clock.ElapsedTicks }).ToList();
    }
}
