/*
 * Decides whether a target point on the ground plane can be seen from an origin point, ignoring
 * height. ClassifyFootprint casts one ray to the target's center and, only if that ray is blocked,
 * two more rays to points on either side of the target. Each ray goes through IsCenterVisible,
 * which tests the projected object check, then either the arena's wall index or a scan of every
 * static wall, and finally the wall seams. ShouldIncludeStaticWall drops outer boundary walls on
 * an arena edge that has a neighbouring arena, so adjacent arenas can see into each other.
 */
using System;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

public static class VisibilityOcclusionPolicy
{
    /// <summary>
    /// Matches the rays ClassifyFootprint can cast: one to the center and two to the side samples.
    /// </summary>
    public const int MaximumFootprintRayCount = 3;

    public static VisibilityOcclusionClassification ClassifyFootprint(
        ArenaLayout arena,
        MultiArenaLayout? multiArena,
        float originX,
        float originZ,
        float targetX,
        float targetZ,
        float radius = 0.55f)
    {
        // The side rays are only cast when the center ray is blocked, so a clear line costs a
        // single ray.
        if (IsCenterVisible(arena, multiArena, originX, originZ, targetX, targetZ))
        {
            return VisibilityOcclusionClassification.Visible;
        }

        // Both side rays still start at the origin and only their end points move sideways across
        // the target.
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

        bool sideAVisible = IsCenterVisible(arena, multiArena, originX, originZ, sideAX, sideAZ);
        bool sideBVisible = IsCenterVisible(arena, multiArena, originX, originZ, sideBX, sideBZ);
        // One clear side ray is enough for a partial result, so a target is Hidden only when all
        // three rays are blocked.
        return sideAVisible || sideBVisible
            ? VisibilityOcclusionClassification.PartiallyVisible
            : VisibilityOcclusionClassification.Hidden;
    }

    public static bool IsFootprintVisible(
        ArenaLayout arena,
        MultiArenaLayout? multiArena,
        float originX,
        float originZ,
        float targetX,
        float targetZ,
        float radius = 0.55f)
    {
        // A partially visible target counts as visible here.
        return ClassifyFootprint(arena, multiArena, originX, originZ, targetX, targetZ, radius) != VisibilityOcclusionClassification.Hidden;
    }

    public static bool IsCenterVisible(
        ArenaLayout arena,
        MultiArenaLayout? multiArena,
        float originX,
        float originZ,
        float targetX,
        float targetZ)
    {
        ArgumentNullException.ThrowIfNull(arena);

        // A block from the projected object test ends the check before any wall is looked at.
        if (WorldObjectCollision.BlocksLineOfSightProjected(
                arena,
                originX,
                originZ,
                targetX,
                targetZ))
        {
            return false;
        }

        const float epsilon = 0.06f;
        // When a wall index exists it alone decides the result, and neither the wall scan below
        // nor the seam test in this method is run.
        if (arena.WallIndex is not null)
        {
            return arena.WallIndex.HasLineOfSight(
                originX,
                originZ,
                targetX,
                targetZ,
                arena,
                multiArena,
                epsilon);
        }

        for (int i = 0; i < arena.Walls.Count; i++)
        {
            if (!ShouldIncludeStaticWall(arena, multiArena, i))
            {
                continue;
            }

            WallSegment wall = arena.Walls[i];
            // Rock walls use their own footprint test with a negative epsilon margin and never
            // reach the box test below.
            if (arena.TryGetWallRole(i, out ArenaWallRole wallRole) &&
                RockOccluderFootprint.IsRockRole(wallRole))
            {
                if (RockOccluderFootprint.SegmentIntersects(
                        wall.Center.X,
                        wall.Center.Z,
                        wall.Size.X * 0.5f,
                        wall.Size.Z * 0.5f,
                        -epsilon,
                        originX,
                        originZ,
                        targetX,
                        targetZ))
                {
                    return false;
                }

                continue;
            }

            // Each wall box shrinks by epsilon on every side, so a ray that only grazes a face is
            // not blocked. For example, Min.X 0 and Max.X 0.1 give minX 0.06 and maxX 0.04, and
            // the next check skips the wall.
            float minX = wall.Min.X + epsilon;
            float maxX = wall.Max.X - epsilon;
            float minZ = wall.Min.Z + epsilon;
            float maxZ = wall.Max.Z - epsilon;

            // A wall 0.12 or thinner on either axis collapses after shrinking and never blocks in
            // this scan.
            if (minX >= maxX || minZ >= maxZ)
            {
                continue;
            }

            // An origin inside a wall's shrunken box is not blocked by that wall, so a viewer
            // pressed into a wall can still see out of it.
            bool originInside = originX >= minX && originX <= maxX && originZ >= minZ && originZ <= maxZ;
            if (originInside)
            {
                continue;
            }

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

        // The wall boxes were shrunk, so the seam test covers the slits this opens between walls
        // that touch.
        return !VisibilityWallSeamTopology.HasBlockingSeam(
            arena.GetVisibilityWallSeams(),
            arena,
            multiArena,
            originX,
            originZ,
            targetX,
            targetZ);
    }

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
        float deltaX = targetX - originX;
        float deltaZ = targetZ - originZ;
        float lengthSquared = (deltaX * deltaX) + (deltaZ * deltaZ);
        // A target within 0.001 of the origin has no usable direction, so both samples fall back
        // to the target itself.
        if (lengthSquared <= 0.000001f)
        {
            sideAX = sideBX = targetX;
            sideAZ = sideBZ = targetZ;
            return;
        }

        // The offset is the direction of sight turned a quarter turn and scaled to the radius, and
        // a negative radius counts as zero. For origin (0,0), target (10,0) and radius 0.55, scale
        // is 0.055, the offset is (0, 0.55), and the samples are (10, 0.55) and (10, -0.55).
        float scale = MathF.Max(0f, radius) / MathF.Sqrt(lengthSquared);
        float perpendicularX = -deltaZ * scale;
        float perpendicularZ = deltaX * scale;
        sideAX = targetX + perpendicularX;
        sideAZ = targetZ + perpendicularZ;
        sideBX = targetX - perpendicularX;
        sideBZ = targetZ - perpendicularZ;
    }

    public static bool ShouldIncludeStaticWall(
        ArenaLayout layout,
        MultiArenaLayout? multiArena,
        int wallIndex)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // An index outside the wall list never counts as a wall.
        if (wallIndex < 0 || wallIndex >= layout.Walls.Count)
        {
            return false;
        }

        if (multiArena is null)
        {
            return true;
        }

        // Only outer boundary walls can be dropped. A wall with no known role falls through to the
        // edge lookup below.
        if (layout.TryGetWallRole(wallIndex, out ArenaWallRole wallRole) &&
            wallRole is not ArenaWallRole.OuterBoundary)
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
            // A boundary wall that cannot be matched to an arena edge still blocks.
            return true;
        }

        // The wall is dropped only when its arena has a neighbour across that edge.
        return !multiArena.TryGetEdgeNeighbor(arenaIndex, edge, out _);
    }

    private static bool TryResolvePerimeterWallEdge(
        MultiArenaLayout multiArena,
        WallSegment wall,
        out int arenaIndex,
        out ArenaEdge edge)
    {
        arenaIndex = -1;
        edge = ArenaEdge.NegX;
        // Reads arena entries 0 to 9, and the first arena whose perimeter the wall lies on (1.25
        // tolerance) decides the edge.
        for (int candidateIndex = 0; candidateIndex < 10; candidateIndex++)
        {
            Vector3 center = multiArena.ArenaCenters[candidateIndex];
            float halfSize = multiArena.ArenaSizes[candidateIndex] * 0.5f;
            if (!ArenaPerimeterClassifier.IsPerimeterWall(
                    wall.Center,
                    wall.Size,
                    center,
                    halfSize,
                    halfSize,
                    1.25f))
            {
                continue;
            }

            float offsetX = wall.Center.X - center.X;
            float offsetZ = wall.Center.Z - center.Z;
            // Each extent is how far the wall's far side reaches from the arena center on that
            // axis.
            float footprintExtentX = MathF.Abs(offsetX) + (MathF.Abs(wall.Size.X) * 0.5f);
            float footprintExtentZ = MathF.Abs(offsetZ) + (MathF.Abs(wall.Size.Z) * 0.5f);
            bool westOrEast = footprintExtentX >= halfSize - 1.25f &&
                MathF.Abs(wall.Size.X) <= MathF.Abs(wall.Size.Z);
            bool northOrSouth = footprintExtentZ >= halfSize - 1.25f &&
                MathF.Abs(wall.Size.Z) <= MathF.Abs(wall.Size.X);

            // If no axis fits both the reach and the thinness test, the axis whose reach is closer
            // to the arena's half size is chosen.
            if (!westOrEast && !northOrSouth)
            {
                westOrEast = MathF.Abs(footprintExtentX - halfSize) <=
                    MathF.Abs(footprintExtentZ - halfSize);
            }

            // When both axes qualify, the X edges win. For example, half size 20 and a wall
            // centered at X 19.5, sized 1 by 40, reach 20 on X, so the edge is PosX.
            edge = westOrEast
                ? offsetX >= 0f ? ArenaEdge.PosX : ArenaEdge.NegX
                : offsetZ >= 0f ? ArenaEdge.PosZ : ArenaEdge.NegZ;
            arenaIndex = candidateIndex;
            return true;
        }

        return false;
    }
}
