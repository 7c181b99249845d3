/*
 * Wire-level discriminators for the lockstep protocol: message types, client roles, handshake
 * rejections, server notices, input commands, simulation events and their flags, snapshot
 * sections, and assorted interaction and intro states, with ProtocolV2 holding the version and
 * size limits. Nearly every enum here is byte-backed with explicit values, so the numbers, not the
 * declaration order, are what both ends must agree on.
 */
namespace BrileTec.Shared.Networking;

public enum LockstepMessageType : byte
{
    Handshake = 0,
    InputCommand = 1,
    Snapshot = 2,
    PlayerJoined = 3,
    PlayerLeft = 4,
    PlayerSpawned = 5,
    PlayerDespawned = 6,
    ServerReset = 7,
    /// <summary>
    /// Numbering jumps from ServerReset 7 to Heartbeat 10; bytes 8 and 9 name no member, and
    /// casting one of them gives an unnamed value rather than an error.
    /// </summary>
    Heartbeat = 10,
    TimeSync = 11,
    SimulationEvent = 12,
    Chat = 13,
    GameCommand = 14,
    ServerMessage = 15,
    UIDataSync = 16,
    UIDataRequest = 17,
    /// <summary>
    /// HandshakeV2, GameCommandV2 and SnapshotV2 take bytes 18 to 20, distinct from Handshake 0,
    /// GameCommand 14 and Snapshot 2, so a receiver can tell the two forms apart.
    /// </summary>
    HandshakeV2 = 18,
    GameCommandV2 = 19,
    SnapshotV2 = 20,
    GaltarexMatch = 21,
    GaltarexControl = 22,
    Logout = 29,
    ObjectPlanChunk = 30,
    ObjectPlanAck = 31,
    ObjectPlanState = 32,
    ObjectPlanStateAck = 33,
    ObjectWorldLayoutChunk = 34,
    ObjectNavigationChunk = 35,
    ObjectNavigationAck = 36,
    BuildEnvironmentChunk = 37,
    BuildEnvironmentAck = 38,
    RoadIntroBootstrap = 39,
    RoadIntroBootstrapReply = 40,
    CharacterJournalPageRequest = 41,
    CharacterJournalPageReply = 42,
    PrepareWorld = 43,
    PrepareWorldReply = 44,
}

public enum ClientRole : byte
{
    Player = 0,
    Observer = 1,
    PeerServer = 2,
}

public enum HandshakeRejectReason : byte
{
    None = 0,
    UpdateRequired = 1,
    AuthFailed = 2,
    SessionExpired = 3,
    ProtocolMismatch = 4,
    ServerBusy = 5,
    Maintenance = 6,
    Banned = 7,
    BadRequest = 8,
    Generic = 9,
    ContentMismatch = 10,
    StaffOnly = 11,
}

public enum ServerMessageType : byte
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Shutdown = 3,
    Restart = 4,
    Maintenance = 5,
    BackpressureWarning = 6,
    BackpressureDisconnect = 7,
    ContentChanged = 8,
    CharacterReset = 9,
    CharacterIdentity = 10,
    BuildPlanResult = 11,
}

/// <summary>
/// No member is 0, so default(InputCommandType) is unnamed. Values 1 to 8 match the same names in
/// GameCommandTypeV2, but RestartServer is 11 here and 51 there, so converting between the two
/// enums by cast would misread it.
/// </summary>
public enum InputCommandType : byte
{
    Move = 1,
    MeleeAttack = 2,
    PlaceTower = 3,
    StartWave = 4,
    ResetServer = 5,
    Teleport = 6,
    ResetArenaWave = 7,
    Respawn = 8,
    MeleeAttackModifier = 9,
    RangedAttackRelease = 10,
    RestartServer = 11,
    /// <summary>Selected-aim channel update for beam, arc-beam, and projectile guidance.</summary>
    SkillChannelAim = 12,
}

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
    StructureAttacked = 17,
    StatusContagion = 18,
    SummonExpired = 19,
}

/// <summary>
/// Not byte-backed: bits 0 to 5 and bit 15 are used, so the value needs at least 16 bits; for
/// example WasCritical | WasKillingBlow is 1 + 4 = 5, and AttackWasSkillCharged alone is 32768.
/// </summary>
[System.Flags]
public enum SimulationEventFlags
{
    None = 0,
    WasCritical = 1 << 0,
    WasBlocked = 1 << 1,
    WasKillingBlow = 1 << 2,
    WasHeadshot = 1 << 3,
    WasReflected = 1 << 4,
    AttackWasPrecisionDive = 1 << 5,
    AttackWasSkillCharged = 1 << 15,
}

public enum DialogChoiceOutcome : byte
{
    Applied = 0,
    AppliedPartial = 1,
    Dismissed = 2,
    Rejected = 3,
    Expired = 4,
    ChainBroken = 5,
}

/// <summary>Server-selected final-plunge landing-impact presentation.</summary>
public enum PlungeLandingKind : byte
{
    Ordinary = 0,
    SkillCharged = 1,
    PrecisionDive = 2,
}

/// <summary>
/// Starts at 1, so a zero byte is not a valid journal kind.
/// </summary>
public enum CharacterJournalKind : byte
{
    Decision = 1,
    Quest = 2,
    Wave = 3,
    Governance = 4,
    Progression = 5,
}

public enum EntityPoseType : byte
{
    Player = 0,
    Tower = 1,
    Agent = 2,
    Npc = 3,
}

public enum NpcInteractionKind : byte
{
    None = 0,
    Shop = 1,
    Dialogue = 2,
    Quest = 3,
    Crafting = 4,
    ClassTrainer = 5,
}

/// <summary>
/// Unlike its neighbours this enum is int-backed, so it does not fit in a single byte.
/// </summary>
public enum ObjectPlanTransportMode
{
    Embedded = 0,
    ReceiptOnly = 1,
}

public enum QuestLifecycleState : byte
{
    Available = 0,
    Active = 1,
    Claimable = 2,
    Completed = 3,
}

public enum RoadIntroBootstrapAction : byte
{
    Query = 0,
    Prepare = 1,
    Cancel = 2,
    Skip = 3,
    Complete = 4,
    AcknowledgeWorld = 5,
}

public enum RoadIntroBootstrapStatus : byte
{
    NoIntroduction = 0,
    Eligible = 1,
    ClassNotChosen = 2,
    CapabilityInactive = 3,
    Pending = 4,
    Skipped = 5,
    Completed = 6,
    Cancelled = 7,
    Unconfirmed = 8,
    Unavailable = 9,
    StaleSession = 10,
    InvalidRequest = 11,
    Conflict = 12,
    CompletionNotValidated = 13,
    RequestCancelled = 14,
}

/// <summary>
/// Shares names with RoadIntroBootstrapStatus but not numbers: Pending is 2 here and 4 there,
/// Completed is 4 here and 6 there, so map between them by name, not by cast.
/// </summary>
public enum RoadIntroEntryPhase : byte
{
    Eligible = 1,
    Pending = 2,
    Skipped = 3,
    Completed = 4,
}

/// <summary>
/// Values are not in declaration order (PlayerSquad 41 sits before WorldEnvironment 38) and 2 to 9
/// are unassigned; only the explicit numbers matter, and Enum.GetValues returns the members sorted
/// by value.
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
    SettlementDisplayNameState = 36,
    CombatReadout = 37,
    PlayerSquad = 41,
    WorldEnvironment = 38,
    TravelBoard = 39,
    SocialRoster = 40,
    GuideLearningState = 42,
    BuildEnvironmentReceipt = 43,
    BeamPathState = 44,
    PlayerAppearance = 45,
    BirdState = 46,
}

public static class ProtocolV2
{
    public const int Version = 40;
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, one mebibyte.
    /// </summary>
    public const int MaximumBuildEnvironmentBytes = 1024 * 1024;
    public const int DefaultSnapshotIntervalTicks = 1;
    public const int MinSnapshotIntervalTicks = 1;
    public const int MaxSnapshotIntervalTicks = 2;
    public const int MaxSectionCount = 64;
    public const int MaxSupportedConnections = 64;
    /// <summary>
    /// 255 is the largest value one byte can hold.
    /// </summary>
    public const int MaxPlayerDisplayNameUtf8Bytes = 255;
}
