/*
 * Byte- and ushort-backed codes for settlement audit entries, incident status and resolution,
 * member permissions, roles, upkeep state, and the reasons a structure repair or demolish is
 * denied. Incident resolutions and both denial-reason enums use 0 for None.
 */
namespace BrileTec.Shared.Settlement;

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
    StructureSalvaged = 12,
}

public enum SettlementIncidentStatus : byte
{
    Active = 0,
    Resolved = 1,
}

public enum SettlementIncidentResolution : byte
{
    None = 0,
    Expired = 1,
    Pardoned = 2,
    Defeated = 3,
}

/// <summary>
/// Flags fill bits 0 to 7 of a ushort; for example Build | Repair | Gates is 1 + 2 + 4 = 7, and all
/// eight together are 255.
/// </summary>
[System.Flags] public enum SettlementPermissions : ushort
{
    None = 0, Build = 1 << 0, Repair = 1 << 1, Gates = 1 << 2, Storage = 1 << 3,
    TreasuryProposal = 1 << 4, ManageRoles = 1 << 5, Demolish = 1 << 6, Pardon = 1 << 7,
}

public enum SettlementRole : byte { None = 0, Guest = 1, Resident = 2, Guard = 3, Builder = 4, Steward = 5, CoOwner = 6, Owner = 7 }
public enum SettlementUpkeepState : byte { Funded = 0, InDebt = 1, Abandoned = 2, Released = 3 }
public enum StructureRepairDenialReason : byte
{
    None = 0, UnderConstruction = 1, PermissionDenied = 2,
    AuthorityUnavailable = 3, OperationsLocked = 4, NotOwner = 5, FullHealth = 6,
}
public enum StructureDemolishDenialReason : byte
{
    None = 0, NotOwner = 1, AuthorityUnavailable = 2, OperationsLocked = 3, PermissionDenied = 4,
}
