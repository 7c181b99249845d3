/*
 * Finds the static blocker nearest to a circle at an X-Z world point. It scans an arena's walls
 * and then its cover props, treating each as an axis-aligned rectangle. TryChooseNearest
 * overwrites the shared result only when a candidate's surface gap is strictly smaller. On ties
 * the earlier candidate stays, so a wall wins over a prop.
 */
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

public static class StaticCollisionProbe
{
    public const byte KindWall = 0;
    public const byte KindCover = 1;
    public const byte KindRock = 2;
    public const byte KindNone = 255;

    public static bool TryFindNearest(ArenaLayout? arena, float worldX, float worldZ, float radius,
        out StaticCollisionProbeResult result)
    {
        result = StaticCollisionProbeResult.None;
        if (arena is null)
        {
            return false;
        }

        bool anyValid = false;
        for (int i = 0; i < arena.Walls.Count; i++)
        {
            WallSegment w = arena.Walls[i];
            anyValid |= TryChooseNearest(KindWall, lowJumpable: false, w.Center, w.Size, worldX, worldZ, radius,
                ref result);
        }

        for (int i = 0; i < arena.CoverProps.Count; i++)
        {
            CoverProp c = arena.CoverProps[i];
            // Low-jumpable cover is reported as the rock kind, not as cover.
            anyValid |= TryChooseNearest(c.IsLowJumpable ? KindRock : KindCover, c.IsLowJumpable, c.Center, c.Size,
                worldX, worldZ, radius,
                ref result);
        }

        return anyValid;
    }

    public static string KindName(byte kind) => kind switch
    {
        KindWall => "wall",
        KindRock => "rock",
        KindCover => "cover",
        _ => "none"
    };

    private static bool TryChooseNearest(byte kind, bool lowJumpable, Vector3 center, Vector3 size,
        float worldX, float worldZ, float radius, ref StaticCollisionProbeResult best)
    {
        if (size.X <= 0.001f || size.Z <= 0.001f)
        {
            return false;
        }

        var halfX = size.X * 0.5f;
        var halfZ = size.Z * 0.5f;
        // Per-axis distance outside the rectangle, 0 when the point is within it on that axis.
        // Example: center X 0, size X 4 and worldX 5 give dx 3; with dz 0 and radius 1, the gap is
        // 2 and the penetration 0.
        var dx = MathF.Max(0f, MathF.Abs(worldX - center.X) - halfX);
        var dz = MathF.Max(0f, MathF.Abs(worldZ - center.Z) - halfZ);
        var distance = MathF.Sqrt((dx * dx) + (dz * dz));
        // A negative radius is treated as 0.
        var gap = distance - MathF.Max(0f, radius);
        var penetration = MathF.Max(0f, -gap);
        if (best.HasBlocker && gap >= best.SurfaceGap)
        {
            return false;
        }

        best = new StaticCollisionProbeResult(kind, lowJumpable, center, size,
            SurfaceGap: gap, Penetration: penetration);
        return true;
    }
}
