/*
 * Enumerations shared by network messages: ids for snapshot sections, simulation event types with
 * an int flag set of event modifiers, reasons a skill cast or structure attack is rejected, skill
 * cast visual flags and phases, and the outcomes of creating a settlement invitation. Each enum
 * that is not a flag set gives every member an explicit value, so a member's number stays the same
 * if members are reordered.
 */
using System;
using System.Numerics;
using System.Text.Json;
using BrileTec.Shared.Physics;
using BrileTec.Shared.Settlement;
using BrileTec.Shared.UI;
using BrileTec.Shared.Wave;

namespace BrileTec.Shared.Networking
{
    /// <summary>
    /// Backed by a byte, so each section id fits in one byte. Values 2 through 9 are unused, and a
    /// new section must take a number that is not already listed.
    /// </summary>
    public enum SnapshotSectionType : byte
    {
        WorldState = 1,
        ArenaGrid = 10,
        EntityPose = 11,
        ExploredGrid = 12,
        PlayerUiState = 13,
        NpcState = 14,
        QuestState = 15,
        ShopState = 16,
        CraftingState = 17,
        PlayerResourceState = 18,
        StatusEffectState = 19,
        AdminBotRoster = 20,
        AgentModelStatus = 21,
        BuildEnvironment = 22,
        SkillCastState = 23,
        ProjectileImpact = 24,
        DialogState = 25,
        PartyRoster = 26,
        StormLinkState = 27,
        MeteorRainState = 28,
        TradeState = 29,
        MarketState = 30,
        SettlementState = 31,
        SettlementIncidentState = 32,
        SettlementMembershipState = 33,
        SettlementInvitationAuthority = 34,
        SettlementInvitationCreationAuthority = 35,
        SettlementDisplayNameState = 36
    }

    /// <summary>
    /// Bits 0 to 5 and bit 15 are used and can be combined, e.g. WasCritical | WasKillingBlow = 5.
    /// AttackWasSkillCharged is 32768, which is above the byte range, so this enum is backed by an
    /// int.
    /// </summary>
    [Flags]
    public enum SimulationEventFlags : int
    {
        None = 0,
        WasCritical = 1 << 0,
        WasBlocked = 1 << 1,
        WasKillingBlow = 1 << 2,
        WasHeadshot = 1 << 3,
        WasReflected = 1 << 4,
        AttackWasPrecisionDive = 1 << 5,
        AttackWasSkillCharged = 1 << 15
    }

    /// <summary>
    /// DamageDealt is 0, so a field of this type that was never set reads as DamageDealt.
    /// </summary>
    public enum SimulationEventType : byte
    {
        DamageDealt = 0,
        EntityDied = 1,
        EntitySpawned = 2,
        EntityHealed = 3,
        AbilityUsed = 4,
        ItemPickedUp = 5,
        TowerBuilt = 6,
        TowerDestroyed = 7,
        AgentStateChanged = 8,
        PlayerJoined = 9,
        PlayerLeft = 10,
        AttackStrike = 11,
        SkillCastCancelled = 12,
        SkillCastRejected = 13,
        BurnExtinguished = 14,
        StructureAttackRejected = 15,
        DialogChoiceResolved = 16,
        StructureAttacked = 17
    }

    public enum SkillCastRejectReason : byte
    {
        None = 0,
        MissingSecondaryWeapon = 1
    }

    public enum StructureAttackRejectReason : byte
    {
        None = 0,
        OwnStructure = 1,
        SettlementMember = 2
    }

    [Flags]
    public enum SkillCastVisualFlags : byte
    {
        None = 0,
        Area = 1 << 0,
        Special = 1 << 1,
        Boss = 1 << 2,
        GrayBang = 1 << 3,
        RadiatPower = 1 << 4,
        Wamper = 1 << 5
    }

    public enum SkillCastVisualState : byte
    {
        Casting = 0,
        Impact = 1
    }

    /// <summary>
    /// Available is 0 and is the default value. Every other member names one reason that creating
    /// an invitation is not available.
    /// </summary>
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
        SelfInvitation = 13
    }
}
