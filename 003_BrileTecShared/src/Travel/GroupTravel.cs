/*
 * Sets the limits for group travel and names member states, travel actions and deny reasons.
 */
namespace BrileTec.Shared.Travel;

public static class GroupTravelLimits
{
    /// <summary>
    /// Seven invitees plus the proposer make eight, the same as GridArenaGroupCap.
    /// </summary>
    public const int MaxInvitees = 7;
    public const int GridArenaGroupCap = 8;
    public const int MaxIncomingPerPlayer = 4;
    public const int ProposalTtlTicks = 6000;
    public const int MaxNameBytes = 48;
}

public enum GroupTravelMemberState : byte
{
    Invited,
    Ready,
    Declined,
    Dropped
}

/// <summary>
/// Actions start at Solo = 1 and count up implicitly, so Depart is 6.
/// </summary>
public enum TravelAction : byte
{
    Solo = 1,
    Propose,
    SetReady,
    Decline,
    Cancel,
    Depart
}

public enum TravelDenyReason : byte
{
    None,
    NotAtTerminal,
    AlreadyHere,
    Sealed,
    Admission,
    InDanger,
    Unavailable,
    PartyTooLarge,
    NotPartyLeader,
    InOtherParty,
    AlreadyLeading,
    Expired,
    /// <summary>
    /// Unknown is pinned at 255, apart from the implicit run of None = 0 to Expired = 11.
    /// </summary>
    Unknown = 255
}
