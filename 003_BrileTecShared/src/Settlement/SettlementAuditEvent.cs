/*
 * Immutable record of one settlement action: actor, target, tick and detail.
 */
namespace BrileTec.Shared.Settlement;

public readonly record struct SettlementAuditEvent(
    int SettlementId,
    long WorldTick,
    string ActorKey,
    SettlementAuditAction Action,
    string TargetKey,
    string Detail);
