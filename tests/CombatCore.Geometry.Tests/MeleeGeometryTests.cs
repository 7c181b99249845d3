/*
 * Checks MeleeGeometry's capsule-against-circle overlap for a slash from the origin with a forward
 * offset, a length, a width and a lateral shift. Hits probes the reach ahead, both sides and the
 * space behind, and turning the direction turns the capsule. It also checks
 * MeleeTelegraphGeometry's direction normalization and the capsule it builds.
 */
using System.Numerics;
using CombatCore.Geometry;

namespace CombatCore.Geometry.Tests;

public class MeleeGeometryTests
{
    // The default slash: offset 0.5, length 2.25, width 0.95, shifted 0.25 to the left.
    private static bool Hits(Vector2 target, float targetRadius, Vector2 direction) =>
        MeleeGeometry.CapsuleOverlapsCircle(
            Vector2.Zero, direction, target, targetRadius, 0.5f, 2.25f, 0.95f, -0.25f, 0.55f, 0.025f);

    [Fact]
    public void CapsuleHitsACircleInReachAndMissesOneBeside()
    {
        var forward = new Vector2(0f, 3f);
        // The direction has length 3, yet the reach bound below does not scale with it; only the
        // heading counts.
        Assert.True(Hits(new Vector2(-0.25f, 2f), 0.4f, forward));
        // Reach ahead is 0.5 + 2.25 + 0.475 + 0.4 * 0.55 + 0.025 = 3.47.
        Assert.True(Hits(new Vector2(-0.25f, 3.46f), 0.4f, forward));
        Assert.False(Hits(new Vector2(-0.25f, 3.48f), 0.4f, forward));
        // Beside the capsule, and mirrored across the lateral shift.
        Assert.False(Hits(new Vector2(1.5f, 1.5f), 0.4f, forward));
        // The shift puts the axis at x -0.25, and the side tolerance is 0.475 + 0.4 * 0.55 + 0.025
        // = 0.72; -0.95 is 0.70 away and hits, while 0.50 is 0.75 away and misses.
        Assert.True(Hits(new Vector2(-0.95f, 1.5f), 0.4f, forward));
        Assert.False(Hits(new Vector2(0.50f, 1.5f), 0.4f, forward));
        // Behind the attacker.
        Assert.False(Hits(new Vector2(-0.25f, -1f), 0.4f, forward));
    }

    [Fact]
    public void CapsuleFollowsTheDirectionAndZeroDirectionNormalizesToZero()
    {
        // Facing +x, a target ahead along x is hit and one on the old forward axis is missed.
        Assert.True(Hits(new Vector2(2f, 0.25f), 0.4f, new Vector2(5f, 0f)));
        Assert.False(Hits(new Vector2(0f, 2f), 0.4f, new Vector2(5f, 0f)));
        Assert.Equal(Vector2.Zero, MeleeTelegraphGeometry.NormalizeDirection(Vector2.Zero));
        Assert.Equal(Vector2.Zero, MeleeTelegraphGeometry.NormalizeDirection(new Vector2(float.NaN, 1f)));

        // The start is the origin moved 0.5 along the direction and the end is 2 further on; the
        // total length 3 is that length of 2 plus the width of 1, and a +x heading gives a yaw of
        // π/2.
        var capsule = MeleeTelegraphGeometry.CreateCapsule(Vector2.Zero, new Vector2(2f, 0f), 0.5f, 2f, 1f, 0f);
        Assert.Equal(new Vector2(0.5f, 0f), capsule.Start);
        Assert.Equal(new Vector2(2.5f, 0f), capsule.End);
        Assert.Equal(3f, capsule.TotalLength);
        Assert.Equal(MathF.PI / 2f, capsule.Yaw, 5);
    }
}
