// Stands in for GolgedarEngine (the host 2D game engine; not served by any registry): a game's set of rooms. The
// engine calls SetDesign(name) when it loads a room, and the design puts the room's objects in.
namespace GolgedarEngine;

public abstract class RoomData
{
    internal Engine? Engine { get; set; }

    public abstract IReadOnlyList<string> GetRooms();

    public abstract void SetDesign(string roomName);

    /// <summary>Adds an object to the loaded room at the given depth.</summary>
    public void PutInstance(GameObject instance, int depth)
    {
        ArgumentNullException.ThrowIfNull(instance);
        var engine = Engine ?? throw new InvalidOperationException("No room is being loaded.");
        instance.Depth = depth;
        instance.Engine = engine;
        engine.Add(instance);
    }
}
