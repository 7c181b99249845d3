/*
 * Handles a player's request to pick up a gold drop. It checks, in order, that the player is
 * spawned and alive, that the drop still exists, that it is within reach, and the early-pickup
 * rule. Only then does it call GoldDropCollector.TryCollect with the wallet service. Each failed
 * check sends a rejection with a reason and a message, then returns before TryCollect runs.
 */
using System;
using System.Numerics;
using BrileTec.Shared;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Diplomacy;
using BrileTec.Shared.Events;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Input;

internal sealed class GoldClaimInputCommandHandler : ISimulationCommandHandler<GoldClaimInputCommand>
{
    private readonly IWalletService _walletService;

    public GoldClaimInputCommandHandler(IWalletService walletService)
    {
        _walletService = walletService;
    }

    public void Apply(GoldClaimInputCommand command, SimulationCommandContext context)
    {
        PlayerState? player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned || !player.IsAlive)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "Pickup denied: player not ready.");
            return;
        }

        WorldGoldDropState? drop = context.Context.GetGoldDropIfExists(command.GoldDropId);
        if (drop is null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "The gold is no longer there.");
            return;
        }

        // The player's Y is paired with the drop's Position.Z, so distance is measured in two
        // dimensions with no third-axis term.
        float dx = player.X - drop.Position.X;
        float dz = player.Y - drop.Position.Z;
        // Reach is 3.5 plus the player's radius, with the radius floored at 0.2. For example,
        // radius 0.5 gives 4.0, compared as 16 against the squared distance. Radius 0 gives 3.7.
        // Comparing squares avoids a square root.
        float radius = 3.5f + Math.Max(0.2f, player.Radius);
        if (dx * dx + dz * dz > radius * radius)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupOutOfRange, "Too far to grab — move closer.");
            return;
        }

        // Before CollectibleAfterTick, an unowned drop (owner id 0 or below) and the owner's own
        // drop are refused. Any other player's request goes on to TryCollect.
        if (context.CurrentTick < drop.Lifecycle.CollectibleAfterTick)
        {
            if (drop.OwnerPlayerId <= 0 || drop.OwnerPlayerId == player.PlayerId)
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "The gold is still settling.");
                return;
            }
        }

        // TryCollect returns the amount collected. Any result of zero or less is reported with the
        // same "Reserved for the killer." message.
        int collected = GoldDropCollector.TryCollect(context.Context, player, drop, context.CurrentTick, _walletService);
        if (collected <= 0)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "Reserved for the killer.");
        }
    }
}
