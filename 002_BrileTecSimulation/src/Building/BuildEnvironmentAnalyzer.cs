using BrileTec.Shared.GameData;
using BrileTec.Simulation.World;
using System.Numerics;

namespace BrileTec.Simulation.Building;

/// <summary>
/// Finds the areas that built walls, built doors, ordinary static walls and authored doors close
/// in, per arena, on the arena's navigation grid. Each closed area gets an occlusion box and one
/// sun-shadow blocker per rectangle of its floor; every wall or structure that borders one is
/// reported as a closed enclosure seen from above (Ceiling line of sight). Walls that close
/// nothing are left out, which reads as Kind None.
/// </summary>
public static class BuildEnvironmentAnalyzer
{
    private static readonly (int X, int Z)[] Steps = { (1, 0), (-1, 0), (0, 1), (0, -1) };

    public static BuildEnvironmentSnapshot Analyze(
        IReadOnlyList<TowerState> towers,
        Func<int, NavigationGrid?> gridResolver,
        Func<int, IReadOnlyList<WallSegment>?> staticWallResolver,
        int arenaCount,
        Func<int, IReadOnlyList<ArenaWallRole>?> wallRoleResolver,
        Func<int, IReadOnlyList<DoorDefinition>?> doorResolver)
    {
        var structures = new List<BuildStructureEnvironmentSnapshot>();
        var staticWalls = new List<StaticWallEnvironmentSnapshot>();
        var occlusions = new List<BuildEnclosedAreaOcclusionSnapshot>();
        var blockers = new List<BuildSunShadowBlockerSnapshot>();

        for (int arena = 0; arena < Math.Max(1, arenaCount); arena++)
        {
            var grid = gridResolver(arena);
            if (grid == null)
                continue;

            // Cell -> owners: tower ids (positive) and static wall indices (as ~index).
            var boundary = new Dictionary<(int X, int Z), List<int>>();
            void Add(int x, int z, int owner)
            {
                if (x < 0 || z < 0 || x >= grid.Width || z >= grid.Height)
                    return;
                if (!boundary.TryGetValue((x, z), out var owners))
                    boundary[(x, z)] = owners = new List<int>();
                owners.Add(owner);
            }

            var enclosingTowers = new Dictionary<int, TowerState>();
            foreach (var tower in towers)
            {
                if (!tower.IsAlive || tower.ArenaIndex != arena ||
                    tower.BuildPieceKind is not (BuildPieceKind.Wall or BuildPieceKind.Door))
                    continue;
                enclosingTowers[tower.TowerId] = tower;
                if (tower.BlockedCells.Count == 0)
                    Add(tower.GridX, tower.GridZ, tower.TowerId);
                foreach (var (x, z) in tower.BlockedCells)
                    Add(x, z, tower.TowerId);
            }

            var walls = staticWallResolver(arena);
            var roles = wallRoleResolver(arena);
            if (walls != null)
            {
                for (int i = 0; i < walls.Count; i++)
                {
                    // Boundary and perimeter walls enclose the whole arena, not a room.
                    if (roles != null && i < roles.Count && roles[i] != ArenaWallRole.Structural)
                        continue;
                    var wall = walls[i];
                    foreach (var (x, z) in grid.GetCellsOverlappingBox(wall.Center.X, wall.Center.Z, wall.Size.X, wall.Size.Z))
                        Add(x, z, ~i);
                }
            }

            var doors = doorResolver(arena);
            if (doors != null)
            {
                foreach (var door in doors)
                    foreach (var (x, z) in grid.GetCellsOverlappingBox(door.Center.X, door.Center.Z, door.Size.X, door.Size.Z))
                        Add(x, z, int.MinValue);
            }

            if (boundary.Count == 0)
                continue;

            var enclosingOwners = new HashSet<int>();
            var visited = new HashSet<(int X, int Z)>();
            for (int z = 0; z < grid.Height; z++)
            {
                for (int x = 0; x < grid.Width; x++)
                {
                    var seed = (x, z);
                    if (boundary.ContainsKey(seed) || !visited.Add(seed))
                        continue;

                    var floor = new List<(int X, int Z)>();
                    var owners = new HashSet<int>();
                    bool open = false;
                    var queue = new Queue<(int X, int Z)>();
                    queue.Enqueue(seed);
                    while (queue.TryDequeue(out var cell))
                    {
                        floor.Add(cell);
                        foreach (var (dx, dz) in Steps)
                        {
                            var next = (cell.X + dx, cell.Z + dz);
                            if (next.Item1 < 0 || next.Item2 < 0 || next.Item1 >= grid.Width || next.Item2 >= grid.Height)
                            {
                                // Reaching the grid edge means the area lies open to the arena.
                                open = true;
                                continue;
                            }
                            if (boundary.TryGetValue(next, out var nextOwners))
                                owners.UnionWith(nextOwners);
                            else if (visited.Add(next))
                                queue.Enqueue(next);
                        }
                    }
                    if (open)
                        continue;

                    // Same id scheme as the roof regions: unique per arena while the grid has
                    // fewer than a million cells.
                    int areaId = (arena + 1) * 1_000_000 + z * grid.Width + x;
                    int minX = floor.Min(c => c.X), maxX = floor.Max(c => c.X);
                    int minZ = floor.Min(c => c.Z), maxZ = floor.Max(c => c.Z);
                    var (center, size) = ToWorldBox(grid, minX, minZ, maxX, maxZ);
                    occlusions.Add(new BuildEnclosedAreaOcclusionSnapshot(areaId, arena, center, size, 1f));
                    foreach (var rect in DecomposeCellsIntoRectangles(floor))
                    {
                        var (spanCenter, spanSize) = ToWorldBox(grid, rect.MinX, rect.MinZ, rect.MaxX, rect.MaxZ);
                        blockers.Add(new BuildSunShadowBlockerSnapshot(areaId, arena, spanCenter, spanSize, 1f));
                    }
                    enclosingOwners.UnionWith(owners);
                }
            }

            foreach (var tower in enclosingTowers.Values.OrderBy(t => t.TowerId))
            {
                if (enclosingOwners.Contains(tower.TowerId))
                    structures.Add(new BuildStructureEnvironmentSnapshot(tower.TowerId, BuildStructureEnvironmentKind.ClosedEnclosure,
                        tower.BuildPieceKind == BuildPieceKind.Door, 1f, BuildEnvironmentLosMode.Ceiling));
            }
            for (int i = 0; walls != null && i < walls.Count; i++)
            {
                if (enclosingOwners.Contains(~i))
                    staticWalls.Add(new StaticWallEnvironmentSnapshot(arena, i, BuildStructureEnvironmentKind.ClosedEnclosure,
                        false, 1f, BuildEnvironmentLosMode.Ceiling));
            }
        }

        return structures.Count == 0 && staticWalls.Count == 0 && occlusions.Count == 0
            ? BuildEnvironmentSnapshot.Empty
            : new BuildEnvironmentSnapshot(structures, staticWalls, occlusions, blockers);
    }

    /// <summary>
    /// Covers the cells with as few axis-aligned rectangles as a greedy scan finds: from the
    /// lowest free cell (by Z, then X) a run is grown along X, then grown along Z while every cell
    /// of the next row's run is present. Bounds are inclusive cell indices; the order is fixed by
    /// the cells, not by their order in the list.
    /// </summary>
    public static IReadOnlyList<(int MinX, int MinZ, int MaxX, int MaxZ)> DecomposeCellsIntoRectangles(
        IReadOnlyList<(int X, int Z)> cells)
    {
        var remaining = new HashSet<(int X, int Z)>(cells);
        var ordered = remaining.OrderBy(c => c.Z).ThenBy(c => c.X).ToArray();
        var rectangles = new List<(int MinX, int MinZ, int MaxX, int MaxZ)>();
        foreach (var start in ordered)
        {
            if (!remaining.Contains(start))
                continue;
            int maxX = start.X;
            while (remaining.Contains((maxX + 1, start.Z)))
                maxX++;
            int maxZ = start.Z;
            while (true)
            {
                bool fullRow = true;
                for (int x = start.X; x <= maxX && fullRow; x++)
                    fullRow = remaining.Contains((x, maxZ + 1));
                if (!fullRow)
                    break;
                maxZ++;
            }
            for (int z = start.Z; z <= maxZ; z++)
                for (int x = start.X; x <= maxX; x++)
                    remaining.Remove((x, z));
            rectangles.Add((start.X, start.Z, maxX, maxZ));
        }
        return rectangles;
    }

    private static (Vector2 Center, Vector2 Size) ToWorldBox(NavigationGrid grid, int minX, int minZ, int maxX, int maxZ)
    {
        var (minWorldX, minWorldZ) = grid.GridToWorld(minX, minZ);
        var (maxWorldX, maxWorldZ) = grid.GridToWorld(maxX, maxZ);
        return (new Vector2((minWorldX + maxWorldX) * 0.5f, (minWorldZ + maxWorldZ) * 0.5f),
            new Vector2((maxX - minX + 1) * grid.CellSize, (maxZ - minZ + 1) * grid.CellSize));
    }
}
