using System.Numerics;
using BrileTec.Shared.Navigation;

namespace BrileTec.Simulation.World;

/// <summary>
/// Per-agent waypoint planner.  Runs A* on the corner lattice (the shared vertices
/// of the four adjacent cells), yielding a path that naturally hugs obstacle edges
/// instead of the staircase staying at a single agent's inflation radius.
/// </summary>
public sealed class CornerPathfinder
{
    /// <summary>
    /// The corner lattice has one more vertex than cells on each axis: 10x8 cells give 11x9
    /// corners.
    /// </summary>
    private readonly NavigationGrid _grid;
    private readonly int _cornerWidth;
    private readonly int _cornerHeight;
    private readonly float _cellSize;
    private readonly float _originX;
    private readonly float _originZ;

    /// <summary>
    /// 8-connected Euclidean lattice offsets, sorted by increasing world-space length (cost).
    /// </summary>
    private static readonly (int Dx, int Dz)[] NeighborOffsets =
    {
        (1, 0), (-1, 0), (0, 1), (0, -1),
        (1, 1), (1, -1), (-1, 1), (-1, -1),
    };

    public CornerPathfinder(NavigationGrid grid)
    {
        _grid = grid ?? throw new ArgumentNullException(nameof(grid));
        _cornerWidth = grid.Width + 1;
        _cornerHeight = grid.Height + 1;
        _cellSize = grid.CellSize;
        _originX = grid.OriginX;
        _originZ = grid.OriginZ;
    }

    /// <summary>
    /// Exposed so the agent's steering layer can cross-check the planned segment
    /// against live grid blockage before committing.
    /// </summary>
    public NavigationGrid Grid => _grid;

    /// <summary>
    /// Runs A* on the corner lattice and produces a polyline of waypoint positions
    /// that the agent can chase.  Returns <c>false</c> when the goal corner is
    /// unreachable from the start corner (e.g. the goal is interior to an obstacle).
    /// </summary>
    public bool TryFindPath(
        Vector2 startWorld,
        Vector2 goalWorld,
        out List<Vector2> path,
        int maxCornerSearchRadius = 12)
    {
        // Always non-null on return, and left empty whenever the method returns false.
        path = new List<Vector2>();

        if (!TryFindNearestValidCorner(startWorld, out Corner startCorner, maxCornerSearchRadius))
        {
            return false;
        }

        if (!TryFindNearestValidCorner(goalWorld, out Corner goalCorner, maxCornerSearchRadius))
        {
            return false;
        }

        // The returned path then holds a single waypoint, that shared corner.
        if (startCorner.Equals(goalCorner))
        {
            // Start and goal collapse onto the same lattice intersection — straight-line move.
            path.Add(CornerToWorld(startCorner));
            return true;
        }

        // Scratch arrays are allocated per call and sized to the whole corner lattice, not the
        // searched area.
        int cornerCount = _cornerWidth * _cornerHeight;
        var gScore = new float[cornerCount];
        var cameFrom = new int[cornerCount];
        var closed = new bool[cornerCount];
        for (int i = 0; i < cornerCount; i++)
        {
            gScore[i] = float.PositiveInfinity;
            cameFrom[i] = -1;
            // closed is already default(false) via `new bool[...]`.
        }

        int startIndex = ToIndex(startCorner.X, startCorner.Z);
        int goalIndex = ToIndex(goalCorner.X, goalCorner.Z);

        var frontier = new PriorityQueue<int, float>();
        gScore[startIndex] = 0f;
        // The heuristic is Euclidean in lattice units, so it never exceeds the true 1 or √2 step
        // costs. From (0,0) to (3,4) it gives 5.
        frontier.Enqueue(startIndex, Heuristic(startCorner.X, startCorner.Z, goalCorner.X, goalCorner.Z));

        while (frontier.Count > 0)
        {
            int current = frontier.Dequeue();
            // PriorityQueue has no decrease-key, so a corner can be queued several times. Only its
            // first, cheapest dequeue is expanded.
            if (closed[current])
            {
                continue;
            }

            if (current == goalIndex)
            {
                BuildPath(cameFrom, current, path);
                return path.Count > 0;
            }

            closed[current] = true;
            FromIndex(current, out int cx, out int cz);

            foreach ((int dx, int dz) in NeighborOffsets)
            {
                int nx = cx + dx;
                int nz = cz + dz;
                if (!IsCornerInBounds(nx, nz) || !IsCornerValid(nx, nz))
                {
                    continue;
                }

                // For diagonal steps we must check that the two axis-aligned neighbours
                // are also valid corners — otherwise the diagonal would clip through an
                // obstacle corner.
                if (dx != 0 && dz != 0)
                {
                    int axialX = cx + dx;
                    int axialZ = cz;
                    int axialZ2 = cx;
                    int axialZ3 = cz + dz;
                    if (!IsCornerValid(axialX, axialZ) || !IsCornerValid(axialZ2, axialZ3))
                    {
                        continue;
                    }
                }

                int neighborIndex = ToIndex(nx, nz);
                if (closed[neighborIndex])
                {
                    continue;
                }

                float stepCost = dx == 0 || dz == 0 ? 1f : 1.41421356237f;
                float candidate = gScore[current] + stepCost;
                // Ties keep the earlier parent, so an equal-cost route never replaces one already
                // recorded.
                if (candidate >= gScore[neighborIndex])
                {
                    continue;
                }

                cameFrom[neighborIndex] = current;
                gScore[neighborIndex] = candidate;
                float f = candidate + Heuristic(nx, nz, goalCorner.X, goalCorner.Z);
                frontier.Enqueue(neighborIndex, f);
            }
        }

        return false;
    }

    /// <summary>
    /// The start corner's cameFrom stays -1, which ends the walk. The path includes both the start
    /// and goal corners.
    /// </summary>
    private void BuildPath(int[] cameFrom, int current, List<Vector2> path)
    {
        // Collect the lattice indices from goal back to start, then reverse them.
        var stack = new Stack<Vector2>();
        int idx = current;
        while (idx >= 0)
        {
            FromIndex(idx, out int cx, out int cz);
            stack.Push(CornerToWorld(cx, cz));
            idx = cameFrom[idx];
        }

        while (stack.Count > 0)
        {
            path.Add(stack.Pop());
        }
    }

    private bool TryFindNearestValidCorner(Vector2 world, out Corner corner, int maxSearchRadius)
    {
        corner = default;

        // Round to nearest lattice intersection.
        int cx = (int)MathF.Round((world.X - _originX) / _cellSize);
        int cz = (int)MathF.Round((world.Y - _originZ) / _cellSize);
        // Positions outside the grid clamp onto the edge corners and then rely on the ring search
        // below.
        cx = Math.Clamp(cx, 0, _cornerWidth - 1);
        cz = Math.Clamp(cz, 0, _cornerHeight - 1);

        if (IsCornerValid(cx, cz))
        {
            corner = new Corner(cx, cz);
            return true;
        }

        // Expand outward in rings until we find something walkable or hit the cap.
        // BFS on the lattice — stops at the first valid corner it reaches.
        var visited = new HashSet<int>();
        var queue = new Queue<(int X, int Z, int Ring)>();
        queue.Enqueue((cx, cz, 0));
        visited.Add(ToIndex(cx, cz));

        while (queue.Count > 0)
        {
            var (currentX, currentZ, ring) = queue.Dequeue();
            // Rings follow 8-connected steps, so each ring is a square around the rounded corner.
            // The first valid corner found in BFS order wins.
            if (ring > maxSearchRadius)
            {
                continue;
            }

            foreach ((int offsetX, int offsetZ) in NeighborOffsets)
            {
                int nx = currentX + offsetX;
                int nz = currentZ + offsetZ;
                if (!IsCornerInBounds(nx, nz))
                {
                    continue;
                }

                int idx = ToIndex(nx, nz);
                if (!visited.Add(idx))
                {
                    continue;
                }

                if (IsCornerValid(nx, nz))
                {
                    corner = new Corner(nx, nz);
                    return true;
                }

                queue.Enqueue((nx, nz, ring + 1));
            }
        }

        return false;
    }

    /// <summary>
    /// Corner (cx, cz) touches cells cx-1..cx by cz-1..cz. Corners on the outer border touch a cell
    /// outside the grid and are never valid.
    /// </summary>
    private bool IsCornerValid(int cx, int cz)
    {
        if (!IsCornerInBounds(cx, cz))
        {
            return false;
        }

        // A corner is a legal traversal vertex only if all four adjacent cells are
        // inside the grid and walkable, because a corner touching a wall should be
        // avoided by chasers.
        for (int dx = -1; dx <= 0; dx++)
        {
            for (int dz = -1; dz <= 0; dz++)
            {
                int gx = cx + dx;
                int gz = cz + dz;
                if (gx < 0 || gx >= _grid.Width || gz < 0 || gz >= _grid.Height)
                {
                    return false;
                }

                CellState state = _grid.GetCell(gx, gz);
                if (!IsWalkableState(state))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Dynamic-block (structure) cells count as walkable here. Any other state blocks every corner
    /// that touches it.
    /// </summary>
    private static bool IsWalkableState(CellState state) => state switch
    {
        CellState.Open => true,
        CellState.DynamicBlock => true,
        _ => false,
    };

    private bool IsCornerInBounds(int cx, int cz) =>
        cx >= 0 && cx < _cornerWidth && cz >= 0 && cz < _cornerHeight;

    /// <summary>
    /// Row-major on the corner lattice: with 11 corners per row, (3, 2) is index 25. FromIndex is
    /// the exact inverse.
    /// </summary>
    private int ToIndex(int cx, int cz) => cx + _cornerWidth * cz;

    private void FromIndex(int index, out int cx, out int cz)
    {
        cz = index / _cornerWidth;
        cx = index - cz * _cornerWidth;
    }

    private float Heuristic(int cx, int cz, int gx, int gz)
    {
        float dx = cx - gx;
        float dz = cz - gz;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    private Vector2 CornerToWorld(Corner corner) =>
        CornerToWorld(corner.X, corner.Z);

    private Vector2 CornerToWorld(int cx, int cz)
    {
        // Corner 0 sits exactly on the grid origin and corner k lies k cell sizes from it, so
        // waypoints land on cell edges, not centers.
        float wx = _originX + cx * _cellSize;
        float wz = _originZ + cz * _cellSize;
        return new Vector2(wx, wz);
    }

    private readonly struct Corner : IEquatable<Corner>
    {
        public Corner(int x, int z)
        {
            X = x;
            Z = z;
        }

        public int X { get; }

        public int Z { get; }

        public bool Equals(Corner other) => X == other.X && Z == other.Z;

        public override bool Equals(object? obj) => obj is Corner corner && Equals(corner);

        public override int GetHashCode() => HashCode.Combine(X, Z);
    }
}
