/*
 * Asks to take the item at one slot index of a loot container. The index is stored without any
 * range check.
 */
namespace BrileTec.Simulation.Input;

public sealed class LootTakeItemInputCommand : PlayerOrderedInputCommand
{
    public int ContainerId { get; }
    public int SlotIndex { get; }

    public LootTakeItemInputCommand(int tick, int playerId, int containerId, int slotIndex, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        ContainerId = containerId;
        SlotIndex = slotIndex;
    }
}
