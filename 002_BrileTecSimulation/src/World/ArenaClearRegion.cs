using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.World;

/// <summary>Rectangular set-piece floor aligned to <see cref="ArenaMap" /> cell bounds.</summary>
public readonly record struct ArenaClearRegion(int MinX, int MaxXExclusive, int MinZ, int MaxZExclusive, string Label);

/// <summary>
/// Authored rectangles used only for the post-spawn claim: members are excluded from encounter
/// threat until <c>PlayerClearanceProgress</c> proves this character cleared one of them.
/// </summary>
public static class ArenaClearRegionCatalog
{
    /// <summary>
    /// Max bounds are exclusive, so R(31, 49, ...) covers cells 31 through 48, which is 18 cells
    /// and matches the "18x18" labels.
    /// </summary>
    private static ArenaClearRegion R(int minX, int maxX, int minZ, int maxZ, string label)
    {
        return new ArenaClearRegion(minX, maxX, minZ, maxZ, label);
    }

    /// <summary>
    /// The slot position is the arena index, so inserting or reordering an entry shifts every later
    /// arena. Slot 8 is deliberately empty.
    /// </summary>
    private static readonly IReadOnlyList<ArenaClearRegion>[] RegionsByArena =
    [
        [R(31, 49, 31, 49, "Starter Outpost 18x18 fight clearing")],
        [R(24, 42, 30, 46, "Forest Lake 18x16 dry clearing")],
        [
            R(34, 54, 36, 52, "Ice Ramparts 20x16 main pocket"),
            R(53, 61, 13, 21, "Ice Ramparts elite pocket")
        ],
        [
            R(44, 54, 35, 45, "Lava Throne throne chamber floor"),
            R(33, 43, 29, 51, "Lava Throne central hall"),
            R(20, 60, 57, 63, "Lava Throne north fauna quadrant")
        ],
        [R(30, 50, 28, 46, "Green Bastion 20x18 forecourt")],
        [R(31, 49, 30, 48, "Frosthold Village 18x18 plaza")],
        [R(29, 51, 29, 51, "Waystone Court 22x22 boss center")],
        [R(31, 49, 31, 49, "Ashen Hamlet 18x18 center")],
        Array.Empty<ArenaClearRegion>(),
        [R(31, 49, 31, 49, "Rimewood Hollow 18x18 crossroads clearing")]
    ];

    /// <summary>Empty when no region is authored (for catalog/spawn compatibility).</summary>
    public static IReadOnlyList<ArenaClearRegion> Regions(int arenaIndex)
    {
        // Out-of-range indices, including negatives, return an empty list instead of throwing.
        if (arenaIndex < 0 || arenaIndex >= RegionsByArena.Length)
        {
            return Array.Empty<ArenaClearRegion>();
        }

        return RegionsByArena[arenaIndex];
    }

    public static int TotalCount
    {
        get
        {
            var n = 0;
            // Summed on every read. With the current table this is 1+1+2+3+1+1+1+1+0+1 = 12.
            for (var i = 0; i < RegionsByArena.Length; i++)
            {
                n += RegionsByArena[i].Count;
            }

            return n;
        }
    }
}
