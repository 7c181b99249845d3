/*
 * Describes authored terrain patches in an arena, and turns the rectangular ones of one kind into
 * a field that says how strongly a world point lies on a path or road.
 * ArenaTerrainFeature.Contains tests a point against a rotated rectangle or ellipse.
 * ArenaRouteCoverageField.Build filters features by arena, kind and rectangle shape. It caches
 * each match as an oriented segment with a world bounding box, then builds route spans from the
 * same features. Sample walks the segments and layers noise-driven wander, breathing width,
 * braiding and a speckled fringe; SampleSmoothed measures distance to the spans with a noisy
 * falloff and ford gaps.
 */
using BrileTec.Shared.Procedural;

namespace BrileTec.Simulation.World;

/// <summary>
/// One authored ground patch or planted beacon. Rectangles are
/// rotation-aware and used by the walking routes; ellipses remain the
/// backcompatible radial artwork shape.
/// </summary>
public readonly record struct ArenaTerrainFeature(
    int ArenaIndex,
    ArenaTerrainFeatureKind Kind,
    ArenaTerrainFeatureShape Shape,
    Stride.Core.Mathematics.Vector3 Center,
    float RadiusX,
    float RadiusZ,
    float RotationRadians,
    float Strength)
{
    /// <summary>
    /// When set, SetGeometry uses this span directly instead of deriving one from the rectangle's
    /// centre, rotation and radii.
    /// </summary>
    public BrileTec.Shared.Navigation.RouteSpan? RouteSpan { get; init; }

    /// <summary>
    /// Returns false for another arena or for a non-positive radius, which also keeps the ellipse
    /// division below from dividing by zero.
    /// </summary>
    public bool Contains(float worldX, float worldZ, int arenaIndex)
    {
        if (arenaIndex != ArenaIndex || RadiusX <= 0f || RadiusZ <= 0f)
        {
            return false;
        }

        float dx = worldX - Center.X;
        float dz = worldZ - Center.Z;
        // Rotating the offset by the negative angle moves it into the feature's local frame, where
        // RadiusX runs along the rotated X axis. Example: RadiusX 4, RadiusZ 1, rotation pi/2 and
        // offset (0, 3) give local (3, 0), which lies inside the rectangle.
        if (RotationRadians != 0f)
        {
            float cos = MathF.Cos(-RotationRadians);
            float sin = MathF.Sin(-RotationRadians);
            float local_x = dx * cos - dz * sin;
            float local_z = dx * sin + dz * cos;
            dx = local_x;
            dz = local_z;
        }

        if (Shape == ArenaTerrainFeatureShape.Rectangle)
        {
            // Rectangle radii are half-extents, and the test is inclusive on the edges.
            return MathF.Abs(dx) <= RadiusX && MathF.Abs(dz) <= RadiusZ;
        }

        // Any shape other than Rectangle is treated as an ellipse in the local frame; points on
        // the boundary count as inside.
        float nx = dx / RadiusX;
        float nz = dz / RadiusZ;
        return nx * nx + nz * nz <= 1f;
    }
}

/// <summary>
/// Holds one arena's rectangles of one kind in two forms: oriented segments for Sample and route
/// spans for SampleSmoothed. Both are fixed once Build returns.
/// </summary>
public sealed class ArenaRouteCoverageField
{
    /// <summary>
    /// A rectangle feature in the form Sample needs: RadiusX becomes the half-length along the
    /// rotation direction and RadiusZ the half-width, with the rotation's cosine and sine
    /// precomputed.
    /// </summary>
    private readonly struct Segment(
        float centerX,
        float centerZ,
        float halfLength,
        float halfWidth,
        float cos,
        float sin,
        float strength)
    {
        public readonly float CenterX = centerX;
        public readonly float CenterZ = centerZ;
        public readonly float HalfLength = halfLength;
        public readonly float HalfWidth = halfWidth;
        public readonly float Cos = cos;
        public readonly float Sin = sin;
        public readonly float Strength = strength;
    }

    private readonly Segment[] _segments;
    private readonly ulong _seed;
    /// <summary>
    /// True only for trodden paths; it selects trail rather than road widths and wander, and
    /// enables braiding and a traffic-dependent core width.
    /// </summary>
    private readonly bool _braids;

    public const float MaxTraceReach = 0.95f;

    // A trodden footpath is a shy thread of bare earth meandering through
    // soft grass, slowly widening and narrowing along its run. The
    // cobbled road below is the administered way: a broader strip whose
    // outer cells resolve into worked stone, with its own shallow wander.
    private const float TrailWanderAmplitude = 0.3f;
    /// <summary>
    /// Width limits are fractions of a segment's half-width, so the drawn line is narrower than the
    /// rectangle that bounds it: trails span 0.30 to 0.38 of it, roads 0.54 to 0.60.
    /// </summary>
    private const float TrailWidthMin = 0.3f;
    private const float TrailWidthMax = 0.38f;
    private const float RoadWanderAmplitude = 0.06f;
    private const float RoadWidthMin = 0.54f;
    private const float RoadWidthMax = 0.6f;
    private const float WanderFrequency = 0.031f;
    private const float WidthFrequency = 0.055f;
    /// <summary>
    /// Braid offsets and widths are also fractions of the segment half-width. BraidGate and
    /// BraidRamp set where the braid noise starts to fork the path and how fast the fork reaches
    /// full strength.
    /// </summary>
    private const float BraidOffset = 0.3f;
    private const float BraidMainShift = 0.22f;
    private const float BraidNarrow = 0.52f;
    private const float BraidHalfWidth = 0.13f;
    private const float BraidFrequency = 0.021f;
    private const float BraidGate = 0.62f;
    private const float BraidRamp = 0.14f;

    /// <summary>
    /// Band edges in normalized distance t, where t is 1 at the drawn line's half-width: the
    /// shoulder fades from 0.58 to 0.94 and the fringe lives between 0.92 and 1.45.
    /// </summary>
    private const float FringeInner = 0.92f;
    private const float FringeOuter = 1.45f;
    private const float ShoulderInner = 0.58f;
    private const float ShoulderOuter = 0.94f;
    private const float RoadCoreEdge = 0.95f;

    // The soft fringe is a ragged auroleola, not a uniform ring: detached wisps
    // and grassy gaps let the ground recede.
    private const float FringeSpeckleFrequency = 1.35f;
    private const float FringeSpeckleContrast = 2.4f;
    /// <summary>
    /// CountTraffic widens each segment's half-width by this factor, so segments that merely pass
    /// close by still count as converging traffic.
    /// </summary>
    private const float JunctionRadiusFactor = 1.4f;
    public const float TroddenBaseAlpha = 0.52f;
    public const float TroddenCoreAlpha = 0.30f;
    public const float CobbledBaseAlpha = 0.58f;
    public const float CobbledCoreAlpha = 0.30f;

    /// <summary>
    /// Trodden paths cap at 0.82; every other kind caps at 0.88.
    /// </summary>
    public static float MaxAlpha(ArenaTerrainFeatureKind kind) =>
        kind == ArenaTerrainFeatureKind.TroddenPath
            ? 0.82f
            : 0.88f;

    /// <summary>
    /// World bounding box of all rotated segments; all zero when no segment matched.
    /// </summary>
    public float MinX { get; }
    public float MaxX { get; }
    public float MinZ { get; }
    public float MaxZ { get; }
    public int SegmentCount => _segments.Length;
    public bool IsEmpty => _segments.Length == 0;

    /// <summary>
    /// Starts empty, so SampleStroke finds spans only after SetGeometry has run, which Build does
    /// before returning.
    /// </summary>
    private BrileTec.Shared.Navigation.RouteGeometry _geometry = new([]);

    private ArenaRouteCoverageField(
        Segment[] segments,
        ulong seed,
        bool braids,
        float minX,
        float maxX,
        float minZ,
        float maxZ)
    {
        _segments = segments;
        _seed = seed;
        _braids = braids;
        MinX = minX;
        MaxX = maxX;
        MinZ = minZ;
        MaxZ = maxZ;
    }

    public static ArenaRouteCoverageField Build(
        IReadOnlyList<ArenaTerrainFeature> features,
        int arenaIndex,
        ArenaTerrainFeatureKind kind,
        ulong seed)
    {
        // A null list throws; an empty list, or one with no matching rectangle, yields an empty
        // field.
        ArgumentNullException.ThrowIfNull(features);

        var segments = new List<Segment>();
        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float minZ = float.MaxValue;
        float maxZ = float.MinValue;
        for (int i = 0; i < features.Count; i++)
        {
            ArenaTerrainFeature feature = features[i];
            if (feature.ArenaIndex != arenaIndex || feature.Kind != kind
                || feature.Shape != ArenaTerrainFeatureShape.Rectangle)
            {
                continue;
            }

            // The axis-aligned extent uses the absolute cosine and sine. Example: RadiusX 4 and
            // RadiusZ 1 give extents 4 by 1 unrotated and 1 by 4 at a quarter turn.
            float cos = MathF.Cos(feature.RotationRadians);
            float sin = MathF.Sin(feature.RotationRadians);
            segments.Add(new Segment(
                feature.Center.X,
                feature.Center.Z,
                feature.RadiusX,
                feature.RadiusZ,
                cos,
                sin,
                feature.Strength));
            float extentX = MathF.Abs(cos) * feature.RadiusX
                + MathF.Abs(sin) * feature.RadiusZ;
            float extentZ = MathF.Abs(sin) * feature.RadiusX
                + MathF.Abs(cos) * feature.RadiusZ;
            minX = MathF.Min(minX, feature.Center.X - extentX);
            maxX = MathF.Max(maxX, feature.Center.X + extentX);
            minZ = MathF.Min(minZ, feature.Center.Z - extentZ);
            maxZ = MathF.Max(maxZ, feature.Center.Z + extentZ);
        }

        bool braids = kind == ArenaTerrainFeatureKind.TroddenPath;
        // With no segments the min/max sentinels would stay at the float extremes, so the bounds
        // are set to zero instead.
        var field = segments.Count == 0
            ? new ArenaRouteCoverageField([], seed, braids, 0f, 0f, 0f, 0f)
            : new ArenaRouteCoverageField(
                segments.ToArray(), seed, braids, minX, maxX, minZ, maxZ);
        // SetGeometry applies the same arena, kind and shape filter, so Sample and SampleSmoothed
        // read the same set of features.
        field.SetGeometry(features, arenaIndex, kind);
        return field;
    }

    /// <summary>
    /// Uses the span geometry path, not the per-segment noise shaping of Sample.
    /// </summary>
    public RouteCoverageSample SampleSmoothed(float worldX, float worldZ) =>
        SampleStroke(worldX, worldZ);

    /// <summary>
    /// Each segment containing the point yields a coverage value. The largest wins, and its trace,
    /// shifted across offset, along offset and the traffic count are returned.
    /// </summary>
    public RouteCoverageSample Sample(float worldX, float worldZ)
    {
        if (_segments.Length == 0)
        {
            return RouteCoverageSample.Empty;
        }

        // Traffic is counted once per point, before the loop, and shared by every segment's trace.
        int traffic = CountTraffic(worldX, worldZ);
        float best = 0f;
        RouteCoverageSample best_sample = RouteCoverageSample.Empty;
        for (int i = 0; i < _segments.Length; i++)
        {
            Segment segment = _segments[i];
            float dx = worldX - segment.CenterX;
            float dz = worldZ - segment.CenterZ;
            // Projecting onto the segment direction and its perpendicular gives local along and
            // across coordinates. The point must fall inside the bounding rectangle for this
            // segment to contribute.
            float along = dx * segment.Cos + dz * segment.Sin;
            float across = -dx * segment.Sin + dz * segment.Cos;
            if (MathF.Abs(along) > segment.HalfLength
                || MathF.Abs(across) > segment.HalfWidth)
            {
                continue;
            }

            // The edgeline wanders as a long low wave (relative swing of
            // each amplitude) while the width breathes on its own slower
            // rhythm (its range as a fraction of the nominal half-width).
            float wander = EnvironmentNoise.SampleHeight(
                    worldX,
                    worldZ,
                    _seed,
                    WanderFrequency, 1f)
                * (_braids ? TrailWanderAmplitude : RoadWanderAmplitude)
                * segment.HalfWidth;
            // The XOR'd seed gives a separate noise field, so width does not move in step with
            // wander. Adding 1 and halving centres the blend on 0.5; at 0.5 a road's half-width is
            // 0.57 of the segment's.
            float width_blend = (EnvironmentNoise.SampleHeight(
                    worldX,
                    worldZ,
                    _seed ^ 0x57494454,
                    WidthFrequency, 1f)
                + 1f) * 0.5f;
            float low = _braids ? TrailWidthMin : RoadWidthMin;
            float high = _braids ? TrailWidthMax : RoadWidthMax;
            float half_width = segment.HalfWidth
                * (low + (high - low) * width_blend);

            // A path forks into two narrower running lines over some
            // stretches: in those patches a second offset thread of bare
            // earth takes over while the first dims to a lesser line
            // (never withering away entirely).
            float braid = 0f;
            float main_side = 1f;
            if (_braids)
            {
                // Example: lane 0.69 gives braid (0.69 - 0.62) / 0.14 = 0.5, and lane 0.76 or more
                // gives full braid.
                float lane = (EnvironmentNoise.SampleHeight(
                        worldX,
                        worldZ,
                        _seed ^ 0x42524149,
                        BraidFrequency, 1f)
                    + 1f) * 0.5f;
                if (lane > BraidGate)
                {
                    braid = MathF.Min(1f, (lane - BraidGate) / BraidRamp);
                    // The side is sampled at the segment centre, so every point of one segment
                    // forks to the same side.
                    main_side = EnvironmentNoise.SampleHeight(
                            segment.CenterX,
                            segment.CenterZ,
                            _seed ^ 0x53494445,
                            0.013f, 1f)
                        >= 0f
                            ? 1f
                            : -1f;
                }
            }

            // At full braid the main line shifts 0.22 half-widths and narrows to 48% of its width.
            // The sibling sits 0.3 half-widths on the opposite side with a fixed 0.13 half-width,
            // and whichever thread covers the point more supplies coverage and trace.
            float main_across = across - wander
                + main_side * BraidMainShift * segment.HalfWidth * braid;
            float covered = TraceCoverage(
                worldX,
                worldZ,
                main_across,
                half_width * (1f - BraidNarrow * braid),
                traffic,
                out float trace);
            if (braid > 0f)
            {
                float sibling = across - wander
                    - main_side * BraidOffset * segment.HalfWidth * braid;
                float sibling_coverage = TraceCoverage(
                    worldX,
                    worldZ,
                    sibling,
                    segment.HalfWidth * BraidHalfWidth,
                    traffic,
                    out float sibling_trace);
                if (sibling_coverage > covered)
                {
                    covered = sibling_coverage;
                    trace = sibling_trace;
                }
            }

            if (covered <= 0f)
            {
                continue;
            }

            // Coverage fades over the last 20% of the half-length. Example: at 90% along,
            // SmoothStep gives 0.5, so the end factor is 0.5.
            float end = 1f - SmoothStep(
                0.8f,
                1f,
                MathF.Abs(along) / MathF.Max(0.001f, segment.HalfLength));
            // Strength scales the value, so a weaker segment can lose to an overlapping stronger
            // one.
            covered *= segment.Strength * end;
            if (covered > best)
            {
                best = covered;
                best_sample = new RouteCoverageSample(covered, trace, main_across, along, traffic);
            }
        }

        return best_sample;
    }

    /// <summary>
    /// Returns the visible coverage, the larger of shoulder and fringe, and through bareness how
    /// bare the core is. t can exceed 1 because Sample's bounding rectangle is wider than the drawn
    /// line.
    /// </summary>
    private float TraceCoverage(
        float worldX,
        float worldZ,
        float across,
        float halfWidth,
        int traffic,
        out float bareness)
    {
        float t = MathF.Abs(across) / MathF.Max(0.001f, halfWidth);
        // The packed core's reach scales with how many routes run here — a
        // lone single-file track reads narrower than three converging lanes.
        float core_reach = _braids
            ? (traffic >= 3 ? 0.95f : traffic == 2 ? 0.86f : 0.72f)
            : RoadCoreEdge;
        // Bareness stays 1 up to 70% of the core reach and falls to 0 at the reach.
        bareness = 1f - SmoothStep(core_reach * 0.7f, core_reach, t);
        float shoulder = 1f - SmoothStep(ShoulderInner, ShoulderOuter, t);

        // The banks beyond the track thin out into a ragged auroleola
        // rather than cutting off at a ring: detached wisps scattered
        // across the ground.
        float fringe = t >= FringeOuter
            ? 0f
            : SmoothStep(FringeInner, 1.04f, t)
                * (1f - SmoothStep(1.1f, FringeOuter, t));
        if (fringe > 0.001f)
        {
            // Speckle contrast is stretched 2.4 times around 0.5 and clamped. The wisp threshold
            // climbs from 0.42 at the fringe's inner edge to 0.80 at its outer edge, so fewer
            // specks survive farther out; contrast 1/6 above the threshold reaches full strength.
            float speckle = (EnvironmentNoise.SampleHeight(
                    worldX,
                    worldZ,
                    _seed ^ 0x50415443,
                    FringeSpeckleFrequency, 1f)
                + 1f) * 0.5f;
            float contrast = Math.Clamp(
                (speckle - 0.5f) * FringeSpeckleContrast + 0.5f, 0f, 1f);
            float wisp = 0.42f + 0.38f * SmoothStep(FringeInner, FringeOuter, t);
            fringe = contrast > wisp ? fringe * MathF.Min(1f, (contrast - wisp) * 6f) : 0f;
        }

        return MathF.Max(shoulder, fringe);
    }

    /// <summary>
    /// Counts segments whose rectangle, widened across by JunctionRadiusFactor, contains the point.
    /// A point inside a segment also lies inside that segment's widened rectangle, so every point
    /// that reaches TraceCoverage has a count of at least 1.
    /// </summary>
    private int CountTraffic(float worldX, float worldZ)
    {
        int count = 0;
        for (int i = 0; i < _segments.Length; i++)
        {
            Segment segment = _segments[i];
            float dx = worldX - segment.CenterX;
            float dz = worldZ - segment.CenterZ;
            float along = dx * segment.Cos + dz * segment.Sin;
            float across = -dx * segment.Sin + dz * segment.Cos;
            if (MathF.Abs(along) <= segment.HalfLength
                && MathF.Abs(across) <= segment.HalfWidth * JunctionRadiusFactor)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Hermite smoothstep, with the span floored at 0.0001 so equal edges do not divide by zero.
    /// Example: edges 0.8 and 1 with value 0.9 give t 0.5 and result 0.5.
    /// </summary>
    private static float SmoothStep(float edge0, float edge1, float value)
    {
        float t = Math.Clamp((value - edge0) / MathF.Max(0.0001f, edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Features with an explicit RouteSpan are taken unchanged. Others get a straight span along
    /// their rotation, trimmed at each end by the larger of 1 and two thirds of RadiusZ, with
    /// RadiusZ as the width at both ends.
    /// </summary>
    private void SetGeometry(
        IReadOnlyList<ArenaTerrainFeature> features,
        int arena,
        ArenaTerrainFeatureKind kind)
    {
        var spans = new List<BrileTec.Shared.Navigation.RouteSpan>();
        foreach (ArenaTerrainFeature f in features)
        {
            if (f.ArenaIndex != arena || f.Kind != kind
                || f.Shape != ArenaTerrainFeatureShape.Rectangle)
            {
                continue;
            }

            if (f.RouteSpan is { } span)
            {
                spans.Add(span);
                continue;
            }

            var center = new System.Numerics.Vector2(f.Center.X, f.Center.Z);
            var direction = new System.Numerics.Vector2(
                MathF.Cos(f.RotationRadians),
                MathF.Sin(f.RotationRadians));
            // Example: RadiusX 10 and RadiusZ 3 trim by 2, so the endpoints lie 8 units either
            // side of the centre; a RadiusX below the trim collapses the span to a single point.
            float half_length = MathF.Max(0f, f.RadiusX - MathF.Max(1f, f.RadiusZ * 2f / 3f));
            spans.Add(new BrileTec.Shared.Navigation.RouteSpan(
                center - direction * half_length,
                center + direction * half_length,
                f.RadiusZ,
                f.RadiusZ,
                f.Strength));
        }

        _geometry = new BrileTec.Shared.Navigation.RouteGeometry(spans);
    }

    /// <summary>
    /// Works on normalized distance to the closest point of each candidate span, with width
    /// interpolated between the span ends. Unlike Sample there is no wander or braid; the edge
    /// position itself is noisy.
    /// </summary>
    private RouteCoverageSample SampleStroke(float x, float z)
    {
        if (_geometry.Spans.Count == 0)
        {
            return RouteCoverageSample.Empty;
        }

        var point = new System.Numerics.Vector2(x, z);
        float best = 0f;
        float core = 0f;
        float across_sign = 0f;
        float across_out = 0f;
        float best_across = float.MaxValue;
        // Three noise octaves weighted 0.1, 0.08 and 0.03 roughen the normalized distance at which
        // coverage reaches zero, which sits around 0.8 and is clamped to 0.58 to 0.95. Example: at
        // 0.8, coverage is full out to 0.56 and gone at 0.8.
        float latitude_break_allowance = Math.Clamp(
            0.8f
                + EnvironmentNoise.SampleHeight(
                        x,
                        z,
                        _seed ^ 0x50415433,
                        0.026f, 1f)
                    * 0.1f
                + EnvironmentNoise.SampleHeight(
                        x,
                        z,
                        _seed ^ 0x50415431,
                        0.085f, 1f)
                    * 0.08f
                + EnvironmentNoise.SampleHeight(
                        x,
                        z,
                        _seed ^ 0x50415432,
                        0.42f, 1f)
                    * 0.03f,
            0.58f,
            0.95f);
        // Ford noise cuts gaps into the outer half of the stroke. Roads use 0.55 of the trail
        // thresholds, so gaps are rarer there.
        float noisy_fords = (EnvironmentNoise.SampleHeight(
                x,
                z,
                _seed ^ 0x50415443,
                1.25f, 1f)
            + 1f) * 0.5f;
        float ford_scale = _braids ? 1f : 0.55f;
        // Only spans returned by Candidates for this point are examined.
        ReadOnlySpan<int> candidates = _geometry.Candidates(x, z);
        for (int k = 0; k < candidates.Length; k++)
        {
            int s = candidates[k];
            BrileTec.Shared.Navigation.RouteSpan span = _geometry.Spans[s];
            // The projection result serves as the interpolation parameter between A and B, for
            // both the closest point and the width.
            float along = BrileTec.Shared.Navigation.RouteGeometry.Project(point, span);
            System.Numerics.Vector2 closest = System.Numerics.Vector2.Lerp(span.A, span.B, along);
            float width = span.WidthA + (span.WidthB - span.WidthA) * along;
            float normalized = System.Numerics.Vector2.Distance(point, closest)
                / MathF.Max(0.01f, width);
            float value = (1f - SmoothStep(latitude_break_allowance * 0.7f, latitude_break_allowance, normalized))
                * span.Strength;
            // Example: for a trail at edge pressure 1 the threshold is 0.77. Ford noise of 0.67
            // falls 0.1 short and halves the value, and a shortfall of 0.2 or more removes it.
            if (value > 0f && normalized > latitude_break_allowance * 0.5f)
            {
                float edge_pressure = SmoothStep(
                    latitude_break_allowance * 0.5f,
                    latitude_break_allowance,
                    normalized);
                float ford_threshold = (BraidMainShift + 0.55f * edge_pressure) * ford_scale;
                value *= noisy_fords >= ford_threshold
                    ? 1f
                    : MathF.Max(0f, 1f - (ford_threshold - noisy_fords) * 5f);
            }
            best = MathF.Max(best, value);
            // Core takes the strongest packed-centre value over all candidates, fading from 35% to
            // 80% of the allowance, and is reported only when some coverage survives.
            core = MathF.Max(
                core,
                1f - SmoothStep(
                    latitude_break_allowance * 0.35f,
                    latitude_break_allowance * 0.8f,
                    normalized));
            // The across and along offsets come from the span with the smallest normalized
            // distance, which need not be the span that gave the best coverage.
            if (normalized < best_across)
            {
                best_across = normalized;
                System.Numerics.Vector2 delta = span.B - span.A;
                // The sign of the 2D cross product of the span direction and the offset to the
                // point marks which side the point lies on. The magnitude is the distance in world
                // units when the width is at least 0.01.
                across_sign = MathF.CopySign(
                    normalized * width,
                    delta.X * (point.Y - closest.Y) - delta.Y * (point.X - closest.X));
                // Length times the interpolation parameter gives the distance from end A along the
                // span.
                across_out = delta.Length() * along;
            }
        }

        // The fifth value is fixed at 1, in the slot where Sample passes its traffic count.
        return new RouteCoverageSample(
            best,
            best > 0f ? core : 0f,
            across_sign,
            across_out,
            1f);
    }
}
