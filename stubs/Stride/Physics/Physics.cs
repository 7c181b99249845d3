// Stands in for Stride (Stride.Physics): rigid bodies integrated under gravity, damping and impulses. There are no collision shapes, so bodies never touch.
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Games;

namespace Stride.Physics;

public abstract class PhysicsComponent : ActivableEntityComponent
{
    public float Restitution { get; set; }
    public float Friction { get; set; } = 0.5f;

    /// <summary>The simulation the body is in; null until a physics processor of its scene takes it.</summary>
    public Simulation? Simulation { get; internal set; }
}

/// <summary>
/// A dynamic or kinematic body. Inertia is taken as one unit per unit of mass on every axis, so a
/// torque impulse changes the angular velocity by impulse / mass.
/// </summary>
public sealed class RigidbodyComponent : PhysicsComponent
{
    /// <summary>Bullet puts a body to sleep after this long below both sleeping thresholds.</summary>
    private const float DeactivationSeconds = 2f;
    private const float LinearSleepingThreshold = 0.8f;
    private const float AngularSleepingThreshold = 1f;

    private Vector3 _linearVelocity;
    private Vector3 _angularVelocity;
    private float _restingSeconds;

    internal Vector3 BodyPosition;
    internal Quaternion BodyRotation = Quaternion.Identity;

    public float Mass { get; set; } = 1f;
    public bool IsKinematic { get; set; }
    public bool OverrideGravity { get; set; }
    public Vector3 Gravity { get; set; }
    public float LinearDamping { get; set; }

    public Vector3 LinearVelocity
    {
        get => _linearVelocity;
        set
        {
            _linearVelocity = value;
            _restingSeconds = 0f;
        }
    }

    public Vector3 AngularVelocity
    {
        get => _angularVelocity;
        set
        {
            _angularVelocity = value;
            _restingSeconds = 0f;
        }
    }

    /// <summary>Awake: in a simulation, enabled, dynamic, and not yet resting long enough to sleep.</summary>
    public bool IsActive => Simulation is not null && Enabled && !IsKinematic && _restingSeconds < DeactivationSeconds;

    /// <summary>The body's pose in the simulation; only a body in a simulation has one.</summary>
    public Matrix PhysicsWorldTransform
    {
        get
        {
            RequireSimulation();
            return Matrix.RotationQuaternion(BodyRotation) * Matrix.Translation(BodyPosition);
        }
        set
        {
            RequireSimulation();
            value.Decompose(out _, out BodyRotation, out BodyPosition);
        }
    }

    public void ApplyImpulse(Vector3 impulse)
    {
        if (!IsKinematic && Mass > 0f)
        {
            LinearVelocity += impulse / Mass;
        }
    }

    public void ApplyTorqueImpulse(Vector3 torque)
    {
        if (!IsKinematic && Mass > 0f)
        {
            AngularVelocity += torque / Mass;
        }
    }

    /// <summary>Moves the body to its entity's world pose.</summary>
    public void UpdatePhysicsTransformation(bool forceUpdateTransform = true)
    {
        if (Entity is null)
        {
            return;
        }

        Entity.Transform.WorldMatrix.Decompose(out _, out BodyRotation, out BodyPosition);
    }

    /// <summary>One step: gravity and damping change the velocity, the velocity moves the body, the entity follows.</summary>
    internal void Integrate(Vector3 simulationGravity, float dt)
    {
        var gravity = OverrideGravity ? Gravity : simulationGravity;
        _linearVelocity += gravity * dt;
        _linearVelocity *= MathF.Pow(1f - Math.Clamp(LinearDamping, 0f, 1f), dt);
        BodyPosition += _linearVelocity * dt;
        var angle = _angularVelocity.Length() * dt;
        if (angle > 0f)
        {
            BodyRotation = Quaternion.Normalize(BodyRotation * Quaternion.RotationAxis(Vector3.Normalize(_angularVelocity), angle));
        }

        var resting = _linearVelocity.Length() < LinearSleepingThreshold && _angularVelocity.Length() < AngularSleepingThreshold;
        _restingSeconds = resting ? _restingSeconds + dt : 0f;
        WriteToEntity();
    }

    private void WriteToEntity()
    {
        if (Entity is null)
        {
            return;
        }

        var world = Matrix.RotationQuaternion(BodyRotation) * Matrix.Translation(BodyPosition);
        var parent = Entity.Transform.Parent;
        var local = parent is null ? world : world * Matrix.Invert(parent.WorldMatrix);
        local.Decompose(out _, out Entity.Transform.Rotation, out Entity.Transform.Position);
    }

    private void RequireSimulation()
    {
        if (Simulation is null)
        {
            throw new InvalidOperationException("The body is in no simulation yet: add its entity to a scene with a physics processor.");
        }
    }
}

/// <summary>Steps the bodies of one scene. PreTick and PostTick are raised around each step.</summary>
public sealed class Simulation
{
    private readonly List<RigidbodyComponent> _bodies = new();

    internal Simulation()
    {
    }

    public Vector3 Gravity { get; set; } = new(0f, -10f, 0f);

    public event Action<Simulation, float>? PreTick;

    public event Action<Simulation, float>? PostTick;

    internal void Add(RigidbodyComponent body)
    {
        body.Simulation = this;
        body.UpdatePhysicsTransformation();
        _bodies.Add(body);
    }

    internal void Remove(RigidbodyComponent body)
    {
        body.Simulation = null;
        _bodies.Remove(body);
    }

    internal IReadOnlyList<RigidbodyComponent> Bodies => _bodies;

    internal void Simulate(float dt)
    {
        PreTick?.Invoke(this, dt);
        foreach (var body in _bodies)
        {
            if (!body.Enabled)
            {
                continue;
            }

            if (body.IsKinematic)
            {
                body.UpdatePhysicsTransformation();
                continue;
            }

            body.Integrate(Gravity, dt);
        }

        PostTick?.Invoke(this, dt);
    }
}

/// <summary>Each update, takes in the rigid bodies of its scene, lets go of those that left, and steps the simulation.</summary>
public sealed class PhysicsProcessor : EntityProcessor
{
    public Simulation Simulation { get; } = new();

    public override void Update(GameTime time)
    {
        var scene = SceneInstance?.RootScene;
        var present = new HashSet<RigidbodyComponent>(ReferenceEqualityComparer.Instance);
        if (scene is not null)
        {
            foreach (var entity in scene.Entities)
            {
                Collect(entity, present);
            }
        }

        foreach (var body in Simulation.Bodies.Where(body => !present.Contains(body)).ToArray())
        {
            Simulation.Remove(body);
        }

        foreach (var body in present.Where(body => !ReferenceEquals(body.Simulation, Simulation)))
        {
            Simulation.Add(body);
        }

        Simulation.Simulate((float)time.Elapsed.TotalSeconds);
    }

    private static void Collect(Entity entity, HashSet<RigidbodyComponent> bodies)
    {
        foreach (var body in entity.Components.OfType<RigidbodyComponent>())
        {
            bodies.Add(body);
        }

        foreach (var child in entity.GetChildren())
        {
            Collect(child, bodies);
        }
    }
}
