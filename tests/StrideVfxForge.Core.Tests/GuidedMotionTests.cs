/*
 * Tests guided motion along a straight 4-unit X path lasting 1 second, in three ways.
 * GuidedMotionPlayer is stepped by fixed frames. GuidedMotionSystem drives a physical body through
 * an IMotionBodyDriver, with the test alternating system.Update and the driver's own Integrate
 * before reading the arrival receipt. A contact hand-back is also checked. Events and receipts are
 * pulled from queues with TryDequeue.
 */
using System.Numerics;
using StrideVfxForge.Core.Motion;

namespace StrideVfxForge.Core.Tests;

public class GuidedMotionTests
{
    /// <summary>
    /// Zero amplitude and absolute coordinates, so the path runs from Start to Start plus Offset
    /// with only the default arc lift.
    /// </summary>
    private static MotionRecipe Recipe(MotionMode mode) => new()
    {
        Mode = mode,
        Duration = 1f,
        Path = new MotionPathSpec { Start = Vector3.Zero, Offset = new Vector3(4, 0, 0), Amplitude = Vector3.Zero, RelativeToAnchor = false },
    };

    [Fact]
    public void TimedPlayerStepsTheBodyAlongThePathAndRaisesItsEvents()
    {
        var player = new GuidedMotionPlayer(Recipe(MotionMode.Timed), MotionBodyState.At(Vector3.Zero));
        // A signal raised before any update is queued ahead of the arrival event.
        player.Signal("ping");

        player.UpdateFrame(0.5f);
        // Halfway: half the offset, lifted by the default arc control (0.24).
        Assert.Equal(new Vector3(2f, 0.24f, 0f), player.State.Position);
        // The second half-second completes the duration and lands exactly on the offset.
        player.UpdateFrame(0.5f);

        Assert.True(player.IsComplete);
        Assert.Equal(new Vector3(4, 0, 0), player.State.Position);
        var events = new List<MotionEvent>();
        while (player.TryDequeueEvent(out var item)) events.Add(item);
        Assert.Equal([(MotionEventKind.Signal, "ping"), (MotionEventKind.Arrived, null)], events.Select(e => (e.Kind, e.Signal)));
    }

    [Fact]
    public void SystemDrivesAPhysicalBodyToArrivalThenItsHandleGoesStale()
    {
        var system = new GuidedMotionSystem();
        var body = new FallingBody();
        var handle = system.Start(Recipe(MotionMode.Physical), MotionBodyState.At(Vector3.Zero), body);

        // Up to two seconds at 60 steps per second, stopping as soon as the handle dies on
        // arrival.
        for (var step = 0; step < 120 && handle.IsAlive; step++)
        {
            system.Update(1f / 60f);
            body.Integrate(1f / 60f);
        }

        Assert.True(system.TryDequeueReceipt(out var receipt));
        Assert.Equal(MotionEventKind.Arrived, receipt.Event.Kind);
        // Arrival is accepted within 0.06 units of the end point.
        Assert.InRange(Vector3.Distance(receipt.Event.State.Position, new Vector3(4, 0, 0)), 0f, 0.06f);
        Assert.False(handle.IsAlive);
        // A stale handle refuses further signals.
        Assert.False(handle.Signal("late"));
    }

    [Fact]
    public void AContactWithNoRecoveryTimeHandsBackToTheGuide()
    {
        var player = new GuidedMotionPlayer(Recipe(MotionMode.Physical) with { ContactRecoverySeconds = 0 }, MotionBodyState.At(Vector3.Zero));
        // With zero recovery seconds, a contact reported after a physics step leaves the player in
        // the Guided stage, and its next BeforePhysicsStep returns a non-default value.
        player.AfterPhysicsStep(MotionBodyState.At(Vector3.Zero), [new MotionContact(7, Vector3.Zero, Vector3.UnitY)]);

        Assert.Equal(MotionStage.Guided, player.Stage);
        Assert.NotEqual(default, player.BeforePhysicsStep(1f / 60f, MotionBodyState.At(Vector3.Zero)));
    }

    /// <summary>A point mass under gravity; impulses change its velocity at once.</summary>
    private sealed class FallingBody : IMotionBodyDriver
    {
        private Vector3 _position, _velocity;
        public float Mass => 2f;
        public MotionBodyState ReadState() => new(_position, Quaternion.Identity, _velocity, Vector3.Zero);
        /// <summary>
        /// The velocity changes by the impulse divided by the mass of 2.
        /// </summary>
        public void ApplyLinearImpulse(Vector3 impulse) => _velocity += impulse / Mass;
        public void ApplyAngularImpulse(Vector3 impulse) { }
        /// <summary>
        /// Semi-implicit Euler: gravity updates the velocity first, then the position moves with
        /// the new velocity.
        /// </summary>
        public void Integrate(float step) { _velocity += new Vector3(0, -9.81f, 0) * step; _position += _velocity * step; }
    }
}
