/*
 * Int-backed reasons a crafting command can fail, covering player readiness, quantity, NPC and
 * station context, recipes, materials, inventory space and profession level.
 */
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Input.Commands;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.Territory;

namespace BrileTec.Simulation.Systems;

public enum CraftingCommandFailure : int
{
    None = 0,
    PlayerNotReady,
    InvalidQuantity,
    NpcContextInvalid,
    NpcHasNoCrafting,
    StationUnavailable,
    RecipeUnavailable,
    RecipeInvalidForStation,
    MissingMaterials,
    InventoryFull,
    ProfessionLevelTooLow
}
