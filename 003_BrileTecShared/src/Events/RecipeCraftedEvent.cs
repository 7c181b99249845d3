namespace BrileTec.Shared.Events;

/// <summary>
/// A player crafted a recipe with an NPC, producing the given output item
/// and quantity.
/// </summary>
public readonly record struct RecipeCraftedEvent(
    int PlayerId,
    int NpcId,
    int RecipeId,
    int Quantity,
    int OutputItemTemplateId,
    int OutputQuantity,
    int Tick) : ISimulationEvent;
