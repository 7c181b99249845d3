/*
 * Decides whether a viewer may demolish a structure and, when not, returns a reason code with a
 * display message. Checks run in a fixed order: ownership, then structures outside a settlement,
 * then the settlement view match, then upkeep state, then role permission. The first failing check
 * determines the reason reported.
 */
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Settlement;

public static class StructureDemolishAffordance
{
    public static Verdict Resolve(
        int viewerPlayerId,
        SettlementStateView? viewerSettlement,
        int ownerPlayerId,
        int settlementId)
    {
        // Non-positive owner ids deny even when the viewer id matches them.
        if (ownerPlayerId <= 0 || ownerPlayerId != viewerPlayerId)
        {
            return Denied(
                StructureDemolishDenialReason.NotOwner,
                "Cannot demolish: not your structure.");
        }

        // A structure with no positive settlement id needs only ownership, so the settlement view
        // is not consulted.
        if (settlementId <= 0)
        {
            return new Verdict(true, null);
        }

        // The view must describe the same settlement as the structure; a view of another
        // settlement grants nothing.
        if (viewerSettlement is null || viewerSettlement.SettlementId != settlementId)
        {
            return Denied(
                StructureDemolishDenialReason.AuthorityUnavailable,
                "Cannot demolish: settlement authority is unavailable.");
        }

        // The cast accepts any number, so an undefined state is reported as unavailable instead of
        // being treated as operational.
        var upkeepState = (SettlementUpkeepState)viewerSettlement.UpkeepState;
        if (!Enum.IsDefined(upkeepState))
        {
            return Denied(
                StructureDemolishDenialReason.AuthorityUnavailable,
                "Cannot demolish: settlement authority is unavailable.");
        }

        // Both abandonment and release lock demolition, with the same abandoned message.
        if (upkeepState is SettlementUpkeepState.Abandoned or SettlementUpkeepState.Released)
        {
            return Denied(
                StructureDemolishDenialReason.OperationsLocked,
                $"{viewerSettlement.Name} is abandoned — settle its upkeep before demolishing.");
        }

        // Among the listed roles, only Owner, CoOwner, Steward and Builder carry Demolish by
        // default.
        var role = (SettlementRole)viewerSettlement.ViewerRole;
        if (!role.Grants(SettlementPermissions.Demolish))
        {
            return Denied(
                StructureDemolishDenialReason.PermissionDenied,
                $"Your {role} role cannot demolish structures for {viewerSettlement.Name}.");
        }

        return new Verdict(true, null);
    }

    /// <summary>
    /// DenialReason is set here; allowed verdicts keep the None default from the init initializer.
    /// </summary>
    private static Verdict Denied(
        StructureDemolishDenialReason reason,
        string message) =>
        new(false, message) { DenialReason = reason };

    public readonly record struct Verdict(bool CanDemolish, string? DenialMessage)
    {
        public StructureDemolishDenialReason DenialReason { get; init; } =
            StructureDemolishDenialReason.None;
    }
}
