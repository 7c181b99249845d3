/*
 * Reasons a crafting command can fail, covering readiness, quantity, NPC context, station, recipe,
 * materials, inventory space and profession level.
 */
namespace BrileTec.Simulation.Systems
{
    public enum CraftingCommandFailure
    {
        None = 0,
        PlayerNotReady = 1,
        InvalidQuantity = 2,
        NpcContextInvalid = 3,
        NpcHasNoCrafting = 4,
        StationUnavailable = 5,
        RecipeUnavailable = 6,
        RecipeInvalidForStation = 7,
        MissingMaterials = 8,
        InventoryFull = 9,
        ProfessionLevelTooLow = 10,
    }
}
