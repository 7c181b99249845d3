/*
 * One target row that pairs its guest and resident creation states.
 */
namespace BrileTec.Shared.Networking;

public sealed record SettlementInvitationCreationEntry(
    int TargetPlayerId,
    SettlementInvitationCreationState GuestState,
    SettlementInvitationCreationState ResidentState);
