/*
 * Applies an NPC interaction request. It is rejected when there is no NPC system, or when the
 * player is missing, not spawned or dead. Otherwise NpcSystem.TryInteract decides the outcome. On
 * success the handler records the NPC, shop and crafting station on the player and publishes the
 * interaction event. A failed attempt clears the player's interaction context before the rejection
 * is sent.
 */
using BrileTec.Shared.Events;
using BrileTec.Shared.Events.Models;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Npcs;

namespace BrileTec.Simulation.Input;

internal sealed class NpcInteractInputCommandHandler : ISimulationCommandHandler<NpcInteractInputCommand>
{
    /// <summary>
    /// Null when NPCs are not available; every command is then rejected with
    /// NpcInteractUnavailable.
    /// </summary>
    private readonly NpcSystem? _npcSystem;

    public NpcInteractInputCommandHandler(NpcSystem? npcSystem)
    {
        _npcSystem = npcSystem;
    }

    public void Apply(NpcInteractInputCommand command, SimulationCommandContext context)
    {
        if (_npcSystem is null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.NpcInteractUnavailable, "Interaction unavailable right now.", GameMessageType.Info);
            return;
        }

        PlayerState? player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned || !player.IsAlive)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.NpcInteractRejected, "Interaction denied: player not ready.", GameMessageType.Info);
            return;
        }

        if (!_npcSystem.TryInteract(command.PlayerId, command.NpcId, context.CurrentTick, out NpcInteractionEvent interactionEvent, out string? message))
        {
            player.ClearInteractionContext();
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.NpcInteractRejected, message ?? "Interaction denied.", GameMessageType.Info);
            return;
        }

        player.ActiveNpcId = interactionEvent.NpcId;
        // Only the id that matches the interaction kind is kept and the other is reset to 0, so a
        // shop visit clears any active crafting station and the reverse.
        player.ActiveShopId = interactionEvent.Kind == NpcInteractionKind.Shop ? interactionEvent.ShopId : 0;
        player.ActiveCraftingStationId = interactionEvent.Kind == NpcInteractionKind.CraftingStation ? interactionEvent.CraftingStationId : 0;
        player.LastInteractionTick = context.CurrentTick;
        context.Context.EventBus.Publish(interactionEvent);
    }
}
