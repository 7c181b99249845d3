/*
 * Checks that WeightedGroupGeometry builds a weighted centre, a total weight, a spread and a
 * count, leaving out members with zero or negative weight or with a NaN position. A group with no
 * valid member is refused and yields the default summary.
 */
using System.Numerics;
using CombatCore.Geometry;

namespace CombatCore.Geometry.Tests;

public class WeightedGroupGeometryTests
{
    [Fact]
    public void SummarizesAWeightedGroupAndSkipsInvalidMembers()
    {
        WeightedGroupMember[] members =
        [
            new(new Vector2(0f, 0f), 1f),
            new(new Vector2(4f, 0f), 3f),
            new(new Vector2(100f, 100f), 0f),
            new(new Vector2(float.NaN, 0f), 5f),
        ];

        Assert.True(WeightedGroupGeometry.TrySummarize(members, out var summary));
        // Only the weights 1 at x 0 and 3 at x 4 count, giving centre 12 / 4 = 3, total 4 and
        // spread sqrt((1 * 9 + 3 * 1) / 4) = sqrt(3).
        Assert.Equal(new Vector2(3f, 0f), summary.Center);
        Assert.Equal(4f, summary.TotalPower);
        Assert.Equal(MathF.Sqrt(3f), summary.Spread, 4);
        Assert.Equal(2, summary.Count);
    }

    [Fact]
    public void RefusesAGroupWithNoValidMember()
    {
        Assert.False(WeightedGroupGeometry.TrySummarize(ReadOnlySpan<WeightedGroupMember>.Empty, out var summary));
        Assert.Equal(default, summary);
        // A negative weight makes the only member invalid, so the group is refused.
        Assert.False(WeightedGroupGeometry.TrySummarize([new(Vector2.One, -2f)], out _));
    }
}
