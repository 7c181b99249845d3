using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.World;

/// <summary>
/// Server-authoritative clear platforms for interior gates.
/// These are not map blockers. They only prove that a doorway north/east/south/
/// west of the platform is coming from a real cleared chamber instead of outside
/// the boss wall.
///
/// The coordinates are arena-local.
/// </summary>
public static class ArenaClearRegionCatalog
{
    /// <summary>
    /// Out-of-range arena indices, including negatives, get an empty list instead of throwing, so
    /// callers can iterate the result without a bounds check.
    /// </summary>
    public static IReadOnlyList<ArenaClearRegion> Regions(int arenaIndex) =>
        arenaIndex >= 0 && arenaIndex < RegionsByArena.Length
            ? RegionsByArena[arenaIndex]
            : Array.Empty<ArenaClearRegion>();

    /// <summary>
    /// Recounted on every read by walking all arenas; the empty arena at index 8 adds zero.
    /// </summary>
    public static int TotalCount
    {
        get
        {
            int n = 0;
            for (int i = 0; i < RegionsByArena.Length; i++) n += RegionsByArena[i].Count;
            return n;
        }
    }

    /// <summary>
    /// Argument order is minX, maxX, minZ, maxZ, so both X bounds come before the Z bounds.
    /// </summary>
    private static ArenaClearRegion R(
        int minX,
        int maxX,
        int minZ,
        int maxZ,
        string label)
        => new(minX, maxX, minZ, maxZ, label);

    /// <summary>
    /// Array position is the arena index that Regions takes, so inserting or reordering entries
    /// shifts every later arena. For example, the 18x18 clearing spans 31 to 49 on both axes.
    /// </summary>
    private static readonly IReadOnlyList<ArenaClearRegion>[] RegionsByArena =
    {
        // Starter Outpost: 18x18 fight clearing.
        new[] { R(31, 49, 31, 49, "Starter Outpost 18x18 fight clearing") },

        // Forest Lake: 18x16 dry clearing.
        new[] { R(24, 42, 30, 46, "Forest Lake 18x16 dry clearing") },

        // Ice Ramparts: 20x16 inner pocket plus the southern elite pocket.
        new[]
        {
            R(34, 54, 36, 52, "Ice Ramparts 20x16 main pocket"),
            R(53, 61, 13, 21, "Ice Ramparts elite pocket"),
        },

        // Lava Throne: throne chamber, central hall and north fauna quadrant.
        new[]
        {
            R(44, 54, 35, 45, "Lava Throne throne chamber floor"),
            R(33, 43, 29, 51, "Lava Throne central hall"),
            R(20, 60, 57, 63, "Lava Throne north fauna quadrant"),
        },

        // Green Bastion: central forecourt.
        new[] { R(30, 50, 28, 46, "Green Bastion 20x18 forecourt") },

        // Frosthold Village: central plaza.
        new[] { R(31, 49, 30, 48, "Frosthold Village 18x18 plaza") },

        // Waystone Court: 22x22 boss center.
        new[] { R(29, 51, 29, 51, "Waystone Court 22x22 boss center") },

        // Ashen Hamlet: center plaza.
        new[] { R(31, 49, 31, 49, "Ashen Hamlet 18x18 center") },

        // Index 8 is intentionally blank.
        Array.Empty<ArenaClearRegion>(),
    };
}
