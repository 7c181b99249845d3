/*
 * Enumerations for settlement permissions, member roles, upkeep and incident states, the reasons a
 * structure repair or demolition is denied, and audit log actions.
 */
using System;

namespace BrileTec.Shared.Settlement
{
    /// <summary>
    /// Eight bits are used, bits 0 to 7, so every combination is below 256 even though the backing
    /// type is ushort. For example, Build | Repair | Gates = 7.
    /// </summary>
    [Flags]
    public enum SettlementPermissions : ushort
    {
        None = 0,
        Build = 1 << 0,
        Repair = 1 << 1,
        Gates = 1 << 2,
        Storage = 1 << 3,
        TreasuryProposal = 1 << 4,
        ManageRoles = 1 << 5,
        Demolish = 1 << 6,
        Pardon = 1 << 7
    }

    /// <summary>
    /// None is 0 and is the default. The roles follow with values 1 to 7, in the order listed.
    /// </summary>
    public enum SettlementRole : byte
    {
        None = 0,
        Guest = 1,
        Resident = 2,
        Guard = 3,
        Builder = 4,
        Steward = 5,
        CoOwner = 6,
        Owner = 7
    }

    public enum SettlementUpkeepState : byte
    {
        Funded = 0,
        InDebt = 1,
        Abandoned = 2,
        Released = 3
    }

    public enum SettlementIncidentStatus : byte
    {
        Active = 0,
        Resolved = 1
    }

    public enum SettlementIncidentResolution : byte
    {
        None = 0,
        Expired = 1,
        Pardoned = 2,
        Defeated = 3
    }

    public enum StructureRepairDenialReason : byte
    {
        None = 0,
        UnderConstruction = 1,
        PermissionDenied = 2,
        AuthorityUnavailable = 3,
        OperationsLocked = 4,
        NotOwner = 5,
        FullHealth = 6
    }

    public enum StructureDemolishDenialReason : byte
    {
        None = 0,
        NotOwner = 1,
        AuthorityUnavailable = 2,
        OperationsLocked = 3,
        PermissionDenied = 4
    }

    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no named action.
    /// </summary>
    public enum SettlementAuditAction : byte
    {
        Found = 1,
        RoleSet = 2,
        Deposit = 3,
        UpkeepTransition = 4,
        Disband = 5,
        Release = 6,
        Repair = 7,
        Attacked = 8,
        IncidentExpired = 9,
        IncidentPardoned = 10,
        IncidentDefeated = 11,
        StructureSalvaged = 12
    }
}
