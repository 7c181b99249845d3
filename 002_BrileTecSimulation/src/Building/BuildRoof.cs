/*
 * Finds enclosed floor regions that can carry a roof, and merges built wall pieces into
 * rectangular wall segments. BuildRoofTopology.Analyze marks grid cells covered by built walls and
 * roofs, static arena walls and door frames as supports, then flood-fills the free cells. A region
 * that reaches the grid edge or touches no support is dropped, and in authored worlds the
 * remaining regions are also checked against blueprint rooms. BuiltWallMerger groups live wall
 * towers by arena, style tier and rounded height scale, splits each group's cells into rectangles,
 * and emits one snapshot per rectangle with a hashed id. The two classes share no state.
 */
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Building;

public static class BuildRoofTopology
{
    /// <summary>
    /// The four edge-sharing neighbour offsets used by the flood fill. Diagonals are not followed,
    /// so a region cannot leak between two supports that touch only at a corner.
    /// </summary>
    private static readonly (int Dx, int Dz)[] Steps =
    [
        (1, 0), (-1, 0), (0, 1), (0, -1)
    ];

    public static IReadOnlyList<BuildRoofRegion> Analyze(
        int arena,
        NavigationGrid grid,
        IEnumerable<TowerState> completedTowers,
        IReadOnlyList<WallSegment>? walls,
        IReadOnlyList<ArenaWallRole>? roles,
        IReadOnlyList<DoorDefinition>? doors,
        bool authoredWorld = false,
        float wallHeight = 5.5f)
    {
        // Maps each covered cell to every support over it. One cell can collect several supports,
        // for example a built wall placed across a door.
        var occupied = new Dictionary<RoofCell, List<RoofSupport>>();
        var origin = new Vector2(grid.OriginX, grid.OriginZ);
        // Outside authored fully-roofed arenas, the clamp leaves 1.989 unchanged, so a 5.5 wall
        // height gives a support height of about 10.94. Inside such arenas the factor is 1.2,
        // giving 6.6.
        var authoredFloorScale = authoredWorld && ArenaBlueprintCatalog.IsFullyRoofedArena(arena)
            ? 1.2f
            : Math.Clamp(1.9890001f, 0.25f, 3f);

        // Cells outside the grid are dropped silently. A cell's list is created on its first
        // support.
        void Add(int x, int z, RoofSupport support)
        {
            if (x < 0 || z < 0 || x >= grid.Width || z >= grid.Height)
                return;
            var cell = new RoofCell(x, z);
            if (!occupied.TryGetValue(cell, out var supports))
                occupied[cell] = supports = [];
            supports.Add(support);
        }

        foreach (var tower in completedTowers)
        {
            // Only living wall or roof pieces in this arena act as supports.
            if (!tower.IsAlive || tower.ArenaIndex != arena ||
                tower.BuildPieceKind is not (BuildPieceKind.Wall or BuildPieceKind.Roof))
                continue;

            var support = new RoofSupport(RoofSupportKind.BuiltWall, tower.TowerId,
                new Vector2(tower.Position.X, tower.Position.Z), wallHeight * authoredFloorScale);
            // A piece with no blocked-cell list is treated as covering only its anchor cell.
            if (tower.BlockedCells.Count == 0)
            {
                Add(tower.GridX, tower.GridZ, support);
                continue;
            }

            foreach (var (x, z) in tower.BlockedCells)
                Add(x, z, support);
        }

        if (walls is not null)
        {
            for (var i = 0; i < walls.Count; i++)
            {
                var wall = walls[i];
                // When the role list covers index i, only walls whose role is Static are used.
                if (roles is not null && i < roles.Count && roles[i] != ArenaWallRole.Static)
                    continue;
                var cells = grid.GetCellsOverlappingBox(wall.Center.X, wall.Center.Z, wall.Size.X, wall.Size.Z);
                // A wall with no role entry is skipped if any of its cells lies in the outer two
                // rings of the grid (index 0 or 1, or Width-2 and above).
                if ((roles is null || i >= roles.Count) &&
                    cells.Any(c => c.X <= 1 || c.Z <= 1 || c.X >= grid.Width - 2 || c.Z >= grid.Height - 2))
                    continue;
                var authoredScale = ArenaBlueprintCatalog.IsFullyRoofedArena(arena) && authoredWorld
                    ? 1.2f
                    : authoredFloorScale;
                // Support height is the bottom of the wall box plus its scaled height. For
                // example, with Center.Y 2, Size.Y 4 and scale 1.2 this gives 0 + 4.8 = 4.8.
                var support = new RoofSupport(RoofSupportKind.StaticWall, i,
                    new Vector2(wall.Center.X, wall.Center.Z), wall.Center.Y - wall.Size.Y * 0.5f + wall.Size.Y * authoredScale);
                foreach (var (x, z) in cells)
                    Add(x, z, support);
            }
        }

        if (doors is not null)
        {
            for (var i = 0; i < doors.Count; i++)
            {
                var door = doors[i];
                // Doors count regardless of role and use the same height as built walls.
                var support = new RoofSupport(RoofSupportKind.DoorFrame, i,
                    new Vector2(door.Center.X, door.Center.Z), wallHeight * authoredFloorScale);
                var cells = grid.GetCellsOverlappingBox(door.Center.X, door.Center.Z, door.Size.X, door.Size.Z);
                foreach (var (x, z) in cells)
                    Add(x, z, support);
            }
        }

        // visited holds free cells already given to a region. Occupied cells never enter it.
        var visited = new HashSet<RoofCell>();
        var result = new List<BuildRoofRegion>();
        for (var z = 0; z < grid.Height; z++)
        for (var x = 0; x < grid.Width; x++)
        {
            var origin0 = new RoofCell(x, z);
            // The scan is row-major, so each region is seeded from its cell with the lowest z and
            // then the lowest x. That seed also fixes the region id.
            if (occupied.ContainsKey(origin0) || !visited.Add(origin0))
                continue;

            var queue = new Queue<RoofCell>();
            queue.Enqueue(origin0);
            var floor = new List<RoofCell>();
            var supports = new HashSet<RoofSupport>();
            var openToRubble = false;

            // Breadth-first fill over free cells. Occupied neighbours add their supports to the
            // region but are not crossed.
            while (queue.TryDequeue(out var cell))
            {
                floor.Add(cell);
                foreach (var (dx, dz) in Steps)
                {
                    var next = new RoofCell(cell.X + dx, cell.Z + dz);
                    if (next.X < 0 || next.Z < 0 || next.X >= grid.Width || next.Z >= grid.Height)
                    {
                        // Touching the grid boundary means the region is not enclosed. The fill
                        // still continues so all of its cells are marked visited and are never
                        // seeded again.
                        openToRubble = true;
                        continue;
                    }

                    if (occupied.TryGetValue(next, out var found))
                    {
                        supports.UnionWith(found);
                        continue;
                    }

                    if (visited.Add(next))
                        queue.Enqueue(next);
                }
            }

            // Open regions and regions with no bordering support are discarded.
            if (openToRubble || floor.Count == 0 || supports.Count == 0)
                continue;

            var authoredRoofedArena = authoredWorld && ArenaBlueprintCatalog.IsFullyRoofedArena(arena);
            // For arena 8 in authored roofed mode, only cells that fall on excavated undercroft
            // cells are kept. The world offset from the grid centre is divided by 2.5 and shifted
            // by 40, so the centre maps to (40,40) and a point 5 units east maps to (42,40).
            if (authoredRoofedArena && arena == 8)
            {
                var centerX = grid.OriginX + grid.Width * grid.CellSize * 0.5f;
                var centerZ = grid.OriginZ + grid.Height * grid.CellSize * 0.5f;
                floor.RemoveAll(cell =>
                {
                    var world = grid.GridToWorld(cell.X, cell.Z);
                    return !UndercroftLayout.IsExcavatedCell(
                        (int)MathF.Round((world.X - centerX) / 2.5f) + 40,
                        (int)MathF.Round((world.Z - centerZ) / 2.5f) + 40);
                });
                if (floor.Count == 0)
                    continue;
            }

            // Non-authored worlds accept every enclosed, supported region, and so do authored
            // fully-roofed arenas. Other authored arenas must pass the blueprint test.
            if (!authoredWorld || authoredRoofedArena ||
                IsRoofedAuthoredOrBuilt(arena, grid, floor, supports))
            {
                // The id is (arena+1)*1,000,000 plus the seed's row-major index. For arena 2,
                // width 64 and seed (3,5) this gives 3,000,000 + 320 + 3 = 3,000,323. Ids stay
                // distinct within an arena while Width*Height is below 1,000,000.
                var id = ((arena + 1) * 1_000_000) + (origin0.Z * grid.Width) + origin0.X;
                result.Add(new BuildRoofRegion(id, arena, origin, grid.CellSize,
                    authoredRoofedArena, floor, supports));
            }
        }

        return result;
    }

    /// <summary>
    /// Tests each floor cell against the arena's blueprint rooms. A cell inside only open rooms
    /// rejects the region at once, even when a built wall supports it. Otherwise the region passes
    /// if every cell lies in some roofed room, or if any support is a built wall. A cell in no room
    /// fails the first condition.
    /// </summary>
    private static bool IsRoofedAuthoredOrBuilt(
        int arena,
        NavigationGrid grid,
        IReadOnlyList<RoofCell> floor,
        IReadOnlyCollection<RoofSupport> supports)
    {
        var centerX = grid.OriginX + grid.Width * grid.CellSize * 0.5f;
        var centerZ = grid.OriginZ + grid.Height * grid.CellSize * 0.5f;
        var rooms = ArenaBlueprintCatalog.Rooms(arena);
        var builtSupport = supports.Any(static support => support.Kind == RoofSupportKind.BuiltWall);
        var provides = true;
        foreach (var cell in floor)
        {
            var world = grid.GridToWorld(cell.X, cell.Z);
            var roofed = false;
            var open = false;
            for (var i = 0; i < rooms.Count; i++)
            {
                var room = rooms[i];
                var x0 = centerX + MultiArenaLayout.CellToLocal(room.X);
                var z0 = centerZ + MultiArenaLayout.CellToLocal(room.Z);
                // A room spans (Width-1)*2.5 units from its converted origin, so a width of 5
                // gives 10 units. The strict comparisons treat points exactly on a room's edge as
                // outside it.
                if (world.X <= x0 || world.X >= x0 + ((room.Width - 1) * 2.5f) ||
                    world.Z <= z0 || world.Z >= z0 + ((room.Depth - 1) * 2.5f))
                    continue;
                if (ArenaBlueprintCatalog.IsRoofedRoom(arena, i))
                    roofed = true;
                else
                    open = true;
            }

            if (open && !roofed) return false;
            provides &= roofed;
        }
        return provides || builtSupport;
    }
}

public static class BuiltWallMerger
{
    /// <summary>
    /// Style tiers correspond to build templates 4002, 4004 and 4005.
    /// </summary>
    public const byte WoodStyleTier = 0;
    public const byte StoneStyleTier = 1;
    public const byte StrengthenedStyleTier = 2;

    /// <summary>
    /// Any tier other than stone or strengthened falls back to template 4002.
    /// </summary>
    public static int StyleTierToTemplateId(byte styleTier) =>
        styleTier switch
        {
            StoneStyleTier => 4004,
            StrengthenedStyleTier => 4005,
            _ => 4002,
        };

    /// <summary>
    /// For an unrecognised template it still sets the wood tier but returns false, and Merge then
    /// skips that tower.
    /// </summary>
    public static bool TryResolveStyleTier(int buildTemplateId, out byte styleTier)
    {
        switch (buildTemplateId)
        {
            case 4002:
                styleTier = WoodStyleTier;
                return true;
            case 4004:
                styleTier = StoneStyleTier;
                return true;
            case 4005:
                styleTier = StrengthenedStyleTier;
                return true;
            default:
                styleTier = WoodStyleTier;
                return false;
        }
    }

    public static IReadOnlyList<BuiltWallSegmentSnapshot> Merge(
        IReadOnlyList<TowerState> completedTowers,
        Func<int, NavigationGrid?> gridResolver,
        int arenaCount,
        IReadOnlyList<BuildStructureEnvironmentSnapshot>? structureRecords)
    {
        ArgumentNullException.ThrowIfNull(completedTowers);
        ArgumentNullException.ThrowIfNull(gridResolver);

        // Height scale for each tower id. If records repeat a tower id, the last record wins.
        Dictionary<int, float>? heightScaleByTowerId = null;
        if (structureRecords is { Count: > 0 })
        {
            heightScaleByTowerId = new Dictionary<int, float>(structureRecords.Count);
            for (var i = 0; i < structureRecords.Count; i++)
                heightScaleByTowerId[structureRecords[i].TowerId] = structureRecords[i].HeightScale;
        }

        // The sorted key makes the output order deterministic. Because the rounded height scale is
        // part of the key, walls of different heights never share a rectangle.
        var groups = new SortedDictionary<(int ArenaIndex, byte StyleTier, int HeightScaleKey), StyleGroup>();
        for (var i = 0; i < completedTowers.Count; i++)
        {
            var tower = completedTowers[i];
            if (!tower.IsAlive ||
                tower.BuildPieceKind != BuildPieceKind.Wall ||
                !TryResolveStyleTier(tower.BuildTemplateId, out var styleTier))
            {
                continue;
            }

            var key = (tower.ArenaIndex, styleTier, ResolveHeightScaleKey(tower, heightScaleByTowerId));
            if (!groups.TryGetValue(key, out var group))
            {
                group = new StyleGroup();
                groups[key] = group;
            }

            // As in roof analysis, a wall with no blocked cells covers only its anchor cell.
            if (tower.BlockedCells.Count == 0)
            {
                group.AddCell(tower.GridX, tower.GridZ, tower.TowerId);
                continue;
            }

            for (var c = 0; c < tower.BlockedCells.Count; c++)
            {
                var (blockedX, blockedZ) = tower.BlockedCells[c];
                group.AddCell(blockedX, blockedZ, tower.TowerId);
            }
        }

        if (groups.Count == 0)
            return Array.Empty<BuiltWallSegmentSnapshot>();

        var result = new List<BuiltWallSegmentSnapshot>();
        foreach (var ((arenaIndex, styleTier, _), group) in groups)
        {
            // Arenas outside [0, max(1, arenaCount)) are skipped, so an arenaCount of 0 still
            // permits arena 0.
            if (arenaIndex < 0 || arenaIndex >= Math.Max(1, arenaCount))
                continue;

            var grid = gridResolver(arenaIndex);
            if (grid is null)
                continue;

            var rectangles = BuildEnvironmentAnalyzer.DecomposeCellsIntoRectangles(group.Cells);
            for (var rectIdx = 0; rectIdx < rectangles.Count; rectIdx++)
            {
                var rect = rectangles[rectIdx];
                // A rectangle takes the largest height scale among its cells' towers.
                var rectHeightScale = ResolveRectangleHeightScale(
                    group,
                    heightScaleByTowerId,
                    rect.MinX,
                    rect.MinZ,
                    rect.MaxX,
                    rect.MaxZ);
                // GridToWorld gives positions for the corner cells, and the centre is their
                // midpoint. The size counts whole cells, so MinX 2, MaxX 4 and CellSize 2 give a
                // width of 6.
                var (minWorldX, minWorldZ) = grid.GridToWorld(rect.MinX, rect.MinZ);
                var (maxWorldX, maxWorldZ) = grid.GridToWorld(rect.MaxX, rect.MaxZ);
                var center = new Vector2((minWorldX + maxWorldX) * 0.5f, (minWorldZ + maxWorldZ) * 0.5f);
                var size = new Vector2((rect.MaxX - rect.MinX + 1) * grid.CellSize, (rect.MaxZ - rect.MinZ + 1) * grid.CellSize);
                // The id depends only on arena, tier and bounds, not on the height scale.
                var segmentId = ComputeSegmentId(arenaIndex, styleTier, rect.MinX, rect.MinZ, rect.MaxX, rect.MaxZ);
                result.Add(new BuiltWallSegmentSnapshot(arenaIndex, segmentId, center, size, styleTier, rectHeightScale));
            }
        }

        return result;
    }

    /// <summary>
    /// Scales are floored at 0.85, so a missing value or 0.5 both give key 850, while 1.2 gives
    /// 1200.
    /// </summary>
    private static int ResolveHeightScaleKey(
        TowerState tower,
        Dictionary<int, float>? heightScaleByTowerId)
    {
        var heightScale = 0.85f;
        if (heightScaleByTowerId is not null &&
            heightScaleByTowerId.TryGetValue(tower.TowerId, out var mapScale) &&
            mapScale > heightScale)
        {
            heightScale = mapScale;
        }

        return (int)MathF.Round(heightScale * 1_000f);
    }

    /// <summary>
    /// Returns the largest scale above 0.85 among the towers owning the rectangle's cells. It
    /// returns 0.85 when there is no map or no larger value.
    /// </summary>
    private static float ResolveRectangleHeightScale(
        StyleGroup group,
        Dictionary<int, float>? heightScaleByTowerId,
        int minX,
        int minZ,
        int maxX,
        int maxZ)
    {
        var heightScale = 0.85f;
        if (heightScaleByTowerId is null)
            return heightScale;

        for (var x = minX; x <= maxX; x++)
        for (var z = minZ; z <= maxZ; z++)
        {
            if (!group.TowerIdByCell.TryGetValue((x, z), out var towerId) ||
                !heightScaleByTowerId.TryGetValue(towerId, out var cellScale) ||
                cellScale <= heightScale)
            {
                continue;
            }

            heightScale = cellScale;
        }

        return heightScale;
    }

    /// <summary>
    /// A 17/31 polynomial hash that wraps silently inside unchecked. The mask clears the sign bit,
    /// so the id is never negative, but different rectangles can still produce the same id.
    /// </summary>
    private static int ComputeSegmentId(int arenaIndex, byte styleTier, int minX, int minZ, int maxX, int maxZ)
    {
        unchecked
        {
            var hash = 17;
            hash = (hash * 31) + arenaIndex;
            hash = (hash * 31) + styleTier;
            hash = (hash * 31) + minX;
            hash = (hash * 31) + minZ;
            hash = (hash * 31) + maxX;
            hash = (hash * 31) + maxZ;
            return hash & 0x7fffffff;
        }
    }

    /// <summary>
    /// Gathers the cells of one merge group. The first tower to claim a cell keeps it, and later
    /// claims are ignored, so Cells never holds duplicates.
    /// </summary>
    private sealed class StyleGroup
    {
        public List<(int X, int Z)> Cells { get; } = [];
        public Dictionary<(int X, int Z), int> TowerIdByCell { get; } = [];

        public void AddCell(int x, int z, int towerId)
        {
            var key = (x, z);
            if (!TowerIdByCell.TryAdd(key, towerId))
                return;

            Cells.Add(key);
        }
    }
}
