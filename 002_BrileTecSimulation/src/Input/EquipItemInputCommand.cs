/*
 * Requests moving the item in one inventory slot into a named equipment slot for the issuing
 * player.
 */
using BrileTec.Shared.UI;

namespace BrileTec.Simulation.Input;

public sealed class EquipItemInputCommand : PlayerOrderedInputCommand
{
    public int SourceSlot { get; }
    public EquipmentSlot TargetSlot { get; }

    public EquipItemInputCommand(int tick, int playerId, int sourceSlot, EquipmentSlot targetSlot, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        SourceSlot = sourceSlot;
        TargetSlot = targetSlot;
    }
}
