/*
 * Asks to use the item at one inventory slot index for the issuing player.
 */
namespace BrileTec.Simulation.Input;

public sealed class UseInventoryItemInputCommand : PlayerOrderedInputCommand
{
    public int SlotIndex { get; }

    public UseInventoryItemInputCommand(int tick, int playerId, int slotIndex, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        SlotIndex = slotIndex;
    }
}
