/*
 * Assembles one viewer's travel board from the teleport, wave and group travel systems.
 * CountPlayersByArena makes a single pass over players, so its array can be reused by Build calls
 * for several viewers. Build adds the viewer's flags and one row for each of arenas 0 to 9. When
 * group travel is given, it also adds the viewer's own proposal, up to four incoming proposals and
 * the party's last departure. Members and NameOf turn proposals into rows that carry display
 * names.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Travel;
using BrileTec.Shared.Wave;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Social;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Movement;

/// <summary>
/// Builds the per-viewer travel board view: reach, cost, reason, population, cap, progress
/// and the viewer's own offers. Arena populations are supplied by the caller so a burst of
/// board builds does not each scan every player.
/// </summary>
public static class TravelBoardBuilder
{
    /// <summary>Counts living, spawned players per arena (one pass; used for population rows).</summary>
    public static int[] CountPlayersByArena(SimulationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The size is fixed at 10 to match the row loop in Build. The unsigned compare skips any
        // ArenaIndex outside 0 to 9, since -1 becomes a huge uint.
        var counts = new int[10];
        foreach (PlayerState player in context.GetAllPlayers())
        {
            if (player.IsSpawned && player.IsAlive && (uint)player.ArenaIndex < (uint)counts.Length)
            {
                counts[player.ArenaIndex]++;
            }
        }

        return counts;
    }

    public static TravelBoardView Build(
        SimulationContext context,
        TeleportSystem teleport,
        WaveSystem? waves,
        GroupTravelSystem? groupTravel,
        PlayerState viewer,
        int[] playersByArena)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(teleport);
        ArgumentNullException.ThrowIfNull(viewer);
        ArgumentNullException.ThrowIfNull(playersByArena);

        MultiArenaLayout? layout = context.MultiArena;
        // With no multi-arena layout, or a viewer who is not spawned, the result is an empty board
        // rather than an error.
        if (layout is null || !viewer.IsSpawned)
        {
            return TravelBoardView.Empty(viewer.PlayerId);
        }

        TravelViewerFlags flags = TravelViewerFlags.None;
        // A terminal within 1.5 units counts only if it belongs to the viewer's current arena;
        // otherwise it is cleared, so the view reports terminal id 0.
        TravelTerminal? terminal = TravelTerminalCatalog.At(layout, viewer.X, viewer.Y, 1.5f);
        if (terminal is not null && terminal.Arena == viewer.ArenaIndex)
        {
            flags |= TravelViewerFlags.AtTerminal;
        }
        else
        {
            terminal = null;
        }

        // A blocked teleport only sets InDanger; the destination rows below are still built.
        bool blocked = teleport.IsTeleportBlocked(viewer.PlayerId);
        if (blocked)
        {
            flags |= TravelViewerFlags.InDanger;
        }

        long partyId = 0L;
        if (context.PartyService.TryGetPartyForPlayer(viewer.PlayerId, out BrileTec.Shared.Social.PartyState? party) && party is not null)
        {
            flags |= TravelViewerFlags.InParty;
            partyId = party.Id.Value;
            if (party.LeaderPlayerId == viewer.PlayerId)
            {
                flags |= TravelViewerFlags.PartyLeader;
            }
        }

        // The reach mask sets Reachable. The mask that ignores seals only flags arenas that are
        // reachable apart from a seal as Sealed, so a row never carries both flags.
        int reachMask = teleport.GetReachableMask(viewer);
        int anchorMask = teleport.GetReachableMaskIgnoringSeals(viewer);
        var rows = new List<TravelDestinationRow>(10);
        for (int arena = 0; arena < 10; arena++)
        {
            TravelDestinationFlags rowFlags = TravelDestinationFlags.None;
            if (arena == viewer.ArenaIndex)
            {
                rowFlags |= TravelDestinationFlags.Here;
            }

            if (SpecialRegionCatalog.IsSpecialRegion(arena))
            {
                rowFlags |= TravelDestinationFlags.SpecialRegion;
            }

            if (TravelReachRule.Contains(reachMask, arena))
            {
                rowFlags |= TravelDestinationFlags.Reachable;
            }
            else if (TravelReachRule.Contains(anchorMask, arena))
            {
                rowFlags |= TravelDestinationFlags.Sealed;
            }

            if (teleport.IsAdmitted(viewer, arena))
            {
                rowFlags |= TravelDestinationFlags.Admitted;
            }

            // Without a wave system, each row reports the default wave state and wave number 0.
            WaveState waveState = default;
            int waveNumber = 0;
            if (waves is not null)
            {
                WaveSnapshot snapshot = waves.GetSnapshotForArena(arena);
                waveState = snapshot.State;
                waveNumber = snapshot.WaveNumber;
                if (waveState is WaveState.Spawning or WaveState.Active)
                {
                    rowFlags |= TravelDestinationFlags.WaveRunning;
                }
            }

            // Each row's reason is evaluated with Group origin, passing in the reach mask computed
            // above.
            TravelDenyReason decision = TeleportSystem.ToDenyReason(
                teleport.EvaluateTravel(viewer, arena, TravelOrigin.Group, reachableMask: reachMask));

            // playersByArena is indexed by arena 0 to 9 directly, so the caller's array needs at
            // least 10 entries, as CountPlayersByArena returns.
            rows.Add(new TravelDestinationRow(
                arena, rowFlags, decision, (byte)waveState, waveNumber,
                playersByArena[arena], GroupTravelSystem.GroupCapFor(arena)));
        }

        GroupTravelOutgoing? outgoing = null;
        var incoming = new List<GroupTravelIncoming>();
        TravelLastDeparture? lastDeparture = null;
        if (groupTravel is not null)
        {
            GroupTravelService service = groupTravel.Service;
            if (service.TryGetProposal(viewer.PlayerId, out GroupTravelService.Proposal ownProposal))
            {
                outgoing = new GroupTravelOutgoing(ownProposal.Destination, ownProposal.ExpiresTick, Members(context, ownProposal));
            }

            foreach (GroupTravelService.Proposal candidate in service.IncomingFor(viewer.PlayerId))
            {
                // Only the first four incoming proposals, in the order IncomingFor yields them,
                // are shown.
                if (incoming.Count >= 4)
                {
                    break;
                }

                // The viewer's own member state is read from each incoming proposal by the
                // viewer's id.
                incoming.Add(new GroupTravelIncoming(
                    candidate.LeaderId,
                    NameOf(context, candidate.LeaderId),
                    candidate.Destination,
                    candidate.ExpiresTick,
                    candidate.Members[viewer.PlayerId].State,
                    Members(context, candidate)));
            }

            // The last departure is looked up only for a viewer in a party, keyed by that party's
            // id.
            if (partyId != 0L && service.TryGetLastDeparture(partyId, out int ledDestination, out int ledTick))
            {
                lastDeparture = new TravelLastDeparture(ledDestination, ledTick);
            }
        }

        return new TravelBoardView(
            viewer.PlayerId,
            flags,
            terminal?.Id ?? 0,
            rows,
            outgoing,
            incoming,
            lastDeparture);
    }

    private static GroupTravelMemberRow[] Members(SimulationContext context, GroupTravelService.Proposal proposal)
    {
        // The array is sized to the member count and filled in the order the members dictionary
        // enumerates.
        var rows = new GroupTravelMemberRow[proposal.Members.Count];
        int index = 0;
        foreach (KeyValuePair<int, GroupTravelService.Member> entry in proposal.Members)
        {
            rows[index++] = new GroupTravelMemberRow(
                entry.Key,
                entry.Value.State,
                entry.Value.DropReason,
                NameOf(context, entry.Key));
        }

        return rows;
    }

    private static string NameOf(SimulationContext context, int playerId)
    {
        PlayerState? player = context.GetPlayerIfExists(playerId);
        // A missing player or a blank name falls back to "Player" plus the id, for example "Player
        // 42".
        return player is not null && !string.IsNullOrWhiteSpace(player.DisplayName)
            ? player.DisplayName
            : $"Player {playerId}";
    }
}
