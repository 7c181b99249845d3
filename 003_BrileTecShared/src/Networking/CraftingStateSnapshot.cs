/*
 * Immutable snapshots describe a crafting station's state for the client: whether it is open, its
 * NPC and station ids and name, and its recipes. Each recipe carries an output, a list of
 * ingredients, and profession level and experience figures. Constructors turn null strings and
 * lists into empty ones, so values built through them can be displayed and iterated without null
 * checks.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.Networking;

public readonly struct CraftingIngredientSnapshot
{
    public CraftingIngredientSnapshot(int itemTemplateId, int quantity)
    {
        ItemTemplateId = itemTemplateId;
        Quantity = quantity;
    }

    public int ItemTemplateId { get; }
    public int Quantity { get; }
}

public readonly struct CraftingRecipeSnapshot
{
    /// <summary>
    /// The profession fields default to 0, so callers that only describe outputs and ingredients
    /// can leave them out.
    /// </summary>
    public CraftingRecipeSnapshot(
        int recipeId,
        string name,
        string description,
        int outputTemplateId,
        int outputQuantity,
        bool isRefine,
        IReadOnlyList<CraftingIngredientSnapshot> ingredients,
        int profession = 0,
        int requiredProfessionLevel = 0,
        int currentProfessionLevel = 0,
        int currentProfessionExperience = 0,
        int craftExperienceReward = 0)
    {
        RecipeId = recipeId;
        Name = name ?? string.Empty;
        Description = description ?? string.Empty;
        OutputTemplateId = outputTemplateId;
        OutputQuantity = outputQuantity;
        IsRefine = isRefine;
        Ingredients = ingredients ?? System.Array.Empty<CraftingIngredientSnapshot>();
        Profession = profession;
        RequiredProfessionLevel = requiredProfessionLevel;
        CurrentProfessionLevel = currentProfessionLevel;
        CurrentProfessionExperience = currentProfessionExperience;
        CraftExperienceReward = craftExperienceReward;
    }

    public int RecipeId { get; }
    public string Name { get; }
    public string Description { get; }
    public int OutputTemplateId { get; }
    public int OutputQuantity { get; }
    public bool IsRefine { get; }
    public IReadOnlyList<CraftingIngredientSnapshot> Ingredients { get; }
    public int Profession { get; }
    public int RequiredProfessionLevel { get; }
    public int CurrentProfessionLevel { get; }
    public int CurrentProfessionExperience { get; }
    public int CraftExperienceReward { get; }
}

public sealed class CraftingStateSnapshot
{
    /// <summary>
    /// Shared instance for the closed state: IsOpen false, ids 0, an empty name and an empty recipe
    /// list. The class is sealed and its properties are get-only, so this one instance can be
    /// handed out repeatedly.
    /// </summary>
    public static CraftingStateSnapshot Empty { get; } = new(
        isOpen: false,
        npcId: 0,
        stationId: 0,
        stationName: string.Empty,
        recipes: System.Array.Empty<CraftingRecipeSnapshot>());

    public CraftingStateSnapshot(
        bool isOpen,
        int npcId,
        int stationId,
        string stationName,
        IReadOnlyList<CraftingRecipeSnapshot> recipes)
    {
        IsOpen = isOpen;
        NpcId = npcId;
        StationId = stationId;
        StationName = stationName ?? string.Empty;
        Recipes = recipes ?? System.Array.Empty<CraftingRecipeSnapshot>();
    }

    public bool IsOpen { get; }
    public int NpcId { get; }
    public int StationId { get; }
    public string StationName { get; }
    public IReadOnlyList<CraftingRecipeSnapshot> Recipes { get; }
}
