/*
 * Handles players' shop buy and sell commands by checking each request and passing it to the shop
 * system. Each handler first rejects the command when no shop system was supplied, then when the
 * player is missing, not spawned or dead. Otherwise it calls TryBuy or TrySell with the current
 * tick. A failure is mapped to a rejection reason, with the isBuy flag telling the mapping which
 * direction failed, and is reported to the sending player. A successful trade sends nothing from
 * here.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input;

internal sealed class ShopBuyInputCommandHandler : ISimulationCommandHandler<ShopBuyInputCommand>
{
    private readonly ShopSystem _shopSystem;

    public ShopBuyInputCommandHandler(ShopSystem shopSystem)
    {
        _shopSystem = shopSystem;
    }

    public void Apply(ShopBuyInputCommand command, SimulationCommandContext context)
    {
        // The shop system comes from the constructor and may be null, so in that case the command
        // is refused before any player lookup.
        if (_shopSystem == null)
        {
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.ShopUnavailable,
                "Shop unavailable right now.");
            return;
        }

        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        // A missing, unspawned or dead player gets one shared rejection reason and message.
        if (player == null || !player.IsSpawned || !player.IsAlive)
        {
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.ShopContextInvalid,
                "Shop denied: player not ready.");
            return;
        }

        if (!_shopSystem.TryBuy(
                player, command.NpcId, command.TemplateId, command.Quantity, context.CurrentTick,
                out ShopCommandFailure failure,
                out string failureMessage))
        {
            // A null message from the shop system is replaced with a generic one, so the rejection
            // always carries text.
            context.NotifyRejected(
                command.PlayerId,
                ShopCommandSupport.MapShopFailureToReason(failure, isBuy: true),
                failureMessage ?? "Purchase denied.");
        }
    }
}

internal sealed class ShopSellInputCommandHandler : ISimulationCommandHandler<ShopSellInputCommand>
{
    private readonly ShopSystem _shopSystem;

    public ShopSellInputCommandHandler(ShopSystem shopSystem)
    {
        _shopSystem = shopSystem;
    }

    public void Apply(ShopSellInputCommand command, SimulationCommandContext context)
    {
        if (_shopSystem == null)
        {
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.ShopUnavailable,
                "Shop unavailable right now.");
            return;
        }

        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player == null || !player.IsSpawned || !player.IsAlive)
        {
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.ShopContextInvalid,
                "Shop denied: player not ready.");
            return;
        }

        // Works like the buy path, but identifies the item by the player's inventory slot rather
        // than by a template id.
        if (!_shopSystem.TrySell(
                player, command.NpcId, command.InventorySlot, command.Quantity, context.CurrentTick,
                out ShopCommandFailure failure,
                out string failureMessage))
        {
            context.NotifyRejected(
                command.PlayerId,
                ShopCommandSupport.MapShopFailureToReason(failure, isBuy: false),
                failureMessage ?? "Sale denied.");
        }
    }
}
