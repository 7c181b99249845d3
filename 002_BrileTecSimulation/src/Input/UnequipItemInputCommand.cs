/*
 * Requests moving the item in an equipment slot into an inventory destination slot index. Both
 * values are kept exactly as given.
 */
using BrileTec.Shared.UI;

namespace BrileTec.Simulation.Input;

public sealed class UnequipItemInputCommand : PlayerOrderedInputCommand
{
    public EquipmentSlot SourceSlot { get; }
    public int DestinationSlot { get; }

    public UnequipItemInputCommand(int tick, int playerId, EquipmentSlot sourceSlot, int destinationSlot, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        SourceSlot = sourceSlot;
        DestinationSlot = destinationSlot;
    }
}
