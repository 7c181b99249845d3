/*
 * View of per-target invitation states, and FoundingState defaults to Available when omitted.
 */
namespace BrileTec.Shared.Networking;

public sealed record SettlementInvitationCreationAuthorityView(
    int ViewerPlayerId,
    int SettlementId,
    IReadOnlyList<SettlementInvitationCreationEntry> Targets,
    SettlementFoundingState FoundingState = SettlementFoundingState.Available);
