using System;
using System.Collections.Generic;
using BrileTec.Shared.Settlement;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Viewer-relative settlement-membership view: the viewer's resolved
/// standing (Sole Home / Ambiguous / None) plus their own incoming
/// and outgoing invitations.
/// </summary>
public sealed record SettlementMembershipStateView(
    int ViewerPlayerId,
    SettlementHomeResolutionState HomeResolution,
    SettlementHomeBuildContext? Home,
    IReadOnlyList<SettlementIncomingInvitationEntry> IncomingInvitations,
    IReadOnlyList<SettlementOutgoingInvitationEntry> OutgoingInvitations)
{
    /// <summary>
    /// True when there is standing content to project: an ambiguous
    /// resolution, a resolved Home or at least one invitation.
    /// </summary>
    public bool HasContent =>
        HomeResolution == SettlementHomeResolutionState.Ambiguous ||
        Home is not null ||
        IncomingInvitations.Count > 0 ||
        OutgoingInvitations.Count > 0;

    /// <summary>
    /// Settlement-creation and invitation-creation eligibility for the viewer.
    /// </summary>
    public SettlementInvitationCreationAuthorityView? InvitationCreationAuthority { get; init; }

    /// <summary>
    /// Viewer 0, a None resolution and empty lists. HasContent is false, so this view encodes as
    /// the single byte 0, which decodes back to null rather than to this instance.
    /// </summary>
    public static SettlementMembershipStateView Empty { get; } = new(
        ViewerPlayerId: 0,
        HomeResolution: SettlementHomeResolutionState.None,
        Home: null,
        IncomingInvitations: Array.Empty<SettlementIncomingInvitationEntry>(),
        OutgoingInvitations: Array.Empty<SettlementOutgoingInvitationEntry>());
}
