/*
 * Handles a player's claim on an item lying in the world. The player must be spawned and alive,
 * the pickup must still exist and be collectable by this player at the current tick, it must be
 * within reach on the ground plane, and the loot inventory must have room. Only then is the pickup
 * removed from the world, the item granted in full, and an ItemCollectedEvent published. Each
 * failed check sends a rejection with its own reason and leaves the pickup in place.
 */
using System;
using BrileTec.Shared.Events;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Input;

internal sealed class WorldPickupClaimInputCommandHandler : ISimulationCommandHandler<WorldPickupClaimInputCommand>
{
    private readonly InventorySystem _inventorySystem;

    public WorldPickupClaimInputCommandHandler(InventorySystem inventorySystem)
    {
        _inventorySystem = inventorySystem;
    }

    public void Apply(WorldPickupClaimInputCommand command, SimulationCommandContext context)
    {
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned || !player.IsAlive)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "Pickup denied: player not ready.");
            return;
        }

        WorldPickupState? pickup = null;
        // This is a linear scan over all world pickups that stops at the first matching id.
        foreach (var candidate in context.Context.GetAllWorldPickups())
        {
            if (candidate.PickupId == command.PickupId)
            {
                pickup = candidate;
                break;
            }
        }

        if (pickup is null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "Pickup is no longer there.");
            return;
        }

        // The reason depends on who is claiming: the owner is told the drop is still settling, and
        // anyone else is told it is reserved.
        if (!pickup.Lifecycle.CanBeCollectedBy(player.PlayerId, context.CurrentTick))
        {
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.WorldPickupProtected,
                pickup.OwnerPlayerId == player.PlayerId
                    ? "The dropped item is still settling."
                    : "Reserved for its owner.");
            return;
        }

        // The player's Y is paired with the pickup's Z, so distance is measured on two axes only
        // and the pickup's height is ignored.
        var dx = player.X - pickup.Position.X;
        var dz = player.Y - pickup.Position.Z;
        // Reach is 3.5 plus the player's radius, with the radius floored at 0.2. A radius of 0.5
        // gives 4.0, compared squared as 16. A radius of 0.1 gives 3.7.
        var claimRange = 3.5f + Math.Max(0.2f, player.Radius);
        if ((dx * dx) + (dz * dz) > claimRange * claimRange)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupOutOfRange, "Too far to grab — move closer.");
            return;
        }

        var inventoryState = player.InventoryState;
        // Capacity is checked before removal, so a full inventory leaves the pickup in the world.
        if (!_inventorySystem.CanFitLootItem(in inventoryState, pickup.ItemTemplateId, pickup.Quantity, pickup.Durability))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupInventoryFull, "Recent Loot is full — organize it first.");
            return;
        }

        // A false return means the pickup has already gone. Because removal comes before the
        // grant, only the claim that removes the pickup receives the item.
        if (!context.Context.RemoveWorldPickup(pickup.PickupId, Snapshot.WorldObjectRemovalReason.Collected, player.PlayerId))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "Pickup is no longer there.");
            return;
        }

        // With allowPartial false the grant is all or nothing.
        var added = _inventorySystem.AddLootItemInstance(
            ref inventoryState,
            player.PlayerId,
            pickup.ItemTemplateId,
            pickup.Quantity,
            pickup.Durability,
            allowPartial: false,
            context.CurrentTick);
        if (added <= 0)
        {
            // On a failed grant this only logs a warning, then stops without writing the inventory
            // back or publishing an event.
            SimLogger.Warn(
                $"WorldPickupClaim grant failed despite CanFitLoot: player={player.PlayerId} pickup={pickup.PickupId}");
            return;
        }

        player.InventoryState = inventoryState;
        player.ProjectInventoryToUiSlots();
        // The event reports the quantity actually added.
        context.Context.EventBus.Publish(
            new ItemCollectedEvent(player.PlayerId, pickup.ItemTemplateId, added, context.CurrentTick));
    }
}
