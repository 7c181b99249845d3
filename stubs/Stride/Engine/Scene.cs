// Stands in for Stride (Stride.Engine): scenes, the running scene instance with its processors, and the scene system.
using System.Collections.ObjectModel;
using Stride.Core;
using Stride.Engine.Design;
using Stride.Games;
using Stride.Rendering.Compositing;

namespace Stride.Engine;

public sealed class Scene : ComponentBase
{
    public Scene()
    {
        Entities = new SceneEntityCollection(this);
    }

    public SceneEntityCollection Entities { get; }
}

/// <summary>The root entities of a scene; an entity is in at most one scene.</summary>
public sealed class SceneEntityCollection : Collection<Entity>
{
    private readonly Scene _scene;

    internal SceneEntityCollection(Scene scene)
    {
        _scene = scene;
    }

    protected override void InsertItem(int index, Entity item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Transform.Parent is not null)
        {
            throw new InvalidOperationException("A child entity can't be added to a scene as a root.");
        }

        item.Scene?.Entities.Remove(item);
        base.InsertItem(index, item);
        item.Scene = _scene;
    }

    protected override void RemoveItem(int index)
    {
        this[index].Scene = null;
        base.RemoveItem(index);
    }

    protected override void SetItem(int index, Entity item)
    {
        RemoveItem(index);
        InsertItem(index, item);
    }

    protected override void ClearItems()
    {
        foreach (var entity in this)
        {
            entity.Scene = null;
        }

        base.ClearItems();
    }
}

/// <summary>A scene being run: its processors are updated each frame the scene system updates.</summary>
public sealed class SceneInstance
{
    /// <summary>
    /// Services is only null-checked and executionMode is ignored; Stride's instance uses both.
    /// </summary>
    public SceneInstance(IServiceRegistry services, Scene rootScene, ExecutionMode executionMode = ExecutionMode.Runtime)
    {
        ArgumentNullException.ThrowIfNull(services);
        RootScene = rootScene ?? throw new ArgumentNullException(nameof(rootScene));
        Processors = new EntityProcessorCollection(this);
    }

    public Scene RootScene { get; }
    public EntityProcessorCollection Processors { get; }

    /// <summary>
    /// Only updates each processor in order; Stride's instance also hands the scene entities'
    /// components to matching processors and has processors draw.
    /// </summary>
    public void Update(GameTime time)
    {
        foreach (var processor in Processors.ToArray())
        {
            processor.Update(time);
        }
    }
}

public abstract class EntityProcessor
{
    internal SceneInstance? SceneInstance { get; set; }

    public virtual void Update(GameTime time)
    {
    }
}

public sealed class EntityProcessorCollection : Collection<EntityProcessor>
{
    private readonly SceneInstance _owner;

    internal EntityProcessorCollection(SceneInstance owner)
    {
        _owner = owner;
    }

    protected override void InsertItem(int index, EntityProcessor item)
    {
        ArgumentNullException.ThrowIfNull(item);
        base.InsertItem(index, item);
        item.SceneInstance = _owner;
    }

    protected override void RemoveItem(int index)
    {
        this[index].SceneInstance = null;
        base.RemoveItem(index);
    }

    protected override void SetItem(int index, EntityProcessor item)
    {
        RemoveItem(index);
        InsertItem(index, item);
    }

    protected override void ClearItems()
    {
        foreach (var processor in this)
        {
            processor.SceneInstance = null;
        }

        base.ClearItems();
    }
}

/// <summary>Holds the scene instance the game runs (an empty scene unless one is set) and the compositor that would draw it.</summary>
public sealed class SceneSystem : GameSystemBase
{
    public SceneSystem(IServiceRegistry registry)
        : base(registry)
    {
    }

    public SceneInstance? SceneInstance { get; set; }
    /// <summary>
    /// Only held, since nothing here draws with it, unlike Stride's scene system, which draws
    /// through its compositor.
    /// </summary>
    public GraphicsCompositor? GraphicsCompositor { get; set; }

    public override void Initialize() => SceneInstance ??= new SceneInstance(Services, new Scene());

    public override void Update(GameTime time) => SceneInstance?.Update(time);
}
