namespace BrileTec.Shared.Networking;

/// <summary>
/// One travel destination: the arena, its availability flags, the deny reason,
/// its wave state and number, the player count and the maximum party size.
/// </summary>
public sealed record TravelDestinationRow(
    int Arena,
    TravelDestinationFlags Flags,
    BrileTec.Shared.Travel.TravelDenyReason Deny,
    byte WaveState,
    int WaveNumber,
    int Players,
    int MaxPartySize);
