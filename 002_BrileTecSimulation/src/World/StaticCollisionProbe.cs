/*
 * For a disc in the XZ plane, finds the static obstacle whose surface lies closest, scanning the
 * arena's walls and then its cover props. Each candidate goes through TryChooseNearest, which
 * measures the gap from the box or rounded outline to the disc's edge. It replaces the shared
 * result only when the new gap is strictly smaller. The result carries the kind, jumpability,
 * shape and gap, plus the penetration depth when the disc overlaps.
 */
using System;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Reports the nearest static obstacle's surface gap for a point with a radius.
/// </summary>
public static class StaticCollisionProbe
{
    /// <summary>
    /// Kind codes stored in the result, which KindName turns into text for diagnostics.
    /// </summary>
    public const byte KindWall = 0;
    public const byte KindCover = 1;
    public const byte KindRock = 2;
    public const byte KindNone = 255;

    /// <summary>
    /// Returns true when any obstacle was chosen. With a null arena or no usable obstacle, the
    /// result stays None.
    /// </summary>
    public static bool TryFindNearest(
        ArenaLayout arena,
        float worldX,
        float worldZ,
        float radius,
        out StaticCollisionProbeResult result)
    {
        result = StaticCollisionProbeResult.None;
        if (arena == null)
        {
            return false;
        }

        bool found = false;
        // Walls are scanned first, and equal gaps keep the earlier obstacle, so on a tie a wall
        // outranks a prop.
        for (int i = 0; i < arena.Walls.Count; i++)
        {
            WallSegment wall = arena.Walls[i];
            found |= TryChooseNearest(KindWall, false, wall.Center, wall.Size, worldX, worldZ, radius, ref result,
                RoundedObstacle.IsRounded(arena, i), rockWall: true);
        }

        for (int i = 0; i < arena.CoverProps.Count; i++)
        {
            CoverProp prop = arena.CoverProps[i];
            // Props with a rounded footprint are reported as rocks and measured by their outline.
            found |= TryChooseNearest(
                prop.IsRoundedFootprint ? KindRock : KindCover,
                prop.IsLowJumpable,
                prop.Center,
                prop.Size,
                worldX,
                worldZ,
                radius,
                ref result,
                prop.IsRoundedFootprint);
        }

        return found;
    }

    /// <summary>Kind name for diagnostics.</summary>
    public static string KindName(byte kind) => kind switch
    {
        KindWall => "wall",
        KindRock => "rock",
        KindCover => "cover",
        _ => "none"
    };

    private static bool TryChooseNearest(
        byte kind,
        bool lowJumpable,
        Vector3 center,
        Vector3 size,
        float worldX,
        float worldZ,
        float radius,
        ref StaticCollisionProbeResult best,
        bool rounded = false,
        bool rockWall = false)
    {
        // Shapes with near-zero width on either axis are skipped rather than measured.
        if (size.X <= 0.001f || size.Z <= 0.001f)
        {
            return false;
        }

        float halfX = size.X * 0.5f;
        float halfZ = size.Z * 0.5f;

        // Per-axis distance outside the box, zero on an axis where the point is inside. E.g. a 4 x
        // 2 box at the origin and a point at (5, 1) give gapX 3, gapZ 0 and distance 3.
        float gapX = MathF.Max(0f, MathF.Abs(worldX - center.X) - halfX);
        float gapZ = MathF.Max(0f, MathF.Abs(worldZ - center.Z) - halfZ);
        float distance = MathF.Sqrt(gapX * gapX + gapZ * gapZ);

        // Rounded obstacles measure to their own outline instead of the box.
        if (rounded)
        {
            distance = RoundedObstacle.Distance(center, size, rockWall, worldX, worldZ, out _, out _);
        }

        // A negative radius counts as zero. With radius 1 the example gap is 2, while a point
        // inside the box gets gap -1 and penetration 1.
        float gap = distance - MathF.Max(0f, radius);
        float penetration = MathF.Max(0f, -gap);
        if (best.HasBlocker && gap >= best.SurfaceGap)
        {
            return false;
        }

        best = new StaticCollisionProbeResult(kind, lowJumpable, center, size, gap, penetration);
        return true;
    }
}
