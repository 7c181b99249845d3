/*
 * Handles a player's request to sell from an inventory slot to an NPC shop. The handler checks
 * that a shop system was supplied and that the player exists, is spawned and is alive, then hands
 * the sale to ShopSystem.TrySell at the current tick. Each refusal reaches the player through
 * NotifyRejected as an Info message, and a successful sale sends nothing from here.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input
{
    internal sealed class ShopSellInputCommandHandler : ISimulationCommandHandler<ShopSellInputCommand>
    {
        private readonly ShopSystem _shopSystem;

        public ShopSellInputCommandHandler(ShopSystem shopSystem)
        {
            _shopSystem = shopSystem;
        }

        public void Apply(ShopSellInputCommand command, SimulationCommandContext context)
        {
            // A missing shop system rejects every sale with ShopUnavailable instead of failing.
            if (_shopSystem == null)
            {
                context.NotifyRejected(
                    command.PlayerId,
                    CommandRejectionReason.ShopUnavailable,
                    "Shop unavailable right now.",
                    GameMessageType.Info);
                return;
            }

            PlayerState? player = context.Context.GetPlayerIfExists(command.PlayerId);
            // A missing, unspawned or dead player is rejected before the shop is consulted.
            if (player == null || !player.IsSpawned || !player.IsAlive)
            {
                context.NotifyRejected(
                    command.PlayerId,
                    CommandRejectionReason.ShopContextInvalid,
                    "Shop denied: player not ready.",
                    GameMessageType.Info);
                return;
            }

            if (!_shopSystem.TrySell(
                player,
                command.NpcId,
                command.InventorySlot,
                command.Quantity,
                context.CurrentTick,
                out ShopCommandFailure failure,
                out string? detail))
            {
                // The failure is mapped with isBuy set to false, and TrySell's detail text is
                // preferred over the generic message.
                context.NotifyRejected(
                    command.PlayerId,
                    ShopCommandSupport.MapShopFailureToReason(failure, isBuy: false),
                    detail ?? "Sale denied.",
                    GameMessageType.Info);
            }
        }
    }
}
