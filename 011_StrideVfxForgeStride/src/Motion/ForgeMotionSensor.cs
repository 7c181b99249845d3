/*
 * Routes Bullet contact callbacks to the guided motion player registered for each physics body,
 * and adapts a Stride rigid body to the core body-driver interface. Players register and
 * unregister through BulletContactRouter as they attach to and detach from a simulation. While any
 * player is registered, the router listens to the global contact event and forwards each contact's
 * position and normal to the players of both bodies. StrideBulletMotionBodyDriver reads pose and
 * velocities and applies impulses, converting between Stride and System.Numerics vectors.
 */
using System;
using System.Collections.Generic;
using BulletSharp;
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Physics;
using StrideVfxForge.Core.Motion;

namespace StrideVfxForge.Stride.Motion;

internal static class BulletContactRouter
{
    private static readonly object Gate = new();
    private static readonly Dictionary<PhysicsComponent, StrideGuidedMotionPlayer?> Players = new();

    internal static void Register(PhysicsComponent body, StrideGuidedMotionPlayer player)
    {
        lock (Gate)
        {
            // Re-registering the same player does nothing; a second player for the same body
            // throws.
            if (Players.TryGetValue(body, out var existing))
            {
                if (!ReferenceEquals(existing, player))
                    throw new System.InvalidOperationException("A physical body already has a guided motion driver.");
                return;
            }
            // The global event is subscribed with the first registration and dropped with the
            // last, so it is hooked at most once.
            if (Players.Count == 0)
                PersistentManifold.ContactProcessed += OnContactProcessed;
            Players.Add(body, player);
        }
    }

    internal static void Unregister(PhysicsComponent body, StrideGuidedMotionPlayer player)
    {
        lock (Gate)
        {
            // An unregister call from a player that does not own the body is ignored.
            if (!Players.TryGetValue(body, out var observer) || !ReferenceEquals(observer, player))
                return;
            Players.Remove(body);
            if (Players.Count == 0)
                PersistentManifold.ContactProcessed -= OnContactProcessed;
        }
    }

    private static void OnContactProcessed(ManifoldPoint point, CollisionObject bodyA, CollisionObject bodyB)
    {
        if (bodyA.UserObject is not PhysicsComponent a || bodyB.UserObject is not PhysicsComponent b)
            return;
        StrideGuidedMotionPlayer? observerA;
        StrideGuidedMotionPlayer? observerB;
        // Observers are looked up under the gate but notified outside it, so the router's lock is
        // not held while each player takes its own.
        lock (Gate)
        {
            Players.TryGetValue(a, out observerA);
            Players.TryGetValue(b, out observerB);
        }
        var worldA = point.m_positionWorldOnA.value;
        var worldB = point.m_positionWorldOnB.value;
        var normal = point.m_normalWorldOnB.value;
        observerA?.CaptureContact(a, b, worldA.X, worldA.Y, worldA.Z, normal.X, normal.Y, normal.Z);
        // B's observer gets its own contact position and the normal negated, so the two sides see
        // the normal in opposite orientations.
        observerB?.CaptureContact(b, a, worldB.X, worldB.Y, worldB.Z, -normal.X, -normal.Y, -normal.Z);
    }
}

/// <summary>Thin adapter from Stride's physics body to the deterministic core contract.</summary>
public sealed class StrideBulletMotionBodyDriver : IMotionBodyDriver
{
    private readonly RigidbodyComponent _body;

    public StrideBulletMotionBodyDriver(RigidbodyComponent body)
    {
        ArgumentNullException.ThrowIfNull(body);
        _body = body;
    }

    public float Mass => _body.Mass;

    public MotionBodyState ReadState()
    {
        var transform = _body.PhysicsWorldTransform;
        // Scale is discarded; only position and rotation enter the state.
        transform.Decompose(out Vector3 scale, out Quaternion rotation, out Vector3 translation);
        return new MotionBodyState(
            ToNumerics(translation),
            new System.Numerics.Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W),
            ToNumerics(_body.LinearVelocity),
            ToNumerics(_body.AngularVelocity));
    }
    public void ApplyLinearImpulse(System.Numerics.Vector3 impulse) => _body.ApplyImpulse(ToStride(impulse));
    public void ApplyAngularImpulse(System.Numerics.Vector3 impulse) => _body.ApplyTorqueImpulse(ToStride(impulse));

    private static Vector3 ToStride(System.Numerics.Vector3 value) => new(value.X, value.Y, value.Z);
    private static System.Numerics.Vector3 ToNumerics(Vector3 value) => new(value.X, value.Y, value.Z);
}
