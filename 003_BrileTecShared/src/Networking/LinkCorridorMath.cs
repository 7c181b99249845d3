/*
 * Provides 2D segment geometry for corridor checks. ClosestPoint projects a point onto a segment.
 * Crosses uses it as a fallback when the exact intersection test finds nothing, to catch segments
 * that pass within a radius of each other.
 */
using System.Numerics;

namespace BrileTec.Shared.Networking;

public static class LinkCorridorMath
{
    public static Vector2 ClosestPoint(Vector2 point, Vector2 a, Vector2 b)
    {
        var segment = b - a;
        var denominator = segment.LengthSquared();
        // Clamping t to [0,1] keeps the result on the segment. For example, point (5,5) against
        // (0,0)–(10,0) gives t=0.5 and (5,0). A near-zero-length segment returns a.
        var t = denominator < 0.00001f ? 0f : Math.Clamp(Vector2.Dot(point - a, segment) / denominator, 0f, 1f);
        return a + segment * t;
    }

    public static bool Crosses(Vector2 from, Vector2 to, Vector2 a, Vector2 b, float radius)
    {
        var path = to - from;
        var corridor = b - a;
        var denominator = Cross(path, corridor);
        // Parallel or degenerate segments skip the exact test and rely only on the radius checks
        // below.
        if (MathF.Abs(denominator) > 0.00001f)
        {
            // t is the position along the path and u the position along the corridor. Both must
            // lie in [0,1] for the segments to intersect.
            var t = Cross(a - from, corridor) / denominator;
            var u = Cross(a - from, path) / denominator;
            if (t is >= 0f and <= 1f && u is >= 0f and <= 1f)
            {
                return true;
            }
        }

        // When two segments do not intersect, their closest pair of points includes an endpoint of
        // one of them, so four endpoint checks cover the minimum gap.
        var radiusSquared = radius * radius;
        return Vector2.DistanceSquared(from, ClosestPoint(from, a, b)) <= radiusSquared ||
               Vector2.DistanceSquared(to, ClosestPoint(to, a, b)) <= radiusSquared ||
               Vector2.DistanceSquared(a, ClosestPoint(a, from, to)) <= radiusSquared ||
               Vector2.DistanceSquared(b, ClosestPoint(b, from, to)) <= radiusSquared;
    }

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;
}
