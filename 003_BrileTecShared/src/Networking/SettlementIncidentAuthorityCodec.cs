/*
 * Records carrying a viewer's active incidents for one settlement. Empty uses zero ids, so
 * HasContent is true only once a nonzero SettlementId is set.
 */
namespace BrileTec.Shared.Networking;

public sealed record SettlementIncidentStateView(
    int ViewerPlayerId,
    int SettlementId,
    IReadOnlyList<SettlementIncidentEntry> ActiveIncidents)
{
    public static SettlementIncidentStateView Empty { get; } = new(0, 0, Array.Empty<SettlementIncidentEntry>());

    public bool HasContent => SettlementId != 0;
}

public sealed record SettlementIncidentEntry(
    string AggressorKey,
    long FirstHostileWorldTick,
    long LastHostileWorldTick,
    int HostileHits);
