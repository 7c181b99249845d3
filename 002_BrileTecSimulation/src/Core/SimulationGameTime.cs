using System;

namespace BrileTec.Simulation.Core;

/// <summary>
/// The fixed-step clock handed to every stage of a tick, in place of the engine's GameTime.
/// Elapsed is one tick span; Total is the simulated time since tick 0.
/// </summary>
public sealed class SimulationGameTime
{
    public SimulationGameTime(TimeSpan elapsed, TimeSpan total)
    {
        Elapsed = elapsed;
        Total = total;
    }

    /// <summary>Simulated time covered by this tick.</summary>
    public TimeSpan Elapsed { get; }

    /// <summary>Simulated time since the first tick, including this one.</summary>
    public TimeSpan Total { get; }
}
