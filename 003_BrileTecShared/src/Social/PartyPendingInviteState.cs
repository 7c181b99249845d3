/*
 * An outstanding party invite, with the tick at which it expires.
 */
namespace BrileTec.Shared.Social;

public sealed record PartyPendingInviteState(
    long PartyId,
    int InviterPlayerId,
    int InviteePlayerId,
    int ExpiresTick);
