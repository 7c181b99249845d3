using System;
using System.Collections.Generic;
using BrileTec.Shared.Social;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Authoritative party membership: invitations, joins, leaves and kicks. A party exists only while
/// it has at least two members; an inviter without a party gets its id reserved at invite time and
/// the party is formed when the first invite is accepted. Ids are allocated from 1 and never reused
/// within a process, so a stale id can never name a newer party.
/// </summary>
public sealed class PartyService
{
    /// <summary>Largest party, leader included.</summary>
    public const int MaxPartySize = 8;

    /// <summary>An unanswered invite lapses after 60 seconds at the 50 Hz simulation rate.</summary>
    public const int InviteLifetimeTicks = 3000;

    private readonly Action<int, int, int> _recordDeparture;
    private readonly Func<int, int, int, bool> _canAccept;
    // Sorted so every enumeration (snapshots, state hashes) sees the same order.
    private readonly SortedDictionary<long, PartyState> _parties = new();
    private readonly Dictionary<int, long> _partyByPlayer = new();
    private readonly Dictionary<int, long> _reservedByLeader = new();
    private readonly List<PendingInvite> _invites = new();
    private long _nextPartyId = 1;
    private long _nextInviteOrder;

    /// <param name="recordDeparture">(leaving player, remaining member, tick), once per pair when someone leaves or is kicked.</param>
    /// <param name="canAccept">(accepting player, existing member, tick): false blocks the join.</param>
    public PartyService(Action<int, int, int> recordDeparture, Func<int, int, int, bool> canAccept)
    {
        _recordDeparture = recordDeparture ?? throw new ArgumentNullException(nameof(recordDeparture));
        _canAccept = canAccept ?? throw new ArgumentNullException(nameof(canAccept));
    }

    public bool TryInvite(int inviterPlayerId, int targetPlayerId, int currentTick, out string? error)
    {
        DropExpiredInvites(currentTick);
        if (inviterPlayerId == targetPlayerId)
        {
            error = "You cannot invite yourself.";
            return false;
        }

        if (_partyByPlayer.ContainsKey(targetPlayerId))
        {
            error = "That player is already in a party.";
            return false;
        }

        long partyId;
        if (_partyByPlayer.TryGetValue(inviterPlayerId, out long existing))
        {
            PartyState party = _parties[existing];
            if (!party.IsLeader(inviterPlayerId))
            {
                error = "Only the party leader can invite.";
                return false;
            }

            if (party.Size >= MaxPartySize)
            {
                error = "The party is full.";
                return false;
            }

            partyId = existing;
        }
        else if (!_reservedByLeader.TryGetValue(inviterPlayerId, out partyId))
        {
            partyId = _nextPartyId++;
            _reservedByLeader[inviterPlayerId] = partyId;
        }

        // A repeated invite to the same player refreshes the existing one instead of stacking.
        _invites.RemoveAll(i => i.PartyId == partyId && i.InviteePlayerId == targetPlayerId);
        _invites.Add(new PendingInvite(partyId, inviterPlayerId, targetPlayerId, currentTick + InviteLifetimeTicks, _nextInviteOrder++));
        error = null;
        return true;
    }

    public bool TryAccept(int playerId, PartyId partyId, int currentTick, out string? error)
    {
        DropExpiredInvites(currentTick);
        int index = _invites.FindIndex(i => i.InviteePlayerId == playerId && i.PartyId == partyId.Value);
        if (index < 0)
        {
            error = "No pending invite from that party.";
            return false;
        }

        return TryJoin(_invites[index], currentTick, out error);
    }

    /// <summary>Accepts the most recent pending invite.</summary>
    public bool TryAcceptLatest(int playerId, int currentTick, out string? error)
    {
        DropExpiredInvites(currentTick);
        PendingInvite? latest = FindLatestInvite(playerId);
        if (latest is null)
        {
            error = "No pending party invite.";
            return false;
        }

        return TryJoin(latest, currentTick, out error);
    }

    public bool TryDecline(int playerId, PartyId partyId)
    {
        int removed = _invites.RemoveAll(i => i.InviteePlayerId == playerId && i.PartyId == partyId.Value);
        ReleaseUnusedReservations();
        return removed > 0;
    }

    public bool TryDeclineLatest(int playerId)
    {
        PendingInvite? latest = FindLatestInvite(playerId);
        if (latest is null)
            return false;
        _invites.Remove(latest);
        ReleaseUnusedReservations();
        return true;
    }

    public bool TryLeave(int playerId, int currentTick)
        => RemoveMember(playerId, currentTick);

    /// <summary>Only the leader may kick, and not themselves.</summary>
    public bool TryKick(int leaderPlayerId, int targetPlayerId, int currentTick)
    {
        if (leaderPlayerId == targetPlayerId ||
            !_partyByPlayer.TryGetValue(leaderPlayerId, out long partyId) ||
            !_parties[partyId].IsLeader(leaderPlayerId) ||
            !_partyByPlayer.TryGetValue(targetPlayerId, out long targetParty) ||
            targetParty != partyId)
        {
            return false;
        }

        return RemoveMember(targetPlayerId, currentTick);
    }

    public PartyId? GetPartyIdForPlayer(int playerId)
        => _partyByPlayer.TryGetValue(playerId, out long partyId) ? new PartyId(partyId) : null;

    public bool TryGetPartyForPlayer(int playerId, out PartyState? party)
    {
        party = _partyByPlayer.TryGetValue(playerId, out long partyId) ? _parties[partyId] : null;
        return party is not null;
    }

    public bool PartyExists(long partyId) => _parties.ContainsKey(partyId);

    /// <summary>Parties in ascending id order.</summary>
    public IReadOnlyList<PartyState> AllParties() => new List<PartyState>(_parties.Values);

    /// <summary>Unexpired invites in the order they were issued.</summary>
    public IReadOnlyList<PartyPendingInviteState> SnapshotPendingInvites(int currentTick)
    {
        var result = new List<PartyPendingInviteState>(_invites.Count);
        foreach (PendingInvite invite in _invites)
        {
            if (invite.ExpiresTick > currentTick)
                result.Add(new PartyPendingInviteState(invite.PartyId, invite.InviterPlayerId, invite.InviteePlayerId, invite.ExpiresTick));
        }
        return result;
    }

    /// <summary>
    /// Returns the leader's party, forming one with the leader alone (or with the id reserved by an
    /// open invite) when there is none. A member who is not the leader gets their party's id.
    /// </summary>
    public PartyId? EnsurePartyFor(int leaderPlayerId, int currentTick)
    {
        if (_partyByPlayer.TryGetValue(leaderPlayerId, out long partyId))
            return new PartyId(partyId);

        if (!_reservedByLeader.Remove(leaderPlayerId, out partyId))
            partyId = _nextPartyId++;
        _parties[partyId] = new PartyState(new PartyId(partyId), leaderPlayerId, new[] { leaderPlayerId }, string.Empty, currentTick);
        _partyByPlayer[leaderPlayerId] = partyId;
        return new PartyId(partyId);
    }

    /// <summary>Adds a player without an invite (group travel); refused when full or already in a party.</summary>
    public bool TryAddMemberDirect(PartyId partyId, int playerId, int currentTick)
    {
        if (!_parties.TryGetValue(partyId.Value, out PartyState? party) ||
            _partyByPlayer.ContainsKey(playerId) ||
            party.Size >= MaxPartySize)
        {
            return false;
        }

        AddMember(party, playerId);
        _invites.RemoveAll(i => i.InviteePlayerId == playerId);
        return true;
    }

    /// <summary>The player leaves their party and every invite to or from them lapses.</summary>
    public void OnPlayerDisconnected(int playerId, int currentTick)
    {
        RemoveMember(playerId, currentTick);
        _invites.RemoveAll(i => i.InviteePlayerId == playerId || i.InviterPlayerId == playerId);
        _reservedByLeader.Remove(playerId);
    }

    /// <summary>
    /// Arena reset: every player is removed with the session, so parties, invites and reservations
    /// go with them. The id counter keeps running.
    /// </summary>
    public void ClearSessionState(int currentTick)
    {
        _parties.Clear();
        _partyByPlayer.Clear();
        _reservedByLeader.Clear();
        _invites.Clear();
    }

    private bool TryJoin(PendingInvite invite, int currentTick, out string? error)
    {
        int playerId = invite.InviteePlayerId;
        if (_partyByPlayer.ContainsKey(playerId))
        {
            error = "You are already in a party.";
            return false;
        }

        _parties.TryGetValue(invite.PartyId, out PartyState? party);
        if (party is null)
        {
            // The party forms now, led by the inviter, who must not have joined another party since.
            if (_partyByPlayer.ContainsKey(invite.InviterPlayerId) ||
                !_reservedByLeader.TryGetValue(invite.InviterPlayerId, out long reserved) ||
                reserved != invite.PartyId)
            {
                _invites.Remove(invite);
                error = "That party no longer exists.";
                return false;
            }
        }
        else if (party.Size >= MaxPartySize)
        {
            error = "The party is full.";
            return false;
        }

        IReadOnlyList<int> members = party?.MemberPlayerIds ?? new[] { invite.InviterPlayerId };
        foreach (int memberId in members)
        {
            if (!_canAccept(playerId, memberId, currentTick))
            {
                error = "You cannot join a party with a current opponent.";
                return false;
            }
        }

        if (party is null)
        {
            _reservedByLeader.Remove(invite.InviterPlayerId);
            party = new PartyState(new PartyId(invite.PartyId), invite.InviterPlayerId, new[] { invite.InviterPlayerId }, string.Empty, currentTick);
            _parties[invite.PartyId] = party;
            _partyByPlayer[invite.InviterPlayerId] = invite.PartyId;
        }

        AddMember(party, playerId);
        // Joining answers every other invite the player held.
        _invites.RemoveAll(i => i.InviteePlayerId == playerId);
        ReleaseUnusedReservations();
        error = null;
        return true;
    }

    private void AddMember(PartyState party, int playerId)
    {
        var members = new List<int>(party.MemberPlayerIds) { playerId };
        _parties[party.Id.Value] = party with { MemberPlayerIds = members };
        _partyByPlayer[playerId] = party.Id.Value;
    }

    /// <summary>
    /// Removes a member and records a departure with each remaining member. The earliest remaining
    /// member takes over a departed leader, and a party left with one member dissolves.
    /// </summary>
    private bool RemoveMember(int playerId, int currentTick)
    {
        if (!_partyByPlayer.Remove(playerId, out long partyId))
            return false;

        PartyState party = _parties[partyId];
        var remaining = new List<int>(party.MemberPlayerIds);
        remaining.Remove(playerId);
        foreach (int memberId in remaining)
            _recordDeparture(playerId, memberId, currentTick);

        if (remaining.Count <= 1)
        {
            foreach (int memberId in remaining)
                _partyByPlayer.Remove(memberId);
            _parties.Remove(partyId);
            _invites.RemoveAll(i => i.PartyId == partyId);
            return true;
        }

        int leader = party.LeaderPlayerId == playerId ? remaining[0] : party.LeaderPlayerId;
        _parties[partyId] = party with { LeaderPlayerId = leader, MemberPlayerIds = remaining };
        return true;
    }

    private PendingInvite? FindLatestInvite(int playerId)
    {
        PendingInvite? latest = null;
        foreach (PendingInvite invite in _invites)
        {
            if (invite.InviteePlayerId == playerId && (latest is null || invite.Order > latest.Order))
                latest = invite;
        }
        return latest;
    }

    private void DropExpiredInvites(int currentTick)
    {
        if (_invites.RemoveAll(i => i.ExpiresTick <= currentTick) > 0)
            ReleaseUnusedReservations();
    }

    /// <summary>A reserved id with no open invite left is released, so no empty party lingers.</summary>
    private void ReleaseUnusedReservations()
    {
        if (_reservedByLeader.Count == 0)
            return;
        var unused = new List<int>();
        foreach (KeyValuePair<int, long> reservation in _reservedByLeader)
        {
            if (!_invites.Exists(i => i.PartyId == reservation.Value))
                unused.Add(reservation.Key);
        }
        foreach (int leader in unused)
            _reservedByLeader.Remove(leader);
    }

    private sealed record PendingInvite(long PartyId, int InviterPlayerId, int InviteePlayerId, int ExpiresTick, long Order);
}
