namespace BrileTec.Shared.Networking;

/// <summary>
/// Six of the eight bits are used; for example Here | Reachable is 33.
/// </summary>
[Flags]
public enum TravelDestinationFlags : byte
{
    None = 0,
    Here = 1 << 0,
    Sealed = 1 << 1,
    Admitted = 1 << 2,
    WaveRunning = 1 << 3,
    /// <summary>Non-authoritative Teleporter catalog presentation only.</summary>
    SpecialRegion = 1 << 4,
    Reachable = 1 << 5,
}

/// <summary>
/// Four bits are used; a party leader at a terminal is AtTerminal | InParty | PartyLeader = 13.
/// </summary>
[Flags]
public enum TravelViewerFlags : byte
{
    None = 0,
    AtTerminal = 1 << 0,
    /// <summary>A recent ordinary combat contribution makes the shared traversal unsafe.</summary>
    InDanger = 1 << 1,
    /// <summary>The viewer belongs to the current authoritative party.</summary>
    InParty = 1 << 2,
    /// <summary>The current authoritative party leader may group traversal.</summary>
    PartyLeader = 1 << 3,
}

[Flags]
public enum SocialContactFlags : byte
{
    None = 0, Online = 1 << 0, Leader = 1 << 1,
    RequestIncoming = 1 << 2, RequestOutgoing = 1 << 3,
}
