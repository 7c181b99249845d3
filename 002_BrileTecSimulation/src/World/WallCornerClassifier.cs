/*
 * Finds the corners of a layout of axis-aligned wall boxes in the XZ plane. Classify builds a grid
 * from every distinct wall edge X and Z, merging edges closer than a dedupe distance, and
 * classifies each grid point by sampling four diagonal points a small inset away and counting how
 * many lie in any wall. The default inset and dedupe distance both scale with the thinnest wall.
 * Cost grows with X edges times Z edges times walls.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.World;

/// <summary>
/// A classified intersection point of axis-aligned wall boxes.
/// </summary>
public readonly struct WallCorner
{
    public readonly float WorldX;
    public readonly float WorldZ;
    /// <summary>
    /// Yaw (rad) of the diagonal, as atan2(dz, dx): toward the in-wall sample for convex corners,
    /// away from the open sample for concave corners.
    /// </summary>
    public readonly float OrientationAngle;
    public readonly WallCornerType Type;

    public WallCorner(float worldX, float worldZ, float orientationAngle, WallCornerType type)
    {
        WorldX = worldX;
        WorldZ = worldZ;
        OrientationAngle = orientationAngle;
        Type = type;
    }
}

public static class WallCornerClassifier
{
    private const float BoundsEpsilon = 0.0001f;

    /// <summary>
    /// Tests every pairing of the distinct wall edge X and Z coordinates and returns the convex
    /// (and optionally concave) corners, sorted by X, then Z.
    /// </summary>
    public static IReadOnlyList<WallCorner> Classify(
        IReadOnlyList<WallSegment> walls,
        bool includeConcave = false,
        float? sampleInset = null,
        float? dedupeEpsilon = null)
    {
        var result = new List<WallCorner>();
        if (walls == null || walls.Count == 0)
        {
            return result;
        }

        // Both defaults scale with the thinnest wall; e.g. thickness 0.4 gives inset 0.1 and eps
        // 0.2, while thickness 4 clamps to inset 0.6 and eps 1.
        float thickness = ResolveThickness(walls);
        float inset = sampleInset ?? Math.Clamp(thickness * 0.25f, 0.06f, 0.6f);
        float eps = dedupeEpsilon ?? Math.Clamp(thickness * 0.5f, 0.05f, 1f);
        // The 0.001 floor avoids dividing by zero or a negative when eps is passed as 0 or less.
        float invEps = 1f / MathF.Max(eps, 0.001f);

        List<float> xs = CollectEdges(walls, axisX: true, invEps);
        List<float> zs = CollectEdges(walls, axisX: false, invEps);

        // Every X edge is paired with every Z edge, so a grid point may come from two different
        // walls and need not be a corner of any single wall.
        for (int i = 0; i < xs.Count; i++)
        {
            float cx = xs[i];
            for (int j = 0; j < zs.Count; j++)
            {
                float cz = zs[j];
                WallCornerType type = ClassifyPoint(walls, cx, cz, inset, out float o);
                // Straight edges, pinches, interior and empty points are dropped; concave corners
                // are kept only on request.
                if (type == WallCornerType.Convex || (includeConcave && type == WallCornerType.Concave))
                {
                    result.Add(new WallCorner(cx, cz, o, type));
                }
            }
        }

        result.Sort(static (a, b) =>
        {
            int ax = a.WorldX.CompareTo(b.WorldX);
            return ax != 0 ? ax : a.WorldZ.CompareTo(b.WorldZ);
        });
        return result;
    }

    private static List<float> CollectEdges(IReadOnlyList<WallSegment> walls, bool axisX, float invEps)
    {
        // Edges are bucketed by rounding v / eps and the first value seen in a bucket is kept;
        // e.g. with eps 0.2, 2.0 and 2.05 both round to bucket 10, so only 2.0 stays.
        var seen = new HashSet<long>(walls.Count * 2);
        var list = new List<float>(walls.Count * 2);
        void AddUnique(float v)
        {
            if (seen.Add((long)MathF.Round(v * invEps)))
            {
                list.Add(v);
            }
        }
        for (int i = 0; i < walls.Count; i++)
        {
            var min = walls[i].Min;
            var max = walls[i].Max;
            if (axisX)
            {
                AddUnique(min.X);
                AddUnique(max.X);
            }
            else
            {
                AddUnique(min.Z);
                AddUnique(max.Z);
            }
        }

        // Sorted ascending, so the grid scan visits points in X-then-Z order.
        list.Sort();
        return list;
    }

    /// <summary>
    /// Classifies (worldX, worldZ) by how many of the four diagonal samples at <paramref name="inset"/> lie in any wall:
    /// one is convex, three is concave, two is a straight edge or a diagonal pinch, and zero or four is not a corner.
    /// </summary>
    public static WallCornerType ClassifyPoint(IReadOnlyList<WallSegment> walls, float worldX, float worldZ, float inset)
        => ClassifyPoint(walls, worldX, worldZ, inset, out _);

    private static WallCornerType ClassifyPoint(IReadOnlyList<WallSegment> walls, float worldX, float worldZ, float inset, out float orientationAngle)
    {
        // Samples at the four diagonals: -X-Z, -X+Z, +X-Z, +X+Z.
        bool aac = PointInAnyWall(walls, worldX - inset, worldZ - inset);
        bool aad = PointInAnyWall(walls, worldX - inset, worldZ + inset);
        bool acc = PointInAnyWall(walls, worldX + inset, worldZ - inset);
        bool acd = PointInAnyWall(walls, worldX + inset, worldZ + inset);
        int n = (aac ? 1 : 0) + (aad ? 1 : 0) + (acc ? 1 : 0) + (acd ? 1 : 0);
        orientationAngle = 0f;
        switch (n)
        {
            case 0:
                return WallCornerType.None;
            case 1:
            {
                float dx, dz;
                // A convex corner points toward its one solid sample; e.g. only -X-Z solid gives
                // atan2(-1, -1) = -3π/4.
                if (aac) { dx = -1; dz = -1; }
                else if (aad) { dx = -1; dz = 1; }
                else if (acc) { dx = 1; dz = -1; }
                else { dx = 1; dz = 1; }
                orientationAngle = MathF.Atan2(dz, dx);
                return WallCornerType.Convex;
            }
            case 2:
            {
                bool diag = (aac && acd) || (aad && acc);
                return diag ? WallCornerType.DiagonalPinch : WallCornerType.StraightEdge;
            }
            case 3:
            {
                float dx, dz;
                // A concave corner points away from its one open sample; e.g. open at -X-Z gives
                // (1, 1), angle π/4.
                if (!aac) { dx = 1; dz = 1; }
                else if (!aad) { dx = 1; dz = -1; }
                else if (!acc) { dx = -1; dz = 1; }
                else { dx = -1; dz = -1; }
                orientationAngle = MathF.Atan2(dz, dx);
                return WallCornerType.Concave;
            }
            // Reached only when all four samples are solid.
            default:
                return WallCornerType.Internal;
        }
    }

    private static bool PointInAnyWall(IReadOnlyList<WallSegment> walls, float x, float z)
    {
        for (int i = 0; i < walls.Count; i++)
        {
            var mi = walls[i].Min;
            var ma = walls[i].Max;
            // Bounds are inclusive and widened by 0.0001, so a sample lying on a face counts as
            // inside.
            if (x >= mi.X - BoundsEpsilon
                && x <= ma.X + BoundsEpsilon
                && z >= mi.Z - BoundsEpsilon
                && z <= ma.Z + BoundsEpsilon)
            {
                return true;
            }
        }
        return false;
    }

    public static float ResolveThickness(IReadOnlyList<WallSegment> walls)
    {
        float m = float.MaxValue;
        for (int i = 0; i < walls.Count; i++)
        {
            var s = walls[i].Size;
            float t = MathF.Min(s.X, s.Z);
            // Only positive sizes count, so flat or degenerate boxes do not lower the thickness.
            if (t > 0f && t < m)
            {
                m = t;
            }
        }

        // With no positive size at all, the thickness falls back to 1 before clamping.
        if (m == float.MaxValue)
        {
            m = 1f;
        }

        // Clamped to [0.3, 4]; e.g. a thinnest wall of 0.1 returns 0.3.
        return Math.Clamp(m, 0.3f, 4f);
    }
}
