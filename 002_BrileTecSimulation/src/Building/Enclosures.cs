/*
 * Finds enclosed, roofable floor areas in an arena's navigation grid and provides integer
 * durability rules for structures. Analyze first marks every grid cell covered by a completed wall
 * piece, a structural static wall or a door frame, with each cell keeping the supports that cover
 * it. It then flood-fills the free cells in row order; each connected area that never steps off
 * the grid and borders at least one support becomes a BuildRoofRegion, with authored worlds
 * filtered further against blueprint rooms. BuildRoofRegion sorts and deduplicates its cells and
 * supports, hashes them into a fingerprint and answers membership queries.
 */
using BrileTec.Shared.GameData;
using BrileTec.Simulation.World;
using System.Numerics;

namespace BrileTec.Simulation.Building;

public readonly record struct RoofCell(int X, int Z);

public enum RoofSupportKind : byte
{
    StaticWall,
    BuiltWall,
    DoorFrame
}

/// <summary>
/// Id is the tower id for a built wall and the list index for a static wall or door. Equality
/// covers all four fields, so one support added from many cells collapses to one entry in a set.
/// </summary>
public readonly record struct RoofSupport(RoofSupportKind Kind, int Id,
    Vector2 Center, float TopY);

public sealed class BuildRoofRegion
{
    /// <summary>
    /// Same cells as Cells, kept as a set so the membership queries do not scan the list.
    /// </summary>
    private readonly HashSet<RoofCell> _cells;

    public int RegionId { get; }
    public int ArenaIndex { get; }
    public Vector2 Origin { get; }
    public float CellSize { get; }
    public bool Underground { get; }
    public IReadOnlyList<RoofCell> Cells { get; }
    public IReadOnlyList<RoofSupport> Supports { get; }
    public ulong Fingerprint { get; }

    public BuildRoofRegion(int regionId, int arenaIndex, Vector2 origin,
        float cellSize, bool underground, IEnumerable<RoofCell> cells,
        IEnumerable<RoofSupport> supports)
    {
        // Contains divides by CellSize, so a zero, negative or non-finite size, or a non-finite
        // origin, is rejected here.
        if (!float.IsFinite(cellSize) || cellSize <= 0f ||
            !float.IsFinite(origin.X) || !float.IsFinite(origin.Y))
        {
            throw new ArgumentException("Invalid roof lattice.");
        }
        RegionId = regionId;
        ArenaIndex = arenaIndex;
        Origin = origin;
        CellSize = cellSize;
        Underground = underground;
        // Z then X gives row-major order, so the same cell set in any input order yields the same
        // list and the same fingerprint.
        Cells = Array.AsReadOnly(cells.Distinct()
            .OrderBy(c => c.Z)
            .ThenBy(c => c.X)
            .ToArray());
        _cells = new HashSet<RoofCell>(Cells);
        // Enum order puts static walls first, then built walls, then door frames, each sorted by
        // Id.
        Supports = Array.AsReadOnly(supports.Distinct()
            .OrderBy(s => s.Kind)
            .ThenBy(s => s.Id)
            .ToArray());
        // 64-bit FNV-1a offset basis; every field below is folded into the hash in a fixed order.
        ulong hash = 14695981039346656037UL;
        void AddInt(int value) => hash = Shared.Hashing.Fnv1a.AddInt32(hash, value);
        void AddFloat(float value) => hash = Shared.Hashing.Fnv1a.AddSingle(hash, value);
        AddInt(regionId);
        AddInt(arenaIndex);
        AddFloat(origin.X);
        AddFloat(origin.Y);
        AddFloat(cellSize);
        AddInt(underground ? 1 : 0);
        // Each count is hashed before its items, which marks where the cell list ends and the
        // support list begins.
        AddInt(Cells.Count);
        foreach (var cell in Cells)
        {
            AddInt(cell.X);
            AddInt(cell.Z);
        }
        AddInt(Supports.Count);
        foreach (var support in Supports)
        {
            AddInt((byte)support.Kind);
            AddInt(support.Id);
            AddFloat(support.Center.X);
            AddFloat(support.Center.Y);
            AddFloat(support.TopY);
        }
        // A zero hash is mapped to 1, so Fingerprint is never 0.
        Fingerprint = hash == 0UL ? 1UL : hash;
    }

    /// <summary>
    /// Origin.Y holds the Z origin. Floor rather than truncation sends negative offsets to negative
    /// cells: with origin 0 and size 2, x = -0.5 gives cell -1 and x = 3.9 gives cell 1.
    /// </summary>
    public bool Contains(float x, float z) => _cells.Contains(new RoofCell(
        (int)MathF.Floor((x - Origin.X) / CellSize),
        (int)MathF.Floor((z - Origin.Y) / CellSize)));

    /// <summary>
    /// Takes lattice coordinates directly, with no world conversion.
    /// </summary>
    public bool HasCell(int x, int z) => _cells.Contains(new RoofCell(x, z));
}

public static class BuildRoofTopology
{
    /// <summary>
    /// Only the four orthogonal neighbours are followed, so occupied cells that touch only at
    /// corners still close an area off.
    /// </summary>
    private static readonly (int X, int Z)[] Steps =
    {
        (1, 0), (-1, 0), (0, 1), (0, -1)
    };

    /// <summary>
    /// Returns regions ordered by the row-major position of the cell that seeded each flood fill.
    /// </summary>
    public static IReadOnlyList<BuildRoofRegion> Analyze(int arena,
        NavigationGrid grid, IEnumerable<TowerState> completedTowers,
        IReadOnlyList<WallSegment> walls, IReadOnlyList<ArenaWallRole> roles,
        IReadOnlyList<DoorDefinition> doors, bool authoredWorld = false,
        float wallHeight = 5.5f)
    {
        // Any key in this map blocks the flood fill; its list holds the supports occupying that
        // cell.
        var occupied = new Dictionary<RoofCell, List<RoofSupport>>();
        var origin = new Vector2(grid.OriginX, grid.OriginZ);
        // The clamp leaves 1.989 unchanged, so the scale is 1.2 in a fully roofed authored arena
        // and 1.989 otherwise. With the default wallHeight 5.5, built walls and doors top out at
        // 6.6 or 10.9395.
        float sourceHeight = authoredWorld &&
            ArenaBlueprintCatalog.IsFullyRoofedArena(arena)
            ? 1.2f
            : Math.Clamp(1.989f, 0.25f, 3f);

        void Add(int x, int z, RoofSupport support)
        {
            // Cells outside the grid are dropped without error.
            if (x < 0 || z < 0 || x >= grid.Width || z >= grid.Height)
            {
                return;
            }
            var key = new RoofCell(x, z);
            if (!occupied.TryGetValue(key, out var values))
            {
                occupied[key] = values = new List<RoofSupport>();
            }
            values.Add(support);
        }

        foreach (var tower in completedTowers)
        {
            // Only alive wall pieces in this arena can hold up a roof.
            if (!tower.IsAlive || tower.ArenaIndex != arena ||
                tower.BuildPieceKind is not BuildPieceKind.Wall)
            {
                continue;
            }
            var support = new RoofSupport(RoofSupportKind.BuiltWall,
                tower.TowerId, new Vector2(tower.Position.X, tower.Position.Z),
                wallHeight * sourceHeight);
            // A piece with no blocked cells falls back to its anchor cell.
            if (tower.BlockedCells.Count == 0)
            {
                Add(tower.GridX, tower.GridZ, support);
                continue;
            }
            foreach (var (x, z) in tower.BlockedCells)
            {
                Add(x, z, support);
            }
        }

        if (walls is not null)
        {
            for (int i = 0; i < walls.Count; i++)
            {
                // A wall with a known role counts only when Structural; walls past the end of
                // roles, or all walls when roles is null, are kept and face the border test below.
                if (roles is not null && i < roles.Count &&
                    roles[i] != ArenaWallRole.Structural)
                {
                    continue;
                }
                var wall = walls[i];
                var cells = grid.GetCellsOverlappingBox(
                    wall.Center.X, wall.Center.Z, wall.Size.X, wall.Size.Z,
                    0f);
                if ((roles is null || i >= roles.Count) &&
                    cells.Any(c => c.X <= 1 || c.Z <= 1 ||
                        c.X >= grid.Width - 2 ||
                        c.Z >= grid.Height - 2))
                {
                    // Walls without a role that reach the grid's outer
                    // border do not support a roof.
                    continue;
                }
                // The top is the wall's base plus its scaled height: Center.Y 2 and Size.Y 4 give
                // bottom 0 and, at scale 1.989, top 7.956. Built walls and doors use wallHeight
                // with no base offset.
                float bottom = wall.Center.Y - wall.Size.Y * 0.5f;
                float top = bottom + wall.Size.Y * sourceHeight;
                var support = new RoofSupport(RoofSupportKind.StaticWall, i,
                    new Vector2(wall.Center.X, wall.Center.Z), top);
                foreach (var (x, z) in cells)
                {
                    Add(x, z, support);
                }
            }
        }

        // Every door becomes a support; doors have no role filter.
        if (doors is not null)
        {
            for (int i = 0; i < doors.Count; i++)
            {
                var door = doors[i];
                var support = new RoofSupport(RoofSupportKind.DoorFrame, i,
                    new Vector2(door.Center.X, door.Center.Z),
                    wallHeight * sourceHeight);
                foreach (var (x, z) in grid.GetCellsOverlappingBox(
                    door.Center.X, door.Center.Z, door.Size.X, door.Size.Z,
                    0f))
                {
                    Add(x, z, support);
                }
            }
        }

        var visited = new HashSet<RoofCell>();
        var regions = new List<BuildRoofRegion>();
        for (int z = 0; z < grid.Height; z++)
        {
            for (int x = 0; x < grid.Width; x++)
            {
                var seed = new RoofCell(x, z);
                // Occupied cells never seed a fill, and visited.Add both marks a seed and skips
                // cells already taken by an earlier fill.
                if (occupied.ContainsKey(seed) || !visited.Add(seed))
                {
                    continue;
                }
                var queue = new Queue<RoofCell>();
                queue.Enqueue(seed);
                var floor = new List<RoofCell>();
                var supports = new HashSet<RoofSupport>();
                bool openRoof = false;
                while (queue.TryDequeue(out var cell))
                {
                    floor.Add(cell);
                    foreach (var (stepX, stepZ) in Steps)
                    {
                        var next = new RoofCell(cell.X + stepX, cell.Z + stepZ);
                        // Reaching past the edge marks the area open, but the fill continues so
                        // every cell in it is visited and never reseeds a later region.
                        if (next.X < 0 || next.Z < 0 || next.X >= grid.Width ||
                            next.Z >= grid.Height)
                        {
                            openRoof = true;
                            continue;
                        }
                        // Occupied neighbours give their supports but are not entered, so walls
                        // bound the region and are not part of its floor.
                        if (occupied.TryGetValue(next, out var nextSupports))
                        {
                            supports.UnionWith(nextSupports);
                        }
                        else if (visited.Add(next))
                        {
                            queue.Enqueue(next);
                        }
                    }
                }
                // Open areas and areas touching no support produce no region.
                if (openRoof || floor.Count == 0 || supports.Count == 0)
                {
                    continue;
                }
                bool underground = authoredWorld &&
                    ArenaBlueprintCatalog.IsFullyRoofedArena(arena);
                // In arena 8 each cell's offset from the grid centre, divided by 2.5, rounded and
                // shifted by 40, indexes the layout: the centre cell maps to (40, 40) and a cell 5
                // units east to (42, 40). Cells are removed after the fill, so the kept floor need
                // not be contiguous.
                if (underground && arena == 8)
                {
                    // The undercroft is roofed only where a room is
                    // excavated; every other footprint cell stays exterior.
                    float worldX = grid.OriginX + grid.Width * grid.CellSize * 0.5f;
                    float worldZ = grid.OriginZ + grid.Height * grid.CellSize * 0.5f;
                    floor.RemoveAll(c =>
                    {
                        var (x, z) = grid.GridToWorld(c.X, c.Z);
                        return !UndercroftLayout.IsExcavatedCell(
                            (int)MathF.Round((x - worldX) / 2.5f) + 40,
                            (int)MathF.Round((z - worldZ) / 2.5f) + 40);
                    });
                    if (floor.Count == 0)
                    {
                        continue;
                    }
                }
                if (authoredWorld && !underground &&
                    !IsRoofedAuthoredOrBuilt(arena, grid, floor, supports))
                {
                    continue;
                }
                // Example: arena 2, width 100, seed (5, 3) gives 3,000,000 + 305 = 3,000,305. Ids
                // stay distinct within an arena while Width times Height is below 1,000,000.
                int id = (arena + 1) * 1_000_000 + seed.Z * grid.Width + seed.X;
                regions.Add(new BuildRoofRegion(id, arena, origin, grid.CellSize,
                    underground, floor, supports));
            }
        }
        return regions;
    }

    /// <summary>
    /// A region passes when every floor cell lies inside some roofed room, or when any support is a
    /// built wall. A cell lying only in unroofed rooms fails the region at once, even with built
    /// walls.
    /// </summary>
    private static bool IsRoofedAuthoredOrBuilt(int arena, NavigationGrid grid,
        List<RoofCell> floor, HashSet<RoofSupport> supports)
    {
        float worldX = grid.OriginX + grid.Width * grid.CellSize * 0.5f;
        float worldZ = grid.OriginZ + grid.Height * grid.CellSize * 0.5f;
        var rooms = ArenaBlueprintCatalog.Rooms(arena);
        bool built = supports.Any(s => s.Kind == RoofSupportKind.BuiltWall);
        bool allRoofed = true;
        foreach (var cell in floor)
        {
            var (x, z) = grid.GridToWorld(cell.X, cell.Z);
            bool roomed = false;
            bool outside = false;
            for (int i = 0; i < rooms.Count; i++)
            {
                var room = rooms[i];
                float originX = worldX + MultiArenaLayout.CellToLocal(room.X);
                float originZ = worldZ + MultiArenaLayout.CellToLocal(room.Z);
                // A room Width cells wide spans (Width - 1) times 2.5 units, so width 5 spans 10
                // units. The strict comparisons leave cells lying exactly on a room edge outside
                // it.
                float footprintX = (room.Width - 1) * 2.5f;
                float footprintZ = (room.Depth - 1) * 2.5f;
                if (x <= originX || x >= originX + footprintX ||
                    z <= originZ || z >= originZ + footprintZ)
                {
                    continue;
                }
                if (ArenaBlueprintCatalog.IsRoofedRoom(arena, i))
                {
                    roomed = true;
                }
                else
                {
                    outside = true;
                }
            }
            // A cell inside both a roofed and an unroofed room counts as
            // roofed; a cell inside unroofed rooms only leaves the region
            // outside.
            if (outside && !roomed)
            {
                return false;
            }
            // A cell outside every room clears allRoofed, so such cells pass only when a built
            // wall supports the region.
            allRoofed &= roomed;
        }
        return allRoofed || built;
    }
}

internal static class StructuralDurabilityRules
{
    public const int MinimumTier = 1;
    public const int MaximumTier = 3;
    /// <summary>
    /// Each tier above 1 multiplies max HP by this factor.
    /// </summary>
    public const int TierDurabilityMultiplier = 3;
    public const int HpUnitsPerHp = 1000;
    /// <summary>
    /// 10,000 basis points make one whole, so 200 per minute is 2% per minute.
    /// </summary>
    public const int BasisPointsPerWhole = 10000;
    public const int Tier2RegenBasisPointsPerMinute = 200;
    public const int Tier3RegenBasisPointsPerMinute = 500;
    public const int ApprovedPassiveRegenMultiplier = 2;

    /// <summary>
    /// Returns base times 3 to the power (tier - 1): base 100 gives 100, 300 and 900. The checked
    /// multiply throws OverflowException rather than wrapping.
    /// </summary>
    public static int MaxHp(int familyBaseHp, int tier)
    {
        if (familyBaseHp <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(familyBaseHp),
                "Family base HP must be positive.");
        }
        ValidateTier(tier);
        int result = familyBaseHp;
        for (int step = 1; step < tier; step++)
        {
            result = checked(result * TierDurabilityMultiplier);
        }
        return result;
    }

    public static int ApplySiteDamageFactor(int damageUnits,
        bool approvedSite)
    {
        if (damageUnits < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(damageUnits),
                "Damage must be non-negative.");
        }
        if (!approvedSite)
        {
            return damageUnits;
        }
        // Halves the damage, rounding odd values up: 7 becomes 3 + 1 = 4, 1 stays 1 and 0 stays 0.
        return damageUnits / 2 + (damageUnits & 1);
    }

    public static int PassiveRegenBasisPointsPerMinute(int tier,
        bool approvedSite)
    {
        ValidateTier(tier);
        // Tier 1 has no passive regeneration.
        int baseRate = tier switch
        {
            2 => Tier2RegenBasisPointsPerMinute,
            3 => Tier3RegenBasisPointsPerMinute,
            _ => 0
        };
        if (!approvedSite)
        {
            return baseRate;
        }
        // An approved site doubles the rate, so tier 3 regenerates 1,000 basis points, or 10%, per
        // minute.
        return baseRate * ApprovedPassiveRegenMultiplier;
    }

    private static void ValidateTier(int tier)
    {
        // Every public method that takes a tier calls this first, so tiers outside 1 to 3 throw
        // before any arithmetic.
        if (tier is < MinimumTier or > MaximumTier)
        {
            throw new ArgumentOutOfRangeException(nameof(tier),
                "Structural tier must be 1, 2 or 3.");
        }
    }
}

internal sealed record StructureRecoveryRecord(long StructureId,
    int RemainingLockTicks, long FractionalRemainder);
