/*
 * Data shapes for one roadway route: its arena, surface, width, strength and road class, plus a
 * list of points on the X/Z plane, each of which can carry its own width, incoming and outgoing
 * coordinates and passage target.
 */
namespace BrileTec.Shared.GameData;

public sealed class ArenaRouteDefinition
{
    public string Id { get; set; } = string.Empty;
    public int ArenaIndex { get; set; }
    public string Surface { get; set; } = "TroddenPath";
    public float HalfWidth { get; set; } = 2.4f;
    public float Strength { get; set; } = 0.8f;
    public bool TaperEnds { get; set; }
    public string RoadClass { get; set; } = "Trail";
    /// <summary>
    /// Nullable, so null means no passage is given for the route.
    /// </summary>
    public int? PassageDestination { get; set; }
    public List<ArenaRoutePoint> Points { get; set; } = new();
}

public sealed class ArenaRoutePoint
{
    public string ConnectionId { get; set; } = string.Empty;
    public int? PassageDestination { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public float? HalfWidth { get; set; }
    public float? IncomingX { get; set; }
    public float? IncomingZ { get; set; }
    public float? OutgoingX { get; set; }
    public float? OutgoingZ { get; set; }
}
