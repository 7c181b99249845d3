/*
 * Decides whether a viewer may repair a structure and returns a verdict carrying a flag, a
 * user-facing message and a denial reason. Checks run in a fixed order, so the first failing check
 * picks the reason: construction, then either settlement authority or plain ownership, then
 * health. A settlement structure is judged by the viewer's settlement view and role grants rather
 * than by who owns it. A settlement-less structure is judged by owner id. Health is judged through
 * StructureRepairRules.MissingFraction.
 */
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Settlement;

public static class StructureRepairAffordance
{
    /// <summary>
    /// An allowed verdict has a null message and reason None. Denials are built only through
    /// Denied, which sets the reason.
    /// </summary>
    public readonly record struct Verdict(bool CanRepair, string? DenialMessage)
    {
        public StructureRepairDenialReason DenialReason { get; init; } = StructureRepairDenialReason.None;
    }

    /// <summary>
    /// Authoritative repair-affordance decision.
    /// </summary>
    /// <remarks>For a structure in a settlement (<c>settlement_id &gt; 0</c>) the owner's repair
    /// right is superseded by the viewer role's <see cref="SettlementPermissions.Repair"/> grant
    /// per <see cref="SettlementRoleGrants.Grants"/>. A settlement-less structure (<c>0</c>) keeps
    /// the owner-only path.</remarks>
    public static Verdict Resolve(
        int viewerPlayerId,
        SettlementStateView? viewerSettlement,
        int ownerPlayerId,
        int settlementId,
        float health,
        float maxHealth,
        bool isUnderConstruction)
    {
        // This runs before any authority check, so an unfinished structure reports
        // UnderConstruction even to a viewer with no rights.
        if (isUnderConstruction)
            return Denied(StructureRepairDenialReason.UnderConstruction, "Cannot repair: still under construction.");
        bool hasRepairRight;
        if (settlementId > 0)
        {
            // A missing view, or a view of a different settlement, is reported as PermissionDenied
            // rather than AuthorityUnavailable.
            if (viewerSettlement is null || viewerSettlement.SettlementId != settlementId)
            {
                return Denied(StructureRepairDenialReason.PermissionDenied,
                    "Your charter role cannot repair this structure.");
            }

            var upkeepState = (SettlementUpkeepState)viewerSettlement.UpkeepState;
            // UpkeepState arrives as a raw number, and a value outside the enum is treated as
            // unavailable authority.
            if (!Enum.IsDefined(upkeepState))
                return Denied(StructureRepairDenialReason.AuthorityUnavailable,
                    "Settlement repair authority is unavailable.");
            if (upkeepState is SettlementUpkeepState.Abandoned or SettlementUpkeepState.Released)
                return Denied(StructureRepairDenialReason.OperationsLocked,
                    $"{viewerSettlement.Name} is abandoned — settle its upkeep before repairing.");

            // ownerPlayerId is not consulted on this path, so any role holding Repair may repair
            // any structure in the settlement.
            hasRepairRight = SettlementRoleGrants.Grants(
                (SettlementRole)viewerSettlement.ViewerRole,
                SettlementPermissions.Repair);
            if (!hasRepairRight)
            {
                return Denied(StructureRepairDenialReason.PermissionDenied,
                    "Your charter role cannot repair this structure.");
            }
        }
        else
        {
            // An owner id of zero or below never counts, even when the viewer id matches it.
            hasRepairRight = ownerPlayerId > 0 && ownerPlayerId == viewerPlayerId;
            if (!hasRepairRight)
                return Denied(StructureRepairDenialReason.NotOwner, "Cannot repair: not your structure.");
        }

        // MissingFraction returns 0 for a non-positive or NaN maxHealth, or a non-finite health,
        // so such a structure reports FullHealth.
        if (StructureRepairRules.MissingFraction(health, maxHealth) <= 0f)
            return Denied(StructureRepairDenialReason.FullHealth, "That structure is already at full health.");
        return new Verdict(true, null);
    }

    private static Verdict Denied(StructureRepairDenialReason reason, string message)
        => new Verdict(false, message) { DenialReason = reason };
}
