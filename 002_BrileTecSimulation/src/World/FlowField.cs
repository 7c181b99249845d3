using System.Numerics;
using BrileTec.Shared.Navigation;

namespace BrileTec.Simulation.World;

/// <summary>
/// Dijkstra distance-to-goal field over a NavigationGrid; agents sample a gradient
/// descent direction instead of running per-agent A* when chasing one shared goal.
/// Terrain cost multiplies the arrival cost of traversing into a cell.
/// </summary>
public sealed class FlowField
{
    private static readonly (int Dx, int Dz, float Cost)[] Neighbors =
    {
        (0, 1, 1f), (0, -1, 1f), (1, 0, 1f), (-1, 0, 1f),
        (1, 1, 1.414f), (1, -1, 1.414f), (-1, 1, 1.414f), (-1, -1, 1.414f),
    };

    private int _width;
    private int _height;
    private float[] _dist = Array.Empty<float>();
    private readonly PriorityQueue<int, float> _frontier = new();

    public bool HasField { get; private set; }

    /// <summary>
    /// Source/tick last passed to Rebuild.  Not updated by TrySampleDirection, so
    /// repeated sampling costs no tick bookkeeping.
    /// </summary>
    public int SourceCellX { get; private set; } = -1;
    public int SourceCellZ { get; private set; } = -1;
    public int BuiltTick { get; private set; } = int.MinValue;

    /// <summary>
    /// Column-major, unlike the corner pathfinder: with height 8, cell (2, 3) is index 19. Decoding
    /// at the dequeue uses / and % by _height to match.
    /// </summary>
    private int Index(int x, int z) => x * _height + z;

    /// <summary>
    /// Builds the field outward from the source cell.  When no walkable source cell
    /// is found the field stays empty (HasField=false), but the build tick is still
    /// recorded.
    /// </summary>
    public void Rebuild(NavigationGrid grid, float sourceWorldX, float sourceWorldZ, int tick)
    {
        grid.CaptureTopologyRevision();
        _width = grid.Width;
        _height = grid.Height;
        int cellCount = _width * _height;
        // The buffer is reused while the grid size stays the same. Array.Fill below resets it
        // every build.
        if (_dist.Length != cellCount)
        {
            _dist = new float[cellCount];
        }

        // float.MaxValue marks unreached cells. TrySampleDirection compares against it exactly, so
        // this sentinel must not change on its own.
        Array.Fill(_dist, float.MaxValue);
        HasField = false;
        // The tick is recorded before the source check, so a failed build still counts as built at
        // this tick.
        BuiltTick = tick;

        (int sx, int sz) = grid.WorldToGrid(sourceWorldX, sourceWorldZ);

        if (!grid.IsWalkableCell(sx, sz))
        {
            // Snap to the nearest walkable cell: a goal whose own cell is inside a wall
            // would yield an all-infinity field.  Record the normalized source and
            // refuse to chase (empty field) if nothing walkable is nearby.
            (int nx, int nz)? nearest = FindNearestWalkable(grid, sx, sz, maxRadius: 8);
            if (nearest is null)
            {
                SourceCellX = -1;
                SourceCellZ = -1;
                return;
            }

            (sx, sz) = nearest.Value;
        }

        SourceCellX = sx;
        SourceCellZ = sz;
        _frontier.Clear();
        int sourceIdx = Index(sx, sz);
        _dist[sourceIdx] = 0f;
        _frontier.Enqueue(sourceIdx, 0f);

        while (_frontier.TryDequeue(out int current, out float priority))
        {
            // Lazy deletion. A cell re-enqueued with a lower distance leaves older, larger entries
            // behind, and those are skipped here.
            if (priority > _dist[current])
            {
                continue; // stale entry
            }

            int cx = current / _height;
            int cz = current % _height;

            foreach ((int dx, int dz, float stepBase) in Neighbors)
            {
                int nx = cx + dx;
                int nz = cz + dz;
                if (nx < 0 || nx >= _width || nz < 0 || nz >= _height || !grid.IsWalkableCell(nx, nz))
                {
                    continue;
                }

                // No corner cutting on diagonals: both axis-aligned neighbours must be walkable.
                if (dx != 0 && dz != 0 && (!grid.IsWalkableCell(cx + dx, cz) || !grid.IsWalkableCell(cx, cz + dz)))
                {
                    continue;
                }

                float candidate = priority + stepBase * grid.TraversalCost(cx, cz);
                int nextIdx = Index(nx, nz);
                if (candidate < _dist[nextIdx])
                {
                    _dist[nextIdx] = candidate;
                    _frontier.Enqueue(nextIdx, candidate);
                }
            }
        }

        HasField = true;
    }

    /// <summary>
    /// Direction from (worldX, worldZ) toward the goal: steepest descent over the eight
    /// neighbours.  Returns false when no downhill neighbour exists (disconnected
    /// region or field not built), so the caller can keep its previous heading.
    /// </summary>
    public bool TrySampleDirection(NavigationGrid grid, float worldX, float worldZ, out Vector2 dir)
    {
        dir = Vector2.Zero;
        if (!HasField)
        {
            return false;
        }

        (int cx, int cz) = grid.WorldToGrid(worldX, worldZ);
        if (cx < 0 || cx >= _width || cz < 0 || cz >= _height)
        {
            return false;
        }

        // The agent's own cell is the only one looked up without a walkability check, so an agent
        // standing in a blocked cell still reads its stored distance.
        float current = _dist[Index(cx, cz)];
        if (current == float.MaxValue)
        {
            return false; // agent's cell is in a region the goal cannot reach
        }

        // Only the source cell is seeded with 0.
        if (current == 0f)
        {
            // Standing on the goal cell: head for the goal cell's center itself.
            (float gx, float gz) = grid.GridToWorld(SourceCellX, SourceCellZ);
            return TryNormalize(gx - worldX, gz - worldZ, out dir);
        }

        int bestX = cx, bestZ = cz;
        float bestDist = float.MaxValue;

        foreach ((int dx, int dz, float stepBase) in Neighbors)
        {
            int nx = cx + dx;
            int nz = cz + dz;
            if (nx < 0 || nx >= _width || nz < 0 || nz >= _height || !grid.IsWalkableCell(nx, nz))
            {
                continue;
            }

            if (dx != 0 && dz != 0 && (!grid.IsWalkableCell(cx + dx, cz) || !grid.IsWalkableCell(cx, cz + dz)))
            {
                continue;
            }

            float d = _dist[Index(nx, nz)];
            // Only neighbours strictly closer to the goal are considered. Among them, the lowest
            // distance plus step cost wins.
            if (d >= current)
            {
                continue;
            }

            float candidate = d + stepBase * grid.TraversalCost(nx, nz);
            if (candidate < bestDist)
            {
                bestDist = candidate;
                bestX = nx;
                bestZ = nz;
            }
        }

        if (bestX == cx && bestZ == cz)
        {
            return false; // plateau / local minimum: no strictly downhill neighbour
        }

        (float px, float pz) = grid.GridToWorld(bestX, bestZ);
        return TryNormalize(px - worldX, pz - worldZ, out dir);
    }

    private static bool TryNormalize(float x, float z, out Vector2 dir)
    {
        Vector2 v = new(x, z);
        // Below 1e-6 squared, about 0.001 world units, the agent is treated as already there and
        // no direction is returned.
        if (v.LengthSquared() < 1e-6f)
        {
            dir = Vector2.Zero;
            return false;
        }

        dir = Vector2.Normalize(v);
        return true;
    }

    /// <summary>
    /// Nearest walkable cell by 4-connected BFS around `(sx, sz)`, up to
    /// `maxRadius` steps out.  Returns null if nothing walkable lies within the cap.
    /// </summary>
    private static (int X, int Z)? FindNearestWalkable(NavigationGrid grid, int sx, int sz, int maxRadius)
    {
        if (grid.IsWalkableCell(sx, sz))
        {
            return (sx, sz);
        }

        var visited = new HashSet<(int, int)> { (sx, sz) };
        var queue = new Queue<(int X, int Z, int Ring)>();
        queue.Enqueue((sx, sz, 0));

        // Four-connected, so maxRadius counts Manhattan steps. With maxRadius 8, cells up to 8
        // steps out are tested.
        Span<(int Dx, int Dz)> offsets = stackalloc (int Dx, int Dz)[] { (0, 1), (0, -1), (1, 0), (-1, 0) };

        while (queue.Count > 0)
        {
            (int x, int z, int ring) = queue.Dequeue();
            if (ring >= maxRadius)
            {
                continue;
            }

            foreach ((int dx, int dz) in offsets)
            {
                int nx = x + dx;
                int nz = z + dz;
                // The visited set stops the BFS from revisiting or re-enqueuing a cell reached
                // along another route.
                if (!visited.Add((nx, nz)))
                {
                    continue;
                }

                if (grid.IsWalkableCell(nx, nz))
                {
                    return (nx, nz);
                }

                queue.Enqueue((nx, nz, ring + 1));
            }
        }

        return null;
    }
}
