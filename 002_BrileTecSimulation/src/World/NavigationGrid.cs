using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.WorldObjects;
using NumericsVector3 = System.Numerics.Vector3;
using Vector3 = Stride.Core.Mathematics.Vector3;

namespace BrileTec.Simulation.World;

/// <summary>
/// Movement authority grid of one arena (or of the composite world). Cells are square, indexed
/// [x, z] from the south-west corner, and the cell count per axis is always odd so that one cell
/// centre lies exactly on the grid centre (the arena centre sits on cell (40, 40) of the authored
/// map). Walls, cover props and solid world-object colliders of the layout are rasterized as
/// Blocked; structures placed at run time write their own states through SetCell.
/// All coordinates taken and returned are world coordinates.
/// </summary>
public sealed class NavigationGrid
{
    private const int DefaultMaxExpansions = 10_000;
    private const float RasterEpsilon = 0.001f;

    private static readonly (int Dx, int Dz, float Cost)[] Neighbors =
    {
        (0, 1, 1f), (0, -1, 1f), (1, 0, 1f), (-1, 0, 1f),
        (1, 1, 1.414f), (1, -1, 1.414f), (-1, 1, 1.414f), (-1, -1, 1.414f),
    };

    private readonly CellState[,] _cells;
    private readonly List<(float X, float Z)> _spawnPoints = new();
    private float[]? _traversalCost;
    private float _minTraversalCost = 1f;
    private GameDataCatalog? _routeCatalog;
    private int _routeArenaIndex;
    private float _routeCenterX;
    private float _routeCenterZ;
    private long _routeRevision = -1;
    private long _topologyRevision;
    private bool _dirty;

    public NavigationGrid(float cellSize, ArenaLayout layout, float wallPadding = 0f, Vector3? center = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (!float.IsFinite(cellSize) || cellSize <= 0f)
            throw new ArgumentOutOfRangeException(nameof(cellSize), "Cell size must be finite and positive.");

        CellSize = cellSize;
        WallCellPadding = wallPadding;
        var c = center ?? Vector3.Zero;
        // Odd counts keep a cell centred on the grid centre: a navigation extent of 102.5 with
        // 2.5 m cells gives ceil(82) | 1 = 83 cells, covering cells -41..41 around the centre.
        Width = Math.Max(1, (int)MathF.Ceiling(layout.NavigationBounds.X * 2f / cellSize) | 1);
        Height = Math.Max(1, (int)MathF.Ceiling(layout.NavigationBounds.Y * 2f / cellSize) | 1);
        OriginX = c.X - Width * cellSize * 0.5f;
        OriginZ = c.Z - Height * cellSize * 0.5f;
        _cells = new CellState[Width, Height];

        foreach (var wall in layout.Walls)
            BlockBox(wall.Center.X, wall.Center.Z, wall.Size.X, wall.Size.Z, wallPadding);
        foreach (var cover in layout.CoverProps)
            BlockBox(cover.Center.X, cover.Center.Z, cover.Size.X, cover.Size.Z, wallPadding);
        foreach (var placement in layout.ObjectPlacements)
        {
            foreach (var collider in placement.Components)
            {
                if (!(collider.Solid && !collider.Jumpable) && !collider.BlocksLineOfSight)
                    continue;
                var (min, max) = ObjectColliderMath.GetWorldBounds(collider);
                BlockBox((min.X + max.X) * 0.5f, (min.Z + max.Z) * 0.5f, max.X - min.X, max.Z - min.Z, wallPadding);
            }
        }

        foreach (var spawn in layout.SpawnPoints)
            _spawnPoints.Add((spawn.X, spawn.Z));
        // A layout still being generated has no spawn points yet, so nothing can be flooded from.
        if (_spawnPoints.Count > 0)
            RecalculateAccessibility();
        _dirty = false;
    }

    public float CellSize { get; }
    public float OriginX { get; }
    public float OriginZ { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>Padding the walls were grown by when rasterized; a rebuild reuses it.</summary>
    public float WallCellPadding { get; }

    private bool IsInBounds(int x, int z) => x >= 0 && z >= 0 && x < Width && z < Height;

    /// <summary>Cells outside the grid read as Blocked.</summary>
    public CellState GetCell(int x, int z) => IsInBounds(x, z) ? _cells[x, z] : CellState.Blocked;

    public void SetCell(int x, int z, CellState state)
    {
        if (!IsInBounds(x, z) || _cells[x, z] == state)
            return;
        _cells[x, z] = state;
        MarkChanged();
    }

    /// <summary>Frees a cell held by a structure or a reservation; static terrain stays blocked.</summary>
    public void ClearDynamicBlock(int x, int z)
    {
        if (GetCell(x, z) is CellState.DynamicBlock or CellState.ConstructionReserved or CellState.Occupied)
            SetCell(x, z, CellState.Open);
    }

    public (int X, int Z) WorldToGrid(float worldX, float worldZ)
        => ((int)MathF.Floor((worldX - OriginX) / CellSize), (int)MathF.Floor((worldZ - OriginZ) / CellSize));

    /// <summary>Centre of the cell in world units.</summary>
    public (float X, float Z) GridToWorld(int gridX, int gridZ)
        => (OriginX + (gridX + 0.5f) * CellSize, OriginZ + (gridZ + 0.5f) * CellSize);

    /// <summary>
    /// Open and Inaccessible cells can be walked (Inaccessible ones are only cut off from every
    /// spawn); walls, structures and reservations cannot.
    /// </summary>
    public bool IsWalkableCell(int x, int z) => GetCell(x, z) is CellState.Open or CellState.Inaccessible;

    public bool IsWalkable(float worldX, float worldZ)
    {
        var (x, z) = WorldToGrid(worldX, worldZ);
        return IsWalkableCell(x, z);
    }

    /// <summary>Only Open cells, reachable from the arena's spawns, take a new entity.</summary>
    public bool IsValidSpawnPosition(float worldX, float worldZ)
    {
        var (x, z) = WorldToGrid(worldX, worldZ);
        return GetCell(x, z) == CellState.Open;
    }

    /// <summary>
    /// Centre of the valid spawn cell nearest the point, searched in square rings up to
    /// maxSearchRadius cells out; null when none is found.
    /// </summary>
    public (float X, float Z)? FindNearestValidCell(float worldX, float worldZ, int maxSearchRadius = 10)
    {
        var (cx, cz) = WorldToGrid(worldX, worldZ);
        for (int radius = 0; radius <= maxSearchRadius; radius++)
        {
            (float X, float Z)? best = null;
            float bestDistance = float.MaxValue;
            for (int x = cx - radius; x <= cx + radius; x++)
            {
                for (int z = cz - radius; z <= cz + radius; z++)
                {
                    // Only the ring itself; inner cells were searched at a smaller radius.
                    if (Math.Abs(x - cx) != radius && Math.Abs(z - cz) != radius)
                        continue;
                    if (GetCell(x, z) != CellState.Open)
                        continue;
                    var (wx, wz) = GridToWorld(x, z);
                    float distance = (wx - worldX) * (wx - worldX) + (wz - worldZ) * (wz - worldZ);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = (wx, wz);
                    }
                }
            }
            if (best.HasValue)
                return best;
        }
        return null;
    }

    /// <summary>
    /// Spawn point of the layout chosen by player id (ids wrap over the spawn list); the grid
    /// centre when the layout has none.
    /// </summary>
    public (float X, float Z) GetSpawnPositionForPlayer(int playerId)
    {
        if (_spawnPoints.Count == 0)
            return GridToWorld(Width / 2, Height / 2);
        int index = (int)((uint)playerId % (uint)_spawnPoints.Count);
        return _spawnPoints[index];
    }

    /// <summary>
    /// Walkable cells not connected to any spawn point become Inaccessible, and Inaccessible
    /// cells that are connected again become Open.
    /// </summary>
    public void RecalculateAccessibility()
    {
        if (_spawnPoints.Count == 0)
            return;
        var reached = new bool[Width, Height];
        var queue = new Queue<(int X, int Z)>();
        foreach (var (sx, sz) in _spawnPoints)
        {
            var (x, z) = WorldToGrid(sx, sz);
            if (IsWalkableCell(x, z) && !reached[x, z])
            {
                reached[x, z] = true;
                queue.Enqueue((x, z));
            }
        }
        while (queue.TryDequeue(out var cell))
        {
            for (int i = 0; i < 4; i++)
            {
                int nx = cell.X + Neighbors[i].Dx, nz = cell.Z + Neighbors[i].Dz;
                if (IsWalkableCell(nx, nz) && !reached[nx, nz])
                {
                    reached[nx, nz] = true;
                    queue.Enqueue((nx, nz));
                }
            }
        }
        for (int x = 0; x < Width; x++)
        {
            for (int z = 0; z < Height; z++)
            {
                var state = _cells[x, z];
                if (state == CellState.Open && !reached[x, z])
                    SetCell(x, z, CellState.Inaccessible);
                else if (state == CellState.Inaccessible && reached[x, z])
                    SetCell(x, z, CellState.Open);
            }
        }
    }

    /// <summary>True once after any cell changed; the caller then republishes the grid.</summary>
    public bool ConsumeDirtyFlag()
    {
        bool dirty = _dirty;
        _dirty = false;
        return dirty;
    }

    /// <summary>
    /// Revision of everything a path depends on: it rises with every cell change and whenever the
    /// route catalog was reloaded since the last capture (the road costs are then rebuilt).
    /// </summary>
    public long CaptureTopologyRevision()
    {
        if (_routeCatalog is not null && _routeCatalog.ArenaRoutesRevision != _routeRevision)
        {
            RebuildRouteCosts();
            _topologyRevision++;
        }
        return _topologyRevision;
    }

    /// <summary>
    /// Uses the arena's authored roads (routes of arenaIndex, in coordinates local to the arena
    /// centre) as cheaper ground for path and flow-field costs.
    /// </summary>
    public void SetRouteCatalog(GameDataCatalog? catalog, int arenaIndex, float centerX, float centerZ)
    {
        _routeCatalog = catalog;
        _routeArenaIndex = arenaIndex;
        _routeCenterX = centerX;
        _routeCenterZ = centerZ;
        _routeRevision = -1;
        CaptureTopologyRevision();
    }

    /// <summary>Cost multiplier for leaving the cell: 1 off-road, less on an authored road.</summary>
    public float TraversalCost(int x, int z)
        => _traversalCost is { } cost && IsInBounds(x, z) ? cost[x * Height + z] : 1f;

    private void RebuildRouteCosts()
    {
        _routeRevision = _routeCatalog!.ArenaRoutesRevision;
        _traversalCost = null;
        _minTraversalCost = 1f;
        var routes = ArenaRouteCatalog.Resolve(_routeCatalog).ToArray();
        var offset = new System.Numerics.Vector2(_routeCenterX, _routeCenterZ);
        foreach (var route in routes)
        {
            if (route.ArenaIndex != _routeArenaIndex || route.Points.Count == 0)
                continue;
            var road = RouteGeometry.CompileShaped(route, offset, routes);
            // A full-strength road halves the cost of crossing a cell.
            float roadCost = 1f - 0.5f * Math.Clamp(route.Strength, 0f, 1f);
            for (int x = 0; x < Width; x++)
            {
                for (int z = 0; z < Height; z++)
                {
                    var (wx, wz) = GridToWorld(x, z);
                    if (!road.Contains(wx, wz))
                        continue;
                    _traversalCost ??= CreateUnitCosts();
                    int index = x * Height + z;
                    _traversalCost[index] = MathF.Min(_traversalCost[index], roadCost);
                    _minTraversalCost = MathF.Min(_minTraversalCost, roadCost);
                }
            }
        }
    }

    private float[] CreateUnitCosts()
    {
        var costs = new float[Width * Height];
        Array.Fill(costs, 1f);
        return costs;
    }

    /// <summary>
    /// A* over walkable cells (8-connected, no corner cutting), from the start cell to the goal
    /// cell. The path holds the centres of the cells after the start and ends on the exact goal.
    /// A goal on a cell that cannot be walked, or one that no route reaches, gives an empty path.
    /// When the expansion budget runs out first, the path leads to the explored cell nearest the
    /// goal, so callers compare its end with the goal.
    /// </summary>
    public List<NumericsVector3> FindPath(NumericsVector3 start, NumericsVector3 goal, int maxExpansions = DefaultMaxExpansions)
    {
        var path = new List<NumericsVector3>();
        var (sx, sz) = WorldToGrid(start.X, start.Z);
        var (gx, gz) = WorldToGrid(goal.X, goal.Z);
        if (!IsWalkableCell(gx, gz))
            return path;
        if (!IsWalkableCell(sx, sz))
        {
            // An agent pushed into a blocked cell starts from the nearest walkable one.
            if (FindNearestWalkableCell(sx, sz, 2) is not { } nearest)
                return path;
            (sx, sz) = nearest;
        }
        if (sx == gx && sz == gz)
        {
            path.Add(goal);
            return path;
        }

        int startIndex = sx * Height + sz, goalIndex = gx * Height + gz;
        var cost = new Dictionary<int, float> { [startIndex] = 0f };
        var parent = new Dictionary<int, int>();
        var closed = new HashSet<int>();
        var open = new PriorityQueue<int, float>();
        open.Enqueue(startIndex, Heuristic(sx, sz, gx, gz));
        int bestIndex = startIndex;
        float bestHeuristic = Heuristic(sx, sz, gx, gz);
        int expansions = 0;
        bool found = false;

        while (open.TryDequeue(out int current, out _))
        {
            if (!closed.Add(current))
                continue;
            if (current == goalIndex)
            {
                found = true;
                break;
            }
            if (++expansions > maxExpansions)
                break;

            int cx = current / Height, cz = current % Height;
            float h = Heuristic(cx, cz, gx, gz);
            if (h < bestHeuristic)
            {
                bestHeuristic = h;
                bestIndex = current;
            }

            float currentCost = cost[current];
            foreach (var (dx, dz, stepBase) in Neighbors)
            {
                int nx = cx + dx, nz = cz + dz;
                if (!IsWalkableCell(nx, nz))
                    continue;
                if (dx != 0 && dz != 0 && (!IsWalkableCell(cx + dx, cz) || !IsWalkableCell(cx, cz + dz)))
                    continue;
                int next = nx * Height + nz;
                if (closed.Contains(next))
                    continue;
                float candidate = currentCost + stepBase * TraversalCost(cx, cz);
                if (cost.TryGetValue(next, out float known) && known <= candidate)
                    continue;
                cost[next] = candidate;
                parent[next] = current;
                open.Enqueue(next, candidate + Heuristic(nx, nz, gx, gz));
            }
        }

        if (!found)
        {
            // The whole reachable area was searched without meeting the goal: unreachable.
            if (expansions <= maxExpansions || bestIndex == startIndex)
                return path;
            goalIndex = bestIndex;
        }

        for (int index = goalIndex; index != startIndex; index = parent[index])
        {
            var (wx, wz) = GridToWorld(index / Height, index % Height);
            path.Add(new NumericsVector3(wx, goal.Y, wz));
        }
        path.Reverse();
        if (found)
            path[^1] = goal;
        return path;
    }

    private float Heuristic(int x, int z, int gx, int gz)
    {
        int dx = Math.Abs(x - gx), dz = Math.Abs(z - gz);
        // Octile distance, scaled by the cheapest ground so it never overestimates.
        return (Math.Max(dx, dz) + 0.414f * Math.Min(dx, dz)) * _minTraversalCost;
    }

    private (int X, int Z)? FindNearestWalkableCell(int cx, int cz, int maxRadius)
    {
        for (int radius = 1; radius <= maxRadius; radius++)
            for (int x = cx - radius; x <= cx + radius; x++)
                for (int z = cz - radius; z <= cz + radius; z++)
                    if ((Math.Abs(x - cx) == radius || Math.Abs(z - cz) == radius) && IsWalkableCell(x, z))
                        return (x, z);
        return null;
    }

    /// <summary>In-grid cells that the box (grown by padding on every side) overlaps; touching an edge does not count.</summary>
    public IReadOnlyList<(int X, int Z)> GetCellsOverlappingBox(float centerX, float centerZ, float sizeX, float sizeZ, float padding = 0f)
    {
        var cells = new List<(int X, int Z)>();
        ForEachOverlappedCell(centerX, centerZ, sizeX, sizeZ, padding, 0f, (x, z) => cells.Add((x, z)));
        return cells;
    }

    public NavigationGridSnapshot CreateSnapshot()
        => NavigationGridSnapshot.FromCells((CellState[,])_cells.Clone(), CellSize, OriginX, OriginZ);

    private void BlockBox(float centerX, float centerZ, float sizeX, float sizeZ, float padding)
        // The epsilon keeps a wall that exactly fills its cell from spilling into the neighbours
        // through rounding.
        => ForEachOverlappedCell(centerX, centerZ, sizeX, sizeZ, padding, RasterEpsilon, (x, z) => _cells[x, z] = CellState.Blocked);

    private void ForEachOverlappedCell(float centerX, float centerZ, float sizeX, float sizeZ, float padding, float shrink, Action<int, int> visit)
    {
        float halfX = sizeX * 0.5f + padding - shrink, halfZ = sizeZ * 0.5f + padding - shrink;
        if (halfX <= 0f || halfZ <= 0f)
            return;
        int minX = Math.Max(0, (int)MathF.Floor((centerX - halfX - OriginX) / CellSize));
        int minZ = Math.Max(0, (int)MathF.Floor((centerZ - halfZ - OriginZ) / CellSize));
        int maxX = Math.Min(Width - 1, (int)MathF.Ceiling((centerX + halfX - OriginX) / CellSize) - 1);
        int maxZ = Math.Min(Height - 1, (int)MathF.Ceiling((centerZ + halfZ - OriginZ) / CellSize) - 1);
        for (int z = minZ; z <= maxZ; z++)
            for (int x = minX; x <= maxX; x++)
                visit(x, z);
    }

    private void MarkChanged()
    {
        _dirty = true;
        _topologyRevision++;
    }
}
