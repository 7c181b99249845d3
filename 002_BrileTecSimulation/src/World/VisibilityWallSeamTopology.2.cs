/*
 * Builds extra line-of-sight blockers for pairs of walls that touch, and tests segments against
 * them. Build checks each unordered pair once with TryCreate and keeps seams in first-index, then
 * second-index order. HasBlockingSeam, called from IsCenterVisible, counts a seam only when
 * ShouldIncludeStaticWall accepts both of its walls. Those indices are resolved against
 * arena.Walls, so they only match if Build was given the walls in that same order.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.World;

/// <summary>
/// One pair of adjoining wall proxies. <paramref name="MinX"/>/<paramref name="MaxX"/>
/// and <paramref name="MinZ"/>/<paramref name="MaxZ"/> are the additional line-of-sight
/// blocker between the two walls: on each axis either the overlap of both walls or the
/// gap between them, after each wall has been contracted by the inward tolerance.
/// </summary>
public readonly struct VisibilityWallSeam
{
    public VisibilityWallSeam(
        int firstWallIndex,
        int secondWallIndex,
        float minX,
        float maxX,
        float minZ,
        float maxZ)
    {
        FirstWallIndex = firstWallIndex;
        SecondWallIndex = secondWallIndex;
        MinX = minX;
        MaxX = maxX;
        MinZ = minZ;
        MaxZ = maxZ;
    }

    public int FirstWallIndex { get; }

    public int SecondWallIndex { get; }

    public float MinX { get; }

    public float MaxX { get; }

    public float MinZ { get; }

    public float MaxZ { get; }
}

/// <summary>
/// Ahead-of-time classification of wall-proxy contacts. Walls that touch or overlap
/// produce a seam blocker when, after contraction, a gap remains between them on at
/// least one axis; that gap is closed for line-of-sight checks.
/// </summary>
public static class VisibilityWallSeamTopology
{
    /// <summary>
    /// This is the slack allowed when deciding that two walls touch on an axis. It is also the
    /// width a gap must exceed to count as bridged.
    /// </summary>
    public const float ContactEpsilon = 0.0001f;

    /// <summary>
    /// A non-positive tolerance or fewer than two walls returns an empty array. The pair scan is
    /// quadratic in the wall count.
    /// </summary>
    public static VisibilityWallSeam[] Build(
        IReadOnlyList<WallSegment> walls,
        float inwardTolerance)
    {
        ArgumentNullException.ThrowIfNull(walls);

        float tolerance = MathF.Max(0f, inwardTolerance);
        if (tolerance <= 0f || walls.Count < 2)
            return Array.Empty<VisibilityWallSeam>();

        List<VisibilityWallSeam>? seams = null;
        for (int firstIndex = 0; firstIndex < walls.Count - 1; firstIndex++)
        {
            WallSegment first = walls[firstIndex];
            for (int secondIndex = firstIndex + 1; secondIndex < walls.Count; secondIndex++)
            {
                WallSegment second = walls[secondIndex];
                if (!TryCreate(first, second, firstIndex, secondIndex, tolerance, out VisibilityWallSeam seam))
                    continue;

                // The list is created only once the first seam is found.
                seams ??= new List<VisibilityWallSeam>();
                seams.Add(seam);
            }
        }

        return seams?.ToArray() ?? Array.Empty<VisibilityWallSeam>();
    }

    /// <summary>
    /// Returns true on the first included seam box the segment crosses.
    /// </summary>
    public static bool HasBlockingSeam(
        VisibilityWallSeam[] seams,
        ArenaLayout arena,
        MultiArenaLayout? multiArena,
        float startX,
        float startZ,
        float endX,
        float endZ)
    {
        ArgumentNullException.ThrowIfNull(seams);

        for (int index = 0; index < seams.Length; index++)
        {
            VisibilityWallSeam seam = seams[index];
            if (!VisibilityOcclusionPolicy.ShouldIncludeStaticWall(arena, multiArena, seam.FirstWallIndex))
                continue;
            if (!VisibilityOcclusionPolicy.ShouldIncludeStaticWall(arena, multiArena, seam.SecondWallIndex))
                continue;

            // As with walls, a segment that starts inside a seam box ignores that box.
            if (startX >= seam.MinX
                && startX <= seam.MaxX
                && startZ >= seam.MinZ
                && startZ <= seam.MaxZ)
            {
                continue;
            }

            if (WallCollisionHelper.SegmentIntersectsAabb(
                startX,
                startZ,
                endX,
                endZ,
                seam.MinX,
                seam.MaxX,
                seam.MinZ,
                seam.MaxZ))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A seam forms only when the walls touch on both axes, neither collapses on either axis after
    /// contraction, and a real gap is left on at least one axis. With tolerance 0.06, wall A (x
    /// 0–1, z 0–0.2) and wall B (x 1–2, z 0–0.2) contract to x 0.06–0.94 and 1.06–1.94. That gives
    /// X bridge 0.94–1.06 and Z overlap 0.06–0.14, which make up the seam box.
    /// </summary>
    private static bool TryCreate(
        WallSegment first,
        WallSegment second,
        int firstIndex,
        int secondIndex,
        float inwardTolerance,
        out VisibilityWallSeam seam)
    {
        float firstMinX = first.Min.X;
        float firstMaxX = first.Max.X;
        float firstMinZ = first.Min.Z;
        float firstMaxZ = first.Max.Z;
        float secondMinX = second.Min.X;
        float secondMaxX = second.Max.X;
        float secondMinZ = second.Min.Z;
        float secondMaxZ = second.Max.Z;

        if (!AreInPhysicalContact(firstMinX, firstMaxX, secondMinX, secondMaxX)
            || !AreInPhysicalContact(firstMinZ, firstMaxZ, secondMinZ, secondMaxZ)
            || !TryResolveContractedBridgeAxis(
                firstMinX,
                firstMaxX,
                secondMinX,
                secondMaxX,
                inwardTolerance,
                out float minX,
                out float maxX,
                out bool bridgesX)
            || !TryResolveContractedBridgeAxis(
                firstMinZ,
                firstMaxZ,
                secondMinZ,
                secondMaxZ,
                inwardTolerance,
                out float minZ,
                out float maxZ,
                out bool bridgesZ)
            || (!bridgesX && !bridgesZ))
        {
            seam = default;
            return false;
        }

        seam = new VisibilityWallSeam(firstIndex, secondIndex, minX, maxX, minZ, maxZ);
        return true;
    }

    private static bool AreInPhysicalContact(
        float firstMin,
        float firstMax,
        float secondMin,
        float secondMax)
    {
        // Intervals that overlap, or come within the epsilon of each other, count as touching. For
        // example, [0,1] and [1.00005,2] touch.
        return MathF.Max(firstMin, secondMin) <= MathF.Min(firstMax, secondMax) + ContactEpsilon;
    }

    private static bool TryResolveContractedBridgeAxis(
        float firstMin,
        float firstMax,
        float secondMin,
        float secondMax,
        float inwardTolerance,
        out float bridgeMin,
        out float bridgeMax,
        out bool bridgesGap)
    {
        float firstContractedMin = firstMin + inwardTolerance;
        float firstContractedMax = firstMax - inwardTolerance;
        float secondContractedMin = secondMin + inwardTolerance;
        float secondContractedMax = secondMax - inwardTolerance;
        // A wall no thicker than twice the tolerance on this axis collapses, and the whole pair is
        // dropped.
        if (firstContractedMin >= firstContractedMax
            || secondContractedMin >= secondContractedMax)
        {
            bridgeMin = 0f;
            bridgeMax = 0f;
            bridgesGap = false;
            return false;
        }

        float overlapMin = MathF.Max(firstContractedMin, secondContractedMin);
        float overlapMax = MathF.Min(firstContractedMax, secondContractedMax);
        // Overlapping contracted intervals give the overlap as the bridge, which is not a gap.
        if (overlapMax >= overlapMin)
        {
            bridgeMin = overlapMin;
            bridgeMax = overlapMax;
            bridgesGap = false;
            return true;
        }

        // Otherwise the bridge spans from the nearer contracted end to the other wall's contracted
        // start. For example, 0.94 to 1.06 is a gap of 0.12, which is above the epsilon.
        bridgeMin = MathF.Min(firstContractedMax, secondContractedMax);
        bridgeMax = MathF.Max(firstContractedMin, secondContractedMin);
        bridgesGap = bridgeMax - bridgeMin > ContactEpsilon;
        return true;
    }
}
