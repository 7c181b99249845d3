/*
 * Byte-backed codes for friend and clan requests and their outcomes, declared in a block-scoped
 * namespace. FriendAction and ClanAction begin at 1, so a zero byte names no action.
 */
namespace BrileTec.Shared.Social
{
    public enum FriendAction : byte
    {
        Request = 1,
        Accept = 2,
        Decline = 3,
        Cancel = 4,
        Remove = 5
    }

    public enum ClanAction : byte
    {
        Create = 1,
        Invite = 2,
        Accept = 3,
        Decline = 4,
        Leave = 5,
        Kick = 6,
        Disband = 7
    }

    /// <summary>
    /// Codes fall in bands: None is 0, friend outcomes are 1 to 6, clan outcomes are 20 to 28, and
    /// values from 100 up are refusal or error reasons; for example a value of 106 is NameTaken.
    /// </summary>
    public enum SocialResultCode : byte
    {
        None = 0,
        FriendRequestSent = 1,
        FriendRequestReceived = 2,
        FriendAdded = 3,
        FriendRequestDeclined = 4,
        FriendRequestCancelled = 5,
        FriendRemoved = 6,
        ClanCreated = 20,
        ClanInviteSent = 21,
        ClanInviteReceived = 22,
        ClanJoined = 23,
        ClanInviteDeclined = 24,
        ClanLeft = 25,
        ClanMemberKicked = 26,
        ClanDisbanded = 27,
        ClanLeaderChanged = 28,
        NotFound = 100,
        TargetOffline = 101,
        AlreadyFriends = 102,
        RequestPending = 103,
        LimitReached = 104,
        NameInvalid = 105,
        NameTaken = 106,
        TagInvalid = 107,
        TagTaken = 108,
        NotClanLeader = 109,
        NotInClan = 110,
        AlreadyInClan = 111,
        ClanFull = 112,
        NoDurableIdentity = 113,
        RateLimited = 114,
        ServiceUnavailable = 115,
        CannotTargetSelf = 116,
        /// <summary>A roster write may not compete with an in-flight admission window.</summary>
        ClanCombatActive = 117,
    }
}
