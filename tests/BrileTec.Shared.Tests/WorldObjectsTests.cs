/*
 * Sweeps a mover along x against a 2-unit box centred at x=5, whose near face is therefore at x=4.
 * The mover stops at 3.5, which is 4 minus the 0.5 argument, with a normal pointing toward -x. A
 * path at z=4 clears the box's z extent of -1 to 1, and a non-solid copy of the box is ignored.
 */
using System.Numerics;
using BrileTec.Shared.WorldObjects;

namespace BrileTec.Shared.Tests;

public class WorldObjectsTests
{
    private static readonly ResolvedObjectCollider Crate = new()
    {
        Id = "crate", Shape = ObjectColliderShape.Box, Position = new Vector3(5f, 0.5f, 0f),
        Size = new Vector3(2f, 1f, 2f), Solid = true, BlocksLineOfSight = true,
    };

    [Fact]
    public void SweepMovementStopsAtTheColliderFace()
    {
        Assert.True(ObjectColliderMath.SweepMovement(Crate, new Vector3(0f, 0f, 0f), new Vector3(10f, 0f, 0f), 0.5f, 1.8f, out var hit));
        Assert.Equal(3.5f, hit.Position.X, 2);
        Assert.Equal(-1f, hit.Normal.X, 2);

        Assert.False(ObjectColliderMath.SweepMovement(Crate, new Vector3(0f, 0f, 4f), new Vector3(10f, 0f, 4f), 0.5f, 1.8f, out _));
        Assert.False(ObjectColliderMath.SweepMovement(Crate with { Solid = false }, Vector3.Zero, new Vector3(10f, 0f, 0f), 0.5f, 1.8f, out _));
    }
}
