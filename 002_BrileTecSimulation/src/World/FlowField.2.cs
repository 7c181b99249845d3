using System;
using System.Collections.Generic;
using System.Numerics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Dijkstra flow field anchored at a source entity's cell. Every reachable cell
/// stores its walkable path-cost distance to the source. When an agent
/// asks for movement direction, it samples the direction of the neighbor with
/// the smallest stored distance — giving a gradient that always descends toward
/// the source around walls.
///
/// Built per source entity (keyed by entity id) lazily when the agent samples,
/// and rebuilt by the cache once the field is older than its recheck interval.
/// </summary>
public sealed class FlowField
{
    public bool HasField { get; private set; }
    public int SourceCellX { get; private set; } = -1;
    public int SourceCellZ { get; private set; } = -1;
    public int BuiltTick { get; private set; } = int.MinValue;

    /// <summary>
    /// Orthogonal steps cost 1 and diagonals about √2, so distances approximate Euclidean path
    /// length. Every cost is positive, so only the source cell can hold 0.
    /// </summary>
    private static readonly (int Dx, int Dz, float Cost)[] Neighbors =
    {
        (0, 1, 1.0f), (0, -1, 1.0f), (1, 0, 1.0f), (-1, 0, 1.0f),
        (1, 1, 1.414f), (1, -1, 1.414f), (-1, 1, 1.414f), (-1, -1, 1.414f),
    };

    private float[] _dist = Array.Empty<float>();
    private int _width;
    private int _height;
    private readonly PriorityQueue<int, float> _frontier = new();

    /// <summary>
    /// Column-major layout: x = idx / _height, z = idx % _height. For example, with _height 10,
    /// cell (3, 4) is index 34.
    /// </summary>
    private int Index(int x, int z) => x * _height + z;

    public void Rebuild(NavigationGrid grid, float sourceWorldX, float sourceWorldZ, int tick)
    {
        _width = grid.Width;
        _height = grid.Height;
        int cells = _width * _height;
        // The buffer is reused across rebuilds and only reallocated when the grid size changes.
        if (_dist.Length != cells)
            _dist = new float[cells];
        // float.MaxValue marks a cell as unreached. Sampling treats it as having no field value.
        Array.Fill(_dist, float.MaxValue);
        HasField = false;
        // This is set before any early return, so a failed build still counts as built at this
        // tick. HasField stays false, which forces a rebuild on the next sample.
        BuiltTick = tick;

        var (sx, sz) = grid.WorldToGrid(sourceWorldX, sourceWorldZ);
        if (!grid.IsWalkableCell(sx, sz))
        {
            // A source standing in a blocked cell is moved to a walkable cell within 8 four-way
            // steps. If none is found, there is no field.
            var nearby = FindNearestWalkable(grid, sx, sz, maxRadius: 8);
            if (nearby is null) { SourceCellX = -1; SourceCellZ = -1; return; }
            (sx, sz) = nearby.Value;
        }
        SourceCellX = sx; SourceCellZ = sz;

        _frontier.Clear();
        int sourceIdx = Index(sx, sz);
        _dist[sourceIdx] = 0;
        _frontier.Enqueue(sourceIdx, 0);

        // Lazy-deletion Dijkstra: a cell may be enqueued several times, and only the entry
        // matching its current best distance is expanded.
        while (_frontier.TryDequeue(out int idx, out float d))
        {
            // PriorityQueue may carry stale entries; skip those whose tentative
            // cost has since improved.
            if (d > _dist[idx]) continue;
            int x = idx / _height, z = idx % _height;
            foreach (var (dx, dz, cost) in Neighbors)
            {
                int nx = x + dx, nz = z + dz;
                if (nx < 0 || nx >= _width || nz < 0 || nz >= _height) continue;
                if (!grid.IsWalkableCell(nx, nz)) continue;
                // Block diagonal corner-cuts against blocked cells.
                if (dx != 0 && dz != 0 &&
                    (!grid.IsWalkableCell(x + dx, z) || !grid.IsWalkableCell(x, z + dz)))
                    continue;
                float nd = d + cost;
                int nIdx = Index(nx, nz);
                if (nd < _dist[nIdx])
                {
                    _dist[nIdx] = nd;
                    _frontier.Enqueue(nIdx, nd);
                }
            }
        }

        HasField = true;
    }

    /// <summary>
    /// Samples the flow field: returns the direction toward the lowest-distance
    /// neighbor of the agent's cell. Returns false when the agent's cell has no
    /// field value (unreachable) — caller should fall back to direct chase.
    /// </summary>
    public bool TrySampleDirection(NavigationGrid grid, float worldX, float worldZ, out Vector2 dir)
    {
        dir = Vector2.Zero;
        if (!HasField) return false;
        var (x, z) = grid.WorldToGrid(worldX, worldZ);
        // Agents outside the grid, or sampling before a rebuild with a different grid size, get no
        // direction.
        if (x < 0 || x >= _width || z < 0 || z >= _height) return false;
        float here = _dist[Index(x, z)];
        if (here == float.MaxValue) return false;

        if (here == 0)
        {
            // At the source cell — head directly to its center.
            var (gx, gz) = grid.GridToWorld(SourceCellX, SourceCellZ);
            return TryNormalize(gx - worldX, gz - worldZ, out dir);
        }

        // Pick a strict-descent neighbor (distance < here) to avoid plateaus
        // where two cells tie and the agent oscillates between them.
        int bestX = x, bestZ = z;
        float bestD = here;
        foreach (var (dx, dz, _) in Neighbors)
        {
            int nx = x + dx, nz = z + dz;
            if (nx < 0 || nx >= _width || nz < 0 || nz >= _height) continue;
            // These are the same neighbor and corner-cut rules as Rebuild, so the agent only steps
            // along edges the field was built on.
            if (!grid.IsWalkableCell(nx, nz)) continue;
            if (dx != 0 && dz != 0 &&
                (!grid.IsWalkableCell(x + dx, z) || !grid.IsWalkableCell(x, z + dz)))
                continue;
            float d = _dist[Index(nx, nz)];
            if (d < bestD) { bestD = d; bestX = nx; bestZ = nz; }
        }

        // No neighbor is strictly lower, so the caller falls back to its own chase logic.
        if (bestX == x && bestZ == z) return false;
        var (toX, toZ) = grid.GridToWorld(bestX, bestZ);
        return TryNormalize(toX - worldX, toZ - worldZ, out dir);
    }

    private static bool TryNormalize(float x, float z, out Vector2 dir)
    {
        var v = new Vector2(x, z);
        // Offsets shorter than about 0.001 units are treated as already arrived, which avoids
        // normalizing a near-zero vector.
        if (v.LengthSquared() < 1e-6f) { dir = Vector2.Zero; return false; }
        dir = Vector2.Normalize(v);
        return true;
    }

    private static (int x, int z)? FindNearestWalkable(NavigationGrid grid, int sx, int sz, int maxRadius)
    {
        if (grid.IsWalkableCell(sx, sz)) return (sx, sz);
        // Breadth-first over four-way neighbors, so the result is the nearest walkable cell by
        // step count. Ties go to the first direction listed.
        var visited = new HashSet<(int, int)> { (sx, sz) };
        var queue = new Queue<(int x, int z, int r)>();
        queue.Enqueue((sx, sz, 0));
        ReadOnlySpan<(int dx, int dz)> dirs = stackalloc (int dx, int dz)[] { (0, 1), (0, -1), (1, 0), (-1, 0) };
        while (queue.Count > 0)
        {
            var (x, z, r) = queue.Dequeue();
            // Cells at maxRadius are not expanded, which bounds the search to a diamond of radius
            // maxRadius.
            if (r >= maxRadius) continue;
            foreach (var (dx, dz) in dirs)
            {
                int nx = x + dx, nz = z + dz;
                if (!visited.Add((nx, nz))) continue;
                if (grid.IsWalkableCell(nx, nz)) return (nx, nz);
                queue.Enqueue((nx, nz, r + 1));
            }
        }
        return null;
    }
}
