using BrileTec.Simulation.Building;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// The Undercroft crypt: ten rooms joined by axis-aligned corridors carved
/// out of one rock grid.
/// </summary>
public static class UndercroftLayout
{
    public const int ArenaIndex = 8;

    /// <summary>
    /// Replaces this arena's build environment: outer perimeter walls become
    /// closed enclosures and every room becomes an enclosed, shadowed area.
    /// </summary>
    public static BuildEnvironmentSnapshot ApplyRoomEnclosures(
        BuildEnvironmentSnapshot snapshot,
        MultiArenaLayout world)
    {
        // Existing entries for this arena are dropped first, so a second application adds no
        // duplicates. Other arenas pass through unchanged.
        var walls = snapshot.StaticWalls.Where(w => w.ArenaIndex != ArenaIndex).ToList();
        var areas = snapshot.EnclosedAreaOcclusions.Where(a => a.ArenaIndex != ArenaIndex).ToList();
        var shadows = snapshot.SunShadowBlockers.Where(a => a.ArenaIndex != ArenaIndex).ToList();
        var layout = world.Arenas[ArenaIndex];
        // Only outer perimeter walls are re-added, as closed enclosures, and this arena's other
        // static walls leave the list. WallRoles is read by the same index as Walls.
        for (var i = 0; i < layout.Walls.Count; i++)
            if (layout.WallRoles[i] == ArenaWallRole.OuterBoundary)
                walls.Add(new StaticWallEnvironmentSnapshot(
                    ArenaIndex, i, BuildStructureEnvironmentKind.ClosedEnclosure,
                    false, 1f, BuildEnvironmentLosMode.Wall));
        var origin = world.ArenaCenters[ArenaIndex];
        for (var i = 0; i < Rooms.Length; i++)
        {
            var room = Rooms[i];
            // Midpoint between the room's first and last cell at 2.5 units per cell: a width of 10
            // gives 9 × 1.25 = 11.25.
            var center = new System.Numerics.Vector2(
                origin.X + MultiArenaLayout.CellToLocal(room.X) + (room.Width - 1) * 1.25f,
                origin.Z + MultiArenaLayout.CellToLocal(room.Z) + (room.Depth - 1) * 1.25f);
            // Covers only the interior and skips the outer ring: a width of 10 gives 8 × 2.5 = 20,
            // matching the cells IsExcavatedCell carves.
            var size = new System.Numerics.Vector2((room.Width - 2) * 2.5f,
                (room.Depth - 2) * 2.5f);
            // The area and the shadow of room i share id 810000 + i.
            areas.Add(new BuildEnclosedAreaOcclusionSnapshot(
                810000 + i, ArenaIndex, center, size, 1f));
            shadows.Add(new BuildSunShadowBlockerSnapshot(
                810000 + i, ArenaIndex, center, size, 1f));
        }
        return new BuildEnvironmentSnapshot(snapshot.Structures, walls,
            areas, shadows, snapshot.BuiltWallSegments,
            snapshot.RemovedEnclosedAreas, snapshot.RoofRegions);
    }

    /// <summary>Rooms, as cell origins and sizes.</summary>
    public static readonly BlueprintRoom[] Rooms =
    {
        new(6, 36, 10, 10),
        new(18, 36, 10, 10),
        new(18, 49, 10, 10),
        new(31, 49, 10, 10),
        new(44, 36, 10, 10),
        new(18, 23, 10, 10),
        new(31, 23, 10, 10),
        new(31, 62, 10, 10),
        new(57, 36, 10, 10),
        new(57, 49, 10, 10),
    };

    /// <summary>Display names, indexed like Rooms.</summary>
    public static readonly string[] Names =
    {
        "Entrance", "Stores", "Barracks", "Pump Room", "Cistern",
        "Kitchen", "Infirmary", "Crypt", "Brood Hall", "Reliquary",
    };

    /// <summary>Carved corridor segments, each axis-aligned and three cells wide.</summary>
    private static readonly (int A, int B, int X2, int Z2)[] Corridors =
    {
        (10, 40, 22, 40),
        (22, 40, 22, 53), (22, 53, 35, 53), (35, 53, 48, 53), (48, 53, 48, 40),
        (22, 40, 22, 27), (22, 27, 35, 27), (35, 27, 48, 27), (48, 27, 48, 40),
        (35, 53, 35, 66),
        (48, 40, 61, 40), (61, 40, 61, 53), (61, 53, 74, 53), (74, 53, 74, 17),
        (74, 17, 10, 17), (10, 17, 10, 40),
    };

    /// <summary>Places the authored furnishing: doors on the interior
    /// partitions and a cover prop in each room.</summary>
    public static void Furnish(ArenaLayout layout)
    {
        // Door centers sit at half their 2.2 height. The 7.5 span equals three 2.5-unit cells,
        // matching the corridor width.
        foreach (var (cx, cz, horizontal) in new[]
        {
            (17, 40, false), (22, 48, true), (22, 33, true),
            (30, 53, false), (30, 27, false), (35, 61, true), (61, 48, true)
        })
            layout.Doors.Add(new DoorDefinition(
                new Vector3(MultiArenaLayout.CellToLocal(cx), 1.1f,
                    MultiArenaLayout.CellToLocal(cz)),
                horizontal ? new Vector3(7.5f, 2.2f, 1.0f) : new Vector3(1.0f, 2.2f, 7.5f),
                horizontal));

        foreach (var room in Rooms) // one cover prop per room
        {
            // Two cells in from the room origin puts the prop one cell inside the carved interior.
            // A y of 0.6 is half the prop height, so it rests on the floor.
            var qx = room.X + 2;
            var qz = room.Z + 2;
            layout.CoverProps.Add(new CoverProp(
                new Vector3(MultiArenaLayout.CellToLocal(qx), 0.6f, MultiArenaLayout.CellToLocal(qz)),
                new Vector3(2f, 1.2f, 2f)));
        }
    }

    /// <summary>True for cells covered by rooms or corridors.</summary>
    public static bool IsExcavatedCell(int x, int z)
    {
        // Strict bounds leave the room's outer ring of cells as rock.
        foreach (var room in Rooms)
            if (x > room.X && x < room.X + room.Width - 1
                && z > room.Z && z < room.Z + room.Depth - 1)
                return true;
        // Inclusive bounds widened by one cell make corridors three cells wide and extend them one
        // cell past each end.
        foreach (var (ax, az, bx, bz) in Corridors)
        {
            const int w = 1;
            if (x >= Math.Min(ax, bx) - w && x <= Math.Max(ax, bx) + w
                && z >= Math.Min(az, bz) - w && z <= Math.Max(az, bz) + w)
                return true;
        }
        return false;
    }

    /// <summary>Fills the arena with rock, carves the rooms and corridors,
    /// then drops rock cells surrounded entirely by rock.</summary>
    public static void Excavate(HashSet<(int X, int Z)> walls)
    {
        // The grid's outermost ring is never filled. Wall cells are stored centered on CenterCell, while
        // IsExcavatedCell takes uncentered cells.
        for (var x = 1; x < MultiArenaLayout.AuthoredGridCells - 1; x++)
        for (var z = 1; z < MultiArenaLayout.AuthoredGridCells - 1; z++)
            walls.Add((x - MultiArenaLayout.CenterCell, z - MultiArenaLayout.CenterCell));
        walls.RemoveWhere(cell => IsExcavatedCell(
            cell.X + MultiArenaLayout.CenterCell, cell.Z + MultiArenaLayout.CenterCell));
        // Orphans are collected first and removed afterward. A HashSet cannot change while it is
        // enumerated, and each test must see the full rock set.
        var orphans = new List<(int X, int Z)>();
        foreach (var cell in walls)
        {
            var enclosed = true;
            for (var dx = -1; dx <= 1 && enclosed; dx++)
            for (var dz = -1; dz <= 1; dz++)
                if (!walls.Contains((cell.X + dx, cell.Z + dz)))
                {
                    enclosed = false;
                    break;
                }
            if (enclosed) orphans.Add(cell);
        }
        foreach (var cell in orphans) walls.Remove(cell);
    }
}
