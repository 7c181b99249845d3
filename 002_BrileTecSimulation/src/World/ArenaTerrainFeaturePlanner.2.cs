/*
 * Builds a fixed list of terrain features for a multi-arena layout: ground zones, small markers
 * and road or path strips, each tied to an arena index from 0 to 8. Plan adds the zones directly,
 * then AddRoutes, the passage loop and a few extension chains add path chains, which AddPathChain
 * splits into one rotated rectangle per segment. Positions come either from cell coordinates,
 * converted by LocalCell or LocalCellRectCenter, or from local-unit pairs, while CellRadius turns
 * cell counts into local extents at 2.5 units per cell. The two kind predicates let other code
 * sort the resulting features into paths and ground zones.
 */
using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

public static partial class ArenaTerrainFeaturePlanner
{
    private static readonly ArenaTerrainFeature[] EmptyFeatures = Array.Empty<ArenaTerrainFeature>();

    /// <summary>
    /// Half widths of path strips in local units; AddPathChain also derives its joint overlap from
    /// these, 1.6 for trodden and about 1.47 for cobbled.
    /// </summary>
    private const float TroddenHalfWidth = 2.4f;
    private const float CobbledHalfWidth = 2.2f;

    /// <summary>
    /// Returns a new list on each call, filled in a fixed order: zones per arena, then AddRoutes,
    /// then passage spurs, then the short extension chains. A null layout yields the shared empty
    /// array instead of throwing.
    /// </summary>
    public static IReadOnlyList<ArenaTerrainFeature> Plan(MultiArenaLayout multiArena)
    {
        if (multiArena is null)
        {
            return EmptyFeatures;
        }

        // The capacity is only a starting size; the 22 zone features plus all route and spur
        // segments exceed 24, so the list grows.
        var result = new List<ArenaTerrainFeature>(24);

        // Each call gives arena index, kind, shape, centre, two half-extents, a rotation in
        // radians and a strength; most extents are cell counts scaled by CellRadius, so
        // CellRadius(28f) is 70 units.
        AddFeature(result, multiArena, 0, ArenaTerrainFeatureKind.CastleCourtyard, ArenaTerrainFeatureShape.Rectangle, LocalCell(40, 40), CellRadius(28f), CellRadius(28f), 0f, 0.45f);

        AddFeature(result, multiArena, 1, ArenaTerrainFeatureKind.ForestGrove, ArenaTerrainFeatureShape.Ellipse, LocalCell(31, 34), CellRadius(29f), CellRadius(26f), 0.18f, 0.50f);
        AddFeature(result, multiArena, 1, ArenaTerrainFeatureKind.DampStone, ArenaTerrainFeatureShape.Ellipse, LocalCell(50, 47), CellRadius(3.6f), CellRadius(3f), 0.35f, 0.55f);

        AddFeature(result, multiArena, 2, ArenaTerrainFeatureKind.GlossyIce, ArenaTerrainFeatureShape.Ellipse, LocalCell(43, 43), CellRadius(29f), CellRadius(26f), -0.16f, 0.75f);
        AddFeature(result, multiArena, 2, ArenaTerrainFeatureKind.CastleCourtyard, ArenaTerrainFeatureShape.Rectangle, LocalCell(19, 23), CellRadius(14f), CellRadius(14f), 0f, 0.50f);

        // These extents are passed as raw local units rather than through CellRadius: 80 units
        // equals 32 cells at 2.5 units per cell.
        AddFeature(result, multiArena, 3, ArenaTerrainFeatureKind.ScorchedGround, ArenaTerrainFeatureShape.Rectangle, LocalCell(40, 40), 80f, 80f, 0f, 0.85f);
        // LocalCellRectCenter gives the centre of an 8 by 5 block of cells starting at cell (32,
        // 51), rather than the single-cell centre LocalCell would give.
        AddFeature(result, multiArena, 3, ArenaTerrainFeatureKind.MoltenDais, ArenaTerrainFeatureShape.Ellipse, LocalCellRectCenter(32, 51, 8, 5), CellRadius(6f), CellRadius(4f), 0f, 0.7f);

        AddFeature(result, multiArena, 4, ArenaTerrainFeatureKind.CastleCourtyard, ArenaTerrainFeatureShape.Rectangle, LocalCell(40, 39), CellRadius(15f), CellRadius(15f), 0f, 0.65f);
        AddFeature(result, multiArena, 4, ArenaTerrainFeatureKind.ForestGrove, ArenaTerrainFeatureShape.Ellipse, LocalCell(40, 35), CellRadius(14f), CellRadius(9f), -0.14f, 0.4f);

        AddFeature(result, multiArena, 5, ArenaTerrainFeatureKind.GlossyIce, ArenaTerrainFeatureShape.Ellipse, LocalCell(40, 40), 80f, 80f, 0.22f, 0.6f);
        AddFeature(result, multiArena, 5, ArenaTerrainFeatureKind.PackedSnow, ArenaTerrainFeatureShape.Ellipse, LocalCell(40, 40), CellRadius(20f), CellRadius(20f), 0f, 0.3f);
        AddFeature(result, multiArena, 5, ArenaTerrainFeatureKind.CampFireGround, ArenaTerrainFeatureShape.Ellipse, LocalCell(40, 40), CellRadius(3f), CellRadius(3f), 0f, 0.75f);

        AddFeature(result, multiArena, 6, ArenaTerrainFeatureKind.CastleCourtyard, ArenaTerrainFeatureShape.Rectangle, LocalCell(40, 40), CellRadius(15f), CellRadius(15f), 0f, 0.7f);
        // (27, 27, 2, 2) works out to 27 - 40 + 0.5 = -12.5 cells, or -31.25 units, on both axes;
        // (51, 51, 2, 2) gives 11.5 cells, or 28.75 units.
        AddFeature(result, multiArena, 6, ArenaTerrainFeatureKind.RuneGlow, ArenaTerrainFeatureShape.Ellipse, LocalCellRectCenter(27, 27, 2, 2), CellRadius(2f), CellRadius(2f), 0f, 0.9f);
        AddFeature(result, multiArena, 6, ArenaTerrainFeatureKind.RuneGlow, ArenaTerrainFeatureShape.Ellipse, LocalCellRectCenter(51, 27, 2, 2), CellRadius(2f), CellRadius(2f), 0f, 0.9f);
        AddFeature(result, multiArena, 6, ArenaTerrainFeatureKind.RuneGlow, ArenaTerrainFeatureShape.Ellipse, LocalCellRectCenter(27, 51, 2, 2), CellRadius(2f), CellRadius(2f), 0f, 0.9f);
        AddFeature(result, multiArena, 6, ArenaTerrainFeatureKind.RuneGlow, ArenaTerrainFeatureShape.Ellipse, LocalCellRectCenter(51, 51, 2, 2), CellRadius(2f), CellRadius(2f), 0f, 0.9f);

        AddFeature(result, multiArena, 7, ArenaTerrainFeatureKind.ScorchedGround, ArenaTerrainFeatureShape.Ellipse, LocalCell(40, 37), CellRadius(31f), CellRadius(26f), -0.22f, 0.8f);
        AddFeature(result, multiArena, 7, ArenaTerrainFeatureKind.CampFireGround, ArenaTerrainFeatureShape.Ellipse, LocalCellRectCenter(17, 54, 8, 7), CellRadius(2.5f), CellRadius(2.5f), 0f, 0.85f);

        AddFeature(result, multiArena, 8, ArenaTerrainFeatureKind.ObsidianFloor, ArenaTerrainFeatureShape.Ellipse, LocalCell(40, 34), CellRadius(29f), CellRadius(29f), 0.08f, 0.8f);
        AddFeature(result, multiArena, 8, ArenaTerrainFeatureKind.DampStone, ArenaTerrainFeatureShape.Ellipse, LocalCell(26, 15), CellRadius(11f), CellRadius(6f), 0f, 0.65f);
        AddFeature(result, multiArena, 8, ArenaTerrainFeatureKind.VioletRuneChamber, ArenaTerrainFeatureShape.Rectangle, LocalCellRectCenter(55, 55, 16, 16), CellRadius(8f), CellRadius(8f), 0f, 0.7f);

        // Routes are added after all zones, so in the returned list every path segment from
        // AddRoutes follows the zone features.
        AddRoutes(result, multiArena);

        // Each passage whose source arena is 1, 3, 5 or 7 and not a closed region gets one trodden
        // spur from that arena's local origin to the passage's local position. With only two
        // points the single segment is both first and last, so its strength is tapered to 0.80 ×
        // 0.6 = 0.48.
        foreach (WorldPassage passage in WorldPassageCatalog.All)
        {
            if (WorldPassageCatalog.IsClosedRegion(passage.Source) || passage.Source is not (1 or 3 or 5 or 7))
            {
                continue;
            }

            AddPathChain(result, multiArena, passage.Source, ArenaTerrainFeatureKind.TroddenPath, TroddenHalfWidth, strength: 0.80f, taperEnds: true,
                (0f, 0f),
                (passage.LocalX, passage.LocalZ));
        }

        // These chains continue routes from AddRoutes at shared end points, such as (44, -34) and
        // (72, -4) in arena 0 and (-16, -19.5) in arena 4; chain points are local units, not
        // cells.
        AddPathChain(result, multiArena, 0, ArenaTerrainFeatureKind.CobbledRoad, CobbledHalfWidth, strength: 0.80f, taperEnds: false,
            (44f, -34f), (45f, -40f), (45f, -55f));
        AddPathChain(result, multiArena, 0, ArenaTerrainFeatureKind.TroddenPath, TroddenHalfWidth, strength: 0.80f, taperEnds: true,
            (72f, -4f), (75f, 0f));
        AddPathChain(result, multiArena, 4, ArenaTerrainFeatureKind.CobbledRoad, CobbledHalfWidth, strength: 0.80f, taperEnds: false,
            (-16f, -19.5f), (-15f, -30f));

        return result;
    }

    /// <summary>
    /// Adds the fixed road network for arenas 0, 4 and 6 as point chains in local units, plus two
    /// small markers in arena 0. Chains meet at shared points, such as the (44, -34) hub in arena 0
    /// where four chains start or end, and the overlap AddPathChain adds at each segment end lets
    /// the rectangles meeting there overlap.
    /// </summary>
    private static void AddRoutes(List<ArenaTerrainFeature> features, MultiArenaLayout multiArena)
    {
        const float cobbledHalf = CobbledHalfWidth;
        const float troddenHalf = TroddenHalfWidth;

        AddPathChain(features, multiArena, 0, ArenaTerrainFeatureKind.CobbledRoad, cobbledHalf, strength: 0.85f, taperEnds: false,
            (-3f, -5f), (20f, -20f), (44f, -34f));
        AddPathChain(features, multiArena, 0, ArenaTerrainFeatureKind.CobbledRoad, cobbledHalf, strength: 0.80f, taperEnds: false,
            (44f, -34f), (60f, -34f));
        AddFeature(features, multiArena, 0, ArenaTerrainFeatureKind.CampFireGround, ArenaTerrainFeatureShape.Ellipse, LocalCell(60, 23), CellRadius(1.5f), CellRadius(1.5f), 0f, 0.6f);
        AddFeature(features, multiArena, 0, ArenaTerrainFeatureKind.RuneGlow, ArenaTerrainFeatureShape.Ellipse, LocalCell(64, 20), CellRadius(2f), CellRadius(2f), 0f, 0.8f);
        AddPathChain(features, multiArena, 0, ArenaTerrainFeatureKind.TroddenPath, troddenHalf, strength: 0.90f, taperEnds: true,
            (44f, -34f), (60f, -30f), (68f, -22f), (72f, -4f));
        AddPathChain(features, multiArena, 0, ArenaTerrainFeatureKind.TroddenPath, troddenHalf, strength: 0.8f, taperEnds: true,
            (44f, -34f), (30f, -36f), (14f, -54f), (0f, -75f));

        AddPathChain(features, multiArena, 4, ArenaTerrainFeatureKind.TroddenPath, troddenHalf, strength: 0.9f, taperEnds: true,
            (-76f, 0f), (-40f, 0f));
        AddPathChain(features, multiArena, 4, ArenaTerrainFeatureKind.CobbledRoad, cobbledHalf, strength: 0.85f, taperEnds: false,
            (-40f, 0f), (-27f, -11f), (-16f, -19.5f));
        AddPathChain(features, multiArena, 4, ArenaTerrainFeatureKind.CobbledRoad, cobbledHalf, strength: 0.85f, taperEnds: false,
            (-14f, -20.5f), (-2f, -34f), (0f, -45f));
        AddPathChain(features, multiArena, 4, ArenaTerrainFeatureKind.TroddenPath, troddenHalf, strength: 0.9f, taperEnds: true,
            (0f, -45f), (0f, -78f));

        AddPathChain(features, multiArena, 4, ArenaTerrainFeatureKind.CobbledRoad, cobbledHalf, strength: 0.8f, taperEnds: false,
            (-12f, -18.5f), (8f, -9f), (36f, 0f));
        AddPathChain(features, multiArena, 4, ArenaTerrainFeatureKind.TroddenPath, troddenHalf, strength: 0.8f, taperEnds: true,
            (36f, 0f), (76f, 0f));

        // Two cobbled axes cross at the arena origin, each running from -36 to 36, and trodden
        // strips carry three of their ends out to ±76.
        AddPathChain(features, multiArena, 6, ArenaTerrainFeatureKind.CobbledRoad, cobbledHalf, strength: 0.85f, taperEnds: false,
            (0f, 36f), (0f, -36f));
        AddPathChain(features, multiArena, 6, ArenaTerrainFeatureKind.CobbledRoad, cobbledHalf, strength: 0.85f, taperEnds: false,
            (-36f, 0f), (36f, 0f));
        AddPathChain(features, multiArena, 6, ArenaTerrainFeatureKind.CobbledRoad, cobbledHalf, strength: 0.8f, taperEnds: false,
            (0f, 0f), (-11f, 13f));
        AddPathChain(features, multiArena, 6, ArenaTerrainFeatureKind.TroddenPath, troddenHalf, strength: 0.9f, taperEnds: true,
            (0f, 36f), (0f, 76f));
        AddPathChain(features, multiArena, 6, ArenaTerrainFeatureKind.TroddenPath, troddenHalf, strength: 0.9f, taperEnds: true,
            (-36f, 0f), (-76f, 0f));
        AddPathChain(features, multiArena, 6, ArenaTerrainFeatureKind.TroddenPath, troddenHalf, strength: 0.8f, taperEnds: true,
            (36f, 0f), (76f, 0f));
    }

    /// <summary>
    /// True only for the two strip kinds that AddPathChain is called with in this class.
    /// </summary>
    public static bool IsPathKind(ArenaTerrainFeatureKind kind)
        => kind is ArenaTerrainFeatureKind.TroddenPath or ArenaTerrainFeatureKind.CobbledRoad;

    /// <summary>
    /// Kinds that cover broad ground; CampFireGround, RuneGlow, MoltenDais, VioletRuneChamber and
    /// both path kinds return false.
    /// </summary>
    public static bool IsGroundZoneKind(ArenaTerrainFeatureKind kind)
        => kind is ArenaTerrainFeatureKind.ForestGrove or ArenaTerrainFeatureKind.GlossyIce
            or ArenaTerrainFeatureKind.ScorchedGround or ArenaTerrainFeatureKind.CastleCourtyard
            or ArenaTerrainFeatureKind.PackedSnow or ArenaTerrainFeatureKind.ObsidianFloor
            or ArenaTerrainFeatureKind.DampStone;

    /// <summary>
    /// Turns a polyline into one Rectangle feature per segment, centred on the segment midpoint and
    /// rotated by Atan2(dz, dx). Fewer than two points adds nothing.
    /// </summary>
    private static void AddPathChain(List<ArenaTerrainFeature> features, MultiArenaLayout multiArena, int arenaIndex, ArenaTerrainFeatureKind kind, float halfWidth, float strength, bool taperEnds, params (float X, float Z)[] localPoints)
    {
        if (localPoints.Length < 2)
        {
            return;
        }

        // Each rectangle is lengthened by this amount past both of its ends, so consecutive
        // segments overlap around their shared point; the floor of 1 applies only to half widths
        // under 1.5.
        float overlap = MathF.Max(1f, halfWidth * 2f / 3f);
        for (int index = 0; index < localPoints.Length - 1; index++)
        {
            var start = localPoints[index];
            var end = localPoints[index + 1];
            float dx = end.X - start.X;
            float dz = end.Z - start.Z;
            float length = MathF.Sqrt(dx * dx + dz * dz);
            // A near-zero-length segment adds no feature, but its index still counts when deciding
            // which segments are ends.
            if (length < 0.01f)
            {
                continue;
            }

            // Only the first and last segment count as ends, and a two-point chain's single
            // segment is both. Tapering scales them to 60%, so 0.9 becomes 0.54.
            bool isEnd = index == 0 || index == localPoints.Length - 2;
            float effectiveStrength = (taperEnds && isEnd) ? strength * 0.6f : strength;
            // For (44, -34) to (60, -34) at cobbled width: length 16, centre (52, 0, -34),
            // half-length 8 + 1.47 ≈ 9.47, half-width 2.2, rotation 0.
            AddFeature(features, multiArena, arenaIndex, kind, ArenaTerrainFeatureShape.Rectangle, new Vector3((start.X + end.X) * 0.5f, 0f, (start.Z + end.Z) * 0.5f), length * 0.5f + overlap, halfWidth, MathF.Atan2(dz, dx), effectiveStrength);
        }
    }

    /// <summary>
    /// Converts cell indices to a position on the ground plane through
    /// MultiArenaLayout.CellToLocal, with Y fixed at 0.
    /// </summary>
    private static Vector3 LocalCell(int x, int z)
        => new(MultiArenaLayout.CellToLocal(x), 0f, MultiArenaLayout.CellToLocal(z));

    /// <summary>
    /// Centre of a width by depth block of cells starting at (x, z), measured from cell 40 and
    /// scaled by CellRadius instead of going through CellToLocal. (55, 55, 16, 16) gives 55 - 40 +
    /// 7.5 = 22.5 cells, or 56.25 units.
    /// </summary>
    private static Vector3 LocalCellRectCenter(int x, int z, int width, int depth)
        => new(CellRadius(x - 40 + ((width - 1) * 0.5f)), 0f, CellRadius(z - 40 + ((depth - 1) * 0.5f)));

    /// <summary>
    /// Scales a cell count into local units at 2.5 per cell; used for extents and, by
    /// LocalCellRectCenter, for offsets.
    /// </summary>
    private static float CellRadius(float cells)
        => cells * 2.5f;
}
