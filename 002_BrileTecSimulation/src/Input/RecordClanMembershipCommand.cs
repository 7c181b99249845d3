/*
 * Carries a clan membership snapshot into the simulation and reports through an optional callback
 * whether it was applied. When an admitting key is set, the handler looks up that principal's clan
 * in the snapshot, collects the clan's other members and asks the world whether the join is
 * acceptable. If not, it reports false and leaves recorded clans untouched. Otherwise the snapshot
 * goes to the recorded clans and their result is reported.
 */
using System.Linq;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Social;

namespace BrileTec.Simulation.Input;

/// <summary>Carries one server-confirmed clan membership snapshot into the simulation.</summary>
public sealed class RecordClanMembershipCommand : IOrderedCommand
{
    private System.Action<bool>? _completion;

    public int Tick { get; }
    public long Revision { get; }
    public System.Collections.Generic.IReadOnlyList<PrincipalClanMembership> Members { get; }
    public string? AdmittingPrincipalKey { get; }
    /// <summary>Skips departure truces when applying the snapshot.</summary>
    public bool SuppressDepartureTruce { get; }
    public int SourceEntityId => 0;
    public int CommandId => 0;

    public RecordClanMembershipCommand(
        int tick,
        long revision,
        System.Collections.Generic.IReadOnlyList<PrincipalClanMembership>? members,
        string? admittingPrincipalKey = null,
        bool suppressDepartureTruce = false)
    {
        Tick = tick;
        Revision = revision;
        // Copies the members into a new read-only array, so later changes to the caller's list do
        // not alter the snapshot; a null list becomes empty.
        Members = System.Array.AsReadOnly(members?.ToArray() ?? System.Array.Empty<PrincipalClanMembership>());
        AdmittingPrincipalKey = admittingPrincipalKey;
        SuppressDepartureTruce = suppressDepartureTruce;
    }

    public void SetCompletion(System.Action<bool>? completion) => _completion = completion;

    internal void Complete(bool applied) => _completion?.Invoke(applied);
}

internal sealed class RecordClanMembershipCommandHandler : ISimulationCommandHandler<RecordClanMembershipCommand>
{
    public void Apply(RecordClanMembershipCommand command, SimulationCommandContext context)
    {
        var world = context.Context;
        if (command.AdmittingPrincipalKey is { } inviteeKey)
        {
            var member = command.Members.FirstOrDefault(item => item.PrincipalKey == inviteeKey);
            // A principal that is missing from the snapshot gets clan id 0, and the check below
            // rejects it.
            var clanId = member?.ClanId ?? 0;
            var existing = command.Members
                .Where(item => item.ClanId == clanId && item.PrincipalKey != inviteeKey)
                .Select(static item => item.PrincipalKey)
                .ToArray();
            if (clanId <= 0 || !world.CanAcceptClanMember(inviteeKey, existing))
            {
                command.Complete(false);
                return;
            }
        }

        // Passes no truce store when departure truces are suppressed; the lambda decides whether
        // two principals count as live players in the same party.
        var applied = world.RecordedClans.Apply(
            command.Revision,
            command.Members,
            command.SuppressDepartureTruce ? null : world.DepartureTruces,
            context.CurrentTick,
            (principalA, principalB) =>
            {
                if (!world.Settlements.TryResolveLivePlayer(principalA, out var playerA)
                    || !world.Settlements.TryResolveLivePlayer(principalB, out var playerB))
                {
                    return false;
                }

                var partyA = world.PartyService.GetPartyIdForPlayer(playerA);
                // Both players must have the same positive party id, so a missing or zero party
                // never counts as shared.
                return partyA is { Value: > 0 } && partyA == world.PartyService.GetPartyIdForPlayer(playerB);
            });
        command.Complete(applied);
    }
}
