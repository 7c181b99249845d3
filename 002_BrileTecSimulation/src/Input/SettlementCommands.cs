/*
 * Rebuilds every settlement charter from a saved snapshot, delivered as an ordered command. The
 * command caps the charter list and turns a null list into an empty one. The handler checks each
 * record field by field: it skips records it cannot restore, clamps negative amounts, and replaces
 * undefined enum bytes with a default or drops the entry. The founder's display name is taken from
 * the record's own member list. Each charter is offered to the shared SettlementService, and the
 * handler throws if a non-empty list produces no accepted charter.
 */
using BrileTec.Simulation.Settlement;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Incident as persisted, with Status and Resolution as raw bytes that the handler casts to the
/// shared enums. Entries with undefined bytes or inconsistent ticks are dropped on restore.
/// </summary>
public sealed record RestoredSettlementIncidentRecord(
    string AggressorKey,
    long FirstHostileWorldTick,
    long LastHostileWorldTick,
    int HostileHits,
    byte Status,
    long ResolvedWorldTick,
    byte Resolution)
{
    /// <summary>
    /// Optional name, run through SettlementDisplayNamePolicy.Normalize when restored.
    /// </summary>
    public string? AggressorDisplayName { get; init; }
}

/// <summary>
/// Members may include the founder, whose entry is used only to supply the founder's display name.
/// A null Incidents list is treated as empty.
/// </summary>
public sealed record RestoredSettlementRecord(
    int SettlementId,
    string Name,
    string FounderKey,
    int ArenaIndex,
    int AnchorGridX,
    int AnchorGridZ,
    long TreasuryBalance,
    byte UpkeepState,
    int UpkeepDebtPeriods,
    long UpkeepPaidThroughWorldTick,
    long FoundedWorldTick,
    IReadOnlyList<RestoredSettlementMemberRecord> Members,
    IReadOnlyList<RestoredSettlementIncidentRecord>? Incidents = null)
{
    /// <summary>
    /// The handler skips records that fail this without counting them; for example, a SettlementId
    /// of 0 or a blank FounderKey is skipped.
    /// </summary>
    public bool IsRestorable => SettlementId > 0 && !string.IsNullOrWhiteSpace(FounderKey);
}

/// <summary>
/// Full-state restore of every settlement.
/// </summary>
public sealed class SettlementRestoreCommand : IOrderedCommand
{
    /// <summary>
    /// Enforced in the constructor and checked again when the handler applies the command.
    /// </summary>
    public const int MaxChartersPerCommand = 256;

    public int Tick { get; }
    public IReadOnlyList<RestoredSettlementRecord> Charters { get; }
    public int CommandId { get; }
    public int SourceEntityId => 0;

    public SettlementRestoreCommand(
        int tick,
        IReadOnlyList<RestoredSettlementRecord> charters,
        int commandId = 0)
    {
        // A null list becomes empty, so the handler sees a Count of 0 and returns without
        // throwing.
        charters ??= Array.Empty<RestoredSettlementRecord>();
        if (charters.Count > MaxChartersPerCommand)
            throw new ArgumentOutOfRangeException(nameof(charters));

        Tick = tick;
        Charters = charters;
        CommandId = commandId;
    }
}

internal sealed class SettlementRestoreCommandHandler : ISimulationCommandHandler<SettlementRestoreCommand>
{
    public void Apply(SettlementRestoreCommand command, SimulationCommandContext context)
    {
        // Repeats the constructor's cap check at apply time.
        if (command.Charters.Count > SettlementRestoreCommand.MaxChartersPerCommand)
            throw new InvalidOperationException("Settlement restore command exceeds its charter cap.");

        SettlementService settlements = context.Context.Settlements;
        int restored = 0;
        foreach (RestoredSettlementRecord record in command.Charters)
        {
            if (!record.IsRestorable)
                continue;

            // Matches the founder ordinally against member keys and yields null if the founder is
            // not listed.
            string? founderName = record.Members
                .FirstOrDefault(member => string.Equals(member.MemberKey, record.FounderKey, StringComparison.Ordinal))
                ?.DisplayName;

            // Negative ArenaIndex, TreasuryBalance and UpkeepDebtPeriods clamp to 0, and an
            // undefined upkeep byte falls back to Funded; a treasury of -50, for example, restores
            // as 0. Anchor coordinates and the paid-through tick are copied unchecked.
            var charter = new SettlementCharter(
                record.SettlementId,
                record.Name,
                record.FounderKey,
                record.FoundedWorldTick,
                founderName)
            {
                ArenaIndex = Math.Max(0, record.ArenaIndex),
                AnchorGridX = record.AnchorGridX,
                AnchorGridZ = record.AnchorGridZ,
                TreasuryBalance = Math.Max(0L, record.TreasuryBalance),
                UpkeepState = Enum.IsDefined((BrileTec.Shared.Settlement.SettlementUpkeepState)record.UpkeepState)
                        ? (BrileTec.Shared.Settlement.SettlementUpkeepState)record.UpkeepState
                        : BrileTec.Shared.Settlement.SettlementUpkeepState.Funded,
                UpkeepDebtPeriods = Math.Max(0, record.UpkeepDebtPeriods),
                UpkeepPaidThroughWorldTick = record.UpkeepPaidThroughWorldTick
            };

            foreach (RestoredSettlementMemberRecord member in record.Members)
            {
                // The founder is skipped because the charter constructor already holds the founder
                // key.
                if (string.IsNullOrWhiteSpace(member.MemberKey)
                    || string.Equals(member.MemberKey, record.FounderKey, StringComparison.Ordinal))
                    continue;

                BrileTec.Shared.Settlement.SettlementRole role =
                    Enum.IsDefined((BrileTec.Shared.Settlement.SettlementRole)member.Role)
                        ? (BrileTec.Shared.Settlement.SettlementRole)member.Role
                        : BrileTec.Shared.Settlement.SettlementRole.None;
                // Undefined role bytes map to None and are skipped, and Owner is skipped too, so
                // only the founder enters the charter with an owner role.
                if (role is BrileTec.Shared.Settlement.SettlementRole.None
                    or BrileTec.Shared.Settlement.SettlementRole.Owner)
                    continue;

                charter.SetMember(member.MemberKey, role, member.DisplayName);
            }

            foreach (RestoredSettlementIncidentRecord incident in record.Incidents
                ?? Array.Empty<RestoredSettlementIncidentRecord>())
            {
                // Drops incidents with a blank aggressor, no hits, a negative first tick, a last
                // tick before the first, or undefined status or resolution bytes; for example,
                // First 10 with Last 5 is dropped.
                if (string.IsNullOrWhiteSpace(incident.AggressorKey)
                    || incident.HostileHits <= 0
                    || incident.FirstHostileWorldTick < 0
                    || incident.LastHostileWorldTick < incident.FirstHostileWorldTick
                    || !Enum.IsDefined((BrileTec.Shared.Settlement.SettlementIncidentStatus)incident.Status)
                    || !Enum.IsDefined((BrileTec.Shared.Settlement.SettlementIncidentResolution)incident.Resolution))
                    continue;

                var status = (BrileTec.Shared.Settlement.SettlementIncidentStatus)incident.Status;
                var resolution = (BrileTec.Shared.Settlement.SettlementIncidentResolution)incident.Resolution;
                // An Active incident needs Resolution None and ResolvedWorldTick 0, and a Resolved
                // one needs a non-None resolution resolved at or after the last hostile tick;
                // other defined statuses pass. For example, Resolved with Last 100 and Resolved 90
                // is dropped.
                bool stateMatches = (status != BrileTec.Shared.Settlement.SettlementIncidentStatus.Active
                    || (resolution == BrileTec.Shared.Settlement.SettlementIncidentResolution.None
                        && incident.ResolvedWorldTick == 0))
                    && (status != BrileTec.Shared.Settlement.SettlementIncidentStatus.Resolved
                        || (resolution != BrileTec.Shared.Settlement.SettlementIncidentResolution.None
                            && incident.ResolvedWorldTick >= incident.LastHostileWorldTick));
                if (!stateMatches)
                    continue;

                charter.SetIncident(new BrileTec.Shared.Settlement.SettlementIncident(
                    incident.AggressorKey,
                    incident.FirstHostileWorldTick,
                    incident.LastHostileWorldTick,
                    incident.HostileHits,
                    status,
                    incident.ResolvedWorldTick,
                    resolution)
                {
                    AggressorDisplayName = SettlementDisplayNamePolicy.Normalize(incident.AggressorDisplayName)
                });
            }

            // Only charters that AddCharter accepts are counted.
            if (settlements.AddCharter(charter))
                restored++;
        }

        // One accepted charter counts as success even if every other record was skipped.
        if (restored > 0)
            return;

        // A legacy empty settlement snapshot is a harmless no-op. A non-empty
        // list where every charter was malformed is operator/replay damage and
        // must remain last-good rather than deleting granted settlements.
        if (command.Charters.Count > 0)
            throw new InvalidOperationException("No settlement charter was restorable.");
    }
}
