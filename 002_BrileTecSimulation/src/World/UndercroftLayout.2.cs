/*
 * Defines the cave arena at world index 8 from one shared table of ten rooms. Excavate turns that
 * table into a set of stone cells, and Furnish adds doors and a cover prop per room to an arena
 * layout. ApplyRoomEnclosures rewrites an environment snapshot to register the cave's border walls
 * and room interiors. A room's position in Rooms also sets its name and enclosure id.
 */
using System.Numerics;
using BrileTec.Simulation.Building;
using MathVector3 = Stride.Core.Mathematics.Vector3;

namespace BrileTec.Simulation.World;

/// <summary>
/// The Undercroft: an 80×80-cell cave arena of ten rooms joined by three-cell-wide corridors,
/// with doors between rooms and one cover prop per room.
/// </summary>
public static class UndercroftLayout
{
    private const int CaveIndex = 8;
    private const int CaveCells = 80;
    /// <summary>
    /// Cave cells 0..79 are shifted by this to -40..39 before they enter the wall set.
    /// </summary>
    private const int HalfCaveCells = 40;
    private const int BorderCells = 1;
    private const float CaveQuarterLocal = 1.25f;
    private const float CaveSideLocal = 2.5f;
    /// <summary>
    /// Room r gets id EnclosureIdBase + r, so the ten rooms use 810000 to 810009. Each room's
    /// occluder and sun-shadow blocker share its id.
    /// </summary>
    private const int EnclosureIdBase = 810000;
    private const float CoverHeight = 1.2f;

    /// <summary>
    /// Every room is 10 by 10 cells. Start cells step by 12 or 13 (6, 18, 31, 44, 57), which leaves
    /// 2 or 3 cells between neighbouring rooms.
    /// </summary>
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
        new(57, 49, 10, 10)
    };

    /// <summary>Cave names, indexed the same as the rooms above.</summary>
    public static readonly string[] Names =
    {
        "Entrance", "Stores", "Barracks", "Pump Room",
        "Cistern", "Kitchen", "Infirmary", "Crypt",
        "Brood Hall", "Reliquary"
    };

    /// <summary>
    /// Rebuilds the cave arena's environment entries: its border walls become closed-enclosure
    /// static walls, and every room gets an enclosed-area occluder and a sun-shadow blocker.
    /// </summary>
    public static BuildEnvironmentSnapshot ApplyRoomEnclosures(BuildEnvironmentSnapshot snapshot,
        MultiArenaLayout world)
    {
        // All existing cave entries are dropped from the three lists first, so repeated calls
        // don't pile up duplicates. Other arenas' entries pass through unchanged.
        var walls = snapshot.StaticWalls.Where(w => w.ArenaIndex != CaveIndex).ToList();
        var occluders = snapshot.EnclosedAreaOcclusions.Where(a => a.ArenaIndex != CaveIndex)
            .ToList();
        var suns = snapshot.SunShadowBlockers.Where(a => a.ArenaIndex != CaveIndex).ToList();

        var cave = world.Arenas[CaveIndex];
        for (var i = 0; i < cave.Walls.Count; i++)
        {
            // WallRoles must line up index for index with Walls, because i is stored as the wall's
            // position in cave.Walls.
            if (cave.WallRoles[i] != ArenaWallRole.Border)
            {
                continue;
            }

            walls.Add(new StaticWallEnvironmentSnapshot(CaveIndex, i,
                BuildStructureEnvironmentKind.ClosedEnclosure));
        }

        var origin = world.ArenaCenters[CaveIndex];
        for (var r = 0; r < Rooms.Length; r++)
        {
            var rm = Rooms[r];
            // The centre offsets the room's first cell by (Width - 1) * 1.25, which is 11.25 for a
            // 10-wide room. The size spans Width - 2 cells at 2.5 each, which is 20, the eight
            // interior cells Excavate clears.
            var centre = new Vector2(
                origin.X + MultiArenaLayout.CellToLocal(rm.X) + ((rm.Width - 1) * CaveQuarterLocal),
                origin.Z + MultiArenaLayout.CellToLocal(rm.Z) + ((rm.Depth - 1) * CaveQuarterLocal));
            var size = new Vector2((rm.Width - 2) * CaveSideLocal, (rm.Depth - 2) * CaveSideLocal);
            occluders.Add(new BuildEnclosedAreaOcclusionSnapshot(EnclosureIdBase + r,
                CaveIndex, centre, size, 1f));
            suns.Add(new BuildSunShadowBlockerSnapshot(EnclosureIdBase + r,
                CaveIndex, centre, size, 1f));
        }

        return new BuildEnvironmentSnapshot(snapshot.Structures, walls, occluders, suns,
            snapshot.BuiltWallSegments, snapshot.RemovedEnclosedAreas);
    }

    /// <summary>Adds the doors between rooms and one cover prop in each room.</summary>
    public static void Furnish(ArenaLayout layout)
    {
        // The door's centre sits 1.1 up and its height is 2.2, so its base is at 0. ns picks a 7.5
        // span along X; otherwise the span runs along Z.
        void Door(int cx, int cz, bool ns) =>
            layout.Doors.Add(new DoorDefinition(
                new MathVector3(MultiArenaLayout.CellToLocal(cx), 1.1f, MultiArenaLayout.CellToLocal(cz)),
                ns ? new MathVector3(7.5f, 2.2f, 1f) : new MathVector3(1f, 2.2f, 7.5f), ns));
        Door(17, 40, false);
        Door(22, 48, true);
        Door(22, 33, true);
        Door(30, 53, false);
        Door(30, 27, false);
        Door(35, 61, true);
        Door(61, 48, true);
        foreach (var rm in Rooms)
        {
            // The prop is placed at cell (X + 2, Z + 2) of the room and raised by half its height,
            // so it rests on 0.
            layout.CoverProps.Add(new CoverProp(
                new MathVector3(MultiArenaLayout.CellToLocal(rm.X + 2),
                    CoverHeight / 2f,
                    MultiArenaLayout.CellToLocal(rm.Z + 2)),
                new MathVector3(2f, CoverHeight, 2f)));
        }
    }

    /// <summary>
    /// Carves the floor plan: fills the interior with stone, clears the rooms and the
    /// three-cell-wide corridors, then drops stone cells that touch no open cell.
    /// </summary>
    public static void Excavate(HashSet<(int X, int Z)> walls)
    {
        void Corridor(int ax, int az, int bx, int bz)
        {
            // Clears an inclusive box widened by one cell on every side, which makes straight runs
            // three cells wide. Example: Corridor(10, 40, 22, 40) clears x 9..23 and z 39..41.
            // Removing cells that are already open has no effect.
            for (var x = Math.Min(ax, bx) - 1; x <= Math.Max(ax, bx) + 1; x++)
            for (var z = Math.Min(az, bz) - 1; z <= Math.Max(az, bz) + 1; z++)
            {
                walls.Remove((x - HalfCaveCells, z - HalfCaveCells));
            }
        }
        // Fills cells 1..78 on both axes with stone and leaves the outer ring of the 80 by 80 grid
        // out of the set.
        for (var x = BorderCells; x < CaveCells - BorderCells; x++)
        for (var z = BorderCells; z < CaveCells - BorderCells; z++)
        {
            walls.Add((x - HalfCaveCells, z - HalfCaveCells));
        }
        foreach (var rm in Rooms)
        {
            // Only a room's interior is cleared; its outer ring of cells stays stone unless a
            // corridor cuts through it.
            for (var x = rm.X + 1; x < rm.X + rm.Width - 1; x++)
            for (var z = rm.Z + 1; z < rm.Z + rm.Depth - 1; z++)
            {
                walls.Remove((x - HalfCaveCells, z - HalfCaveCells));
            }
        }

        // Consecutive corridors share endpoints, so the runs join without gaps. The last four form
        // an outer ring from (74, 53) round to (10, 40).
        Corridor(10, 40, 22, 40);
        Corridor(22, 40, 22, 53);
        Corridor(22, 53, 35, 53);
        Corridor(35, 53, 48, 53);
        Corridor(48, 53, 48, 40);
        Corridor(22, 40, 22, 27);
        Corridor(22, 27, 35, 27);
        Corridor(35, 27, 48, 27);
        Corridor(48, 27, 48, 40);
        Corridor(35, 53, 35, 66);
        Corridor(48, 40, 61, 40);
        Corridor(61, 40, 61, 53);
        Corridor(61, 53, 74, 53);
        Corridor(74, 53, 74, 17);
        Corridor(74, 17, 10, 17);
        Corridor(10, 17, 10, 40);

        // Removal is put off to a list because a HashSet cannot change while it is being
        // enumerated. This also keeps the pass from cascading, since each cell is judged against
        // the set before any removal.
        var remove = new List<(int X, int Z)>();
        foreach (var wall in walls)
        {
            var reachesFloor = false;
            // A cell survives if any of its eight neighbours is missing from the set, and cells
            // outside the filled area count as missing. The break ends the dz loop, and the loop
            // condition then ends the dx loop.
            for (var dx = -1; dx <= 1 && !reachesFloor; dx++)
            for (var dz = -1; dz <= 1; dz++)
            {
                if (!walls.Contains((wall.X + dx, wall.Z + dz)))
                {
                    reachesFloor = true;
                    break;
                }
            }
            if (!reachesFloor)
            {
                remove.Add(wall);
            }
        }
        foreach (var wall in remove)
        {
            walls.Remove(wall);
        }
    }
}
