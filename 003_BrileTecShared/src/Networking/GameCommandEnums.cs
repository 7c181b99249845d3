namespace BrileTec.Shared.Networking;

/// <summary>
/// These are explicit byte codes, limited to 0 through 255. A value, once assigned, keeps its
/// meaning; renumbering one changes what every other side decodes.
/// </summary>
public enum GameCommandTypeV2 : byte
{
    Unknown = 0,
    Move = 1,
    MeleeAttack = 2,
    PlaceTower = 3,
    StartWave = 4,
    ResetServer = 5,
    Teleport = 6,
    ResetArenaWave = 7,
    Respawn = 8,
    InventorySwapSlots = 9,
    InventorySplitStack = 10,
    InventoryDropItem = 11,
    InventoryEquip = 12,
    InventoryUnequip = 13,
    WeaponSwitch = 14,
    SkillCast = 15,
    SkillAssignSlot = 16,
    SkillUpgrade = 17,
    // Generic NPC interaction -- the per-NPC interaction menu (shop / dialogue / quest /
    // crafting) drawn over the panel. Server resolves the target NPC itself (cylinder + range
    // gate) before opening any interaction surface, so this command carries no entity id.
    NpcInteract = 18,
    ShopBuy = 19,
    ShopSell = 20,
    ChatMessage = 21,
    InventoryUseItem = 22,
    QuestAccept = 23,
    QuestClaim = 24,
    CraftRecipe = 25,
    RuntimeTestControl = 26,
    PlaceBuildPiece = 27,
    WorldPickupClaim = 28,
    SetDiplomacy = 29,
    SelectTarget = 30,
    CompanionSpawn = 31,
    CompanionDespawn = 32,
    CompanionControl = 33,
    CompanionChat = 34,
    AdminVision = 35,
    BotSpawn = 36,
    BotDespawn = 37,
    BotBindRole = 38,
    BotUnbindRole = 39,
    SetAgentModelSettings = 40,
    GoldClaim = 41,
    LootTakeItem = 42,
    LootTakeAll = 43,
    ArenaConfigPropose = 44,
    ArenaConfigVote = 45,
    ArenaConfigStaffAction = 46,
    GodMode = 47,
    RequestEdgeWalkCross = 48,
    CameraInterestMode = 49,
    DialogChoice = 50,
    RestartServer = 51,
    SelectClass = 52,
    PartyInvite = 53,
    PartyAccept = 54,
    PartyDecline = 55,
    PartyLeave = 56,
    PartyKick = 57,
    PlaceBuildLine = 58,
    SkillAssignPassiveSlot = 59,
    TradePropose = 60,
    TradeRespond = 61,
    TradeUpdateOffer = 62,
    TradeConfirm = 63,
    TradeCancel = 64,
    MarketCreateListing = 65,
    MarketBuyListing = 66,
    MarketCancelListing = 67,
    MarketClaimDelivery = 68,
    SettlementFound = 69,
    SettlementSetRole = 70,
    SettlementGateSetOpen = 71,
    SettlementDeposit = 72,
    SettlementRepair = 73,
    SettlementLeave = 74,
    SettlementDisband = 75,
    DemolishBuildPiece = 76,
    SettlementPardon = 77,
    SquadOrder = 78,
    /// <summary>
    /// Values 80 through 96 are unassigned between this member and ResetCharacter at 97. A new
    /// command must take a value not already used on either side of that gap.
    /// </summary>
    SettlementMembership = 79,
    /// <summary>Secret sacrifice: never listed/granted by normal role menus.</summary>
    ResetCharacter = 97,
    GrantAdminBoundSet = 98,
    BuildBatch = 99,
    Travel = 100,
    FriendAction = 101,
    ClanAction = 102,
    SelectedUnitOrder = 103,
    WaveParticipation = 104,
    PreviewBuildPlan = 105,
    ApproveBuildPlan = 106,
    PlayerSquad = 107,
    /// <summary>
    /// SetAppearance at 109 is the highest value; a new command goes above it or into the 80-96
    /// gap.
    /// </summary>
    GuideProgress = 108,
    /// <summary>Visual-only, save-backed appearance selection. No combat or on-wire content authority.</summary>
    SetAppearance = 109,
}

/// <summary>
/// Guide progress mutations. Explicit discriminators are a hard protocol contract.
/// </summary>
public enum GuideProgressAction : byte
{
    /// <summary>
    /// Discover is 0, so a zero byte decodes as Discover rather than as an empty action.
    /// </summary>
    Discover = 0,
    View = 1,
    AcknowledgeInvitation = 2,
    Answer = 3,
}

/// <summary>Sparse, user-local Guide status. Challenges are supplemental.</summary>
[System.Flags]
public enum GuideProgressFlags : byte
{
    /// <summary>
    /// Four of the eight bits are used; an entry with every flag set is 15 (0b1111).
    /// </summary>
    None = 0,
    Discovered = 1 << 0,
    Viewed = 1 << 1,
    InvitationAcknowledged = 1 << 2,
    ChallengeCompleted = 1 << 3,
}
