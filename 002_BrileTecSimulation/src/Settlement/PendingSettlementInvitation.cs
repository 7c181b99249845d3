using BrileTec.Shared.Settlement;

namespace BrileTec.Simulation.Settlement;

/// <summary>
/// Represents a pending invitation awaiting the invitee's response.
/// </summary>
/// <param name="SettlementId">Target settlement.</param>
/// <param name="InviteePlayerId">Player expected to accept or decline.</param>
public sealed record PendingSettlementInvitation(
    int SettlementId,
    int InviterPlayerId,
    int InviteePlayerId,
    SettlementRole EntryRole,
    int ExpiresTick);
