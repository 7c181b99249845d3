/*
 * Protocol enums for object-plan transport, travel viewer and destination flags, and the road
 * introduction bootstrap exchange of actions, statuses and entry phases.
 */
namespace BrileTec.Shared.Networking;

public enum ObjectPlanTransportMode : int
{
    Embedded = 0,
    ReceiptOnly = 1
}

[Flags]
public enum TravelViewerFlags : byte
{
    None = 0,
    AtTerminal = 1 << 0,
    InDanger = 1 << 1,
    InParty = 1 << 2,
    PartyLeader = 1 << 3
}

[Flags]
public enum TravelDestinationFlags : byte
{
    None = 0,
    Here = 1 << 0,
    Sealed = 1 << 1,
    Admitted = 1 << 2,
    WaveRunning = 1 << 3,
    SpecialRegion = 1 << 4,
    Reachable = 1 << 5
}

public enum RoadIntroBootstrapAction : byte
{
    Query = 0,
    Prepare = 1,
    Cancel = 2,
    Skip = 3,
    Complete = 4,
    AcknowledgeWorld = 5
}

/// <summary>
/// Statuses run from 0 to 14 with explicit numbers.
/// </summary>
public enum RoadIntroBootstrapStatus : byte
{
    NoIntroduction = 0,
    Eligible = 1,
    ClassNotChosen = 2,
    CapabilityInactive = 3,
    Pending = 4,
    Skipped = 5,
    Completed = 6,
    Cancelled = 7,
    Unconfirmed = 8,
    Unavailable = 9,
    StaleSession = 10,
    InvalidRequest = 11,
    Conflict = 12,
    CompletionNotValidated = 13,
    RequestCancelled = 14
}

/// <summary>
/// Entry phases start at 1 and reuse status names with different numbers, for example Pending is 2
/// here but 4 in the status enum, so casting between the two enums mismatches them.
/// </summary>
public enum RoadIntroEntryPhase : byte
{
    Eligible = 1,
    Pending = 2,
    Skipped = 3,
    Completed = 4
}
