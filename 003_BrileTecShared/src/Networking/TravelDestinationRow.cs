using BrileTec.Shared.Travel;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Immutable server-authored destination selector state.
/// </summary>
public sealed record TravelDestinationRow(
    int Arena,
    TravelDestinationFlags Flags,
    TravelDenyReason Deny,
    byte WaveState,
    int WaveNumber,
    int Players,
    int MaxPartySize);
