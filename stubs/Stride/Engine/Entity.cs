// Stands in for Stride (Stride.Engine): entities, their components and the transform hierarchy.
using System.Collections.ObjectModel;
using Stride.Core;
using Stride.Core.Mathematics;

namespace Stride.Engine;

/// <summary>A named object in a scene: a transform, its other components and its child entities.</summary>
public sealed class Entity : ComponentBase
{
    private Scene? _scene;

    public Entity()
        : this(null)
    {
    }

    public Entity(string? name)
        : base(name)
    {
        Components = new EntityComponentCollection(this);
        Transform = new TransformComponent();
        Components.Add(Transform);
    }

    public EntityComponentCollection Components { get; }
    public TransformComponent Transform { get; }
    public bool Enabled { get; set; } = true;

    /// <summary>The scene of the root entity this entity hangs under.</summary>
    public Scene? Scene
    {
        get
        {
            var root = Transform;
            while (root.Parent is not null)
            {
                root = root.Parent;
            }

            return root.Entity?._scene;
        }
        internal set => _scene = value;
    }

    public void Add(EntityComponent component) => Components.Add(component);

    public void Remove(EntityComponent component) => Components.Remove(component);

    public T? Get<T>() where T : EntityComponent => Components.OfType<T>().FirstOrDefault();

    public void AddChild(Entity child) => Transform.Children.Add(child.Transform);

    public IEnumerable<Entity> GetChildren() => Transform.Children.Select(child => child.Entity!).ToArray();
}

public abstract class EntityComponent
{
    public Entity? Entity { get; internal set; }
}

public abstract class ActivableEntityComponent : EntityComponent
{
    public bool Enabled { get; set; } = true;
}

/// <summary>An entity's components; each belongs to one entity at a time and the transform stays.</summary>
public sealed class EntityComponentCollection : Collection<EntityComponent>
{
    private readonly Entity _entity;

    internal EntityComponentCollection(Entity entity)
    {
        _entity = entity;
    }

    protected override void InsertItem(int index, EntityComponent item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Entity is not null)
        {
            throw new InvalidOperationException("This component already belongs to an entity.");
        }

        base.InsertItem(index, item);
        item.Entity = _entity;
    }

    protected override void RemoveItem(int index)
    {
        if (this[index] is TransformComponent)
        {
            throw new InvalidOperationException("The transform of an entity can't be removed.");
        }

        this[index].Entity = null;
        base.RemoveItem(index);
    }

    protected override void SetItem(int index, EntityComponent item) => throw new NotSupportedException("Replace components with Remove and Add.");

    protected override void ClearItems() => throw new NotSupportedException("The transform of an entity can't be removed.");
}

/// <summary>Local position, rotation and scale; the world matrix composes them with every parent's.</summary>
public sealed class TransformComponent : EntityComponent
{
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.Identity;
    public Vector3 Scale = Vector3.One;
    private TransformComponent? _parent;

    public TransformComponent()
    {
        Children = new TransformChildrenCollection(this);
    }

    public TransformChildrenCollection Children { get; }

    public TransformComponent? Parent
    {
        get => _parent;
        set
        {
            if (ReferenceEquals(_parent, value))
            {
                return;
            }

            _parent?.Children.Remove(this);
            value?.Children.Add(this);
        }
    }

    /// <summary>
    /// Computed on each read from the current fields and every parent's, whereas in Stride
    /// WorldMatrix is a field that only changes when the transform processor or UpdateWorldMatrix
    /// refreshes it.
    /// </summary>
    public Matrix WorldMatrix
    {
        get
        {
            var local = Matrix.Scaling(Scale) * Matrix.RotationQuaternion(Rotation) * Matrix.Translation(Position);
            return _parent is null ? local : local * _parent.WorldMatrix;
        }
    }

    internal void SetParent(TransformComponent? parent) => _parent = parent;
}

public sealed class TransformChildrenCollection : Collection<TransformComponent>
{
    private readonly TransformComponent _owner;

    internal TransformChildrenCollection(TransformComponent owner)
    {
        _owner = owner;
    }

    protected override void InsertItem(int index, TransformComponent item)
    {
        ArgumentNullException.ThrowIfNull(item);
        item.Parent?.Children.Remove(item);
        base.InsertItem(index, item);
        item.SetParent(_owner);
    }

    protected override void RemoveItem(int index)
    {
        this[index].SetParent(null);
        base.RemoveItem(index);
    }

    protected override void SetItem(int index, TransformComponent item)
    {
        RemoveItem(index);
        InsertItem(index, item);
    }

    protected override void ClearItems()
    {
        foreach (var child in this)
        {
            child.SetParent(null);
        }

        base.ClearItems();
    }
}
