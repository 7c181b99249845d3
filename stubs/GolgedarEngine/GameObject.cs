// Stands in for GolgedarEngine (the host 2D game engine; not served by any registry): the base of everything put
// into a room. The engine calls Loop, Draw and DrawGUI once a frame.
namespace GolgedarEngine;

public abstract class GameObject
{
    private Engine? _engine;

    protected GameObject() : this(string.Empty)
    {
    }

    protected GameObject(string tag, bool solid = false)
    {
        Tag = tag;
        Solid = solid;
    }

    public string Tag { get; }
    public bool Solid { get; }

    /// <summary>Order within the room: lower runs its Loop earlier and draws nearer.</summary>
    public int Depth { get; set; }

    /// <summary>The engine running this object's room.</summary>
    public Engine Engine
    {
        get => _engine ?? throw new InvalidOperationException($"{GetType().Name} is not in a running room.");
        internal set => _engine = value;
    }

    /// <summary>The frame's logic.</summary>
    public virtual void Loop() { }

    /// <summary>World-space drawing, through the camera.</summary>
    public virtual void Draw() { }

    /// <summary>Screen-space drawing, above the world.</summary>
    public virtual void DrawGUI() { }
}
