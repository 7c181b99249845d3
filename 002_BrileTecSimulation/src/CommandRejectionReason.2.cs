/*
 * Int-backed reasons a simulation command can be refused, covering teleport, waves, arena reset,
 * respawn, skills, inventory, NPCs, shops, quests, crafting, building, pickups and later social
 * and economy actions.
 */
namespace BrileTec.Simulation;

internal enum CommandRejectionReason : int
{
    /// <summary>
    /// Every value is written out explicitly, so reordering the lines keeps the numbers the same;
    /// None at zero is also what an uninitialized field holds.
    /// </summary>
    None = 0,
    TeleportSystemUnavailable = 1,
    TeleportMultiArenaUnavailable = 2,
    TeleportPlayerUnavailable = 3,
    TeleportInvalidTargetArena = 4,
    TeleportNotOnPad = 5,
    TeleportAlreadyInTargetArena = 6,
    TeleportBlockedByEnemies = 7,
    TeleportDestinationMissing = 8,
    TeleportDestinationInvalid = 9,
    TeleportDestinationBlocked = 10,
    StartWaveUnavailable = 11,
    StartWaveRejected = 12,
    ArenaResetUnavailable = 13,
    ArenaResetRejected = 14,
    RespawnUnavailable = 15,
    RespawnRejected = 16,
    SkillUnavailable = 17,
    SkillRejected = 18,
    InventoryEquipRejected = 19,
    InventoryUnequipRejected = 20,
    InventoryUseRejected = 21,
    NpcInteractUnavailable = 22,
    NpcInteractRejected = 23,
    ShopUnavailable = 24,
    ShopContextInvalid = 25,
    ShopBuyRejected = 26,
    ShopSellRejected = 27,
    QuestUnavailable = 28,
    QuestContextInvalid = 29,
    QuestAcceptRejected = 30,
    QuestClaimRejected = 31,
    CraftingUnavailable = 32,
    CraftingContextInvalid = 33,
    CraftingRejected = 34,
    BuildPlacementPlayerUnavailable = 35,
    BuildPlacementInvalidTemplate = 36,
    BuildPlacementArenaUnavailable = 37,
    BuildPlacementGridUnavailable = 38,
    BuildPlacementInvalidGridCell = 39,
    BuildPlacementOutOfBounds = 40,
    BuildPlacementOutOfRange = 41,
    BuildPlacementBlockedFootprint = 42,
    BuildPlacementTooCloseToTower = 43,
    BuildPlacementMissingMaterials = 44,
    BuildPlacementCapReached = 45,
    WorldPickupNotFound = 46,
    WorldPickupOutOfRange = 47,
    WorldPickupInventoryFull = 48,
    RecentLootReadOnly = 49,
    DemolishRejected = 50,
    /// <summary>
    /// From here on, reasons sit outside their feature's earlier block, so past 50 the numbers are
    /// no longer grouped by feature.
    /// </summary>
    TeleportBlockedBySealedGate = 51,
    EdgeCrossNotAtEdge = 52,
    InventoryDropRejected = 53,
    WorldPickupProtected = 54,
    ClassSelectRejected = 55,
    PartyActionRejected = 56,
    BuildLineTooLong = 57,
    AgentControlRejected = 58,
    SettlementActionRejected = 59,
    TradeActionRejected = 60,
    MarketActionRejected = 61,
    StructureRepairRejected = 62
}
