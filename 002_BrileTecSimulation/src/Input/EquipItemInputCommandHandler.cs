/*
 * Applies equip commands in order: the equipment system must exist, the player must be spawned,
 * and the source inventory slot must not be trade-locked. Only then is EquipmentSystem.TryEquip
 * called at the current tick. The trade-lock provider is optional; without one, no slot counts as
 * locked.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Trade;

namespace BrileTec.Simulation.Input;

internal sealed class EquipItemInputCommandHandler : ISimulationCommandHandler<EquipItemInputCommand>
{
    private readonly EquipmentSystem? _equipmentSystem;
    private readonly ITradeLockProvider? _tradeLocks;

    public EquipItemInputCommandHandler(EquipmentSystem? equipmentSystem, ITradeLockProvider? tradeLocks = null)
    {
        _equipmentSystem = equipmentSystem;
        _tradeLocks = tradeLocks;
    }

    public void Apply(EquipItemInputCommand command, SimulationCommandContext context)
    {
        if (_equipmentSystem == null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryEquipRejected, "Equipment unavailable right now.");
            return;
        }

        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        // A missing or unspawned player is dropped silently, with no rejection message.
        if (player == null || !player.IsSpawned)
        {
            return;
        }

        // The lock is checked before TryEquip, so an item offered in a trade cannot be moved into
        // equipment while the offer stands.
        if (_tradeLocks != null && _tradeLocks.IsSlotLocked(command.PlayerId, command.SourceSlot))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.TradeActionRejected, "That item is offered in a trade.");
            return;
        }

        if (!_equipmentSystem.TryEquip(player, command.SourceSlot, command.TargetSlot, context.CurrentTick, out var reason))
        {
            // Equip denials reuse the InventoryEquipRejected reason and the system's reason text
            // when one is supplied.
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryEquipRejected, reason ?? "Equip denied.");
        }
    }
}
