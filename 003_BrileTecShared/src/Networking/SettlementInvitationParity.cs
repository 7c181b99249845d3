/*
 * Immutable records for received and sent settlement invitations, each with settlement id, role
 * byte and expiry tick.
 */
namespace BrileTec.Shared.Networking;

public sealed record SettlementIncomingInvitationEntry(
    int SettlementId,
    string SettlementName,
    string InviterName,
    byte EntryRole,
    int ExpiresTick)
{
    /// <summary>
    /// Not a positional parameter, so it stays null unless set in an object initializer.
    /// </summary>
    public SettlementInvitationAcceptanceState? AcceptanceState { get; init; }
}

public sealed record SettlementOutgoingInvitationEntry(
    int SettlementId,
    int TargetPlayerId,
    string TargetName,
    byte EntryRole,
    int ExpiresTick);
