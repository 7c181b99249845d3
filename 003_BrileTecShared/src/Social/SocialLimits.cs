namespace BrileTec.Shared.Social;

/// <summary>
/// Authoritative friend and clan limits.
/// </summary>
public static class SocialLimits
{
    /// <summary>
    /// These are shared constants, so client and server refuse at the same counts.
    /// </summary>
    public const int MaxFriends = 100;

    /// <summary>Per direction.</summary>
    public const int MaxIncomingRequests = 50;
    /// <summary>
    /// Outgoing requests are capped lower than incoming ones: 20 against 50.
    /// </summary>
    public const int MaxOutgoingRequests = 20;

    /// <summary>An undecided friend request goes stale after this long.</summary>
    public static readonly TimeSpan FriendRequestLifetime = TimeSpan.FromDays(14);

    /// <summary>An undecided clan invitation goes stale after this long.</summary>
    public static readonly TimeSpan ClanInviteLifetime = TimeSpan.FromMinutes(5);

    public const int ClanNameMinLength = 3;
    public const int ClanNameMaxLength = 24;
    public const int ClanTagMinLength = 2;
    public const int ClanTagMaxLength = 5;

    /// <summary>
    /// MaxClanMembers matches MaxFriends at 100 but is a separate limit.
    /// </summary>
    public const int MaxClanMembers = 100;

    /// <summary>A player can hold this many undecided invitations at once.</summary>
    public const int MaxClanInvitesPerPlayer = 8;

    /// <summary>A burst of commands; past it the rest refuse as a rate limit.</summary>
    public const int RateLimitActions = 12;
    /// <summary>
    /// Twelve commands per ten-second window, roughly 1.2 a second when spread evenly.
    /// </summary>
    public static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(10);
}
