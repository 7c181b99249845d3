/*
 * Only Phase is required; the rest default to empty Guids, Query, an empty class id, zeros and
 * Version 1.
 */
namespace BrileTec.Shared.Networking;

public sealed record RoadIntroEntryState(
    RoadIntroEntryPhase Phase,
    Guid EntryId = default,
    Guid LastRequestId = default,
    RoadIntroBootstrapAction LastAction = RoadIntroBootstrapAction.Query,
    string ClassId = "",
    int CapturedTick = 0,
    long CommittedRevision = 0,
    int Version = 1);
