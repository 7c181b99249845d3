/*
 * Handles a player's purchase request from an NPC shop. The handler checks that a shop system was
 * supplied and that the player exists, is spawned and is alive, then hands the purchase to
 * ShopSystem.TryBuy at the current tick. Each refusal reaches the player through NotifyRejected as
 * an Info message, and a successful purchase sends nothing from here.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input
{
    internal sealed class ShopBuyInputCommandHandler : ISimulationCommandHandler<ShopBuyInputCommand>
    {
        private readonly ShopSystem _shopSystem;

        public ShopBuyInputCommandHandler(ShopSystem shopSystem)
        {
            _shopSystem = shopSystem;
        }

        public void Apply(ShopBuyInputCommand command, SimulationCommandContext context)
        {
            // A missing shop system rejects every purchase with ShopUnavailable instead of
            // failing.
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

            if (!_shopSystem.TryBuy(
                player,
                command.NpcId,
                command.TemplateId,
                command.Quantity,
                context.CurrentTick,
                out ShopCommandFailure failure,
                out string? detail))
            {
                // The failure is mapped with isBuy set to true, and TryBuy's detail text is
                // preferred over the generic message.
                context.NotifyRejected(
                    command.PlayerId,
                    ShopCommandSupport.MapShopFailureToReason(failure, isBuy: true),
                    detail ?? "Purchase denied.",
                    GameMessageType.Info);
            }
        }
    }
}
