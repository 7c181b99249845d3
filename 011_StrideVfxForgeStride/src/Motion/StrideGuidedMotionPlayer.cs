/*
 * Drives one Stride rigid body from the deterministic GuidedMotionPlayer core, switching between
 * physics-driven and timed motion. UpdateFrame runs each frame: it advances the core, reacts to
 * mode changes, enables or disables the body, and attaches to and configures the body's
 * simulation, falling back to timed motion if setup keeps failing. While attached, BeforeTick
 * turns the core's acceleration and torque into impulses, contacts arrive through
 * BulletContactRouter during the step, and AfterTick hands the resulting state and contacts back
 * to the core. All mutable state is guarded by _gate, because frame updates, physics tick events
 * and contact callbacks all touch it.
 */
using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Physics;
using StrideVfxForge.Core.Motion;

namespace StrideVfxForge.Stride.Motion;

/// <summary>
/// Guided driver for one Stride rigid body.
/// </summary>
public sealed class StrideGuidedMotionPlayer : IMotionPlayback, IDisposable
{
    private readonly object _gate = new();
    private readonly GuidedMotionPlayer _player;
    private readonly List<MotionContact> _contacts = new();
    /// <summary>
    /// Each other body gets a stable identity, numbered from 1 in first-contact order; the map is
    /// never cleared, so identities persist across ticks and reattachments.
    /// </summary>
    private readonly Dictionary<PhysicsComponent, long> _contactIdentities = new();
    private long _nextContactIdentity;
    private RigidbodyComponent? _body;
    private IMotionBodyDriver? _bodyDriver;
    private Simulation? _simulation;
    /// <summary>
    /// Accumulates time spent with no simulation or with failed configuration; reaching .25 s
    /// triggers the timed fallback.
    /// </summary>
    private float _pendingSeconds;
    private bool _disposed;
    private bool _configured;
    /// <summary>
    /// Set when the body must be moved to the core's current state before physics takes over.
    /// </summary>
    private bool _needsPoseSeed;
    /// <summary>
    /// CaptureContact accepts contacts only while this is true, which confines them to the step
    /// they belong to.
    /// </summary>
    private bool _insidePhysicsTick;
    private bool _bodyActiveThisTick;
    /// <summary>
    /// _appliedMode tracks the mode the body was last set up for, while _requestedMode remembers
    /// the caller's choice so SetBody can restore it after a timed fallback.
    /// </summary>
    private MotionMode _appliedMode;
    private MotionMode _requestedMode;

    public StrideGuidedMotionPlayer(RigidbodyComponent body, MotionRecipe recipe, MotionBodyState initialState)
    {
        _player = new GuidedMotionPlayer(recipe, initialState);
        _body = body;
        _bodyDriver = body is null ? null : new StrideBulletMotionBodyDriver(body);
        _appliedMode = recipe.Mode;
        _requestedMode = recipe.Mode;
        _needsPoseSeed = body is not null;
        // A Physical recipe without a body cannot run, so the player starts in timed mode.
        if (body is null && recipe.Mode == MotionMode.Physical)
            _player.FallbackToTimed();
    }

    public StrideGuidedMotionPlayer(Simulation simulation, RigidbodyComponent body, MotionRecipe recipe, MotionBodyState initialState)
        : this(body, recipe, initialState)
    {
        ArgumentNullException.ThrowIfNull(simulation);
        AttachSimulation(simulation);
    }

    public MotionBodyState State => _player.State;
    public MotionPathSample Guide => _player.Guide;
    public MotionMode Mode => _player.Mode;
    public MotionStage Stage => _player.Stage;
    public bool IsComplete => _player.IsComplete;
    public float GuideTime => _player.GuideTime;
    /// <summary>Deterministic backend-independent state machine, for conformance and tooling.</summary>
    public GuidedMotionPlayer Core => _player;
    internal IMotionBodyDriver? BodyDriver => _bodyDriver;

    public void PublishAnchor(MotionAnchorPose anchor) => _player.PublishAnchor(anchor);
    public void PublishPath(MotionPathSpec path) => _player.PublishPath(path);
    public void SetScalar(string name, float value) => _player.SetScalar(name, value);
    public void SetVector(string name, System.Numerics.Vector3 value) => _player.SetVector(name, value);
    public void SetMode(MotionMode mode)
    {
        lock (_gate)
        {
            // Repeating the current request does not reach the core.
            if (_requestedMode == mode)
                return;
            _requestedMode = mode;
            _player.SetMode(mode);
        }
    }
    public void Signal(string signal, string? identity = null) => _player.Signal(signal, identity);
    public void Cancel() => _player.Cancel();
    public bool TryDequeueEvent(out MotionEvent item) => _player.TryDequeueEvent(out item);

    public void SetBody(RigidbodyComponent? body)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Detaching unregisters the old body; UpdateFrame later attaches lazily through the
            // new body's own Simulation.
            DetachSimulation();
            _body = body;
            _bodyDriver = body is null ? null : new StrideBulletMotionBodyDriver(body);
            _configured = false;
            _needsPoseSeed = body is not null;
            _pendingSeconds = 0;
            if (body is null)
                _player.FallbackToTimed();
            else
                _player.SetMode(_requestedMode);
        }
    }

    public void UpdateFrame(float deltaTime)
    {
        // NaN, infinite or negative deltas are dropped without advancing time.
        if (!float.IsFinite(deltaTime) || deltaTime < 0)
            return;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _player.UpdateFrame(deltaTime);
            var mode = _player.Mode;
            if (_body is null)
            {
                if (mode == MotionMode.Physical)
                    _player.FallbackToTimed();
                return;
            }
            if (_appliedMode != mode)
            {
                _appliedMode = mode;
                _configured = false;
                _pendingSeconds = 0;
                // A mode change forces reconfiguration; only entering Physical reseeds the pose
                // from the core.
                _needsPoseSeed = mode == MotionMode.Physical;
            }
            if (mode == MotionMode.Timed)
            {
                _body.Enabled = false;
                DetachSimulation();
                return;
            }
            // A completed motion returns before enabling, attaching or configuring the body.
            if (_player.IsComplete)
            {
                return;
            }
            _body.Enabled = true;
            if (_simulation is null && _body.Simulation is not null)
                AttachSimulation(_body.Simulation);
            if (_simulation is null || !TryConfigure())
            {
                _pendingSeconds += deltaTime;
                // At 60 frames per second this is about 15 frames of failure.
                if (_pendingSeconds >= .25f)
                {
                    _player.FallbackToTimed();
                    _body.Enabled = false;
                    DetachSimulation();
                }
            }
        }
    }

    private bool TryConfigure()
    {
        if (_configured)
            return true;
        if (_body is null || _body.Entity is null || _body.Simulation is null)
            return false;
        try
        {
            // Reading the transform acts as a probe: a body that is not yet ready throws here, the
            // catches return false, and the next frame retries.
            _ = _body.PhysicsWorldTransform;
            var recipe = _player.Recipe;
            _body.IsKinematic = false;
            _body.OverrideGravity = true;
            _body.Gravity = ToStride(recipe.Gravity);
            // Drag is clamped into the 0–1 range before it becomes linear damping.
            _body.LinearDamping = Math.Clamp(recipe.Drag, 0f, 1f);
            _body.Restitution = recipe.Restitution;
            _body.Friction = recipe.Friction;
            if (_needsPoseSeed)
            {
                var state = _player.State;
                _body.Entity.Transform.Position = ToStride(state.Position);
                _body.Entity.Transform.Rotation = ToStride(state.Rotation);
                // The entity pose is pushed into the physics body before velocities are set, so
                // the velocities apply to the seeded pose.
                _body.UpdatePhysicsTransformation(true);
                _body.LinearVelocity = ToStride(state.LinearVelocity);
                _body.AngularVelocity = ToStride(state.AngularVelocity);
                _needsPoseSeed = false;
            }
            _configured = true;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (NullReferenceException)
        {
            return false;
        }
    }

    private void AttachSimulation(Simulation simulation)
    {
        // Attaching the same simulation again does nothing; a different one is detached first, so
        // events and routing are never doubled.
        if (ReferenceEquals(_simulation, simulation))
            return;
        DetachSimulation();
        _simulation = simulation;
        if (_body is not null)
            BulletContactRouter.Register(_body, this);
        simulation.PreTick += BeforeTick;
        simulation.PostTick += AfterTick;
    }

    private void DetachSimulation()
    {
        if (_simulation is null)
            return;
        if (_body is not null)
            BulletContactRouter.Unregister(_body, this);
        _simulation.PreTick -= BeforeTick;
        _simulation.PostTick -= AfterTick;
        _simulation = null;
        _insidePhysicsTick = false;
        // Contacts captured for the old simulation are discarded.
        _contacts.Clear();
    }

    private void BeforeTick(Simulation simulation, float step)
    {
        lock (_gate)
        {
            // Cleared before the early return so a skipped tick never collects contacts.
            _insidePhysicsTick = false;
            if (_disposed || !_configured || _body is null || _bodyDriver is null || _player.Mode != MotionMode.Physical || _player.IsComplete)
                return;
            _contacts.Clear();
            _insidePhysicsTick = true;
            var output = _player.BeforePhysicsStep(step, _bodyDriver.ReadState());
            // The linear impulse is acceleration × mass × step, with mass floored at .0001; for
            // example, (0,2,0) with mass 3 and step 1/60 gives (0,.1,0). Torque becomes torque ×
            // step with no inertia applied. Squared lengths at or below 1e-10 are skipped.
            if (output.Acceleration.LengthSquared() > 1e-10f)
                _bodyDriver.ApplyLinearImpulse(output.Acceleration * MathF.Max(.0001f, _bodyDriver.Mass) * step);
            if (output.Torque.LengthSquared() > 1e-10f)
                _bodyDriver.ApplyAngularImpulse(output.Torque * step);
            _bodyActiveThisTick = _body.IsActive;
        }
    }

    private void AfterTick(Simulation simulation, float step)
    {
        lock (_gate)
        {
            if (_disposed || !_configured || _body is null || _bodyDriver is null || _player.Mode != MotionMode.Physical || _player.IsComplete)
                return;
            _insidePhysicsTick = false;
            var hasContactEvidence = _bodyActiveThisTick || _contacts.Count > 0;
            // Contacts are passed only when the body was awake at the start of the step or touched
            // something; otherwise null is passed. The list itself is handed over, and the next
            // BeforeTick clears it.
            _player.AfterPhysicsStep(_bodyDriver.ReadState(), hasContactEvidence ? _contacts : null);
        }
    }

    internal void CaptureContact(PhysicsComponent observedBody, PhysicsComponent other, float x, float y, float z, float nx, float ny, float nz)
    {
        lock (_gate)
        {
            // Contacts outside a driven step, or for another body, are ignored.
            if (_disposed || !_insidePhysicsTick || !ReferenceEquals(observedBody, _body))
                return;
            if (!_contactIdentities.TryGetValue(other, out var identity))
                _contactIdentities.Add(other, identity = ++_nextContactIdentity);
            _contacts.Add(new MotionContact(identity, new System.Numerics.Vector3(x, y, z), new System.Numerics.Vector3(nx, ny, nz)));
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated disposal does nothing. Afterwards SetBody and UpdateFrame throw
            // ObjectDisposedException, except UpdateFrame with an invalid delta, which returns
            // first.
            if (_disposed)
                return;
            _disposed = true;
            DetachSimulation();
            _body = null;
            _bodyDriver = null;
        }
    }

    private static Vector3 ToStride(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    private static Quaternion ToStride(System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
}
