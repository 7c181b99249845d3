using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;
using System;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Blind-spot probe: an encounter may spawn only where no living player in
/// the same arena can see the spawn point.
/// </summary>
public static class SpawnVisibilityProbe
{
    /// <summary>
    /// Returns false when a player is closer than the minimum distance, or
    /// within the shadow radius with a clear line of sight to the point.
    /// </summary>
    public static bool IsHiddenFromPlayers(
        SimulationContext context,
        int arenaIndex,
        float x,
        float z,
        float minPlayerDistance)
    {
        // A negative minimum distance counts as 0, so the direct-distance check can never reject.
        var directDistance = MathF.Max(0f, minPlayerDistance);
        var directDistanceSquared = directDistance * directDistance;
        const float shadowRadius = 118f;
        // Squared distances avoid a square root: 118² = 13924.
        var shadowRadiusSquared = shadowRadius * shadowRadius;
        // A missing multi-arena setup or an out-of-range index uses the context's single layout.
        var layout = context.MultiArena is { } multi && arenaIndex >= 0 && arenaIndex < multi.Arenas.Length
            ? multi.Arenas[arenaIndex]
            : context.ArenaLayout;
        if (layout is null)
        {
            layout = context.ArenaLayout;
        }

        foreach (var player in context.GetAllPlayers())
        {
            if (!player.IsSpawned || !player.IsAlive || player.ArenaIndex != arenaIndex)
            {
                continue;
            }

            var dx = player.X - x;
            // The player's Y is the second ground axis and is paired with z.
            var dz = player.Y - z;
            var distanceSquared = dx * dx + dz * dz;
            if (distanceSquared < directDistanceSquared)
            {
                return false;
            }

            // Within the shadow radius the point is hidden only when a wall
            // blocks line of sight; farther points count as hidden.
            if (distanceSquared <= shadowRadiusSquared)
            {
                if (layout is null)
                {
                    // Without a layout, line of sight cannot be tested, so a nearby player counts
                    // as seeing the point.
                    return false;
                }

                if (WallCollisionHelper.HasLineOfSight(layout, player.X, player.Y, x, z))
                {
                    return false;
                }
            }
        }

        // With no eligible players, the point is hidden.
        return true;
    }
}
