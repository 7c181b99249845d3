/*
 * Builds a ballistic trajectory from an origin to a target with the given speed and gravity, then
 * checks the flight time and that the path ends at the target. A target far out of reach is
 * refused.
 */
using System.Numerics;
using CombatCore.Geometry;

namespace CombatCore.Geometry.Tests;

public class BallisticTrajectoryTests
{
    [Fact]
    public void TrajectoryReachesTargetAtFlightTimeAndRefusesTargetOutOfReach()
    {
        var origin = new Vector3(0f, 1f, 0f);
        var target = new Vector3(12f, 3f, 5f);

        Assert.True(BallisticTrajectory.TryCreate(origin, target, 10f, 9.8f, 3f, out var trajectory, out var seconds));
        // The horizontal distance is sqrt(12² + 5²) = 13, and 13 / 10 = 1.3 seconds.
        Assert.Equal(1.3f, seconds, 3);
        var arrival = trajectory.PositionAt(seconds);
        Assert.True(Vector3.Distance(target, arrival) < 0.001f);

        Assert.False(BallisticTrajectory.TryCreate(origin, new Vector3(100f, 0f, 0f), 10f, 9.8f, 3f, out _, out _));
    }
}
