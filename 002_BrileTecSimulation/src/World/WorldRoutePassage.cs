/*
 * Finds where a passage meets a route in its source arena. It reports that world-space point, the
 * route's outward direction there, and the half width.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.World;

public static class WorldRoutePassage
{
    public const float LaneOffsetTolerance = 1f;

    public static bool TryResolve(WorldPassage passage, MultiArenaLayout world,
        out Vector2 position, out Vector2 tangent, out float halfWidth)
    {
        // Routes are resolved from the default catalog on every call, and the same list is handed
        // to shape compilation.
        var routes = new List<ArenaRouteDefinition>(ArenaRouteCatalog.Resolve(catalog: null));
        position = tangent = default;
        halfWidth = 0;
        foreach (var route in routes)
        {
            if (route.ArenaIndex != passage.Source)
                continue;
            for (var index = 0; index < route.Points.Count; index++)
            {
                var point = route.Points[index];
                if (point.PassageDestination != passage.Destination)
                    continue;
                // Matches the along-edge axis against the passage offset, as SeamPoint does. A
                // point within 1 unit qualifies, and the first match wins.
                var lane = passage.Edge is ArenaEdge.NegX or ArenaEdge.PosX ? point.Z : point.X;
                if (MathF.Abs(lane - passage.Offset) > LaneOffsetTolerance)
                    continue;
                var center = world.ArenaCenters[passage.Source];
                position = new Vector2(point.X + center.X, point.Z + center.Z);
                var compiled = RouteGeometry.CompileShaped(
                    route, new Vector2(center.X, center.Z), routes);
                if (compiled.Spans.Count == 0)
                    return false;
                // For a first point, the first span is reversed so the tangent points away from
                // the route; any other index uses the last span's forward direction. With zero
                // spans the method fails, but the position has already been set.
                var span = index == 0
                    ? compiled.Spans[0]
                    : compiled.Spans[compiled.Spans.Count - 1];
                tangent = Vector2.Normalize(index == 0 ? span.A - span.B : span.B - span.A);
                halfWidth = point.HalfWidth ?? route.HalfWidth;
                return true;
            }
        }
        return false;
    }
}
