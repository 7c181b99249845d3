/*
 * Turns authored route points into straight spans with linearly varying width, and answers
 * point-on-route queries through a grid of span indices. Compiling walks each pair of consecutive
 * points, builds a cubic Bézier for it, picks a per-segment shape, and recursively subdivides
 * until every piece is close enough to a line. The constructor then files each span into every
 * grid cell its widened bounding box touches. Shaping first decides whether each route end is a
 * dead end by testing it against sibling routes compiled without shaping or offset. That decision
 * then feeds into the shaped compile.
 */
using System.Numerics;
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.Navigation;

public sealed class RouteGeometry
{
    public const float CurveTolerance = 0.12f;
    private const float BucketSize = 12f;
    private readonly RouteSpan[] _spans;
    /// <summary>
    /// Maps a 12-unit grid cell to the indices of every span whose widened bounding box overlaps
    /// it. One span can be listed in many cells.
    /// </summary>
    private readonly Dictionary<(int X, int Z), int[]> _buckets = [];

    public IReadOnlyList<RouteSpan> Spans => _spans;

    public RouteGeometry(IEnumerable<RouteSpan> spans)
    {
        _spans = new List<RouteSpan>(spans).ToArray();
        var buckets = new Dictionary<(int X, int Z), List<int>>();
        for (var i = 0; i < _spans.Length; i++)
        {
            var span = _spans[i];
            // The box grows by HalfWidth on both axes, so a wide span still lands in cells its
            // centre line never crosses.
            var min = Vector2.Min(span.A, span.B) - new Vector2(span.HalfWidth);
            var max = Vector2.Max(span.A, span.B) + new Vector2(span.HalfWidth);
            for (var z = Cell(min.Y); z <= Cell(max.Y); z++)
                for (var x = Cell(min.X); x <= Cell(max.X); x++)
                {
                    if (!buckets.TryGetValue((x, z), out var list)) buckets[(x, z)] = list = [];
                    list.Add(i);
                }
        }
        foreach (var (key, values) in buckets) _buckets.Add(key, values.ToArray());
    }

    /// <summary>
    /// Returns only the spans filed under the query's own cell, or an empty span when nothing was
    /// filed there. Callers must still run the exact distance test.
    /// </summary>
    public ReadOnlySpan<int> Candidates(float x, float z)
        => _buckets.TryGetValue((Cell(x), Cell(z)), out var values) ? values : [];

    public bool Contains(float x, float z)
    {
        var point = new Vector2(x, z);
        var candidates = Candidates(x, z);
        for (var i = 0; i < candidates.Length; i++)
        {
            var span = _spans[candidates[i]];
            var t = Project(point, span);
            var radius = span.WidthA + ((span.WidthB - span.WidthA) * t);
            // 0.49 is 0.7 squared, so a point counts only when it lies within 0.7 times the width
            // interpolated at its projection. For example, with width 10 the point must be within
            // 7 units of the centre line.
            if (Vector2.DistanceSquared(point, Vector2.Lerp(span.A, span.B, t)) <= radius * radius * 0.49f) return true;
        }
        return false;
    }

    /// <summary>
    /// Gives the clamped 0..1 parameter of the point's nearest spot on the span. The 1e-8 floor
    /// keeps a zero-length span from dividing by zero and returns 0 for it.
    /// </summary>
    public static float Project(Vector2 point, RouteSpan s)
        => Math.Clamp(Vector2.Dot(point - s.A, s.B - s.A) / MathF.Max(1e-8f, Vector2.DistanceSquared(s.A, s.B)), 0f, 1f);

    /// <summary>Compiles authored route points into deterministic adaptive cubic spans.</summary>
    public static RouteGeometry Compile(ArenaRouteDefinition route, Vector2 offset = default)
        => Compile(route, offset, RouteShaping.None);

    /// <summary>Compiles geometry with warp and taper shaping resolved from the arena's whole route network.</summary>
    public static RouteGeometry CompileShaped(ArenaRouteDefinition route, Vector2 offset, IReadOnlyList<ArenaRouteDefinition> allRoutes)
        => Compile(route, offset, ResolveShaping(route, allRoutes));

    /// <summary>
    /// Compiles every route into its own arena, resolving dead ends against that arena's sibling
    /// routes. The dead-endedness test uses those siblings' geometry, so the unshaped geometry is
    /// compiled once and kept rather than rebuilt on each pair — the test is self-exclusive and
    /// unaffected by shaping. Peak memory is every plain span alongside every shaped one.
    /// </summary>
    public static RouteGeometry[] CompileAllShaped(IReadOnlyList<ArenaRouteDefinition> routes,
        Func<int, Vector2> arenaOffset)
    {
        var shaping = ResolveAllShaping(routes);
        var geometry = new RouteGeometry[routes.Count];
        for (var i = 0; i < routes.Count; i++)
            geometry[i] = Compile(routes[i], arenaOffset(routes[i].ArenaIndex), shaping[i]);
        return geometry;
    }

    /// <summary>
    /// The shaping <see cref="ResolveAllShaping"/> yields for <paramref name="routes"/>, index for
    /// index. Exposed so a differently grouped set of routes can be shaped against the same
    /// reference set.
    /// </summary>
    public static RouteShaping[] ResolveAllShaping(IReadOnlyList<ArenaRouteDefinition> routes)
    {
        // Every route is compiled once, unshaped and unoffset, so each dead-end test reuses these
        // instead of recompiling its siblings.
        var plain = new RouteGeometry[routes.Count];
        for (var i = 0; i < routes.Count; i++)
            plain[i] = Compile(routes[i], default);

        var shaping = new RouteShaping[routes.Count];
        for (var i = 0; i < routes.Count; i++)
        {
            var route = routes[i];
            // A route with fewer than two points has no segment to warp or taper.
            shaping[i] = route.Points.Count < 2
                ? RouteShaping.None
                : new RouteShaping(
                    Warp: true,
                    TaperStart: IsDeadEnd(route, 0, routes, plain),
                    TaperEnd: IsDeadEnd(route, route.Points.Count - 1, routes, plain));
        }
        return shaping;
    }

    public static RouteGeometry Compile(ArenaRouteDefinition route, Vector2 offset, RouteShaping shaping)
    {
        // The tuple carries the route, the offset and the output list down the recursive Split, so
        // each emitted span can be offset and given the route's strength.
        var builder = (route, offset, spans: new List<RouteSpan>());
        var lastSegment = route.Points.Count - 2;
        for (var i = 0; i + 1 < route.Points.Count; i++)
        {
            var a = route.Points[i];
            var b = route.Points[i + 1];
            var p0 = Point(a);
            var p3 = Point(b);
            var chord = Vector2.Distance(p0, p3);
            // Consecutive points closer than 1e-3 produce no span at all, so duplicated points are
            // dropped rather than emitted as degenerate pieces.
            if (chord < 1e-3f) continue;
            // An authored handle is used only when both coordinates are present. Otherwise the
            // tangent follows the direction from the previous point to the next one, at a third of
            // the chord length. The first point falls back to its own position as the previous
            // point.
            var p1 = a.OutgoingX is { } ax && a.OutgoingZ is { } az
                ? new Vector2(ax, az)
                : p0 + Tangent(p3 - (i > 0 ? Point(route.Points[i - 1]) : p0), chord);
            var p2 = b.IncomingX is { } bx && b.IncomingZ is { } bz
                ? new Vector2(bx, bz)
                : p3 - Tangent((i + 2 < route.Points.Count ? Point(route.Points[i + 2]) : p3) - p0, chord);
            // Tapering applies only to the first segment's start and the last segment's end. A
            // skipped short segment does not shift which segments count as first and last.
            var segment = SegmentShape.Create(route, i, chord, shaping,
                shaping.TaperStart && i == 0, shaping.TaperEnd && i == lastSegment, p0, p1, p2, p3);
            // A point's own HalfWidth overrides the route-wide value for that end of the segment.
            Split(p0, p1, p2, p3, a.HalfWidth ?? route.HalfWidth, b.HalfWidth ?? route.HalfWidth,
                0f, 1f, 0, in segment, ref builder);
        }
        return new RouteGeometry(builder.spans);
    }

    /// <summary>
    /// The shaping a route takes within its arena's whole network: always warped, and tapered at
    /// each end nothing else lands on.
    /// </summary>
    public static RouteShaping ResolveShaping(ArenaRouteDefinition route, IReadOnlyList<ArenaRouteDefinition> allRoutes)
    {
        if (route.Points.Count < 2) return RouteShaping.None;
        var taperStart = IsDeadEnd(route, 0, allRoutes, null);
        var taperEnd = IsDeadEnd(route, route.Points.Count - 1, allRoutes, null);
        return new RouteShaping(Warp: true, TaperStart: taperStart, TaperEnd: taperEnd);
    }

    private static bool IsDeadEnd(ArenaRouteDefinition route, int index, IReadOnlyList<ArenaRouteDefinition> allRoutes,
        RouteGeometry[]? plainCache)
    {
        // The checks run in order: a passage door is never a dead end, then a declared taper
        // always is, then shared connection ids, then geometric landing on a sibling route.
        var endpoint = route.Points[index];
        // A door keeps its rough end even where it dives into a wall.
        if (endpoint.PassageDestination is not null) return false;
        // A declared dead end tapers even when a sibling crossing would otherwise count
        // as landing on the route.
        if (route.TaperEnds) return true;
        var point = new Vector2(endpoint.X, endpoint.Z);
        for (var r = 0; r < allRoutes.Count; r++)
        {
            var other = allRoutes[r];
            if (other.ArenaIndex != route.ArenaIndex) continue;
            for (var p = 0; p < other.Points.Count; p++)
            {
                // Any point of a route in the same arena, including this route's other points but
                // not the endpoint itself, cancels the taper when it carries the same non-empty
                // connection id.
                if (ReferenceEquals(other, route) && p == index) continue;
                var candidate = other.Points[p];
                if (endpoint.ConnectionId.Length > 0
                    && string.Equals(candidate.ConnectionId, endpoint.ConnectionId, StringComparison.Ordinal))
                    return false;
            }
            if (ReferenceEquals(other, route)) continue;
            // Without a cache, every call recompiles the sibling route unshaped. The endpoint is
            // also unoffset, so both sit in the same frame.
            var geometry = plainCache?[r] ?? Compile(other);
            var candidates = geometry.Candidates(point.X, point.Y);
            for (var c = 0; c < candidates.Length; c++)
            {
                var span = geometry._spans[candidates[c]];
                var t = Project(point, span);
                var radius = span.WidthA + ((span.WidthB - span.WidthA) * t);
                // The endpoint lands on a sibling when it lies within that span's interpolated
                // width plus half a unit.
                if (Vector2.Distance(point, Vector2.Lerp(span.A, span.B, t)) <= radius + 0.5f) return false;
            }
        }
        return true;
    }

    private static Vector2 Tangent(Vector2 v, float length)
        => v.LengthSquared() < 1e-8f ? Vector2.Zero : Vector2.Normalize(v) * (length / 3f);

    private static Vector2 Point(ArenaRoutePoint p) => new(p.X, p.Z);
    /// <summary>
    /// Floor rather than truncation keeps negative coordinates in their own cell: -0.5 maps to cell
    /// -1, not 0.
    /// </summary>
    private static int Cell(float value) => (int)MathF.Floor(value / BucketSize);

    private readonly struct SegmentShape
    {
        private readonly Vector2 _p0, _p1, _p2, _p3;
        private readonly float _amplitude, _s1, _s2, _phase, _breath, _length;
        private readonly bool _taperStart, _taperEnd;
        public bool Shaped { get; }

        private SegmentShape(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float amplitude, float s1, float s2,
            float phase, float breath, float length, bool taperStart, bool taperEnd)
        {
            _p0 = p0; _p1 = p1; _p2 = p2; _p3 = p3; _amplitude = amplitude; _s1 = s1; _s2 = s2;
            _phase = phase; _breath = breath; _length = length; _taperStart = taperStart; _taperEnd = taperEnd;
            // A default-constructed shape has every field zero and reports false here, so Split
            // emits plain spans for it.
            Shaped = amplitude > 0f || breath != 0f || taperStart || taperEnd;
        }

        public static SegmentShape Create(ArenaRouteDefinition route, int segmentIndex, float length,
            RouteShaping shaping, bool taperStart, bool taperEnd, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
        {
            if (!shaping.Warp && !taperStart && !taperEnd) return default;
            var amplitude = 0f;
            var s1 = 0f;
            var s2 = 0f;
            var phase = 0f;
            var breath = 0f;
            if (shaping.Warp)
            {
                // Seeding from the route id and segment index makes the warp repeat exactly on
                // every compile of the same route.
                var rng = new Procedural.DeterministicRng(
                    Procedural.DeterministicRng.HashSeed("route-warp:" + route.Id, segmentIndex), 15726070495360670683ul);
                var big = string.Equals(route.RoadClass, "Main", StringComparison.Ordinal);
                // The amplitude is the half-width times 0.3 for "Main" roads or 0.45 for others,
                // capped at 6% of the chord. For half-width 4 and chord 50, that is min(1.8, 3) =
                // 1.8 for a non-main road.
                amplitude = MathF.Min(route.HalfWidth * (big ? TaperTipStrength : 0.45f), length * 0.06f);
                s1 = rng.NextRange(-1f, 1f);
                s2 = rng.NextRange(-1f, 1f);
                phase = rng.NextRange(0f, MathF.PI * 2f);
                breath = rng.NextRange(-0.1f, 0.1f);
            }
            return new SegmentShape(p0, p1, p2, p3, amplitude, s1, s2, phase, breath, length, taperStart, taperEnd);
        }

        /// <summary>Pushes a subdivision control point sideways off the undisplaced span's sample.</summary>
        public Vector2 Displace(Vector2 point, float t)
        {
            // The ends are never moved, so warped segments still meet their neighbours and the
            // authored points.
            if (_amplitude <= 0f || t <= 0f || t >= 1f) return point;
            var pinch = MathF.Sin(MathF.PI * t);
            pinch *= pinch;
            // The bracketed term spans at most ±1.6, so dividing by 1.6 keeps the offset within
            // ±amplitude. The squared sine fades it to zero at both ends.
            var offset = _amplitude * pinch * (_s1 + (0.6f * _s2 * MathF.Sin((MathF.PI * 2f * t) + _phase))) / 1.6f;
            // The undisplaced curve's own tangent. The displaced one is approximated rather
            // than recompiled: amplitude is small, so the error stays small.
            var u = 1f - t;
            var tangent = (3f * u * u * (_p1 - _p0)) + (6f * u * t * (_p2 - _p1)) + (3f * t * t * (_p3 - _p2));
            if (tangent.LengthSquared() < 1e-8f) tangent = _p3 - _p0;
            if (tangent.LengthSquared() < 1e-8f) return point;
            tangent = Vector2.Normalize(tangent);
            return point + (new Vector2(-tangent.Y, tangent.X) * offset);
        }

        /// <summary>
        /// Away from tapers this is 0.4 + 0.6 = 1, scaled by up to ±10% of breath, which peaks
        /// mid-segment. At a fully tapered tip the width drops to 0.4 of its value.
        /// </summary>
        public float WidthScale(float t) => (1f + (_breath * MathF.Sin(MathF.PI * t) * MathF.Sin(MathF.PI * t)))
            * (TaperTipWidth + (0.6f * Taper(t)));

        public float StrengthScale(float t) => TaperTipStrength + ((1f - TaperTipStrength) * Taper(t));

        /// <summary>
        /// One along the segment, easing to zero over the taper ramp at each tapered end.
        /// </summary>
        private float Taper(float t)
        {
            // The ramp is 9 units or 60% of the segment, whichever is shorter. For a 20-unit
            // segment with a tapered start, t = 0.1 gives Smooth(2/9) ≈ 0.126.
            var ramp = MathF.Min(TaperLength, _length * 0.6f);
            var value = 1f;
            if (_taperStart) value = MathF.Min(value, Smooth(t * _length / ramp));
            if (_taperEnd) value = MathF.Min(value, Smooth((1f - t) * _length / ramp));
            return value;
        }

        private static float Smooth(float x)
        {
            x = Math.Clamp(x, 0f, 1f);
            return x * x * (3 - 2 * x);
        }
    }

    /// <summary>
    /// Shaped segments are split until each span is at most 3 units long, so the sideways warp is
    /// sampled finely enough to show.
    /// </summary>
    public const float WarpMaxSpanLength = 3f;
    public const float TaperTipWidth = 0.4f;
    public const float TaperTipStrength = 0.3f;
    public const float TaperLength = 9f;

    private static void Split(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float wa, float wb, float ta, float td, int depth,
        in SegmentShape segment, ref (ArenaRouteDefinition route, Vector2 offset, List<RouteSpan> spans) e)
    {
        // The error is how far the two inner control points sit from the chord. The curve lies
        // inside their hull, so this bounds how far the curve strays from a straight span.
        var candidate = new RouteSpan(a, d, wa, wb, e.route.Strength);
        var error = MathF.Max(
            Vector2.Distance(b, Vector2.Lerp(a, d, Project(b, candidate))),
            Vector2.Distance(c, Vector2.Lerp(a, d, Project(c, candidate))));
        var warpFits = !segment.Shaped || Vector2.Distance(a, d) <= WarpMaxSpanLength;
        // The depth cap of 10 stops the recursion at no more than 1024 spans per segment, even if
        // the tolerance is never met.
        if ((error <= CurveTolerance && warpFits) || depth >= 10)
        {
            if (!segment.Shaped)
            {
                e.spans.Add(new RouteSpan(a + e.offset, d + e.offset, wa, wb, e.route.Strength));
                return;
            }
            // Strength is scaled at the span's mid-parameter. Each endpoint is displaced at its
            // own parameter, so adjacent spans share the same displaced point at their joint.
            var t = (ta + td) * 0.5f;
            e.spans.Add(new RouteSpan(
                segment.Displace(a, ta) + e.offset, segment.Displace(d, td) + e.offset,
                wa * segment.WidthScale(ta), wb * segment.WidthScale(td),
                e.route.Strength * segment.StrengthScale(t)));
            return;
        }

        // One de Casteljau step at the midpoint splits the cubic into two exact halves. Width and
        // the ta..td parameter range are halved linearly alongside it.
        var ab = (a + b) * 0.5f;
        var bc = (b + c) * 0.5f;
        var cd = (c + d) * 0.5f;
        var abc = (ab + bc) * 0.5f;
        var bcd = (bc + cd) * 0.5f;
        var mid = (abc + bcd) * 0.5f;
        var wm = (wa + wb) * 0.5f;
        var tm = (ta + td) * 0.5f;
        Split(a, ab, abc, mid, wa, wm, ta, tm, depth + 1, in segment, ref e);
        Split(mid, bcd, cd, d, wm, wb, tm, td, depth + 1, in segment, ref e);
    }
}
