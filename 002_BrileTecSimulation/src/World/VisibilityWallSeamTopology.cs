/*
 * Finds the pairs of static walls whose boxes touch and builds a small box for each pair. The box
 * fills the slit that opens between the two walls when both are shrunk inward by a tolerance.
 * Build compares every pair of walls once and keeps a seam only where shrinking opens a gap on at
 * least one axis. Walls with a real air gap between them get no seam. HasBlockingSeam then tests a
 * sight line against the stored seams, with the same wall filter and origin rule that the wall
 * scan uses.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.World;

/// <summary>
/// Derived occlusion bridges between exactly two physically overlapping static-wall AABBs.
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
/// Builds the corner bridges omitted by contracted static-wall AABBs without treating
/// an air gap between intentionally separated walls as terrain or a hidden wall.
/// </summary>
public static class VisibilityWallSeamTopology
{
    /// <summary>
    /// Lets boxes that touch within rounding still count as touching, and sets the smallest slit
    /// that is worth a seam.
    /// </summary>
    public const float ContactEpsilon = 0.0001f;

    public static VisibilityWallSeam[] Build(
        IReadOnlyList<WallSegment> walls,
        float inwardTolerance)
    {
        ArgumentNullException.ThrowIfNull(walls);

        // A negative tolerance counts as zero, and zero shrinks nothing, so no slit can open and
        // no seam is built.
        float tolerance = MathF.Max(0f, inwardTolerance);
        if (tolerance <= 0f || walls.Count < 2)
        {
            return Array.Empty<VisibilityWallSeam>();
        }

        List<VisibilityWallSeam>? seams = null;
        // Each unordered pair is visited once with the lower index first, so the work grows with
        // the square of the wall count.
        for (int firstIndex = 0; firstIndex < walls.Count - 1; firstIndex++)
        {
            WallSegment first = walls[firstIndex];
            for (int secondIndex = firstIndex + 1; secondIndex < walls.Count; secondIndex++)
            {
                WallSegment second = walls[secondIndex];
                if (TryCreate(
                        first,
                        second,
                        firstIndex,
                        secondIndex,
                        tolerance,
                        out VisibilityWallSeam seam))
                {
                    (seams ??= []).Add(seam);
                }
            }
        }

        // No list or array is allocated when no pair yields a seam.
        return seams?.ToArray() ?? Array.Empty<VisibilityWallSeam>();
    }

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
            // A seam is ignored when either of its walls is left out for this layout, so it cannot
            // block where its walls do not.
            if (!VisibilityOcclusionPolicy.ShouldIncludeStaticWall(
                    arena,
                    multiArena,
                    seam.FirstWallIndex) ||
                !VisibilityOcclusionPolicy.ShouldIncludeStaticWall(
                    arena,
                    multiArena,
                    seam.SecondWallIndex))
            {
                continue;
            }

            // An origin inside a seam box is not blocked by that seam, as with the wall boxes.
            bool originInsideSeam = startX >= seam.MinX &&
                startX <= seam.MaxX &&
                startZ >= seam.MinZ &&
                startZ <= seam.MaxZ;
            if (!originInsideSeam &&
                WallCollisionHelper.SegmentIntersectsAabb(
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
        // A seam needs the boxes to touch on both axes, neither wall to collapse when shrunk, and
        // a real gap on at least one axis. Two boxes whose shrunk forms still overlap need no
        // bridge.
        if (!AreInPhysicalContact(firstMinX, firstMaxX, secondMinX, secondMaxX) ||
            !AreInPhysicalContact(firstMinZ, firstMaxZ, secondMinZ, secondMaxZ) ||
            !TryResolveContractedBridgeAxis(
                firstMinX,
                firstMaxX,
                secondMinX,
                secondMaxX,
                inwardTolerance,
                out float bridgeMinX,
                out float bridgeMaxX,
                out bool bridgesGapX) ||
            !TryResolveContractedBridgeAxis(
                firstMinZ,
                firstMaxZ,
                secondMinZ,
                secondMaxZ,
                inwardTolerance,
                out float bridgeMinZ,
                out float bridgeMaxZ,
                out bool bridgesGapZ) ||
            (!bridgesGapX && !bridgesGapZ))
        {
            seam = default;
            return false;
        }

        seam = new VisibilityWallSeam(
            firstIndex,
            secondIndex,
            bridgeMinX,
            bridgeMaxX,
            bridgeMinZ,
            bridgeMaxZ);
        return true;
    }

    private static bool AreInPhysicalContact(
        float firstMin,
        float firstMax,
        float secondMin,
        float secondMax)
    {
        // Intervals that share only an end point count as touching: [0,5] and [5,10] give 5 <=
        // 5.0001.
        return MathF.Max(firstMin, secondMin) <=
               MathF.Min(firstMax, secondMax) + ContactEpsilon;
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
        // A wall no thicker than twice the tolerance on this axis vanishes when shrunk, so no seam
        // is made from it.
        if (firstContractedMin >= firstContractedMax ||
            secondContractedMin >= secondContractedMax)
        {
            bridgeMin = 0f;
            bridgeMax = 0f;
            bridgesGap = false;
            return false;
        }

        float overlapMin = MathF.Max(firstContractedMin, secondContractedMin);
        float overlapMax = MathF.Min(firstContractedMax, secondContractedMax);
        // When the shrunk intervals still overlap, the bridge spans their shared part on this axis
        // and closes no gap.
        if (overlapMax >= overlapMin)
        {
            bridgeMin = overlapMin;
            bridgeMax = overlapMax;
            bridgesGap = false;
            return true;
        }

        // Otherwise the bridge spans the gap between them. For X [0,5] and [5,10] with tolerance
        // 0.06, the shrunk intervals [0.06,4.94] and [5.06,9.94] give a bridge of [4.94,5.06], a
        // gap of 0.12.
        bridgeMin = MathF.Min(firstContractedMax, secondContractedMax);
        bridgeMax = MathF.Max(firstContractedMin, secondContractedMin);
        bridgesGap = bridgeMax - bridgeMin > ContactEpsilon;
        return true;
    }
}
