/*
 * Maps each arena's room blueprints, given in grid cells, to world-space interior rectangles and
 * tests whether a scattered object would land inside one. GetInteriorRegionsWorld turns each
 * enclosed room from Rooms into an inset rectangle around the supplied arena center.
 * IsScatterInsideEnclosedRoom rebuilds that list on every call and checks a point against each
 * rectangle with a footprint margin.
 */
using BrileTec.Simulation;
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.World;

/// <summary>
/// World-unit footprints for blueprint Rooms. CellSize=2.5; arena origin = center.
/// Keep in sync with art/stage_editor/mapdata/arena mentor layout.
/// </summary>
public static class ArenaBlueprintCatalog
{
    /// <summary>
    /// The cell index that lands exactly on centerX/centerZ.
    /// </summary>
    private const int CenterCell = 40;
    /// <summary>
    /// Extra world units of margin around each interior rectangle, added on top of half the
    /// footprint.
    /// </summary>
    private const float InteriorClearance = 1f;

    private static BlueprintRoom R(int x, int z, int width, int depth) => new(x, z, width, depth);

    /// <summary>
    /// Indexed by arena index; each room is a cell origin plus a width and depth in cells.
    /// </summary>
    private static readonly IReadOnlyList<BlueprintRoom>[] RoomsByArena =
    {
        // Arena 0
        new BlueprintRoom[] { R(14, 53, 8, 7), R(55, 19, 7, 7), R(61, 19, 6, 7) },
        // Arena 1
        new BlueprintRoom[] { R(54, 20, 8, 7) },
        // Arena 2
        new BlueprintRoom[] { R(52, 12, 10, 10), R(15, 50, 9, 9) },
        // Arena 3
        new BlueprintRoom[] { R(25, 23, 30, 34), R(29, 51, 8, 5), R(29, 25, 8, 4), R(43, 34, 12, 12), R(43, 23, 12, 12), R(43, 45, 12, 12), R(25, 35, 8, 11) },
        // Arena 4
        new BlueprintRoom[] { R(25, 23, 30, 30), R(34, 46, 12, 7), R(46, 47, 8, 5), R(30, 24, 8, 4), R(36, 9, 8, 8) },
        // Arena 5
        new BlueprintRoom[] { R(14, 54, 8, 7), R(15, 14, 9, 7), R(55, 16, 10, 8) },
        // Arena 6
        new BlueprintRoom[] { R(25, 25, 30, 30), R(34, 9, 12, 4) },
        // Arena 7
        new BlueprintRoom[] { R(17, 54, 8, 7), R(55, 17, 9, 8) },
        // Arena 8
        UndercroftLayout.Rooms
    };

    /// <summary>
    /// A negative or out-of-range index yields an empty list, so both queries find nothing instead
    /// of throwing.
    /// </summary>
    public static IReadOnlyList<BlueprintRoom> Rooms(int arenaIndex) =>
        arenaIndex >= 0 && arenaIndex < RoomsByArena.Length
            ? RoomsByArena[arenaIndex]
            : Array.Empty<BlueprintRoom>();

    public static IReadOnlyList<(float minX, float minZ, float maxX, float maxZ)> GetInteriorRegionsWorld(
        int arenaIndex,
        float centerX,
        float centerZ)
    {
        var regions = new List<(float minX, float minZ, float maxX, float maxZ)>();
        const float worldPerCell = 2.5f;

        foreach (BlueprintRoom room in Rooms(arenaIndex))
        {
            if (!room.IsEnclosedRoom)
            {
                continue;
            }

            // Each side is inset by one cell to drop the wall cells: for X=14 and Width=8 the
            // interior spans cells 15 to 20, so minX = centerX - 62.5 and maxX = centerX - 50.
            float minX = centerX + (room.X + 1 - CenterCell) * worldPerCell;
            float maxX = centerX + (room.X + room.Width - 2 - CenterCell) * worldPerCell;
            float minZ = centerZ + (room.Z + 1 - CenterCell) * worldPerCell;
            float maxZ = centerZ + (room.Z + room.Depth - 2 - CenterCell) * worldPerCell;
            regions.Add((minX, minZ, maxX, maxZ));
        }

        return regions;
    }

    public static bool IsScatterInsideEnclosedRoom(
        int arenaIndex,
        float centerX,
        float centerZ,
        float x,
        float z,
        float footprint)
    {
        foreach ((float minX, float minZ, float maxX, float maxZ) in GetInteriorRegionsWorld(
                     arenaIndex,
                     centerX,
                     centerZ))
        {
            if (IsInsideRect(x, z, footprint, minX, minZ, maxX, maxZ))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsInsideRect(float x, float z, float footprint, float minX, float minZ, float maxX, float maxZ)
    {
        // The comparisons are strict against the grown rectangle: a footprint of 2 gives half = 2,
        // so x must lie strictly between minX - 2 and maxX + 2.
        float half = footprint * 0.5f + InteriorClearance;
        return x > minX - half &&
               x < maxX + half &&
               z > minZ - half &&
               z < maxZ + half;
    }
}
