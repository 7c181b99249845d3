namespace Galtarex.Net;

/// <summary>A request to the room directory; a match server sends <c>{Verb: "announce", Status}</c>.</summary>
public sealed class RoomDirectoryRequest
{
    public string Verb { get; set; } = string.Empty;
    public RoomStatusReport? Status { get; set; }
}

/// <summary>How a match server's room stands: seats, lobby state, outcome.</summary>
public sealed class RoomStatusReport
{
    public string RoomId { get; set; } = string.Empty;

    /// <summary>The token the directory issued for this room, if any.</summary>
    public string? Token { get; set; }

    public int Port { get; set; }

    /// <summary>"lobby", "running" or "finished".</summary>
    public string State { get; set; } = string.Empty;

    public bool MasterSeated { get; set; }
    public IReadOnlyList<RoomSeatView> HumanSeats { get; set; } = [];
    public int OpenSeats { get; set; }
    public int BotSeats { get; set; }
    public bool Started { get; set; }
    public bool Finished { get; set; }
    public string? Outcome { get; set; }
}

public sealed class RoomSeatView
{
    public int SeatId { get; set; }
    public string Name { get; set; } = string.Empty;
}
