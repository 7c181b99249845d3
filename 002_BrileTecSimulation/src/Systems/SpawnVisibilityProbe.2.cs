using System;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Decides whether a player could currently see a candidate spawn point — i.e. has line of
/// sight to it from any living player in that arena.
/// </summary>
/// <remarks>
/// Walls block line of sight; the sight range only caps how far out the sight line is traced.
/// </remarks>
public static class SpawnVisibilityProbe
{
    /// <summary>
    /// True when no living player is inside <paramref name="minPlayerDistance"/> of the point
    /// and no living player within sight range can see it. A player beyond the near-radius
    /// that still has line of sight counts as visible and rejects the spawn; one around a
    /// corner hides it.
    /// </summary>
    public static bool IsHiddenFromPlayers(
        SimulationContext context,
        int arenaIndex,
        float x,
        float z,
        float minPlayerDistance)
    {
        // Negative distances are clamped to zero before squaring, so the near check can never be
        // negative. Squared values are compared to avoid a square root.
        var nearSqr = System.MathF.Max(0f, minPlayerDistance) * System.MathF.Max(0f, minPlayerDistance);
        // Beyond this range line of sight is not traced, so players farther away never make a
        // spawn visible.
        var losRange = 118f;
        var losRangeSqr = losRange * losRange;

        // Walls live on the spawn point's own arena layout; fall back to the context's
        // current layout for the single-arena path.
        ArenaLayout? layout = null;
        if (context.MultiArena is not null && arenaIndex >= 0 && arenaIndex < context.MultiArena.Arenas.Length)
        {
            layout = context.MultiArena.Arenas[arenaIndex];
        }
        // If the arena index is out of range or there is no multi-arena setup, the single shared
        // layout is used.
        layout ??= context.ArenaLayout;

        foreach (var player in context.GetAllPlayers())
        {
            // Only living, spawned players in the same arena can make a spawn visible.
            if (!player.IsSpawned || !player.IsAlive || player.ArenaIndex != arenaIndex)
            {
                continue;
            }

            var dx = player.X - x;
            // The player's Y is compared against the spawn's Z, because both are ground-plane
            // coordinates.
            var dz = player.Y - z;
            var distSqr = dx * dx + dz * dz;

            // Too close — the mob would be on top of them, i.e. obviously visible.
            if (distSqr < nearSqr)
            {
                return false;
            }

            if (distSqr <= losRangeSqr)
            {
                if (layout is null)
                {
                    // No wall data: without a line-of-sight source the conservative answer
                    // is to treat any near player as able to see the spawn.
                    return false;
                }

                if (WallCollisionHelper.HasLineOfSight(layout, player.X, player.Y, x, z))
                {
                    return false;
                }
            }
        }

        // Reached only when no qualifying player is too close or has a clear line of sight.
        return true;
    }
}
