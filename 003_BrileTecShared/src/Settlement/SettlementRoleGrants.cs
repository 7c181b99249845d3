/*
 * Maps each settlement role to a fixed permission set and answers whether a role holds every bit
 * of a requested permission.
 */
namespace BrileTec.Shared.Settlement;

public static class SettlementRoleGrants
{
    /// <summary>
    /// Owner and CoOwner get identical grants, and Steward gets the same set minus ManageRoles. Any
    /// role not listed, including an out-of-range value cast from a number, gets None.
    /// </summary>
    public static SettlementPermissions DefaultGrants(SettlementRole role)
        => role switch
        {
            SettlementRole.Owner or SettlementRole.CoOwner => SettlementPermissions.Build | SettlementPermissions.Repair | SettlementPermissions.Gates | SettlementPermissions.Storage | SettlementPermissions.TreasuryProposal | SettlementPermissions.ManageRoles | SettlementPermissions.Demolish | SettlementPermissions.Pardon,
            SettlementRole.Steward => SettlementPermissions.Build | SettlementPermissions.Repair | SettlementPermissions.Gates | SettlementPermissions.Storage | SettlementPermissions.TreasuryProposal | SettlementPermissions.Demolish | SettlementPermissions.Pardon,
            SettlementRole.Builder => SettlementPermissions.Build | SettlementPermissions.Repair | SettlementPermissions.Demolish,
            SettlementRole.Guard => SettlementPermissions.Gates,
            SettlementRole.Resident => SettlementPermissions.Storage,
            _ => SettlementPermissions.None
        };

    /// <summary>
    /// Every requested bit must be granted: Guard asking for Gates | Storage fails because only
    /// Gates is held. Asking for None returns true for every role, since (x &amp; 0) == 0.
    /// </summary>
    public static bool Grants(this SettlementRole role, SettlementPermissions permission)
        => (DefaultGrants(role) & permission) == permission;
}
