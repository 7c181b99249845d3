/*
 * Enums carried by server packets: what a beam contacted, guide progress actions and flags, and
 * social contact flags.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Items;
using System.Numerics;

namespace BrileTec.Shared.Networking;

public enum BeamContactKind : byte
{
    RangeEnd,
    Wall,
    Entity
}

public enum GuideProgressAction : byte
{
    Discover,
    View,
    AcknowledgeInvitation,
    Answer
}

/// <summary>
/// Progress flags accumulate as bits: an entry that is both discovered and viewed holds Discovered
/// | Viewed = 1 | 2 = 3.
/// </summary>
[Flags]
public enum GuideProgressFlags : byte
{
    None = 0,
    Discovered = 1 << 0,
    Viewed = 1 << 1,
    InvitationAcknowledged = 1 << 2,
    ChallengeCompleted = 1 << 3
}

/// <summary>
/// Contact flags are independent bits, so a leader who is online holds Online | Leader = 3.
/// </summary>
[Flags]
public enum SocialContactFlags : byte
{
    None = 0,
    Online = 1 << 0,
    Leader = 1 << 1,
    RequestIncoming = 1 << 2,
    RequestOutgoing = 1 << 3
}
