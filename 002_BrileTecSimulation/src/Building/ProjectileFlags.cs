using System;

namespace BrileTec.Simulation.Building;

internal static class ProjectileFlags
{
    // Spatial broadphase is on by default. Set ALDETO_PROJECTILE_SPATIAL=0 to turn it off.
    public static readonly bool SpatialBroadphase =
        !string.Equals(Environment.GetEnvironmentVariable("ALDETO_PROJECTILE_SPATIAL"), "0",
            StringComparison.OrdinalIgnoreCase);
}
