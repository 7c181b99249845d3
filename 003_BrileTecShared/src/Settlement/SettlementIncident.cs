namespace BrileTec.Shared.Settlement;

/// <summary>
/// Record equality compares every field, including the init-only AggressorDisplayName below.
/// </summary>
public sealed record SettlementIncident(
    string AggressorKey,
    long FirstHostileWorldTick,
    long LastHostileWorldTick,
    int HostileHits,
    SettlementIncidentStatus Status,
    long ResolvedWorldTick,
    SettlementIncidentResolution Resolution)
{
    /// <summary>
    /// Display-only aggressor name carried for UI projections.
    /// </summary>
    public string? AggressorDisplayName { get; init; }
}
