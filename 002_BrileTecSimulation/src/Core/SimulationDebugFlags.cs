using System;

namespace BrileTec.Simulation.Core;

/// <summary>
/// Debug flags controlled by environment variables for diagnostic logging.
/// Set ALDETO_DEBUG_PHYSICS=1 to enable tick-by-tick physics diagnostics.
/// </summary>
public static class SimulationDebugFlags
{
    /// <summary>
    /// Enable verbose physics debugging. Logs tick-by-tick position/velocity for player bodies.
    /// Set ALDETO_DEBUG_PHYSICS=1 to enable.
    /// </summary>
    public static readonly bool DebugPhysics =
        string.Equals(Environment.GetEnvironmentVariable("ALDETO_DEBUG_PHYSICS"), "1", StringComparison.Ordinal);

    /// <summary>
    /// Enable extra verbose physics logging including velocity clamping and input-driven velocity updates.
    /// Set ALDETO_DEBUG_PHYSICS_VERBOSE=1 to enable.
    /// </summary>
    public static readonly bool DebugPhysicsVerbose =
        string.Equals(Environment.GetEnvironmentVariable("ALDETO_DEBUG_PHYSICS_VERBOSE"), "1", StringComparison.Ordinal);
}
