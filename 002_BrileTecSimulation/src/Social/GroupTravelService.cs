/*
 * Keeps one group-travel draft per leader, each holding a destination, an expiry tick and a
 * decision for each invitee, plus a record per party of its last departure. Propose creates or
 * replaces a draft. SetReady, Decline and Drop change one member's decision. Cancel and
 * CompleteDeparture remove a draft, and CompleteDeparture also records the departure for its
 * party. Sweep, given the current tick and presence checks, expires drafts, drops absent invitees
 * and forgets departures of parties that no longer exist. Every change bumps Revision, and all
 * collections are sorted dictionaries, so enumeration and WriteState output follow key order.
 */
using BrileTec.Shared.Travel;

namespace BrileTec.Simulation.Social;

/// <summary>Per-leader group travel drafts. Pure rules.</summary>
public sealed class GroupTravelService
{
    /// <summary>
    /// Incremented on each state change so callers can tell that something changed; a single Sweep
    /// call can raise it several times.
    /// </summary>
    public int Revision { get; private set; }

    public sealed class Member
    {
        public GroupTravelMemberState State { get; internal set; }
        public TravelDenyReason DropReason { get; internal set; }
    }
    public sealed class Proposal
    {
        internal Proposal(int leaderId) => LeaderId = leaderId;

        public int LeaderId { get; }
        public int Destination { get; internal set; }
        public int ExpiresTick { get; internal set; }
        public SortedDictionary<int, Member> Members { get; } = new();
    }

    private readonly SortedDictionary<int, Proposal> _byLeader = new();

    /// <summary>
    /// Keyed by party id; holds the destination and tick of that party's last completed departure
    /// until Sweep finds the party gone.
    /// </summary>
    private readonly SortedDictionary<long, (int Destination, int Tick)> _lastDepartureByParty = new();
    /// <summary>
    /// Reused buffers for Sweep, which cannot remove entries from a SortedDictionary while
    /// enumerating it.
    /// </summary>
    private readonly List<int> _scratch = new();
    private readonly List<long> _partyScratch = new();

    public IEnumerable<Proposal> Proposals => _byLeader.Values;
    public bool TryGetProposal(int leaderId, out Proposal proposal)
        => _byLeader.TryGetValue(leaderId, out proposal!);

    /// <summary>
    /// Linear scan over every draft; yields, in leader-id order, each draft that lists the player,
    /// including drafts where the player is dropped or has declined.
    /// </summary>
    public IEnumerable<Proposal> IncomingFor(int playerId)
    {
        foreach (Proposal p in _byLeader.Values)
            if (p.Members.ContainsKey(playerId)) yield return p;
    }

    public bool TryGetLastDeparture(long partyId, out int destination, out int tick)
    {
        if (_lastDepartureByParty.TryGetValue(partyId, out (int destination, int tick) entry))
        {
            destination = entry.destination;
            tick = entry.tick;
            return true;
        }

        // A miss reports destination -1 and tick 0.
        destination = -1;
        tick = 0;
        return false;
    }

    /// <summary>Creates or rewrites the leader's draft. Same-destination
    /// invitation renewal keeps unchanged decisions. Players already invited by
    /// too many other leaders are dropped.</summary>
    public void Propose(int leaderId, int destination, IReadOnlyList<int> invitees, int tick)
    {
        ArgumentNullException.ThrowIfNull(invitees);
        // The replaced draft is kept so that decisions for the same destination can be carried
        // over.
        _byLeader.TryGetValue(leaderId, out Proposal? old);
        // The new draft always gets a fresh lifetime of 6000 ticks from the given tick, even when
        // it only renews invitations.
        Proposal next = new(leaderId) { Destination = destination, ExpiresTick = tick + 6000 };
        foreach (int invitee in invitees)
        {
            // The leader cannot invite themselves, and a repeated id in the list keeps only its
            // first entry.
            if (invitee == leaderId || next.Members.ContainsKey(invitee)) continue;
            Member member = new() { State = GroupTravelMemberState.Invited };
            // Only a renewal to the same destination keeps the prior state and drop reason; a
            // change of destination resets every invitee to Invited. Invitees missing from the new
            // list are left out of the new draft.
            if (old is not null && old.Destination == destination && old.Members.TryGetValue(invitee, out Member? prior))
            {
                member.State = prior.State;
                member.DropReason = prior.DropReason;
            }
            else if (CountIncoming(invitee, leaderId) >= 4)
            {
                // Reached when other leaders' drafts already list this invitee 4 or more times.
                // Example: invited by leaders 3, 5, 7 and 9, the invitee starts Dropped as
                // Unavailable in a fifth leader's draft. Carried-over members skip this check.
                member.State = GroupTravelMemberState.Dropped;
                member.DropReason = TravelDenyReason.Unavailable;
            }
            next.Members.Add(invitee, member);
        }
        // Replaces the old draft as a whole rather than editing it in place.
        _byLeader[leaderId] = next;
        Revision++;
    }

    public TravelDenyReason SetReady(int playerId, int leaderId, bool ready)
    {
        // An unknown leader and a player who is not in the draft are both reported as Expired.
        if (!_byLeader.TryGetValue(leaderId, out Proposal? proposal) ||
            !proposal.Members.TryGetValue(playerId, out Member? member))
            return TravelDenyReason.Expired;
        // A dropped member cannot get back in through this call; a drop recorded without a reason
        // still reports Unavailable.
        if (member.State == GroupTravelMemberState.Dropped)
            return member.DropReason == TravelDenyReason.None ? TravelDenyReason.Unavailable : member.DropReason;
        // A player who has a draft of their own cannot mark ready in someone else's.
        if (ready && _byLeader.ContainsKey(playerId))
            return TravelDenyReason.AlreadyLeading;
        // Marking ready turns any Ready state the player holds in other drafts back to Invited, so
        // through this call a player is ready for at most one leader at a time. Unreadying leaves
        // other drafts untouched.
        if (ready)
            foreach (Proposal other in _byLeader.Values)
                if (!ReferenceEquals(other, proposal) &&
                    other.Members.TryGetValue(playerId, out Member? prior) &&
                    prior.State == GroupTravelMemberState.Ready)
                    prior.State = GroupTravelMemberState.Invited;
        member.State = ready ? GroupTravelMemberState.Ready : GroupTravelMemberState.Invited;
        // Clears any stale reason, since the member is not dropped.
        member.DropReason = TravelDenyReason.None;
        Revision++;
        return TravelDenyReason.None;
    }

    public TravelDenyReason Decline(int playerId, int leaderId)
    {
        if (!_byLeader.TryGetValue(leaderId, out Proposal? proposal) ||
            !proposal.Members.TryGetValue(playerId, out Member? member))
            return TravelDenyReason.Expired;
        // Applies even to a dropped member, overwriting the drop and its reason.
        member.State = GroupTravelMemberState.Declined;
        member.DropReason = TravelDenyReason.None;
        Revision++;
        return TravelDenyReason.None;
    }

    public void Drop(int leaderId, int playerId, TravelDenyReason reason)
    {
        // An unknown leader or member is silently ignored.
        if (!_byLeader.TryGetValue(leaderId, out Proposal? proposal) ||
            !proposal.Members.TryGetValue(playerId, out Member? member)) return;
        member.State = GroupTravelMemberState.Dropped;
        member.DropReason = reason;
        Revision++;
    }

    public bool Cancel(int leaderId)
    {
        if (!_byLeader.Remove(leaderId)) return false;
        Revision++;
        return true;
    }

    /// <summary>Performs the atomic post-transfer membership transformation:
    /// the executed draft becomes a destination cooldown tombstone.</summary>
    public void CompleteDeparture(int leaderId, long partyId, int destination, int tick)
    {
        // Does not require the draft to exist; Revision rises either way.
        _byLeader.Remove(leaderId);
        // Only positive party ids are recorded; a later departure of the same party overwrites the
        // earlier entry.
        if (partyId > 0) _lastDepartureByParty[partyId] = (destination, tick);
        Revision++;
    }

    public void Sweep(Func<int, bool> isPresent, Func<long, bool> partyExists, int tick)
    {
        ArgumentNullException.ThrowIfNull(isPresent);
        ArgumentNullException.ThrowIfNull(partyExists);
        _scratch.Clear();
        foreach (Proposal p in _byLeader.Values)
        {
            // A draft ends once its expiry tick is reached or its leader is absent; its leader id
            // is collected and removed after the loop.
            if (p.ExpiresTick <= tick || !isPresent(p.LeaderId))
            {
                _scratch.Add(p.LeaderId);
                continue;
            }
            foreach ((int id, Member member) in p.Members)
            {
                // Absent members become Dropped with Unavailable. Members already dropped are not
                // re-examined, so their original reason stays.
                if (member.State != GroupTravelMemberState.Dropped && !isPresent(id))
                {
                    member.State = GroupTravelMemberState.Dropped;
                    member.DropReason = TravelDenyReason.Unavailable;
                    Revision++;
                }
            }
        }
        foreach (int leader in _scratch) _byLeader.Remove(leader);
        // One increment covers all drafts removed in this pass.
        if (_scratch.Count > 0) Revision++;

        // Party-lifetime invariant: once the ID has actually gone absent, any
        // travel tombstone is stale. It can neither restore cooldown to a later
        // party with the same counter nor linger for the process lifetime.
        _partyScratch.Clear();
        foreach (long partyId in _lastDepartureByParty.Keys)
            if (!partyExists(partyId)) _partyScratch.Add(partyId);
        foreach (long partyId in _partyScratch) _lastDepartureByParty.Remove(partyId);
        if (_partyScratch.Count > 0) Revision++;
    }

    public void Reset()
    {
        // Skips the Revision bump when there is nothing to clear.
        if (_byLeader.Count == 0 && _lastDepartureByParty.Count == 0) return;
        _byLeader.Clear();
        _lastDepartureByParty.Clear();
        Revision++;
    }
    public void WriteState(BinaryWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // When there are no drafts and no departures, nothing is written, not even zero counts.
        if (_byLeader.Count == 0 && _lastDepartureByParty.Count == 0) return;
        // Layout: the draft count, then for each draft its leader id, destination, expiry tick and
        // member count, then for each member its id, a state byte and a reason byte; after that
        // the departure count, then the party id, destination and tick of each entry.
        writer.Write(_byLeader.Count);
        foreach (Proposal p in _byLeader.Values)
        {
            writer.Write(p.LeaderId); writer.Write(p.Destination); writer.Write(p.ExpiresTick);
            writer.Write(p.Members.Count);
            foreach ((int id, Member member) in p.Members)
            {
                writer.Write(id);
                // Each enum value is narrowed to one byte.
                writer.Write((byte)member.State);
                writer.Write((byte)member.DropReason);
            }
        }
        writer.Write(_lastDepartureByParty.Count);
        foreach ((long partyId, (int destination, int tick)) in _lastDepartureByParty)
        {
            writer.Write(partyId); writer.Write(destination); writer.Write(tick);
        }
    }

    private int CountIncoming(int playerId, int exceptLeader)
    {
        int count = 0;
        // Leaves out the proposing leader's own draft, so the old version of a draft being
        // rewritten does not count against its invitees.
        foreach (Proposal p in _byLeader.Values)
            if (p.LeaderId != exceptLeader && p.Members.ContainsKey(playerId)) count++;
        return count;
    }
}
