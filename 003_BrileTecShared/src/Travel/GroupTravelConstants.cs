/*
 * Defines byte-sized codes and fixed limits for group travel: the actions a player can request,
 * each invited member's state, the reasons a request is refused, and caps on invitees, group size,
 * incoming proposals, proposal lifetime and name length.
 */
namespace BrileTec.Shared.Travel;

public enum TravelAction : byte
{
    Solo = 1,
    Propose = 2,
    SetReady = 3,
    Decline = 4,
    Cancel = 5,
    Depart = 6
}

public enum GroupTravelMemberState : byte
{
    Invited = 0,
    Ready = 1,
    Declined = 2,
    Dropped = 3
}

public enum TravelDenyReason : byte
{
    None = 0,
    NotAtTerminal = 1,
    AlreadyHere = 2,
    Sealed = 3,
    Admission = 4,
    InDanger = 5,
    Unavailable = 6,
    PartyTooLarge = 7,
    NotPartyLeader = 8,
    InOtherParty = 9,
    AlreadyLeading = 10,
    Expired = 11,
    Unknown = 255
}

public static class GroupTravelLimits
{
    public const int MaxInvitees = 7;
    public const int GridArenaGroupCap = 8;
    public const int MaxIncomingPerPlayer = 4;
    public const int ProposalTtlTicks = 6000;
    public const int MaxNameBytes = 48;
}
