/*
 * Decides line of sight on the XZ plane from an origin to a target against an arena's static
 * walls. ClassifyFootprint casts the centre ray through IsCenterVisible, and only if that ray is
 * blocked casts two more rays to points set off by the radius on either side of the target, square
 * to the ray. IsCenterVisible hands the whole test to arena.WallIndex when one is set. Otherwise
 * it walks every wall, then checks the seam blockers from VisibilityWallSeamTopology.
 * ShouldIncludeStaticWall is the wall filter shared with the seam test; in a multi-arena layout it
 * drops outer boundary walls whose resolved arena edge has a neighbour.
 */
using System;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Shared LOS collider selection for server snapshots and client presentation.
/// Interior walls, cover and rocks always block. Outer boundary walls that face
/// a neighbouring arena in a multi-arena layout are treated as openings.
/// </summary>
public static class VisibilityOcclusionPolicy
{
    /// <summary>
    /// At most three rays (center and two perpendicular samples) decide the
    /// visibility of one target footprint.
    /// </summary>
    public const int MaximumFootprintRayCount = 3;

    /// <summary>
    /// Each ordinary wall box shrinks inward by this amount on every side before the ray test. The
    /// rock test gets it negated, and the wall index gets it as is.
    /// </summary>
    private const float LosPadding = 0.06f;

    /// <summary>
    /// Returns Visible when the centre ray is clear. It returns Hidden when the centre ray and both
    /// side samples are blocked, and PartiallyVisible otherwise. For example, origin (0,0), target
    /// (10,0) and radius 0.55 give side samples (10,0.55) and (10,-0.55).
    /// </summary>
    public static VisibilityOcclusionClassification ClassifyFootprint(
        ArenaLayout arena,
        MultiArenaLayout? multiArena,
        float originX,
        float originZ,
        float targetX,
        float targetZ,
        float radius = 0.55f)
    {
        // A clear centre ray settles the result with one cast and skips the side samples.
        if (IsCenterVisible(arena, multiArena, originX, originZ, targetX, targetZ))
            return VisibilityOcclusionClassification.Visible;

        ResolvePerpendicularSamples(
            originX,
            originZ,
            targetX,
            targetZ,
            radius,
            out float sideAX,
            out float sideAZ,
            out float sideBX,
            out float sideBZ);
        bool sideAVisible = IsCenterVisible(
            arena,
            multiArena,
            originX,
            originZ,
            sideAX,
            sideAZ);
        bool sideBVisible = IsCenterVisible(
            arena,
            multiArena,
            originX,
            originZ,
            sideBX,
            sideBZ);
        // One clear side sample is enough to keep the target partly visible.
        if (!sideAVisible && !sideBVisible)
            return VisibilityOcclusionClassification.Hidden;

        return VisibilityOcclusionClassification.PartiallyVisible;
    }

    /// <summary>
    /// Only Hidden counts as not visible; PartiallyVisible counts as visible.
    /// </summary>
    public static bool IsFootprintVisible(
        ArenaLayout arena,
        MultiArenaLayout? multiArena,
        float originX,
        float originZ,
        float targetX,
        float targetZ,
        float radius = 0.55f)
    {
        return ClassifyFootprint(
            arena,
            multiArena,
            originX,
            originZ,
            targetX,
            targetZ,
            radius) != VisibilityOcclusionClassification.Hidden;
    }

    /// <summary>
    /// Returns false on the first included wall that blocks the segment. A null arena throws.
    /// </summary>
    public static bool IsCenterVisible(
        ArenaLayout arena,
        MultiArenaLayout? multiArena,
        float originX,
        float originZ,
        float targetX,
        float targetZ)
    {
        ArgumentNullException.ThrowIfNull(arena);

        // With a wall index present, the wall loop and the seam check below are both skipped.
        if (arena.WallIndex is not null)
        {
            return arena.WallIndex.HasLineOfSight(
                originX,
                originZ,
                targetX,
                targetZ,
                arena,
                multiArena,
                LosPadding);
        }

        for (int wallIndex = 0; wallIndex < arena.Walls.Count; wallIndex++)
        {
            if (!ShouldIncludeStaticWall(arena, multiArena, wallIndex))
                continue;

            WallSegment wall = arena.Walls[wallIndex];
            // Walls with a rock role are tested as a footprint from their centre and half sizes,
            // not as a padded box. They skip the origin-inside check that ordinary walls get.
            if (arena.TryGetWallRole(wallIndex, out ArenaWallRole role)
                && RockOccluderFootprint.IsRockRole(role))
            {
                if (RockOccluderFootprint.SegmentIntersects(
                    wall.Center.X,
                    wall.Center.Z,
                    wall.Size.X * 0.5f,
                    wall.Size.Z * 0.5f,
                    -LosPadding,
                    originX,
                    originZ,
                    targetX,
                    targetZ))
                {
                    return false;
                }

                continue;
            }

            // The wall AABB, contracted by a fixed padding, is the blocker.
            float minX = wall.Min.X + LosPadding;
            float maxX = wall.Max.X - LosPadding;
            float minZ = wall.Min.Z + LosPadding;
            float maxZ = wall.Max.Z - LosPadding;
            // A wall no thicker than twice the padding collapses here and never blocks. For
            // example, a wall 0.1 thick gives min+0.06 ≥ max−0.06.
            if (minX >= maxX || minZ >= maxZ)
                continue;

            bool originContained = originX >= minX
                && originX <= maxX
                && originZ >= minZ
                && originZ <= maxZ;
            // A ray that starts inside a contracted wall ignores that wall, so an origin inside a
            // wall can still see out.
            if (originContained)
                continue;

            if (WallCollisionHelper.SegmentIntersectsAabb(
                originX,
                originZ,
                targetX,
                targetZ,
                minX,
                maxX,
                minZ,
                maxZ))
            {
                return false;
            }
        }

        // Seam boxes close the gaps that contraction opens between walls that touch.
        return !VisibilityWallSeamTopology.HasBlockingSeam(
            arena.GetVisibilityWallSeams(),
            arena,
            multiArena,
            originX,
            originZ,
            targetX,
            targetZ);
    }

    /// <summary>
    /// Turns the ray direction a quarter turn and scales it to the radius. Origin (0,0), target
    /// (0,4) and radius 0.5 give scale 0.125 and offset (−0.5,0), so side A is (−0.5,4) and side B
    /// is (0.5,4).
    /// </summary>
    public static void ResolvePerpendicularSamples(
        float originX,
        float originZ,
        float targetX,
        float targetZ,
        float radius,
        out float sideAX,
        out float sideAZ,
        out float sideBX,
        out float sideBZ)
    {
        float rayX = targetX - originX;
        float rayZ = targetZ - originZ;
        float rayLengthSquared = (rayX * rayX) + (rayZ * rayZ);
        // A ray of length ≤ 0.001 has no usable direction, so both samples fall on the target
        // itself.
        if (rayLengthSquared <= 1e-6f)
        {
            sideAX = sideBX = targetX;
            sideAZ = sideBZ = targetZ;
            return;
        }

        // A negative radius is clamped to zero, which also puts both samples on the target.
        float offsetScale = MathF.Max(0f, radius) / MathF.Sqrt(rayLengthSquared);
        float offsetX = -rayZ * offsetScale;
        float offsetZ = rayX * offsetScale;
        sideAX = targetX + offsetX;
        sideAZ = targetZ + offsetZ;
        sideBX = targetX - offsetX;
        sideBZ = targetZ - offsetZ;
    }

    /// <summary>
    /// Returns false for an out-of-range index and true when there is no multi-arena layout.
    /// Otherwise it returns true when the wall has a role other than OuterBoundary, when it has no
    /// role and matches no arena perimeter, or when the matched edge has no neighbour.
    /// </summary>
    public static bool ShouldIncludeStaticWall(
        ArenaLayout layout,
        MultiArenaLayout? multiArena,
        int wallIndex)
    {
        ArgumentNullException.ThrowIfNull(layout);

        if (wallIndex < 0 || wallIndex >= layout.Walls.Count)
            return false;

        if (multiArena is null)
            return true;

        // A wall with no role at all goes on to edge resolution in the same way as a boundary
        // wall.
        if (layout.TryGetWallRole(wallIndex, out ArenaWallRole role)
            && role != ArenaWallRole.OuterBoundary)
        {
            return true;
        }

        WallSegment wall = layout.Walls[wallIndex];
        if (!TryResolvePerimeterWallEdge(
            multiArena,
            wall,
            out int arenaIndex,
            out ArenaEdge edge))
        {
            // A wall that lies on no arena's perimeter keeps blocking.
            return true;
        }

        return !multiArena.TryGetEdgeNeighbor(arenaIndex, edge, out _);
    }

    /// <summary>
    /// Walks arena slots 0 to 8 in order, and the first arena whose perimeter holds the wall wins.
    /// ArenaCenters and ArenaSizes are read at all nine indices.
    /// </summary>
    private static bool TryResolvePerimeterWallEdge(
        MultiArenaLayout multiArena,
        WallSegment wall,
        out int arenaIndex,
        out ArenaEdge edge)
    {
        const float SnapTolerance = 1.25f;
        for (int index = 0; index < 9; index++)
        {
            Vector3 center = multiArena.ArenaCenters[index];
            float halfSize = multiArena.ArenaSizes[index] * 0.5f;
            if (!ArenaPerimeterClassifier.IsPerimeterWall(
                wall.Center,
                wall.Size,
                center,
                halfSize,
                halfSize,
                SnapTolerance)) continue;

            float offsetX = wall.Center.X - center.X;
            float offsetZ = wall.Center.Z - center.Z;
            float extentX = MathF.Abs(offsetX) + (MathF.Abs(wall.Size.X) * 0.5f);
            float extentZ = MathF.Abs(offsetZ) + (MathF.Abs(wall.Size.Z) * 0.5f);
            // For example, an arena centred at (0,0) with size 40 has halfSize 20. A wall centred
            // at (19.8,3) with size (0.4,30) gives extentX 20 ≥ 18.75 and 0.4 ≤ 30, so
            // xLongSegment is set. Its extentZ is 18, so zLongSegment is not, and offsetX ≥ 0
            // picks PosX.
            bool xLongSegment = extentX >= halfSize - SnapTolerance
                && MathF.Abs(wall.Size.X) <= MathF.Abs(wall.Size.Z);
            bool zLongSegment = extentZ >= halfSize - SnapTolerance
                && MathF.Abs(wall.Size.Z) <= MathF.Abs(wall.Size.X);
            // When neither test holds, the axis whose extent lies closer to halfSize decides. When
            // both hold, the X axis wins below.
            if (!xLongSegment && !zLongSegment)
                xLongSegment = MathF.Abs(extentX - halfSize) <= MathF.Abs(extentZ - halfSize);

            edge = xLongSegment
                ? offsetX >= 0f ? ArenaEdge.PosX : ArenaEdge.NegX
                : offsetZ >= 0f ? ArenaEdge.PosZ : ArenaEdge.NegZ;
            arenaIndex = index;
            return true;
        }

        // These outputs are placeholders for failure, and callers use them only after a true
        // return.
        arenaIndex = -1;
        edge = ArenaEdge.NegX;
        return false;
    }
}
