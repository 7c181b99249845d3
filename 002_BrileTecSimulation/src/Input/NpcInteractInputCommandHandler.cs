/*
 * Handles a player's request to interact with an NPC by running a chain of gates and rejecting
 * with a player-facing message at the first one that fails. In order: NPC system present, player
 * spawned and alive, prop and last-cart scene checks, then NpcSystem.TryInteract. Only on success
 * does it record the active NPC, shop and crafting station on the player and publish the
 * interaction event.
 */
using System;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Input;

internal sealed class NpcInteractInputCommandHandler : ISimulationCommandHandler<NpcInteractInputCommand>
{
    private readonly NpcSystem _npcSystem;

    public NpcInteractInputCommandHandler(NpcSystem npcSystem)
    {
        _npcSystem = npcSystem;
    }

    public void Apply(NpcInteractInputCommand command, SimulationCommandContext context)
    {
        if (_npcSystem is null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.NpcInteractUnavailable, "Interaction unavailable right now.");
            return;
        }

        PlayerState? player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned || !player.IsAlive)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.NpcInteractRejected, "Interaction denied: player not ready.");
            return;
        }

        // These three ids also require a last-cart scene that lets this player interact with that
        // prop. With no scene, they are rejected.
        if (command.NpcId is 990004 or 990005 or 990007)
        {
            var lastCartProp = context.Context.LastCartScene;
            if (lastCartProp is null || !lastCartProp.CanInteractProp(command.PlayerId, command.NpcId))
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.NpcInteractRejected,
                    "Road prop interaction unavailable.");
                return;
            }
        }

        var lastCartCapture = context.Context.LastCartScene?.Capture();
        // With no scene, the approach check yields null rather than false and does not block. The
        // policy still decides from a null capture.
        if (!LastCartInteractionPolicy.Allows(lastCartCapture, command.NpcId)
            || context.Context.LastCartScene?.HasClearInteractionApproach(command.PlayerId, command.NpcId) == false)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.NpcInteractRejected,
                "This actor has no conversation action now.");
            return;
        }
        if (!_npcSystem.TryInteract(
                command.PlayerId,
                command.NpcId,
                context.CurrentTick,
                out NpcInteractionEvent evt,
                out string failureReason))
        {
            // A failed attempt clears the player's interaction context before rejecting. A null
            // failureReason falls back to a generic text.
            player.ClearInteractionContext();
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.NpcInteractRejected, failureReason ?? "Interaction denied.");
            return;
        }

        player.ActiveNpcId = evt.NpcId;
        // Negative ids from the event are clamped to 0. For example, ShopId -1 is stored as 0.
        player.ActiveShopId = Math.Max(0, evt.ShopId);
        player.ActiveCraftingStationId = Math.Max(0, evt.CraftingStationId);
        player.LastInteractionTick = context.CurrentTick;
        context.Context.EventBus.Publish(evt);
    }
}
