/*
 * Applies craft commands through three gates in order: a crafting system must exist, the player
 * must be spawned and alive, and CraftingSystem.TryCraft must succeed at the current tick. Each
 * gate that fails sends the player a rejection and stops processing. Failure codes from TryCraft
 * are converted to rejection reasons by MapCraftingFailureToReason.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input;

internal sealed class CraftRecipeInputCommandHandler : ISimulationCommandHandler<CraftRecipeInputCommand>
{
    private readonly CraftingSystem? _craftingSystem;

    public CraftRecipeInputCommandHandler(CraftingSystem? craftingSystem)
    {
        _craftingSystem = craftingSystem;
    }

    public void Apply(CraftRecipeInputCommand command, SimulationCommandContext context)
    {
        if (_craftingSystem == null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.CraftingUnavailable, "Crafting unavailable right now.");
            return;
        }

        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        // A dead or unspawned player is rejected before the crafting system sees the request. The
        // rejection uses the same context-invalid reason as a bad NPC context.
        if (player == null || !player.IsSpawned || !player.IsAlive)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.CraftingContextInvalid, "Crafting denied: player not ready.");
            return;
        }

        // NPC id, recipe id and quantity are passed on without checks here, together with the
        // current tick.
        if (!_craftingSystem.TryCraft(player, command.NpcId, command.RecipeId, command.Quantity, context.CurrentTick, out var failure, out var reason))
        {
            context.NotifyRejected(command.PlayerId, MapCraftingFailureToReason(failure), reason ?? "Crafting denied.");
        }
    }

    /// <summary>
    /// Groups crafting failures into three reasons. An invalid NPC context, an NPC without crafting
    /// and an unready player become CraftingContextInvalid. A missing station becomes
    /// CraftingUnavailable. Every other value, including any new enum member, falls through to
    /// CraftingRejected.
    /// </summary>
    private static CommandRejectionReason MapCraftingFailureToReason(CraftingCommandFailure failure)
    {
        return failure switch
        {
            CraftingCommandFailure.NpcContextInvalid => CommandRejectionReason.CraftingContextInvalid,
            CraftingCommandFailure.NpcHasNoCrafting => CommandRejectionReason.CraftingContextInvalid,
            CraftingCommandFailure.PlayerNotReady => CommandRejectionReason.CraftingContextInvalid,
            CraftingCommandFailure.StationUnavailable => CommandRejectionReason.CraftingUnavailable,
            _ => CommandRejectionReason.CraftingRejected
        };
    }
}
