/*
 * Byte-backed outcome codes for settlement founding, home resolution, invitation creation and
 * acceptance, plus structure-attack rejection. Each of these enums uses 0 for the permitted or
 * neutral case (Available or None) and a distinct nonzero value for each reason, so a zero byte
 * reads as no obstacle.
 */
namespace BrileTec.Shared.Networking;
public enum SettlementFoundingState : byte
{
    Available = 0,
    AlreadyHasHome = 1,
    AmbiguousMembership = 2,
    ExistingFounderCharter = 3,
}
public enum SettlementHomeResolutionState : byte
{
    None = 0,
    Sole = 1,
    Ambiguous = 2,
}
public enum SettlementInvitationCreationState : byte
{
    Available = 0,
    SettlementUnavailable = 1,
    InviterPermissionLost = 2,
    OperationsLocked = 3,
    TargetOffline = 4,
    ResidentRequired = 5,
    AlreadyMember = 6,
    CapacityReached = 7,
    AlreadyPending = 8,
    ConflictingInvitation = 9,
    OutgoingLimitReached = 10,
    IncomingLimitReached = 11,
    InvalidRole = 12,
    SelfInvitation = 13,
}
public enum SettlementInvitationAcceptanceState : byte
{
    Available = 0,
    InviterPermissionLost = 1,
    OperationsLocked = 2,
    ActiveIncident = 3,
    ExistingHome = 4,
    AmbiguousHome = 5,
    CapacityReached = 6,
    RoleNoLongerEligible = 7,
}
public enum StructureAttackRejectReason : byte
{
    None = 0,
    OwnStructure = 1,
    SettlementMember = 2,
}
