/*
 * Builds the deterministic list of terrain features for a multi-arena layout. Plan adds
 * hand-placed zone patches per arena index, then two chamber floor patches, then one rectangular
 * patch for each compiled span of every catalog route, and finally footpath rings around the
 * forest groves already in the list. AddFeature places each local centre relative to its arena's
 * centre and skips arenas the layout lacks, so the output depends on which arenas exist. The grove
 * zones must be added before AddParkPaths runs, because the rings are planned from those features
 * and shaped together with the authored routes. Randomness comes only from a seeded generator
 * keyed by arena index.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Procedural;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Deterministic planning of the authored terrain features inside every arena.
/// </summary>
public static partial class ArenaTerrainFeaturePlanner
{
    /// Park path radius as a fraction of the grove ellipse.
    public const float ParkPathRingFactor = 0.58f;
    /// Park path half-width in world units (a 3 u wide trail).
    public const float ParkPathHalfWidth = 1.5f;
    /// Planned points around one authored grove's perimeter; refusal cuts its chain short.
    const int ParkPathPoints = 12;
    /// <summary>
    /// Shared zero-length result, so a null layout yields an empty list without allocating.
    /// </summary>
    static readonly ArenaTerrainFeature[] EmptyFeatures = [];
    /// <summary>
    /// Entries follow insertion order: zone patches, chamber floors, authored route spans, then
    /// park path spans.
    /// </summary>
    public static IReadOnlyList<ArenaTerrainFeature> Plan(MultiArenaLayout multiArena)
    {
        if (multiArena == null)
        {
            return EmptyFeatures;
        }
        // 24 is only the starting capacity; route and park spans grow the list past it.
        var features = new List<ArenaTerrainFeature>(24);
        // CellRadius(28f) is 28 × 2.5 = 70 world units, so this courtyard rectangle spans 140
        // units on each axis before rotation.
        AddFeature(features, multiArena, 0,
            ArenaTerrainFeatureKind.CastleCourtyard, ArenaTerrainFeatureShape.Rectangle,
            LocalCell(40, 40), CellRadius(28f),
            CellRadius(28f), 0f, 0.45f);
        AddFeature(features, multiArena, 1,
            ArenaTerrainFeatureKind.ForestGrove, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(31, 34), CellRadius(29f),
            CellRadius(26f), 0.18f, 0.5f);
        AddFeature(features, multiArena, 1,
            ArenaTerrainFeatureKind.DampStone, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(50, 47), CellRadius(3.6f),
            CellRadius(3f), 0.35f, 0.55f);
        AddFeature(features, multiArena, 2,
            ArenaTerrainFeatureKind.GlossyIce, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(43, 43), CellRadius(29f),
            CellRadius(26f), -0.16f, 0.75f);
        AddFeature(features, multiArena, 2,
            ArenaTerrainFeatureKind.CastleCourtyard, ArenaTerrainFeatureShape.Rectangle,
            LocalCell(19, 23), CellRadius(14f), CellRadius(14f), 0f, 0.5f);
        // The raw 80f radii bypass CellRadius, so this patch is 80 world units (32 cells) in each
        // half-extent.
        AddFeature(features, multiArena, 3,
            ArenaTerrainFeatureKind.ScorchedGround, ArenaTerrainFeatureShape.Rectangle,
            LocalCell(40, 40), 80f, 80f, 0f, 0.85f);
        // LocalCellRectCenter(32, 51, 8, 5) gives x = (32 − 40 + 3.5) × 2.5 = −11.25 and z = (51 −
        // 40 + 2) × 2.5 = 32.5.
        AddFeature(features, multiArena, 3,
            ArenaTerrainFeatureKind.MoltenDais, ArenaTerrainFeatureShape.Ellipse,
            LocalCellRectCenter(32, 51, 8, 5), CellRadius(6f), CellRadius(4f),
            0f, 0.7f);
        AddFeature(features, multiArena, 4,
            ArenaTerrainFeatureKind.CastleCourtyard, ArenaTerrainFeatureShape.Rectangle,
            LocalCell(40, 39), CellRadius(15f), CellRadius(15f), 0f, 0.65f);
        AddFeature(features, multiArena, 4,
            ArenaTerrainFeatureKind.ForestGrove, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(40, 35), CellRadius(14f), CellRadius(9f),
            -0.14f, 0.4f);
        // Arena 5 stacks three patches on one centre: ice with 80-unit radii, snow with 50, and a
        // 7.5-unit fire ground.
        AddFeature(features, multiArena, 5,
            ArenaTerrainFeatureKind.GlossyIce, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(40, 40), 80f, 80f, 0.22f, 0.6f);
        AddFeature(features, multiArena, 5,
            ArenaTerrainFeatureKind.PackedSnow, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(40, 40), CellRadius(20f), CellRadius(20f), 0f, 0.3f);
        AddFeature(features, multiArena, 5,
            ArenaTerrainFeatureKind.CampFireGround, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(40, 40), CellRadius(3f), CellRadius(3f), 0f, 0.75f);
        AddFeature(features, multiArena, 6,
            ArenaTerrainFeatureKind.CastleCourtyard, ArenaTerrainFeatureShape.Rectangle,
            LocalCell(40, 40), CellRadius(15f), CellRadius(15f), 0f, 0.7f);
        // LocalCellRectCenter(27, 27, 2, 2) is (27 − 40 + 0.5) × 2.5 = −31.25 on both axes; the
        // cell-51 corners below come to +28.75.
        AddFeature(features, multiArena, 6,
            ArenaTerrainFeatureKind.RuneGlow, ArenaTerrainFeatureShape.Ellipse,
            LocalCellRectCenter(27, 27, 2, 2), CellRadius(2f), CellRadius(2f), 0f, 0.9f);
        AddFeature(features, multiArena, 6,
            ArenaTerrainFeatureKind.RuneGlow, ArenaTerrainFeatureShape.Ellipse,
            LocalCellRectCenter(51, 27, 2, 2), CellRadius(2f), CellRadius(2f), 0f, 0.9f);
        AddFeature(features, multiArena, 6,
            ArenaTerrainFeatureKind.RuneGlow, ArenaTerrainFeatureShape.Ellipse,
            LocalCellRectCenter(27, 51, 2, 2), CellRadius(2f), CellRadius(2f), 0f, 0.9f);
        AddFeature(features, multiArena, 6,
            ArenaTerrainFeatureKind.RuneGlow, ArenaTerrainFeatureShape.Ellipse,
            LocalCellRectCenter(51, 51, 2, 2), CellRadius(2f), CellRadius(2f), 0f, 0.9f);
        AddFeature(features, multiArena, 7,
            ArenaTerrainFeatureKind.ScorchedGround, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(40, 37), CellRadius(31f), CellRadius(26f),
            -0.22f, 0.8f);
        AddFeature(features, multiArena, 7,
            ArenaTerrainFeatureKind.CampFireGround, ArenaTerrainFeatureShape.Ellipse,
            LocalCellRectCenter(17, 54, 8, 7), CellRadius(2.5f), CellRadius(2.5f), 0f,
            0.85f);
        AddFeature(features, multiArena, 8,
            ArenaTerrainFeatureKind.ObsidianFloor, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(40, 34), CellRadius(29f), CellRadius(29f), 0.08f, 0.8f);
        AddFeature(features, multiArena, 8,
            ArenaTerrainFeatureKind.DampStone, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(26, 15), CellRadius(11f), CellRadius(6f), 0f, 0.65f);
        // The 16×16 block at cell 55 centres at (55 − 40 + 7.5) × 2.5 = 56.25 on both axes.
        AddFeature(features, multiArena, 8,
            ArenaTerrainFeatureKind.VioletRuneChamber, ArenaTerrainFeatureShape.Rectangle,
            LocalCellRectCenter(55, 55, 16, 16), CellRadius(8f), CellRadius(8f), 0f, 0.7f);
        AddFeature(features, multiArena, 9,
            ArenaTerrainFeatureKind.PackedSnow, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(40, 40), CellRadius(22f), CellRadius(22f), 0f,
            0.4f);
        AddFeature(features, multiArena, 9,
            ArenaTerrainFeatureKind.GlossyIce, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(58, 26), CellRadius(9f), CellRadius(6f), 0.3f, 0.55f);
        AddFeature(features, multiArena, 9,
            ArenaTerrainFeatureKind.CampFireGround, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(18, 24), CellRadius(2.5f), CellRadius(2.5f), 0f, 0.8f);
        // Chamber floors are added after the zone patches and before any route span.
        AddChamberFloors(features, multiArena);
        // Every authored route span is compiled by RouteGeometry and laid down as a
        // rectangular ground patch along its axis.
        List<ArenaRouteDefinition> authored = [.. ArenaRouteCatalog.Resolve()];
        // The callback maps a route's arena index to that arena's centre in XZ, so every route's
        // ArenaIndex must be a valid index into ArenaCenters; unlike AddFeature, nothing here
        // checks it.
        RouteGeometry[] spanSets = RouteGeometry.CompileAllShaped(
            authored, arena => new System.Numerics.Vector2(
                multiArena.ArenaCenters[arena].X,
                multiArena.ArenaCenters[arena].Z));
        // spanSets is matched to authored by position, so spanSets[i] holds the spans of
        // authored[i].
        for (int i = 0; i < authored.Count; i++)
        {
            ArenaRouteDefinition route = authored[i];
            foreach (RouteSpan span in spanSets[i].Spans)
            {
                // The patch's half-length is half the span plus its half-width, which extends each
                // rectangle past both endpoints. For A = (0, 0), B = (10, 0) and HalfWidth 1.5,
                // this gives centre (5, 0, 0), radii 6.5 × 1.5 and rotation 0. Vector2.Y is used
                // as world Z.
                System.Numerics.Vector2 axis = span.B - span.A;
                System.Numerics.Vector2 span_center = (span.A + span.B) * 0.5f;
                // Only the "CobbledRoad" surface becomes CobbledRoad; every other surface string
                // becomes TroddenPath.
                features.Add(new ArenaTerrainFeature(route.ArenaIndex,
                    route.Surface == "CobbledRoad"
                        ? ArenaTerrainFeatureKind.CobbledRoad
                        : ArenaTerrainFeatureKind.TroddenPath,
                    ArenaTerrainFeatureShape.Rectangle,
                    new Vector3(span_center.X, 0f, span_center.Y),
                    axis.Length() * 0.5f + span.HalfWidth, span.HalfWidth,
                    MathF.Atan2(axis.Y, axis.X), span.Strength)
                { RouteSpan = span });
            }
        }
        // Footpaths through the forest groves.
        AddParkPaths(features, multiArena, authored);
        // The mutable list is returned directly as the read-only interface.
        return features;
    }

    /// Footpaths through every authored ForestGrove: a ring of jittered waypoints
    /// around the grove's perimeter. A waypoint outside the arena margin, inside a
    /// lake or inside an enclosed room is refused; refusal splits the ring into
    /// chains of adjacent surviving points, and a chain of fewer than three points
    /// is dropped. The survivors become TroddenPath routes.
    internal static List<ArenaRouteDefinition> PlanParkPaths(
        IReadOnlyList<ArenaTerrainFeature> groves, MultiArenaLayout multiArena)
    {
        // Each grove contributes either one closed loop or zero or more open chains.
        var paths = new List<ArenaRouteDefinition>();
        // A zone with non-positive RadiusX or from another arena counts as no lake. Otherwise both
        // radii are inflated by 1.3: with RadiusX 10, a point 12 units away on X gives nx = 12 /
        // 13 ≈ 0.92, so it is refused.
        bool InLake(WaterZone lake, int arena, float cx, float ex)
        {
            if (lake.RadiusX <= 0f || lake.ArenaIndex != arena)
            {
                return false;
            }
            float nx = (cx - lake.Center.X) / (lake.RadiusX * 1.3f);
            float nz = (ex - lake.Center.Z) / (lake.RadiusZ * 1.3f);
            return nx * nx + nz * nz <= 1f;
        }
        // Only ForestGrove entries are used; any other kind passed in is skipped.
        foreach (var f in groves)
        {
            if (f.Kind != ArenaTerrainFeatureKind.ForestGrove)
            {
                continue;
            }
            int arena = f.ArenaIndex;
            Vector3 ctr = multiArena.ArenaCenters[arena];
            // The usable half-extent stays 8 units inside the arena edge; an arena of size 200
            // gives lim = 92, measured per axis from the centre.
            float lim = multiArena.ArenaSizes[arena] * 0.5f - 8f;
            WaterTerrainPlanner.TryResolveLakeForArena(multiArena, arena, out WaterZone lake);
            // Deterministic per-path ripple so the rings look hand-laid.
            var ring = new DeterministicRng(DeterministicRng.HashSeed("park-path", arena), 0xDA3E39CB94B95BDBul);
            // cr and sr rotate each ellipse offset by the grove's rotation, keeping the ring
            // aligned with the tilted grove.
            float cr = MathF.Cos(f.RotationRadians), sr = MathF.Sin(f.RotationRadians);
            // The phase is drawn first and then one ripple per point in index order; reordering
            // these draws changes every waypoint.
            float phase0 = ring.NextRange(0f, MathF.Tau);
            var p = new (float x, float z, bool ok)[ParkPathPoints];
            for (int i = 0; i < ParkPathPoints; i++)
            {
                float theta = phase0 + i * MathF.Tau / ParkPathPoints;
                // The radius factor falls between 0.58 × 0.84 ≈ 0.487 and 0.58 × 1.16 ≈ 0.673 of
                // the grove radii.
                float ripple = ParkPathRingFactor * ring.NextRange(0.84f, 1.16f);
                float dx = MathF.Cos(theta) * f.RadiusX * ripple, dz = MathF.Sin(theta) * f.RadiusZ * ripple;
                float x = f.Center.X + dx * cr - dz * sr, ez = f.Center.Z + dx * sr + dz * cr;
                // A point survives only if it is inside the square margin, outside the inflated
                // lake, and not in an enclosed room for a footprint of 6.
                bool ok = MathF.Abs(x - ctr.X) < lim && MathF.Abs(ez - ctr.Z) < lim
                    && !InLake(lake, arena, x, ez)
                    && !ArenaBlueprintCatalog.IsScatterInsideEnclosedRoom(
                        arena, ctr.X, ctr.Z, x, ez, footprint: 6f);
                p[i] = (x, ez, ok);
            }
            // Cut the ring at a refused point so no run of survivors is split
            // across the seam.
            int start = Array.FindIndex(p, v => !v.ok);
            string loopId = $"park-{arena}-loop";
            // A refused point ends the current chain; a chain never contains one.
            if (start < 0)
            {
                // Nothing in the ring was refused: the loop survives whole.
                var loop = NewParkRoute(arena, loopId);
                // The loop has 13 points: k = 12 repeats p[0] to close the ring, and only these
                // two ends carry loopId as their ConnectionId.
                for (int k = 0; k <= ParkPathPoints; k++)
                {
                    loop.Points.Add(ParkPoint(p[k % ParkPathPoints], ctr,
                        k is 0 or ParkPathPoints ? loopId : string.Empty));
                }
                paths.Add(loop);
                continue;
            }
            ArenaRouteDefinition chain = null;
            // Flush keeps the current chain only if it has at least three points, then always
            // clears it so the next survivor starts a new route.
            void Flush()
            {
                if (chain != null && chain.Points != null && chain.Points.Count >= 3)
                {
                    paths.Add(chain);
                }
                chain = null;
            }
            // The walk begins just after the first refused point and ends on it (k = 12 lands on
            // p[start]), so the last run is flushed there. Example with points 3 and 7 refused:
            // points 4–6 form chain 0, and points 8–11, 0, 1 and 2 form chain 1. n advances
            // whenever a chain starts, even one later dropped, so ids can skip numbers.
            for (int k = 1, n = 0; k <= ParkPathPoints; k++)
            {
                var v = p[(start + k) % ParkPathPoints];
                if (!v.ok)
                {
                    Flush();
                    continue;
                }
                chain ??= NewParkRoute(arena, $"park-{arena}-{n++}");
                chain.Points.Add(ParkPoint(v, ctr, string.Empty));
            }
            Flush();
        }
        return paths;
    }

    /// <summary>
    /// Every park route is a TroddenPath with half-width 1.5, strength 0.62 and road class "Park".
    /// </summary>
    static ArenaRouteDefinition NewParkRoute(int arena, string id) => new()
    {
        Id = id, ArenaIndex = arena, Surface = "TroddenPath", HalfWidth = ParkPathHalfWidth,
        Strength = 0.62f, RoadClass = "Park",
    };

    /// The stored points are relative to the arena centre.
    static ArenaRoutePoint ParkPoint(
        (float x, float z, bool ok) point, Vector3 arenaCenter, string connection) =>
        new() { X = point.x - arenaCenter.X, Z = point.z - arenaCenter.Z, ConnectionId = connection };

    /// Plans every authored grove's path ring and resolves its shaping together
    /// with the authored routes, then adds each compiled span as a ground patch.
    static void AddParkPaths(List<ArenaTerrainFeature> features,
        MultiArenaLayout multiArena, IReadOnlyList<ArenaRouteDefinition> authored)
    {
        // Groves come from the features gathered so far, so only arenas the layout holds receive
        // paths.
        var parkGroves = features.FindAll(f => f.Kind == ArenaTerrainFeatureKind.ForestGrove);
        List<ArenaRouteDefinition> paths = PlanParkPaths(parkGroves, multiArena);
        // With no paths, shaping is skipped and the list is left as it is.
        if (paths.Count == 0)
        {
            return;
        }
        // Authored routes come first and paths are appended, so path i's shaping sits at index
        // authored.Count + i, which is what network.Count − paths.Count + i computes.
        var network = new List<ArenaRouteDefinition>(authored);
        network.AddRange(paths);
        // Shaping is resolved over the combined authored and park list in one call, before any
        // park path is compiled.
        RouteShaping[] shaping = RouteGeometry.ResolveAllShaping(network);
        for (int i = 0; i < paths.Count; i++)
        {
            ArenaRouteDefinition path = paths[i];
            Vector3 center = multiArena.ArenaCenters[path.ArenaIndex];
            // Each path is compiled against its own arena centre with its slot from the joint
            // shaping.
            RouteGeometry compiled = RouteGeometry.Compile(path,
                new System.Numerics.Vector2(center.X, center.Z),
                shaping[network.Count - paths.Count + i]);
            foreach (RouteSpan span in compiled.Spans)
            {
                System.Numerics.Vector2 axis = span.B - span.A;
                System.Numerics.Vector2 span_center = (span.A + span.B) * 0.5f;
                // Park spans always become TroddenPath, using the same span-to-rectangle mapping
                // as the authored routes in Plan.
                features.Add(new ArenaTerrainFeature(path.ArenaIndex,
                    ArenaTerrainFeatureKind.TroddenPath, ArenaTerrainFeatureShape.Rectangle,
                    new Vector3(span_center.X, 0f, span_center.Y),
                    axis.Length() * 0.5f + span.HalfWidth, span.HalfWidth,
                    MathF.Atan2(axis.Y, axis.X), span.Strength)
                { RouteSpan = span });
            }
        }
    }

    /// <summary>
    /// Two small arena 0 patches of 3.75 and 5 world units in radius, at fixed cells.
    /// </summary>
    static void AddChamberFloors(List<ArenaTerrainFeature> features, MultiArenaLayout multiArena)
    {
        AddFeature(features, multiArena, 0,
            ArenaTerrainFeatureKind.CampFireGround, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(60, 23), CellRadius(1.5f),
            CellRadius(1.5f), 0f, 0.6f);
        AddFeature(features, multiArena, 0,
            ArenaTerrainFeatureKind.RuneGlow, ArenaTerrainFeatureShape.Ellipse,
            LocalCell(64, 20), CellRadius(2f),
            CellRadius(2f), 0f, 0.8f);
    }

    /// <summary>
    /// Only these two kinds count as paths; every route span added by this planner is one of them.
    /// </summary>
    public static bool IsPathKind(ArenaTerrainFeatureKind kind) =>
        kind is ArenaTerrainFeatureKind.TroddenPath
            or ArenaTerrainFeatureKind.CobbledRoad;

    /// True for the broad ground-zone kinds.
    public static bool IsGroundZoneKind(ArenaTerrainFeatureKind kind) =>
        kind is ArenaTerrainFeatureKind.ForestGrove or ArenaTerrainFeatureKind.GlossyIce or ArenaTerrainFeatureKind.ScorchedGround
            or ArenaTerrainFeatureKind.CastleCourtyard or ArenaTerrainFeatureKind.PackedSnow
            or ArenaTerrainFeatureKind.ObsidianFloor or ArenaTerrainFeatureKind.DampStone;

    /// <summary>
    /// Adds a feature whose centre is given relative to its arena's centre; arenas the layout does
    /// not hold get nothing.
    /// </summary>
    static void AddFeature(List<ArenaTerrainFeature> features, MultiArenaLayout multiArena, int arenaIndex,
        ArenaTerrainFeatureKind kind, ArenaTerrainFeatureShape shape, Vector3 localCenter,
        float radiusX, float radiusZ, float rotationRadians, float strength)
    {
        // The unsigned cast also rejects negative indices, since −1 becomes a huge value. A null
        // arena slot is skipped too.
        if ((uint)arenaIndex >= (uint)multiArena.Arenas.Length || multiArena.Arenas[arenaIndex] is null)
            return;
        features.Add(new ArenaTerrainFeature(arenaIndex, kind, shape,
            multiArena.ArenaCenters[arenaIndex] + localCenter, radiusX, radiusZ, rotationRadians, strength));
    }

    /// <summary>
    /// Converts cell coordinates through MultiArenaLayout.CellToLocal, unlike LocalCellRectCenter,
    /// which computes its offsets itself.
    /// </summary>
    static Vector3 LocalCell(int x, int z) => new(MultiArenaLayout.CellToLocal(x), 0f, MultiArenaLayout.CellToLocal(z));

    /// <summary>
    /// Centre of a width×depth block of cells starting at (x, z), measured from cell 40 at 2.5
    /// units per cell. (width − 1) / 2 moves to the middle cell, so a 2-wide block centres half a
    /// cell in.
    /// </summary>
    static Vector3 LocalCellRectCenter(int x, int z, int width, int depth) =>
        new(CellRadius(x - 40 + (width - 1) * 0.5f),
            0f,
            CellRadius(z - 40 + (depth - 1) * 0.5f));

    /// <summary>
    /// One cell is 2.5 world units, so 3 cells gives 7.5.
    /// </summary>
    static float CellRadius(float cells) => cells * 2.5f;
}
