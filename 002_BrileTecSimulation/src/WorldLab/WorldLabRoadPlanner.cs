/*
 * Plans road routes between arenas and checks short walking legs. Plan does a breadth-first search
 * over main-lane passages to pick a chain of arenas, then turns each hop into waypoints from
 * compiled road geometry: an exit leg in the source arena ending at a seam crossing, then an entry
 * leg in the next arena. Road geometry is cached per SimulationContext and rebuilt when the game
 * data's route revision changes. CanWalkApproach checks one straight move against the nav grid,
 * walls and world objects. AdvanceCrossedSeam moves a resident's route index past a crossing once
 * the resident is on the far side.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.WorldLab;

public static class WorldLabRoadPlanner
{
    /// <summary>
    /// One cache per context; the weak table lets an entry be collected along with its context.
    /// </summary>
    private static readonly ConditionalWeakTable<SimulationContext, RoadCache> Caches = new();

    public static bool CanWalkApproach(SimulationContext context, int arenaIndex, float fromX, float fromZ, float toX, float toZ, float radius = 0.55f)
    {
        var distance = Vector2.Distance(new(fromX, fromZ), new(toX, toZ));
        // Legs longer than 12 units, non-finite distances, or a missing layout or grid are
        // rejected outright.
        if (!float.IsFinite(distance) || distance > 12f || context.ArenaLayout is not { } arena || context.GetGridForArena(arenaIndex) is not { } grid) return false;
        // Samples every 0.25 units and includes both ends, so a 1.0-unit leg gives 4 steps and 5
        // grid checks.
        var steps = Math.Max(1, (int)MathF.Ceiling(distance / 0.25f));
        for (var step = 0; step <= steps; step++)
        {
            var progress = (float)step / steps;
            var (column, row) = grid.WorldToGrid(fromX + ((toX - fromX) * progress), fromZ + ((toZ - fromZ) * progress));
            if (column < 0 || column >= grid.Width || row < 0 || row >= grid.Height || grid.GetCell(column, row) == CellState.Blocked) return false;
        }
        // The wall test uses the mover's radius, and the object test uses ground heights sampled
        // at both ends.
        return !WallCollisionHelper.TryIntersectAnyWall(arena, fromX, fromZ, toX, toZ, radius, out _, out _, out _) &&
            !WorldObjectCollision.IsMovementBlocked(arena, arenaIndex, new(fromX, WorldObjectGround.Sample(context.MultiArena, arenaIndex, fromX, fromZ), fromZ), new(toX, WorldObjectGround.Sample(context.MultiArena, arenaIndex, toX, toZ), toZ), radius);
    }

    public static int AdvanceCrossedSeam(IReadOnlyList<WorldLabWaypoint> route, int index, int arena, float x, float z)
    {
        // The index stays put while the resident is still in the waypoint's own arena.
        if (index >= route.Count || route[index].ArenaIndex == arena) return index;
        // A seam waypoint may advance only when the resident has crossed into
        // the waypoint's target arena near the deterministic connector.
        for (var next = index; next < route.Count; next++)
        {
            var waypoint = route[next];
            if (!waypoint.Crossing) continue;
            // Only the first crossing at or after the index is checked, using Manhattan distance;
            // an offset of 5 in X and 6 in Z totals 11, so the index moves past that crossing.
            return waypoint.ArenaIndex == arena && MathF.Abs(x - waypoint.X) + MathF.Abs(z - waypoint.Z) <= 12f ? next + 1 : index;
        }
        return index;
    }

    public static List<WorldLabWaypoint> Plan(SimulationContext context, int fromArena, int toArena, float toX, float toZ) => PlanAvoiding(context, fromArena, toArena, toX, toZ, null);

    internal static List<WorldLabWaypoint> PlanAvoiding(SimulationContext context, int fromArena, int toArena, float toX, float toZ, IReadOnlySet<int>? avoid)
    {
        // The parent map is also the visited set; -1 marks the start arena.
        var parent = new Dictionary<int, int> { [fromArena] = -1 };
        var queue = new Queue<int>(); queue.Enqueue(fromArena);
        // Neighbours are visited in ascending order, so ties between equal-length chains resolve
        // the same way each time. Arena 3 is never entered, even as the target, and avoided arenas
        // are skipped unless they are the target.
        while (queue.TryDequeue(out var arena) && !parent.ContainsKey(toArena))
            foreach (var destination in WorldPassageCatalog.All.Where(p => p.Source == arena && p.Lane == PassageLane.Main).Select(p => p.Destination).Distinct().Where(a => a != 3 && (a == toArena || avoid?.Contains(a) != true)).Order())
                if (parent.TryAdd(destination, arena)) queue.Enqueue(destination);
        // An empty list means no arena chain or no road geometry was found.
        if (!parent.ContainsKey(toArena)) return [];
        var arenas = new List<int>();
        for (var arena = toArena; arena != -1; arena = parent[arena]) arenas.Add(arena);
        arenas.Reverse();
        var cache = Caches.GetValue(context, static _ => new());
        // Revision starts at -1, which forces the first load; a revision change clears the
        // compiled vertices, which depend on the route set.
        if (cache.Revision != context.GameData.ArenaRoutesRevision)
        {
            cache.Routes = ArenaRouteCatalog.Resolve(context.GameData).ToArray();
            cache.Vertices.Clear(); cache.Revision = context.GameData.ArenaRoutesRevision;
        }
        var routes = cache.Routes;
        var points = new List<WorldLabWaypoint>();
        for (var index = 0; index + 1 < arenas.Count; index++)
        {
            var source = arenas[index]; var destination = arenas[index + 1];
            // Each hop adds the exit leg in the source arena, then the entry leg read back from
            // the destination arena's road. Any failure drops the whole plan.
            if (!TryAppend(source, destination, false) || !TryAppend(destination, source, true)) return [];
        }
        points.Add(new(toX, toZ, toArena, false));
        return points;

        bool TryAppend(int source, int destination, bool reverse)
        {
            // Picks the lowest-ordinal-id Main road in this arena that has a point leading to the
            // wanted neighbour.
            var route = routes.Where(r => r.ArenaIndex == source && r.RoadClass == "Main" && r.Points.Any(p => p.PassageDestination == destination))
                .OrderBy(r => r.Id, StringComparer.Ordinal).FirstOrDefault();
            if (route is null) return false;
            var center = context.MultiArena.ArenaCenters[source];
            if (!cache.Vertices.TryGetValue(route.Id, out var vertices))
            {
                var spans = RouteGeometry.CompileShaped(route, new(center.X, center.Z), routes).Spans;
                if (spans.Count == 0) return false;
                vertices = [spans[0].A, .. spans.Select(static s => s.B)];
                cache.Vertices.Add(route.Id, vertices);
            }
            var activePath = vertices.ToList();
            // Points the path so it ends at the passage. The entry leg is flipped again so it
            // starts there, and it skips that first point, which the exit leg has already added.
            if (route.Points[0].PassageDestination == destination) activePath.Reverse();
            if (reverse) activePath.Reverse();
            for (var index = 0; index < activePath.Count; index++)
            {
                var point = activePath[index];
                if (reverse && index == 0) continue;
                // Only the last point of an exit leg is the seam; it is tagged with the next arena
                // so AdvanceCrossedSeam can match it.
                var final = !reverse && index == activePath.Count - 1;
                var half = context.MultiArena.ArenaSizes[source] / 2f;
                // Skips points near the arena edge; for size 100, half is 50, so points more than
                // 45 from the center are dropped.
                if (!final && (Math.Abs(point.X - center.X) > half - 5f || Math.Abs(point.Y - center.Z) > half - 5f)) continue;
                var grid = context.GetGridForArena(source);
                if (!final && !grid.IsWalkable(point.X, point.Y))
                {
                    var nearest = grid.FindNearestValidCell(point.X, point.Y);
                    // A point off the walkable grid is snapped to the nearest valid cell, but only
                    // within the road's half-width.
                    if (nearest is null || Vector2.Distance(point, new(nearest.Value.X, nearest.Value.Z)) > route.HalfWidth) return false;
                    point = new(nearest.Value.X, nearest.Value.Z);
                }
                points.Add(new(point.X, point.Y, final ? destination : source, final));
            }
            return true;
        }
    }

    /// <summary>
    /// Routes come from the current game data, and compiled vertices are keyed by route id.
    /// </summary>
    private sealed class RoadCache { public long Revision = -1; public ArenaRouteDefinition[] Routes = []; public Dictionary<string, Vector2[]> Vertices = new(StringComparer.Ordinal); }
}
