using System.Collections.Generic;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using SvVector2 = System.Numerics.Vector2;
using SvVector3 = System.Numerics.Vector3;
using StrideVector3 = Stride.Core.Mathematics.Vector3;
using BrileTec.Shared.Procedural;
using System;
using BrileTec.Shared.WorldObjects;

namespace BrileTec.Simulation.World;

internal static class LastCartSceneLayout
{
    internal const float HalfSize = 100;
    internal const float NavigationCellSize = 1;
    internal static readonly StrideVector3 Cart = new(-52, 0, 12);
    internal static readonly StrideVector3 Ridge = new(-25, 0, -8);
    internal static readonly StrideVector3 Bend = new(-13, 0, -19);
    internal static readonly StrideVector3 Crate = new(-20, 0, -20);
    internal static readonly StrideVector3 CrateApproach = new(-11, 0, -27);
    internal static readonly StrideVector3 Junction = new(0, 0, -30);
    internal static readonly StrideVector3 Gate = new(11, 0, -30);
    // Static private props use their authored prop identities; unlike damageable practice targets
    // these records must remain resolvable after placement and submission.
    internal const int CartPropId = 990101;
    internal const int CratePropId = 990102;
    internal const int MastPropId = 990103;
    internal const int BannerPropId = 990104;
    /// <summary>
    /// The wedge takes the wheel stop's X and Y as world X and Z, placed on the ground.
    /// </summary>
    internal static StrideVector3 Wedge => new(
        LastCartRoadGeometry.WheelStopPoint.X,
        0,
        LastCartRoadGeometry.WheelStopPoint.Y);
    /// <summary>
    /// The route visits the wedge and comes back to the cart before going on along the road to the
    /// gate.
    /// </summary>
    internal static IReadOnlyList<StrideVector3> OpeningRoute => [Cart, Wedge, Cart, new StrideVector3(-48, 0, -20), new StrideVector3(-48, 0, 12),
        Ridge, new StrideVector3(-25, 0, -8), Bend, CrateApproach, Junction, Gate];
    // Static private props use exact shared records; no damage role or artifact event is carried by
    // the geometry itself. Dedicated and rendering shells bind these published identities.
    private static void Prop(int id, string asset, StrideVector3 point, ref LastCartSceneLayout.Data a)
    {
        // A missing authored asset stops layout with an exception instead of placing a prop
        // without an identity.
        if (!a.data.WorldObjects.TryGetValue(asset, out AuthoredObjectDefinition d)) throw new InvalidOperationException($"Private road prop '{asset}' is not authored.");
        a.arena.ObjectPlacements.Add(ObjectColliderMath.Resolve(d, new AuthoredObjectPlacement { Id = id, ArenaIndex = 0, AssetId = asset, Position = new SvVector3(point.X, point.Y, point.Z) }, Shared.WorldObjects.ObjectIntactState.Intact));
    }
    // Road barriers avoid terrain-clear roles so they block the rover without becoming duplicate
    // ordinary cliff occluders. The supervisor's route decides when these collisions apply.
    private static void Wall(StrideVector3 center, StrideVector3 size, ref LastCartSceneLayout.Data a)
    {
        // IsRounded checks the role at the same index as the wall, so the segment and its role are
        // added together.
        a.arena.Walls.Add(new WallSegment(center, size)); a.arena.WallRoles.Add(ArenaWallRole.EncounterOnly);
    }
    private static void Rock(StrideVector3 center, StrideVector3 size, ref LastCartSceneLayout.Data a)
    {
        // The TerrainCliff role is what IsRounded checks through RockOccluderFootprint.IsRockRole,
        // so these segments collide as rounded footprints rather than boxes.
        a.arena.Walls.Add(new WallSegment(center, size)); a.arena.WallRoles.Add(ArenaWallRole.TerrainCliff);
    }
    private struct Data { public GameDataCatalog data; public ArenaLayout arena; }
}

/// <summary>
/// Coordinate transforms shared by rounded rock colliders and their terrain occluder footprints.
/// </summary>
public static class RoundedObstacle
{
    /// <summary>
    /// Twenty-four vertices, each stored as an X, Z pair.
    /// </summary>
    public const int CoordinateCount = 24 * 2;

    /// <summary>True for the dedicated rock role; other generated wall roles remain vertical boxes.</summary>
    public static bool IsRounded(ArenaLayout arena, int wallIndex) => wallIndex < arena.WallRoles.Count && RockOccluderFootprint.IsRockRole(arena.WallRoles[wallIndex]);

    /// <summary>Fills 48 interleaved footprint coordinates (X, Z pairs) around the wall.</summary>
    public static void Fill(StrideVector3 center, StrideVector3 size, bool rockWall, Span<float> points)
    {
        if (rockWall)
        {
            // Rock footprints use 0.48 of the box size rather than 0.5, so a rounded rock sits
            // just inside its authored box.
            RockOccluderFootprint.FillFootprint(center.X, center.Z, size.X * 0.48f, size.Z * 0.48f, 0, points);
            return;
        }

        for (int i = 0; i < 24; i++)
        {
            var d = RockOccluderFootprint.VertexDirection(i);
            // Non-rock walls still fill the full 48 coordinates, so every caller can treat both
            // shapes with the same 24-edge loop.
            points[2 * i] = center.X + d.Item1 * size.X * 0.5f;
            points[2 * i + 1] = center.Z + d.Item2 * size.Z * 0.5f;
        }
    }

    /// <summary>
    /// Signed local distance to the polygon perimeter: negative inside, with the outward normal.
    /// This is the authoritative signed distance for round walls and rover rim contacts.
    /// </summary>
    public static float Distance(StrideVector3 center, StrideVector3 size, bool rockWall, float x, float z, out float normalX, out float normalZ)
    {
        Span<float> points = stackalloc float[CoordinateCount];
        Fill(center, size, rockWall, points);
        float best = float.MaxValue;
        float bondX = 0, bondZ = 0;
        bool inside = true;
        normalX = 1; normalZ = 0;
        // The inside test needs every edge cross product to be non-negative, so the footprint must
        // wind counter-clockwise in X, Z; a point exactly on an edge still counts as inside.
        for (int i = 0; i < points.Length; i += 2)
        {
            // Walls and WallRoles are parallel lists read by the same index, so each wall must add
            // exactly one role right after its segment.
            int next = (i + 2) % points.Length;
            float edgeX = points[next] - points[i];
            float edgeZ = points[next + 1] - points[i + 1];
            float toX = x - points[i];
            float toZ = z - points[i + 1];
            float cross = edgeX * toZ - edgeZ * toX;
            inside &= cross >= 0;
            float lengthSq = edgeX * edgeX + edgeZ * edgeZ;
            // The squared length is floored at 1e-12 so a zero-length edge from coincident
            // vertices projects to its start point instead of dividing by zero.
            float projection = Math.Clamp((toX * edgeX + toZ * edgeZ) / MathF.Max(lengthSq, 1e-12f), 0, 1);
            float deltaX = toX - projection * edgeX;
            float deltaZ = toZ - projection * edgeZ;
            float found = deltaX * deltaX + deltaZ * deltaZ;
            if (found < best)
            {
                best = found;
                bondX = deltaX;
                bondZ = deltaZ;
                // This edge normal is only the fallback for when the point lies on the perimeter
                // and the offset below is too short to normalise.
                float length = MathF.Sqrt(lengthSq);
                normalX = edgeZ / length;
                normalZ = -edgeX / length;
            }
        }
        float distance = MathF.Sqrt(best);
        // Past 1e-6 the normal comes from the offset to the nearest point, flipped when inside, so
        // it always points outward from the polygon.
        if (distance > 1e-6f)
        {
            float direction = inside ? -1f : 1f;
            normalX = direction * bondX / distance;
            normalZ = direction * bondZ / distance;
        }
        return inside ? -distance : distance;
    }

    /// <summary>True when an axis-aligned cell intersects the 48-coordinate footprint.</summary>
    public static bool OverlapsCell(StrideVector3 center, StrideVector3 size, bool rockWall,
        float x, float z, float half)
    {
        Span<float> points = stackalloc float[CoordinateCount];
        Fill(center, size, rockWall, points);
        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float minZ = float.MaxValue;
        float maxZ = float.MinValue;
        for (int i = 0; i < points.Length; i += 2)
        {
            minX = MathF.Min(minX, points[i]);
            maxX = MathF.Max(maxX, points[i]);
            minZ = MathF.Min(minZ, points[i + 1]);
            maxZ = MathF.Max(maxZ, points[i + 1]);
            int next = (i + 2) % points.Length;
            float edgeX = points[next + 1] - points[i + 1];
            float edgeZ = points[i] - points[next];
            // Separating-axis test on each edge normal: if the cell's nearest corner is still
            // outside that edge, the cell and footprint cannot meet. For half = 0.5 and edge (3,
            // 4), the allowed reach is 0.5 * (3 + 4) = 3.5.
            if (edgeX * (x - points[i]) + edgeZ * (z - points[i + 1]) > half * (MathF.Abs(edgeX) + MathF.Abs(edgeZ))) return false;
        }
        // The edge axes alone miss separation along world X or Z, so the footprint's bounding box
        // is tested last.
        return x + half >= minX && x - half <= maxX && z + half >= minZ && z - half <= maxZ;
    }

    /// <summary>
    /// Conservative swept-segment hit against the extruded polygon and its top and bottom caps.
    /// </summary>
    public static bool SweepProjectile(StrideVector3 center, StrideVector3 size, bool rockWall,
        SvVector3 start, SvVector3 end, float radius, out float entry, out SvVector3 normal)
    {
        entry = 0;
        normal = default;
        float exit = 1;
        bool starting = true;
        Span<float> points = stackalloc float[CoordinateCount];
        Fill(center, size, rockWall, points);
        // Twenty-four side planes plus the top and bottom caps.
        for (int plane = 0; plane < 26; plane++)
        {
            SvVector3 planeNormal; SvVector3 planePoint;
            if (plane >= 24)
            {
                // Plane 24 is the top cap and plane 25 the bottom cap, each at half the wall
                // height from its centre.
                float direction = plane == 24 ? 1f : -1f;
                planeNormal = new SvVector3(0, direction, 0);
                planePoint = new SvVector3(center.X, center.Y + direction * size.Y * 0.5f, center.Z);
            }
            else
            {
                int i = plane * 2;
                int next = (i + 2) % points.Length;
                planeNormal = SvVector3.Normalize(new SvVector3(points[next + 1] - points[i + 1], 0, points[i] - points[next]));
                planePoint = new SvVector3(points[i], 0, points[i + 1]);
            }
            // Each plane is pushed out by the radius, so a sphere is swept against an inflated
            // hull; corners are covered by the planes only, which keeps the hit conservative.
            float startDistance = SvVector3.Dot(planeNormal, start - planePoint) - radius;
            // This stays true only when the start is behind every plane. A sweep that begins
            // inside the solid is reported as no hit.
            starting &= startDistance <= 0;
            float velocity = SvVector3.Dot(planeNormal, end - start);
            // A segment moving parallel to a plane misses the hull if it starts outside that
            // plane, and that plane puts no limit on entry or exit.
            if (MathF.Abs(velocity) < 1e-8f)
            {
                if (startDistance > 0) return false;
                continue;
            }
            float time = -startDistance / velocity;
            if (velocity < 0)
            {
                // A plane being entered can only raise the entry time, and the normal of the
                // latest entry plane is the contact normal.
                if (time >= entry) (entry, normal) = (time, planeNormal);
            }
            else exit = MathF.Min(exit, time);
            // Once the entry time passes the exit time, the allowed interval is empty and the
            // sweep misses.
            if (entry > exit) return false;
        }
        return !starting && entry <= 1 && exit >= 0;
    }
}

/// <summary>
/// Culls short route fragments that remain after parts of a path are removed.
/// </summary>
public static class RouteFragmentCull
{
    public const float MinRunLength = 8;
    public const float MinRunHalfWidths = 4;

    /// <summary>
    /// Drops undersized runs left between removed spans when each end is either cut or free,
    /// keeping a run whose open end leads into another chain.
    /// </summary>
    public static List<ArenaTerrainFeature> Apply(
        IReadOnlyList<ArenaTerrainFeature> features,
        Func<int, float, float, bool> isRemoved)
    {
        ArgumentNullException.ThrowIfNull(features);
        ArgumentNullException.ThrowIfNull(isRemoved);
        var removed = new bool[features.Count];
        var chains = BuildChains(features);
        foreach (var chain in chains)
        {
            var cut = new bool[chain.Count];
            for (int step = 0; step < chain.Count; step++)
            {
                // Chains only hold path features that have a RouteSpan, so this value is present.
                var span = features[chain[step]].RouteSpan!.Value;
                var middle = (span.A + span.B) * 0.5f;
                // The cut decision samples only each span's midpoint, so a span that is partly
                // removed counts as whole or cut by that one point.
                cut[step] = isRemoved(features[chain[step]].ArenaIndex, middle.X, middle.Y);
            }

            int step2 = 0;
            while (step2 < chain.Count)
            {
                if (cut[step2])
                {
                    step2++;
                    continue;
                }
                int end = step2;
                float length = 0, maxWidth = 0;
                while (end < chain.Count && !cut[end])
                {
                    var span = features[chain[end]].RouteSpan!.Value;
                    length += SvVector2.Distance(span.A, span.B);
                    maxWidth = MathF.Max(maxWidth, span.HalfWidth);
                    end++;
                }
                bool hasHead = step2 > 0, hasTail = end < chain.Count;
                // A run with no cut on either side is the whole chain and is never culled here.
                if (hasHead || hasTail)
                {
                    bool headFree = !hasHead && !JoinsAnotherChain(features, chains, chain, features[chain[step2]].RouteSpan!.Value.A);
                    bool tailFree = !hasTail && !JoinsAnotherChain(features, chains, chain, features[chain[end - 1]].RouteSpan!.Value.B);
                    // A run is a candidate for removal only when each end is either cut or a dead
                    // end that touches no other chain.
                    bool isFree = (hasHead || headFree) && (hasTail || tailFree);
                    // The threshold grows with the widest span. With a half width of 3, a run must
                    // reach max(8, 4 * 3) = 12 m to stay.
                    bool undersized = isFree
                        && length < MathF.Max(MinRunLength, MinRunHalfWidths * maxWidth);
                    if (undersized)
                        for (int step = step2; step < end; step++) removed[chain[step]] = true;
                }
                step2 = end;
            }
        }

        var kept = new List<ArenaTerrainFeature>(features.Count);
        for (int i = 0; i < features.Count; i++) if (!removed[i]) kept.Add(features[i]);
        return kept;
    }

    private static List<List<int>> BuildChains(IReadOnlyList<ArenaTerrainFeature> features)
    {
        var chains = new List<List<int>>();
        List<int>? current = null;
        ArenaTerrainFeature previous = default;
        for (int i = 0; i < features.Count; i++)
        {
            var feature = features[i];
            if (!ArenaTerrainFeaturePlanner.IsPathKind(feature.Kind) || feature.RouteSpan is null)
            {
                current = null;
                continue;
            }
            var span = feature.RouteSpan.Value;
            bool continues = current is not null && previous.ArenaIndex == feature.ArenaIndex
                && previous.Kind == feature.Kind
                && SvVector2.DistanceSquared(previous.RouteSpan!.Value.B, span.A) < 0.0001f;
            if (!continues) chains.Add(current = []);
            current!.Add(i);
            previous = feature;
        }

        return chains;
    }

    private static bool JoinsAnotherChain(IReadOnlyList<ArenaTerrainFeature> features,
        List<List<int>> chains, List<int> own, SvVector2 point)
    {
        int arenaIndex = features[own[0]].ArenaIndex;
        foreach (var chain in chains)
        {
            if (chain == own) continue;
            foreach (int candidate in chain)
            {
                var feature = features[candidate];
                // Chains never mix arenas, so the first feature of another arena means that whole
                // chain can be skipped.
                if (feature.ArenaIndex != arenaIndex) break;
                var span = feature.RouteSpan!.Value;
                float along = RouteGeometry.Project(point, span);
                // The width is interpolated along the span, plus 0.5 m of slack, to decide whether
                // the open end touches that span.
                float width = span.WidthA + (span.WidthB - span.WidthA) * along;
                if (SvVector2.Distance(point, SvVector2.Lerp(span.A, span.B, along)) <= width + 0.5f) return true;
            }
        }
        return false;
    }
}

/// <summary>
/// Meadow discs the scatter planner keeps structure-free.
/// </summary>
/// <remarks>
/// A meadow is open ground that no room or water write marks, so it needs a predicate of its
/// own, owned here where the meadow geometry is computed. It is a planner keep-clear only: the
/// terrain under the disc is not flattened.
/// </remarks>
public readonly record struct ScatterMeadow(float X, float Z, float Radius);

public sealed class ScatterKeepClear
{
    public const float ClearRegionPadding = 3;
    /// <summary>World meters; the road slab is its own footprint - no cell expansion.</summary>
    public const float RoadPadding = 2.5f;
    /// <summary>The disc's radius, in world meters.</summary>
    public const float MeadowRadius = 20;
    public const int MeadowsPerArena = 2;
    public const float MeadowMinSeparation = 46;
    /// <summary>World-space frequency of the grove noise (one period per 38 m).</summary>
    public const float GroveFrequency = 0.026315789f;
    private const int MeadowAttempts = 48;
    private const float MeadowInnerRingFactor = 0.55f;
    private const float MeadowOuterRingFactor = 0.8f;
    public const float TerminalKeepClearRadius = 6;
    private readonly List<(float MinX, float MinZ, float MaxX, float MaxZ)> _clearRegions = new();
    /// <summary>World X, world Z, half-length, half-width, then cosine and sine of the heading.</summary>
    private readonly List<(float X, float Z, float HalfLength, float HalfWidth, float Cos, float Sin)> _roads = new();
    /// <summary>
    /// World X, world Z, and whether the approach lane belongs to a north or south pad edge.
    /// </summary>
    private readonly List<(float X, float Z, bool RunsNorthSouth)> _lanes = new();
    /// <summary>
    /// XZ centers of this arena's travel terminals.
    /// </summary>
    private readonly List<(float X, float Z)> _terminals = new();
    private readonly List<ScatterMeadow> _meadows = new();
    private readonly StrideVector3 _center;
    private readonly float _groveOpenness;
    /// <summary>
    /// The grove noise seed, hashed per arena.
    /// </summary>
    private readonly ulong _groveSeed;

    public IReadOnlyList<ScatterMeadow> Meadows => _meadows;

    private ScatterKeepClear(StrideVector3 center, float groveOpenness, ulong groveSeed)
    { _center = center; _groveOpenness = groveOpenness; _groveSeed = groveSeed; }

    /// <summary>
    /// Builds one arena's keep-clear field from the multi-arena layout's own clear regions, path
    /// terrain features, pads and terminals so decor selection cannot drift from the same plan that
    /// carved terrain.
    /// </summary>
    public static ScatterKeepClear ForArena(int arenaIndex, StrideVector3 center, float arenaSize,
        MultiArenaLayout multiArena, ScatterDensityProfile profile)
    {
        ArgumentNullException.ThrowIfNull(multiArena);
        // The grove seed is hashed per arena but sampled in world coordinates, so noise lines up
        // across arena borders.
        var clear = new ScatterKeepClear(center, profile.GroveOpenness, DeterministicRng.HashSeed("scatter-grove", arenaIndex));
        const float spacing = 1.25f;
        foreach (var region in ArenaClearRegionCatalog.Regions(arenaIndex))
        {
            // Cell bounds become world metres around the arena centre, and all four edges are
            // moved by 1.25 m in the same direction.
            clear._clearRegions.Add((
                center.X + (MultiArenaLayout.CellToLocal(region.MinX)) - spacing,
                center.Z + (MultiArenaLayout.CellToLocal(region.MinZ)) - spacing,
                center.X + (MultiArenaLayout.CellToLocal(region.MaxXExclusive)) - spacing,
                center.Z + (MultiArenaLayout.CellToLocal(region.MaxZExclusive)) - spacing));
        }

        var features = ArenaTerrainFeaturePlanner.Plan(multiArena);
        for (int i = 0; i < features.Count; i++)
        {
            var feature = features[i];
            if (feature.ArenaIndex != arenaIndex || !ArenaTerrainFeaturePlanner.IsPathKind(feature.Kind)) continue;
            clear._roads.Add((feature.Center.X, feature.Center.Z, feature.RadiusX, feature.RadiusZ, MathF.Cos(feature.RotationRadians), MathF.Sin(feature.RotationRadians)));
        }

        // Pad approach lanes are derived from the same pad positions the layout computes, so they
        // cannot drift from the pads themselves.
        foreach (var edge in MultiArenaLayout.GetActivePadEdges(arenaIndex))
        {
            StrideVector3 padCenter = MultiArenaLayout.ComputePadPosition(center, arenaSize, edge);
            // North and south pads mark lanes tested by Z distance; other pads mark lanes tested
            // by X distance.
            clear._lanes.Add((padCenter.X, padCenter.Z, edge is ArenaEdge.North or ArenaEdge.South));
        }

        foreach (var terminal in TravelTerminalCatalog.All)
        {
            if (terminal.Arena != arenaIndex) continue;
            clear._terminals.Add((center.X + terminal.LocalX, center.Z + terminal.LocalZ));
        }

        // Meadows are planned after rooms, water and roads are recorded; profiles without grove
        // openness plan none.
        if (profile.GroveOpenness > 0)
        {
            clear.PlanMeadows(arenaIndex, arenaSize, multiArena);
        }

        return clear;
    }

    /// <summary>
    /// Plans up to <see cref="MeadowsPerArena"/> meadow discs in a ring band around the arena
    /// center, clear of rooms and the lake and at least <see cref="MeadowMinSeparation"/> apart.
    /// Deterministic: one <c>DeterministicRng</c> per arena.
    /// </summary>
    private void PlanMeadows(int arenaIndex, float arenaSize, MultiArenaLayout multiArena)
    {
        float half = arenaSize * 0.5f;
        float spacing = ScatterKeepClear.RoadPadding;
        bool hasLake = WaterTerrainPlanner.TryResolveLakeForArena(multiArena, arenaIndex, out WaterZone lake);
        // The seed depends only on the arena index, so the same arena always plans the same
        // meadows.
        var rng = new DeterministicRng(DeterministicRng.HashSeed("scatter-meadow", arenaIndex));
        // At most 48 random tries, so an arena may end up with fewer than two meadows, or none.
        for (int attempt = 0; attempt < MeadowAttempts && _meadows.Count < MeadowsPerArena; attempt++)
        {
            float angle = rng.NextRange(0, MathF.Tau);
            // Deliberately not near the arena's own boundary.
            float radius = rng.NextRange(half * MeadowInnerRingFactor, half * MeadowOuterRingFactor);
            float x = _center.X + MathF.Cos(angle) * radius, z = _center.Z + MathF.Sin(angle) * radius;
            bool overlaps = false;
            // A candidate landing on a room or near the lake is rejected here.
            foreach (var room in ArenaBlueprintCatalog.Rooms(arenaIndex))
            {
                float minX = _center.X + (MultiArenaLayout.CellToLocal(room.X)) - spacing * 0.5f, minZ = _center.Z + (MultiArenaLayout.CellToLocal(room.Z)) - spacing * 0.5f;
                // Distance is measured from the nearest point of the room's footprint.
                float nearestX = Math.Clamp(x, minX, minX + room.Width * spacing);
                float nearestZ = Math.Clamp(z, minZ, minZ + room.Depth * spacing);
                float deltaX = x - nearestX, deltaZ = z - nearestZ;
                if (deltaX * deltaX + deltaZ * deltaZ < (MeadowRadius + spacing) * (MeadowRadius + spacing))
                {
                    overlaps = true;
                    break;
                }
            }
            if (!overlaps && hasLake)
            {
                // The lake ellipse is widened on each axis by the meadow radius, so a value below
                // 1 means the disc would reach into the water.
                float lakeX = (x - lake.Center.X) / (lake.RadiusX + MeadowRadius);
                float lakeZ = (z - lake.Center.Z) / (lake.RadiusZ + MeadowRadius);
                overlaps = lakeX * lakeX + lakeZ * lakeZ < 1;
            }
            for (int i = 0; i < _meadows.Count && !overlaps; i++)
            {
                float dx = x - _meadows[i].X, dz = z - _meadows[i].Z;
                // This 46 m matches MeadowMinSeparation between meadow centres.
                overlaps = dx * dx + dz * dz < 46f * 46f;
            }
            if (overlaps) continue;
            _meadows.Add(new ScatterMeadow(X: x, Z: z, Radius: MeadowRadius));
        }
    }

    /// <summary>
    /// True when (x, z) falls inside a planned meadow disc.
    /// </summary>
    public bool IsInsideMeadow(float x, float z)
    {
        for (int i = 0; i < _meadows.Count; i++)
        {
            float dx = x - _meadows[i].X, dz = z - _meadows[i].Z;
            if (dx * dx + dz * dz < _meadows[i].Radius * _meadows[i].Radius) return true;
        }
        return false;
    }

    /// <summary>
    /// True when a fullmoon or mushroom footprint should be deleted: on play ground, inside a
    /// meadow, or, for fullmoon, where the grove density falls below the arena's openness. Other
    /// kinds are never suppressed.
    /// </summary>
    public bool IsSuppressed(ScatterKind kind, float x, float z, float footprint)
    {
        if (kind != ScatterKind.Fullmoon && kind != ScatterKind.Mushrooms) return false;
        if (IsPlayGround(x, z, footprint)) return true;

        float halfSize = footprint * 0.5f;
        for (int i = 0; i < _meadows.Count; i++)
        {
            float dx = x - _meadows[i].X, dz = z - _meadows[i].Z;
            // A footprint is suppressed once any part of it, treated as a disc of half its size,
            // reaches the meadow.
            float reach = _meadows[i].Radius + halfSize;
            if (dx * dx + dz * dz < reach * reach) return true;
        }

        // Fullmoon thins along the whole-world grove noise.
        return kind == ScatterKind.Fullmoon && _groveOpenness > 0 && GroveDensity(x, z) < _groveOpenness;
    }

    /// <summary>True inside any terminal keep-clear disc, clear region, road or pad approach lane.</summary>
    public bool IsPlayGround(float x, float z, float footprint)
    {
        float half = footprint * 0.5f;
        for (int i = 0; i < _terminals.Count; i++)
        {
            float dx = x - _terminals[i].X, dz = z - _terminals[i].Z;
            float reach = ScatterKeepClear.TerminalKeepClearRadius + half;
            if (dx * dx + dz * dz < reach * reach) return true;
        }

        for (int i = 0; i < _clearRegions.Count; i++)
        {
            var c = _clearRegions[i];
            float pad = half + ScatterKeepClear.ClearRegionPadding;
            if (x + pad > c.MinX && x - pad < c.MaxX && z + pad > c.MinZ && z - pad < c.MaxZ) return true;
        }

        for (int i = 0; i < _roads.Count; i++)
        {
            var r = _roads[i];
            float dx = x - r.X, dz = z - r.Z;
            float along = dx * r.Cos + dz * r.Sin;
            float across = -dx * r.Sin + dz * r.Cos;
            // The point is rotated into the road's own frame, so the test is an oriented box,
            // padded 2.5 m across its width only.
            if (MathF.Abs(along) < r.HalfLength + half && MathF.Abs(across) < r.HalfWidth + half + ScatterKeepClear.RoadPadding) return true;
        }

        for (int i = 0; i < _lanes.Count; i++)
        {
            var lane = _lanes[i];
            // This half width of 10.25 m is widened further by the footprint's half size.
            const float halfWidth = 10.25f;
            if (lane.RunsNorthSouth)
            {
                // The lane covers the side of the arena center that holds the pad.
                bool alongSpur = MathF.Sign(x - _center.X) == MathF.Sign(lane.X - _center.X) || MathF.Abs(x - _center.X) < half;
                if (alongSpur && MathF.Abs(z - lane.Z) < halfWidth + half) return true;
            }
            else
            {
                bool alongSpur = MathF.Sign(z - _center.Z) == MathF.Sign(lane.Z - _center.Z) || MathF.Abs(z - _center.Z) < half;
                if (alongSpur && MathF.Abs(x - lane.X) < halfWidth + half) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Grove noise density at the given world position, remapped to 0..1.
    /// </summary>
    public float GroveDensity(float x, float z)
    {
        // This assumes the noise samples lie in -1..1 and remaps them to 0..1.
        return 0.5f + 0.5f * EnvironmentNoise.SampleHeight(x, z, _groveSeed, ScatterKeepClear.GroveFrequency);
    }
}
