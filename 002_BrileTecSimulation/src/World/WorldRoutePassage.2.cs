/*
 * Finds where a passage meets a route point in its source arena and returns that point in world
 * space, a unit tangent from the route's compiled spans and the lane half width, or false with all
 * outputs zeroed.
 */
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;

namespace BrileTec.Simulation.World;

public static class WorldRoutePassage
{
    public const float LaneOffsetTolerance = 1f;

    public static bool TryResolve(WorldPassage passage, MultiArenaLayout world,
        out Vector2 position, out Vector2 tangent, out float halfWidth)
    {
        tangent = position = default;
        halfWidth = 0;
        var routes = new List<ArenaRouteDefinition>(ArenaRouteCatalog.Resolve(null));
        foreach (var route in routes)
        {
            if (route.ArenaIndex != passage.Source) continue;
            for (int index = 0; index < route.Points.Count; index++)
            {
                var point = route.Points[index];
                if (point.PassageDestination != passage.Destination) continue;
                // Passages on the left or right edge are matched by the point's Z, all others by
                // its X, within one unit of the passage offset.
                float offset = passage.Edge is ArenaEdge.Left or ArenaEdge.Right ? point.Z : point.X;
                if (MathF.Abs(offset - passage.Offset) > LaneOffsetTolerance) continue;
                var center = world.ArenaCenters[passage.Source];
                position = new(point.X + center.X, point.Z + center.Z);
                var compiled = RouteGeometry.CompileShaped(route, new(center.X, center.Z), routes);
                // The first route point uses the first span reversed, and any other matching point
                // uses the last span; the empty-span check runs before indexing.
                int last = index == 0 ? 0 : compiled.Spans.Count - 1;
                if (compiled.Spans.Count == 0) return false;
                var span = compiled.Spans[last];
                tangent = Vector2.Normalize(index == 0 ? span.A - span.B : span.B - span.A);
                // A point's own half width overrides the route default.
                halfWidth = point.HalfWidth ?? route.HalfWidth;
                return true;
            }
        }
        return false;
    }
}
