using System;
using System.Collections.Generic;
using BrileTec.Shared.Travel;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Social;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Movement;

/// <summary>
/// Authoritative handling of party group travel. Bridges the pure
/// <see cref="GroupTravelService"/> with the simulation's party and teleport systems: the
/// leader is validated and moved first, accepted followers are adopted into the leader's
/// party and follow in offer order, and members who cannot follow are dropped with a reason.
/// Everything is deterministic; nothing here reads a clock or draws entropy.
/// </summary>
public sealed class GroupTravelSystem
{
    private readonly SimulationContext _context;
    private readonly TeleportSystem _teleport;
    private readonly List<int> _travellers = [];

    public GroupTravelSystem(SimulationContext context, TeleportSystem teleport, GroupTravelService? service = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _teleport = teleport ?? throw new ArgumentNullException(nameof(teleport));
        Service = service ?? new GroupTravelService();
    }

    public GroupTravelService Service { get; }

    internal TeleportSystem Teleport => _teleport;

    /// <summary>Server-enforced party size for a destination.</summary>
    public static int GroupCapFor(int destination)
        => SpecialRegionCatalog.MaxPartySizeFor(destination) ?? 8;

    public void Update(SimulationContext context)
    {
        int tick = context.CurrentTick;
        Service.Sweep(
            playerId =>
            {
                PlayerState? player = context.GetPlayerIfExists(playerId);
                return player is not null && player.IsSpawned;
            },
            partyValue => context.PartyService.PartyExists(partyValue),
            tick);
    }

    public void Reset() => Service.Reset();

    /// <summary>Records a group travel proposal from its leader.</summary>
    internal TravelDenyReason Propose(PlayerState leader, int destination, IReadOnlyList<int> invitees)
    {
        ArgumentNullException.ThrowIfNull(leader);
        ArgumentNullException.ThrowIfNull(invitees);

        // The unsigned cast folds negative destinations into the same check, so only arenas 0 to 9
        // pass.
        if ((uint)destination >= 10u)
        {
            return TravelDenyReason.Unavailable;
        }

        if (destination == leader.ArenaIndex)
        {
            return TravelDenyReason.AlreadyHere;
        }

        // A player with no party counts as their own leader; only a member of someone else's party
        // is refused.
        if (_context.PartyService.TryGetPartyForPlayer(leader.PlayerId, out BrileTec.Shared.Social.PartyState? party)
            && party is not null
            && party.LeaderPlayerId != leader.PlayerId)
        {
            return TravelDenyReason.NotPartyLeader;
        }

        // The cap counts the leader plus every invitee as offered, before ineligible ones are
        // filtered out; with a cap of 8, seven invitees pass and eight do not.
        if (1 + invitees.Count > GroupCapFor(destination))
        {
            return TravelDenyReason.PartyTooLarge;
        }

        // Invitees must be real and spawned to be included at all; anyone else is
        // simply left out of the proposal rather than blocking it.
        var eligible = new List<int>(invitees.Count);
        foreach (int candidate in invitees)
        {
            PlayerState? player = _context.GetPlayerIfExists(candidate);
            if (player is not null && player.IsSpawned)
            {
                eligible.Add(candidate);
            }
        }

        // A proposal where no invitee is spawned is refused outright rather than stored with no
        // members.
        if (eligible.Count == 0)
        {
            return TravelDenyReason.Unavailable;
        }

        Service.Propose(leader.PlayerId, destination, eligible, _context.CurrentTick);
        return TravelDenyReason.None;
    }

    /// <summary>Leads the proposal: one full transfer check, then one atomic run step.</summary>
    internal TravelDenyReason Depart(PlayerState leader)
    {
        ArgumentNullException.ThrowIfNull(leader);

        if (!Service.TryGetProposal(leader.PlayerId, out GroupTravelService.Proposal proposal))
        {
            return TravelDenyReason.Expired;
        }

        int destination = proposal.Destination;
        // The leader is checked with the terminal origin and members with the group origin, so the
        // two can be judged by different rules.
        TravelDenyReason leaderDecision = TeleportSystem.ToDenyReason(_teleport.EvaluateTravel(leader, destination, TravelOrigin.Terminal));
        if (leaderDecision != TravelDenyReason.None)
        {
            // Returning here leaves every member's state untouched; no one has been dropped yet.
            return leaderDecision; // proposal kept: the menu still shows a truthful reason
        }

        BrileTec.Shared.Social.PartyId? leaderParty = _context.PartyService.GetPartyIdForPlayer(leader.PlayerId);

        // The list field is reused across calls, so it must be cleared before each departure.
        _travellers.Clear();
        foreach (KeyValuePair<int, GroupTravelService.Member> entry in proposal.Members)
        {
            if (entry.Value.State != GroupTravelMemberState.Ready)
            {
                continue;
            }

            int memberId = entry.Key;
            PlayerState? member = _context.GetPlayerIfExists(memberId);
            if (member is null || !member.IsSpawned || !member.IsAlive)
            {
                Service.Drop(leader.PlayerId, memberId, TravelDenyReason.Unavailable);
                continue;
            }

            BrileTec.Shared.Social.PartyId? otherParty = _context.PartyService.GetPartyIdForPlayer(memberId);
            // A member with no party passes; one already in the leader's party also passes because
            // the ids compare equal.
            if (otherParty.HasValue && otherParty.Value != leaderParty)
            {
                Service.Drop(leader.PlayerId, memberId, TravelDenyReason.InOtherParty);
                continue;
            }

            if (member.ArenaIndex == destination)
            {
                // Such members stay accepted but are neither moved nor adopted into the party.
                continue; // already (staying) at the destination
            }

            TravelDenyReason decision = TeleportSystem.ToDenyReason(_teleport.EvaluateTravel(member, destination, TravelOrigin.Group));
            if (decision != TravelDenyReason.None)
            {
                Service.Drop(leader.PlayerId, memberId, decision);
                continue;
            }

            _travellers.Add(memberId);
        }

        // Members dropped above do not count toward this cap, but the leader has not moved yet, so
        // returning here changes no positions.
        if (1 + _travellers.Count > GroupCapFor(destination))
        {
            return TravelDenyReason.PartyTooLarge;
        }

        int tick = _context.CurrentTick;

        // Transfer-time authority says yes for the leader and for every traveller: commit.
        if (!_teleport.TryTravel(leader.PlayerId, destination, TravelOrigin.Terminal, landingSlot: 0,
                out CommandRejectionReason leaderRejection))
        {
            return TeleportSystem.ToDenyReason(leaderRejection);
        }

        // The leader's party is ensured once; every traveller is adopted through the
        // direct path, and one that cannot be added is dropped.
        BrileTec.Shared.Social.PartyId? groupParty = _travellers.Count > 0
            ? _context.PartyService.EnsurePartyFor(leader.PlayerId, tick)
            : leaderParty;

        int seatRank = 1;
        foreach (int travellerId in _travellers)
        {
            // With no party id the adoption step is skipped and the traveller still moves.
            if (groupParty.HasValue && !_context.PartyService.TryAddMemberDirect(groupParty.Value, travellerId, tick))
            {
                Service.Drop(leader.PlayerId, travellerId, TravelDenyReason.PartyTooLarge);
                continue;
            }

            // Consecutive ranks give each traveller its own seat offset, one by one in
            // offer order.
            if (!_teleport.TryTravel(travellerId, destination, TravelOrigin.Group, seatRank++, out CommandRejectionReason rejection))
            {
                // Genuine rejections are handled above before any move, so this is only
                // reachable if the world changed mid-step; nothing is rolled back.
                SimLogger.Warn($"Group travel: member {travellerId} of leader {leader.PlayerId} could not follow to arena {destination} ({rejection}).");
            }
        }

        // Zero stands for "no party" when the leader travelled alone without one.
        Service.CompleteDeparture(leader.PlayerId, groupParty?.Value ?? 0L, destination, tick);
        return TravelDenyReason.None;
    }
}
