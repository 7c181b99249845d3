/*
 * Int-backed reasons a shop command can fail, from player and NPC context checks through stock,
 * money, inventory space and slot checks.
 */
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.Territory;

namespace BrileTec.Simulation.Systems;

public enum ShopCommandFailure : int
{
    None = 0,
    PlayerNotReady,
    InvalidQuantity,
    NpcContextInvalid,
    NpcHasNoShop,
    ShopUnavailable,
    ItemNotSold,
    UnknownItem,
    OutOfStock,
    NotEnoughMoney,
    InventoryFull,
    InvalidSlot,
    NotEnoughItems,
    SlotOwnershipInvalid
}
