/*
 * Immutable record types for social contact rows, clan summaries, clan invites and result notices.
 */
using System.Text.Json;
using BrileTec.Shared.Social;

namespace BrileTec.Shared.Networking;

public sealed record SocialContactRow(
    int Handle,
    int PlayerId,
    SocialContactFlags Flags,
    int Arena,
    int LastSeenDays,
    string Name)
{
    /// <summary>
    /// True whenever the Online flag is set, whatever other flags are present.
    /// </summary>
    public bool IsOnline => Flags.HasFlag(SocialContactFlags.Online);
}

public sealed record SocialClanSummary(int ClanId, string Name, string Tag, int LeaderHandle);

public sealed record SocialClanInviteRow(int ClanId, string ClanName, string Tag, string InviterName);

public sealed record SocialNotice(int Sequence, SocialResultCode Code, string Subject);
