namespace BrileTec.Shared.Networking;

/// <summary>
/// Viewer-relative display names for a foreign settlement's member and incident rows. The two
/// key-order hashes tie the name rows to the member and incident lists they were built from
/// (see SettlementDisplayNameIdentity).
/// </summary>
public sealed record SettlementDisplayNameStateView(
    int ViewerPlayerId,
    int SettlementId,
    ulong MemberKeyOrderHash,
    ulong IncidentKeyOrderHash,
    IReadOnlyList<string> MemberDisplayNames,
    IReadOnlyList<string> IncidentDisplayNames)
{
    public bool HasContent => SettlementId != 0;
}
