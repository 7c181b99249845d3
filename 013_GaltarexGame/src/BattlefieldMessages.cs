namespace Galtarex.Game;

// The client's side of the room directory's protocol (the "battlefield" server that match
// servers announce to; it is not in this repository). Both travel as JSON in RoomDirectory
// envelopes: the client asks with a RoomDirectoryRequest {Verb: "list"} or a
// BattlefieldCreateRequest, and the directory answers each with its room list, a JSON array of
// BattlefieldRoom. A create it refuses is answered with a JoinCompatReport.

/// <summary>One room as the directory lists it: what it knows from the create request and from
/// the match server's announces.</summary>
public sealed class BattlefieldRoom
{
    public string RoomName { get; set; } = string.Empty;

    /// <summary>Where the room's match server listens; empty means the directory's own host.</summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>The match server's port; 0 until its first announce.</summary>
    public int Port { get; set; }

    /// <summary>"lobby", "running" or "finished", as the match server announces it.</summary>
    public string State { get; set; } = string.Empty;

    public string ScenarioName { get; set; } = string.Empty;
    public int ScenarioRevision { get; set; }
    public int SeatCount { get; set; }
    public int OpenSeats { get; set; }
    public int BotSeats { get; set; }
    public int HumansSeated { get; set; }
    public bool MasterSeated { get; set; }
    public long Pot { get; set; }
    public IReadOnlyList<string> Players { get; set; } = [];
}

/// <summary>The create-room form, sent to the directory; the creator then joins as the Master.</summary>
public sealed class BattlefieldCreateRequest
{
    public string Verb { get; set; } = "create";
    public string RoomName { get; set; } = string.Empty;
    public string ScenarioName { get; set; } = string.Empty;
    public long Pot { get; set; }

    /// <summary>One entry per challenger seat — <c>open</c>, <c>absent</c> or
    /// <c>bot[:class[:difficulty]]</c>; null keeps the scenario's own seats.</summary>
    public IReadOnlyList<string>? Seats { get; set; }
}
