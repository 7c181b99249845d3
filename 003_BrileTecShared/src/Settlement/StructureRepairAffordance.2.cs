using System;

namespace BrileTec.Shared.Settlement;

/// <summary>
/// Client-side affordance gate for the <c>RepairStructure</c> verb (the “can I
/// repair this?” half of the prompt). Deliberately does NOT hardcode a
/// charter power rank: it decides on explicit <see cref="SettlementPermissions.Repair"/>
/// grants from the viewer’s settlement state (via
/// <see cref="SettlementRoleGrants.Grants"/>).
///
/// <para>The upkeep lifecycle is also folded in: repair is blocked while the
/// settlement is endangered or abandoned.</para>
/// </summary>
public static class StructureRepairAffordance
{
    /// <summary>
    /// <paramref name="viewerPlayerId"/> — the local player.
    /// <paramref name="viewerSettlement"/> — the client’s last-known
    /// settlement snapshot (null while loading/unavailable).
    /// <paramref name="ownerPlayerId"/> / <paramref name="settlementId"/> —
    /// the structure’s ownership binding. Settlement-bound structures are
    /// gated on settlement Repair grants, others on personal ownership.
    /// </summary>
    public static Verdict Resolve(
        int viewerPlayerId,
        Networking.SettlementStateView viewerSettlement,
        int ownerPlayerId,
        int settlementId,
        float health,
        float maxHealth,
        bool isUnderConstruction)
    {
        // Never offer a repair on a structure that is still being built.
        if (isUnderConstruction)
        {
            return Denied(StructureRepairDenialReason.UnderConstruction,
                "Cannot repair: still under construction.");
        }

        bool grants;
        if (settlementId > 0)
        {
            // A snapshot that is missing, still loading, or for another settlement grants nothing,
            // so it reads as a plain permission denial.
            if (viewerSettlement is null || viewerSettlement.SettlementId != settlementId)
            {
                return Denied(StructureRepairDenialReason.PermissionDenied,
                    "Your charter role cannot repair this structure.");
            }

            // The raw upkeep value is checked with Enum.IsDefined before use; an unrecognised
            // value blocks repair as unavailable authority rather than being treated as healthy.
            var upkeep = (SettlementUpkeepState)viewerSettlement.UpkeepState;
            if (!Enum.IsDefined(upkeep))
            {
                return Denied(StructureRepairDenialReason.AuthorityUnavailable,
                    "Settlement repair authority is unavailable.");
            }
            // Both Endangered and Abandoned lock repair, and share one message that says
            // abandoned.
            if (upkeep is SettlementUpkeepState.Endangered or SettlementUpkeepState.Abandoned)
            {
                return Denied(StructureRepairDenialReason.OperationsLocked,
                    $"{viewerSettlement.Name} is abandoned — settle its upkeep before repairing.");
            }
            // The viewer's role comes from the same snapshot, so the decision uses only explicit
            // Repair grants and never a rank comparison.
            grants = SettlementRoleGrants.Grants(
                (SettlementRole)viewerSettlement.ViewerRole, SettlementPermissions.Repair);
            if (!grants)
            {
                return Denied(StructureRepairDenialReason.PermissionDenied,
                    "Your charter role cannot repair this structure.");
            }
        }
        else
        {
            // Owner id zero or negative never matches, so unowned structures cannot be repaired
            // personally even by a viewer whose id is not positive.
            grants = ownerPlayerId > 0 && ownerPlayerId == viewerPlayerId;
            if (!grants)
            {
                return Denied(StructureRepairDenialReason.NotOwner,
                    "Cannot repair: not your structure.");
            }
        }

        // The health check comes after the permission checks, so a viewer without rights sees the
        // permission reason even on a full-health structure.
        if (StructureRepairRules.MissingFraction(health, maxHealth) <= 0f)
        {
            return Denied(StructureRepairDenialReason.FullHealth,
                "That structure is already at full health.");
        }

        return new Verdict(true, null);
    }

    private static Verdict Denied(StructureRepairDenialReason reason, string message)
        => new(false, message) { DenialReason = reason };

    /// <summary>
    /// DenialReason defaults to None and is set only through Denied, so an allowed verdict carries
    /// None and a null message.
    /// </summary>
    public readonly record struct Verdict(bool CanRepair, string DenialMessage)
    {
        public StructureRepairDenialReason DenialReason { get; init; } = StructureRepairDenialReason.None;
    }
}
