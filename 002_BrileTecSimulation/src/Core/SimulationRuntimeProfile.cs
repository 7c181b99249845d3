/*
 * Supplies a Stopwatch timing helper and a runtime profile whose flags toggle built-in waves,
 * autonomous world activity and arena travel; Default enables all three, Arena disables them.
 */
using System.Diagnostics;

namespace BrileTec.Simulation.Core;

internal static class SimulationPerfClock
{
    public static long Timestamp() => Stopwatch.GetTimestamp();
    /// <summary>
    /// Returns TimeSpan ticks (100 ns units), not raw Stopwatch ticks.
    /// </summary>
    public static long ElapsedTicks(long startedAt) => Stopwatch.GetElapsedTime(startedAt).Ticks;
}

public sealed record SimulationRuntimeProfile
{
    public string Id { get; init; } = "mmo-v1";
    public bool BuiltInWaves { get; init; } = true;
    public bool AutonomousWorldActivity { get; init; } = true;
    public bool ArenaTravel { get; init; } = true;

    public static SimulationRuntimeProfile Default { get; } = new();
    public static SimulationRuntimeProfile Arena { get; } = new()
    {
        Id = "arena-v1", BuiltInWaves = false, AutonomousWorldActivity = false, ArenaTravel = false
    };
}
