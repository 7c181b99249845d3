/*
 * Forwards a player's request to move an equipped item from a source slot to a destination slot to
 * the equipment system. It rejects with InventoryUnequipRejected when the system is absent or
 * refuses the move.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Systems;
using System.Numerics;

namespace BrileTec.Simulation.Input;

internal sealed class UnequipItemInputCommandHandler : ISimulationCommandHandler<UnequipItemInputCommand>
{
    private readonly EquipmentSystem? _equipmentSystem;

    public UnequipItemInputCommandHandler(EquipmentSystem? equipmentSystem)
    {
        _equipmentSystem = equipmentSystem;
    }

    public void Apply(UnequipItemInputCommand command, SimulationCommandContext context)
    {
        if (_equipmentSystem == null)
        {
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.InventoryUnequipRejected,
                "Equipment unavailable right now.",
                GameMessageType.Info);
            return;
        }

        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        // A missing or unspawned player ends the command silently: unlike the other failure paths,
        // no rejection is sent.
        if (player == null || !player.IsSpawned)
        {
            return;
        }

        // The system's error text is used when given, otherwise a fixed fallback.
        if (!_equipmentSystem.TryUnequip(player, command.SourceSlot, command.DestinationSlot, context.CurrentTick, out var error))
        {
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.InventoryUnequipRejected,
                error ?? "Unequip denied.",
                GameMessageType.Info);
        }
    }
}
