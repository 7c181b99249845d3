/*
 * Requests selling a quantity from one inventory slot to an NPC's shop. The slot and the quantity
 * are both stored without checks.
 */
namespace BrileTec.Simulation.Input;

public sealed class ShopSellInputCommand : PlayerOrderedInputCommand
{
    public int NpcId { get; }
    public int InventorySlot { get; }
    public int Quantity { get; }

    public ShopSellInputCommand(int tick, int playerId, int npcId, int inventorySlot, int quantity, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        NpcId = npcId;
        InventorySlot = inventorySlot;
        Quantity = quantity;
    }
}
