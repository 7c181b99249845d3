/*
 * Rebuilds settlement charters from persisted records and adds them to the simulation's settlement
 * service. The command carries up to 256 records. Its handler turns each restorable record into a
 * charter, clamps out-of-range numbers, adds the non-founder members, and keeps only incidents
 * whose ticks, status and resolution agree. Records marked not restorable, and invalid members or
 * incidents, are skipped silently rather than failing the whole command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.Settlement;
using BrileTec.Simulation.Settlement;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Restores persisted settlement charters, including their members and
/// incidents, into the simulation.
/// </summary>
public sealed class SettlementRestoreCommand : IOrderedCommand
{
    /// <summary>
    /// Upper bound on records per command, enforced when the command is built and again when it is
    /// applied.
    /// </summary>
    public const int MaxChartersPerCommand = 256;
    public int Tick { get; }
    public int SourceEntityId => 0;
    public IReadOnlyList<RestoredSettlementRecord> Charters { get; }
    public int CommandId { get; }

    public SettlementRestoreCommand(
        int tick,
        IReadOnlyList<RestoredSettlementRecord>? charters,
        int commandId = 0)
    {
        // A null list becomes empty, so such a restore does nothing. The caller's list is stored
        // as is, not copied.
        var source = charters ?? Array.Empty<RestoredSettlementRecord>();
        if (source.Count > MaxChartersPerCommand)
            throw new ArgumentOutOfRangeException(nameof(charters));
        Tick = tick;
        Charters = source;
        CommandId = commandId;
    }
}

internal sealed class SettlementRestoreCommandHandler : ISimulationCommandHandler<SettlementRestoreCommand>
{
    public void Apply(SettlementRestoreCommand command, SimulationCommandContext context)
    {
        // The constructor keeps the caller's list itself, so the count is checked again at apply
        // time.
        if (command.Charters.Count > SettlementRestoreCommand.MaxChartersPerCommand)
            throw new InvalidOperationException("Settlement restore command exceeds its charter cap.");

        var service = context.Context.Settlements;
        var restored = 0;
        foreach (var record in command.Charters)
        {
            if (!record.IsRestorable) continue;
            // The founder's display name comes from the member whose key matches FounderKey
            // exactly, and is null when there is no such member.
            var founder = record.Members.FirstOrDefault(member =>
                string.Equals(member.MemberKey, record.FounderKey, StringComparison.Ordinal));
            // Negative arena index, treasury and debt periods are raised to zero, and an upkeep
            // state number outside the enum falls back to Active.
            var charter = new SettlementCharter(
                record.SettlementId, record.Name, record.FounderKey,
                record.FoundedWorldTick, founder?.DisplayName)
            {
                ArenaIndex = Math.Max(0, record.ArenaIndex),
                AnchorGridX = record.AnchorGridX,
                AnchorGridZ = record.AnchorGridZ,
                TreasuryBalance = Math.Max(0L, record.TreasuryBalance),
                UpkeepState = Enum.IsDefined((SettlementUpkeepState)record.UpkeepState)
                    ? (SettlementUpkeepState)record.UpkeepState
                    : SettlementUpkeepState.Active,
                UpkeepDebtPeriods = Math.Max(0, record.UpkeepDebtPeriods),
                UpkeepPaidThroughWorldTick = record.UpkeepPaidThroughWorldTick
            };
            foreach (var member in record.Members)
            {
                // The founder was already given to the charter's constructor, so their entry is
                // skipped here along with blank keys.
                if (string.IsNullOrWhiteSpace(member.MemberKey) ||
                    string.Equals(member.MemberKey, record.FounderKey, StringComparison.Ordinal))
                    continue;
                // Undefined role numbers fall back to the enum default, and Leader or Charter
                // roles are never granted through this loop.
                var role = Enum.IsDefined((SettlementRole)member.Role)
                    ? (SettlementRole)member.Role
                    : default;
                if (role is SettlementRole.Leader or SettlementRole.Charter) continue;
                charter.SetMember(member.MemberKey, role, member.DisplayName);
            }
            foreach (var incident in record.Incidents ?? Array.Empty<RestoredSettlementIncidentRecord>())
            {
                // An incident needs an aggressor, at least one hit, a non-negative first tick, a
                // last tick no earlier than the first, and defined status and resolution numbers.
                if (string.IsNullOrWhiteSpace(incident.AggressorKey) ||
                    incident.HostileHits <= 0 ||
                    incident.FirstHostileWorldTick < 0 ||
                    incident.LastHostileWorldTick < incident.FirstHostileWorldTick ||
                    !Enum.IsDefined((SettlementIncidentStatus)incident.Status) ||
                    !Enum.IsDefined((SettlementIncidentResolution)incident.Resolution))
                    continue;

                var status = (SettlementIncidentStatus)incident.Status;
                var resolution = (SettlementIncidentResolution)incident.Resolution;
                // An open incident must have no resolution and a resolved tick of zero.
                if (status == SettlementIncidentStatus.Open &&
                    (resolution != SettlementIncidentResolution.None ||
                     incident.ResolvedWorldTick != 0))
                    continue;

                // A resolved incident needs a resolution and a resolved tick no earlier than the
                // last hostile tick. For example, a last tick of 120 with a resolved tick of 100
                // is dropped, while a resolved tick of 120 is kept.
                if (status == SettlementIncidentStatus.Resolved &&
                    (resolution == SettlementIncidentResolution.None ||
                     incident.ResolvedWorldTick < incident.LastHostileWorldTick))
                    continue;

                charter.SetIncident(new SettlementIncident(
                    incident.AggressorKey,
                    incident.FirstHostileWorldTick,
                    incident.LastHostileWorldTick,
                    incident.HostileHits,
                    status,
                    incident.ResolvedWorldTick,
                    resolution)
                {
                    AggressorDisplayName = SettlementDisplayNamePolicy.Normalize(
                        incident.AggressorDisplayName)
                });
            }
            // AddCharter decides whether the charter is accepted and reports the result through
            // its return value.
            if (service.AddCharter(charter))
                restored++;
        }
    }
}
