/*
 * Compiles authored point lists into road geometry and maps travel distance along the convoy road
 * to positions and headings. Roads, WheelStopPoint and StopDistances all read Convoy's spans, so
 * these static initializers must keep their textual order.
 */
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
namespace BrileTec.Shared.Navigation;
public static class LastCartRoadGeometry
{
    public static RouteGeometry Convoy { get; } = Compile("intro.convoy", LastCartRoute.Convoy, 2.6f);
    /// <summary>
    /// Rotates the offset by the first span's heading, Atan2(X, Y), and anchors it at the first
    /// convoy point.
    /// </summary>
    public static Vector2 WheelStopPoint { get { var span = Convoy.Spans[0]; var d = span.B - span.A; return LastCartRoute.Convoy[0] + LastCartRoute.Rotate(LastCartRoute.WheelStopOffset, MathF.Atan2(d.X, d.Y)); } }
    public static IReadOnlyList<RouteGeometry> Roads { get; } = Array.AsReadOnly(new[] { Convoy, Compile("intro.wheel-stop", [LastCartRoute.Convoy[0], WheelStopPoint], .9f), Compile("intro.ridge", LastCartRoute.ArcherBranch, 1.2f) });
    private static RouteGeometry Compile(string id, ReadOnlySpan<Vector2> points, float width)
    {
        var route = new ArenaRouteDefinition { Id = id, HalfWidth = width, Strength = .85f };
        foreach (var p in points)
            route.Points.Add(new ArenaRoutePoint { X = p.X, Z = p.Y });
        return RouteGeometry.Compile(route, default);
    }
    private static readonly float[] StopDistances = BuildStops();
    /// <summary>
    /// Cumulative length where each span ends on the next authored point (within 0.01); entry 0
    /// stays 0. Points (0,0),(0,3),(4,3) give [0,3,7] if the spans stay straight.
    /// </summary>
    private static float[] BuildStops()
    {
        var result = new float[LastCartRoute.Convoy.Length];
        var distance = 0f;
        var next = 1;
        foreach (var span in Convoy.Spans)
        {
            distance += Vector2.Distance(span.A, span.B);
            if (next < result.Length && Vector2.DistanceSquared(span.B, LastCartRoute.Convoy[next]) < .0001f)
                result[next++] = distance;
        }
        if (next != result.Length) throw new InvalidOperationException("Convoy curve lost an authored stop.");
        return result;
    }
    public static float StopDistance(int step) => StopDistances[LastCartRoute.StopIndex(step)];
    public static Vector2 Sample(float distance, out float yaw)
    {
        // Negative values clamp to 0; NaN or infinity become 0.
        distance = float.IsFinite(distance) ? MathF.Max(0, distance) : 0;
        Vector2? stop = null;
        // Near a stop, return the exact authored point so float drift cannot shift the cart off
        // it.
        for (var s = 0; s < StopDistances.Length; ++s) if (MathF.Abs(distance - StopDistances[s]) <= .001f) { stop = LastCartRoute.Convoy[s]; break; }
        foreach (var span in Convoy.Spans)
        {
            var d = span.B - span.A; var length = d.Length();
            if (distance <= length)
            { yaw = MathF.Atan2(d.X, d.Y); return stop ?? Vector2.Lerp(span.A, span.B, length > .0001f ? distance / length : 0); }
            distance -= length;
        }
        // Past the end, hold at the final point with the last heading.
        var last = Convoy.Spans[^1]; yaw = MathF.Atan2(last.B.X - last.A.X, last.B.Y - last.A.Y); return last.B;
    }
    /// <summary>
    /// Clearance radius is half width + 0.75 + non-negative footprint: 2.6 + 0.75 + 1 = 4.35.
    /// </summary>
    public static bool IsSceneryClear(float x, float z, float footprint) { var p = new Vector2(x, z); foreach (var road in Roads) foreach (var span in road.Spans) { var r = span.HalfWidth + .75f + MathF.Max(0, footprint); if (Vector2.DistanceSquared(p, Vector2.Lerp(span.A, span.B, RouteGeometry.Project(p, span))) < r * r) return false; } return true; }
}
