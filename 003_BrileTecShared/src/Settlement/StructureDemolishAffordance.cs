using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Settlement;

public static class StructureDemolishAffordance
{
    public readonly record struct Verdict(bool CanDemolish, string? DenialMessage)
    {
        public StructureDemolishDenialReason DenialReason { get; init; } = StructureDemolishDenialReason.None;
    }

    /// <summary>
    /// Authoritative demolish-affordance decision:
    /// <list type="number">
    /// <item><description>Ownership — a non-owner is refused (<c>NotOwner</c>).</description></item>
    /// <item><description>Settlement-scoped demolish (<c>settlement_id &gt; 0</c>) — requires the
    /// settlement to be present and not abandoned or dissolved, and the viewer's role to hold the
    /// Demolish grant. A settlement-less structure (<c>0</c>) keeps the owner-only behavior.</description></item></list></summary>
    public static Verdict Resolve(int viewerPlayerId, SettlementStateView? viewerSettlement, int ownerPlayerId, int settlementId)
    {
        // Ownership is checked before the settlement grant, so a member holding Demolish still
        // cannot tear down another player's structure. An owner id of zero or below never matches.
        if (ownerPlayerId <= 0 || ownerPlayerId != viewerPlayerId)
            return Denied(StructureDemolishDenialReason.NotOwner, "Cannot demolish: not your structure.");
        if (settlementId <= 0)
            return new Verdict(true, null);
        // The viewer's settlement view must be for this structure's settlement. A missing or
        // different view is reported as AuthorityUnavailable, not PermissionDenied.
        if (viewerSettlement is null || viewerSettlement.SettlementId != settlementId)
            return Denied(StructureDemolishDenialReason.AuthorityUnavailable, "Cannot demolish: settlement authority is unavailable.");
        var upkeep = (SettlementUpkeepState)viewerSettlement.UpkeepState;
        // An upkeep value outside the enum is treated as missing authority rather than as an
        // active settlement.
        if (!Enum.IsDefined(upkeep))
            return Denied(StructureDemolishDenialReason.AuthorityUnavailable, "Cannot demolish: settlement authority is unavailable.");
        if (upkeep is SettlementUpkeepState.Abandoned or SettlementUpkeepState.Released)
            return Denied(StructureDemolishDenialReason.OperationsLocked, $"{viewerSettlement.Name} is abandoned — settle its upkeep before demolishing.");
        // An undefined role value maps to None in DefaultGrants, so it is always refused.
        var role = (SettlementRole)viewerSettlement.ViewerRole;
        if (!SettlementRoleGrants.Grants(role, SettlementPermissions.Demolish))
            return Denied(StructureDemolishDenialReason.PermissionDenied, $"Your {role} role cannot demolish structures for {viewerSettlement.Name}.");
        return new Verdict(true, null);
    }

    private static Verdict Denied(StructureDemolishDenialReason reason, string message)
        => new Verdict(false, message) { DenialReason = reason };
}
