/*
 * Answers whether two world positions connect through walkable grid cells, using greedy best-first
 * search ordered by Manhattan distance to the goal and capped at a number of dequeues. The queue
 * and visited set are fields reused and cleared on every call, so one instance cannot run
 * overlapping searches.
 */
using System.Numerics;

namespace BrileTec.Simulation.World;

/// <summary>Bounded solver for the walkable-cell graph of a navigation grid.</summary>
public sealed class BoundedNavigationReachability
{
    private readonly PriorityQueue<(int X, int Z), (int Score, int X, int Z)> _frontier = new(512);
    private readonly HashSet<(int X, int Z)> _visited = new(1024);

    public bool CanReach(NavigationGrid grid, Vector3 from, Vector3 to, int budget = 256)
    {
        _frontier.Clear();
        _visited.Clear();
        var start = grid.WorldToGrid(from.X, from.Z);
        var goal = grid.WorldToGrid(to.X, to.Z);
        if (!grid.IsWalkableCell(start.X, start.Z) || !grid.IsWalkableCell(goal.X, goal.Z))
            return false;

        _frontier.Enqueue(start, (0, start.X, start.Z));
        _visited.Add(start);
        var iterations = 0;
        // The budget counts dequeued cells, not enqueued ones; running out of budget returns false
        // even when a path exists.
        while (_frontier.Count > 0 && iterations++ < budget)
        {
            var current = _frontier.Dequeue();
            if (current.X == goal.X && current.Z == goal.Z)
                return true;

            for (var dz = -1; dz <= 1; dz++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dz == 0)
                        continue;
                    var x = current.X + dx;
                    var z = current.Z + dz;
                    // A diagonal step needs both adjacent orthogonal cells to be walkable, so the
                    // search never cuts a blocked corner.
                    if (!grid.IsWalkableCell(x, z) ||
                        (dx != 0 && dz != 0 &&
                         (!grid.IsWalkableCell(current.X + dx, current.Z) || !grid.IsWalkableCell(current.X, current.Z + dz))))
                    {
                        continue;
                    }
                    if (!_visited.Add((x, z)))
                        continue;
                    // The priority tuple compares element by element, so ties on distance break by
                    // lower X and then lower Z, keeping the order deterministic.
                    _frontier.Enqueue((x, z), (Math.Abs(x - goal.X) + Math.Abs(z - goal.Z), x, z));
                }
            }
        }
        return false;
    }
}
