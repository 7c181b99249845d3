using System.Collections.Generic;

namespace GameAgent.Abstractions;

/// <summary>The capturing player's party: its id, the leader, the members and the pending
/// invites.</summary>
public sealed record PartyObservation(
    string PartyId,
    int?   LeaderPlayerId,
    IReadOnlyList<PartyMemberObservation> Members,
    IReadOnlyList<PartyInviteObservation> Invites);
