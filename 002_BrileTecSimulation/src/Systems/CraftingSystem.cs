/*
 * Carries out crafting at an NPC's station and builds the recipe list shown for that station.
 * TryCraft validates the player, the quantity and the NPC interaction through
 * TryValidateCraftingContext, then the recipe, station, profession level and trade locks. Only
 * after that does it work on a copy of the inventory, counting and removing ingredients and adding
 * the output there. The copy replaces the player's inventory only when every step succeeds, after
 * which experience is granted, a level-up message may go out through the optional WaveSystem, and
 * events are published. BuildSnapshot reuses the same validation without changing the player's
 * interaction state.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Trade;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Reason a craft command failed; None means success. A trade-locked ingredient is reported as
/// MissingMaterials.
/// </summary>
public enum CraftingCommandFailure
{
    None,
    PlayerNotReady,
    InvalidQuantity,
    NpcContextInvalid,
    NpcHasNoCrafting,
    StationUnavailable,
    RecipeUnavailable,
    RecipeInvalidForStation,
    ProfessionLevelTooLow,
    MissingMaterials,
    InventoryFull,
}

public sealed class CraftingSystem
{
    private readonly SimulationContext _context;
    private readonly GameDataCatalog _data;
    private readonly InventorySystem _inventorySystem;
    private readonly NpcSystem _npcSystem;
    /// <summary>
    /// Set by the longer constructor or the setter; when null, TryCraft skips the trade-lock check.
    /// </summary>
    private ITradeLockProvider? _tradeLocks;
    /// <summary>
    /// Without it, profession level-up messages are not sent.
    /// </summary>
    private WaveSystem? _waveSystem;

    public CraftingSystem(
        SimulationContext context,
        GameDataCatalog data,
        InventorySystem inventorySystem,
        NpcSystem npcSystem)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
        _npcSystem = npcSystem ?? throw new ArgumentNullException(nameof(npcSystem));
    }

    /// <summary>
    /// Adds the optional trade-lock and wave dependencies to the four-argument constructor; either
    /// may be null.
    /// </summary>
    public CraftingSystem(
        SimulationContext context,
        GameDataCatalog data,
        InventorySystem inventorySystem,
        NpcSystem npcSystem,
        ITradeLockProvider? tradeLocks,
        WaveSystem? waveSystem)
        : this(context, data, inventorySystem, npcSystem)
    {
        _tradeLocks = tradeLocks;
        _waveSystem = waveSystem;
    }

    public void SetTradeLockProvider(ITradeLockProvider provider) => _tradeLocks = provider;

    public void SetWaveSystem(WaveSystem waveSystem) => _waveSystem = waveSystem;

    // Profession level-up toast (server -> owning player only).
    private void NotifyProfessionLevel(PlayerState player, ProfessionType profession, int tick)
    {
        // Read after experience was added, so the message shows the new level; it is addressed
        // only to this player.
        int level = player.Professions.GetLevel(profession);
        _waveSystem?.SendGameMessage(new GameMessageEvent(
            GameMessageType.Info,
            $"{profession} level {level}",
            DurationSeconds: 3.5f,
            Tick: tick,
            TargetPlayerId: player.PlayerId));
    }

    public bool TryCraft(
        PlayerState player,
        int npcId,
        int recipeId,
        int quantity,
        int currentTick,
        out CraftingCommandFailure failure,
        out string? error)
    {
        // Outputs are set first so that every return path leaves them defined.
        failure = CraftingCommandFailure.None;
        error = null;

        if (player == null || !player.IsSpawned)
        {
            failure = CraftingCommandFailure.PlayerNotReady;
            error = "Player not ready.";
            return false;
        }

        if (quantity <= 0)
        {
            failure = CraftingCommandFailure.InvalidQuantity;
            error = "Invalid craft quantity.";
            return false;
        }

        // A failure here can also clear the player's interaction context, because this call uses
        // the default updatePlayerContext of true.
        if (!TryValidateCraftingContext(player, npcId, currentTick, out NpcInteractionEvent interaction, out CraftingStationDefinition station, out failure, out error))
        {
            return false;
        }

        if (!_data.TryGetCraftingRecipe(recipeId, out CraftingRecipeDefinition recipe) ||
            recipe == null)
        {
            failure = CraftingCommandFailure.RecipeUnavailable;
            error = "Recipe unavailable.";
            return false;
        }

        // The recipe must belong both to the station the NPC reported and to the catalog station
        // just resolved.
        if (recipe.StationId != interaction.CraftingStationId || recipe.StationId != station.Id)
        {
            failure = CraftingCommandFailure.RecipeInvalidForStation;
            error = "Recipe cannot be crafted here.";
            return false;
        }

        // Negative requirements count as 0, and recipes with profession None skip the level check.
        int requiredProfessionLevel = Math.Max(0, recipe.RequiredProfessionLevel);
        if (recipe.Profession != ProfessionType.None &&
            player.Professions.GetLevel(recipe.Profession) < requiredProfessionLevel)
        {
            failure = CraftingCommandFailure.ProfessionLevelTooLow;
            error = "Profession level too low.";
            return false;
        }

        // A recipe is refused outright (checked before anything is consumed) if any of its ingredients is currently
        // locked by an open trade offer (DESIGN.md: no changes to involved inventory slots/items during trade).
        if (_tradeLocks != null && player.InventoryState.Slots != null)
        {
            // Every slot is scanned, and a locked slot holding any ingredient's template refuses
            // the craft even when unlocked stacks hold enough.
            ItemInstance[] slots = player.InventoryState.Slots;
            for (int s = 0; s < slots.Length; s++)
            {
                if (slots[s].IsEmpty || !_tradeLocks.IsSlotLocked(player.PlayerId, s))
                    continue;
                int lockedTemplateId = slots[s].TemplateId;
                for (int i = 0; i < recipe.Ingredients.Count; i++)
                {
                    if (recipe.Ingredients[i].ItemTemplateId == lockedTemplateId)
                    {
                        failure = CraftingCommandFailure.MissingMaterials;
                        error = "An ingredient is offered in a trade.";
                        return false;
                    }
                }
            }
        }

        // Per-craft amounts are floored before scaling, so an output of 0 counts as 1 and a
        // negative experience reward as 0. Overflowing products are rejected as InvalidQuantity.
        if (!TryScaleByQuantity(Math.Max(1, recipe.OutputQuantity), quantity, out int outputQuantity) ||
            !TryScaleByQuantity(Math.Max(0, recipe.CraftExperienceReward), quantity, out int professionXp))
        {
            failure = CraftingCommandFailure.InvalidQuantity;
            error = "Invalid craft quantity.";
            return false;
        }

        // All changes go to this copy, so any later failure returns without touching
        // player.InventoryState.
        InventoryComponent workingInventory = CloneInventoryState(player.InventoryState);
        for (int i = 0; i < recipe.Ingredients.Count; i++)
        {
            CraftingIngredientDefinition ingredient = recipe.Ingredients[i];
            // For example, 3 ore per craft at quantity 4 needs 12 ore, and the check sums every
            // stack of that template.
            if (!TryScaleByQuantity(Math.Max(1, ingredient.Quantity), quantity, out int requiredQuantity))
            {
                failure = CraftingCommandFailure.InvalidQuantity;
                error = "Invalid craft quantity.";
                return false;
            }

            if (CountItem(in workingInventory, ingredient.ItemTemplateId) < requiredQuantity)
            {
                failure = CraftingCommandFailure.MissingMaterials;
                error = "Missing crafting materials.";
                return false;
            }
        }

        // Removal starts only after every ingredient passed the count check, so a shortfall is
        // found before anything is taken from the copy.
        for (int i = 0; i < recipe.Ingredients.Count; i++)
        {
            CraftingIngredientDefinition ingredient = recipe.Ingredients[i];
            // The first loop already proved this product fits in an int.
            int requiredQuantity = Math.Max(1, ingredient.Quantity) * quantity;
            int removed = _inventorySystem.RemoveItem(ref workingInventory, ingredient.ItemTemplateId, requiredQuantity, currentTick);
            // A partial removal fails the craft; the copy is discarded, so nothing is lost.
            if (removed != requiredQuantity)
            {
                failure = CraftingCommandFailure.MissingMaterials;
                error = "Missing crafting materials.";
                return false;
            }
        }

        // Fit is checked after the ingredients are gone, so slots they freed can hold the output.
        if (!_inventorySystem.CanFitBag(in workingInventory, recipe.OutputItemTemplateId, outputQuantity))
        {
            failure = CraftingCommandFailure.InventoryFull;
            error = "Inventory full.";
            return false;
        }

        int added = _inventorySystem.AddBagItem(
            ref workingInventory,
            player.PlayerId,
            recipe.OutputItemTemplateId,
            outputQuantity,
            false,
            currentTick);

        // Anything less than the full output fails the craft and discards the copy.
        if (added != outputQuantity)
        {
            failure = CraftingCommandFailure.InventoryFull;
            error = "Inventory full.";
            return false;
        }

        // Commit point: the player's inventory changes only here, and the UI projection is rebuilt
        // from the new state.
        player.InventoryState = workingInventory;
        player.ProjectInventoryToUiSlots();

        // Reasserts the crafting context using the NPC id the interaction reported, and stamps the
        // interaction tick.
        player.ActiveNpcId = interaction.NpcId;
        player.ActiveCraftingStationId = interaction.CraftingStationId;
        player.LastInteractionTick = currentTick;

        // Experience is granted only after the commit and only when positive; the message goes out
        // only when AddExperience returns true.
        if (professionXp > 0 && player.Professions.AddExperience(recipe.Profession, professionXp))
        {
            NotifyProfessionLevel(player, recipe.Profession, currentTick);
        }

        // Both events carry the count actually added, which here equals outputQuantity.
        _context.EventBus.Publish(new ItemCollectedEvent(
            player.PlayerId,
            recipe.OutputItemTemplateId,
            added,
            currentTick));
        _context.EventBus.Publish(new RecipeCraftedEvent(
            player.PlayerId,
            npcId,
            recipeId,
            quantity,
            recipe.OutputItemTemplateId,
            added,
            currentTick));

        return true;
    }

    public CraftingStateSnapshot BuildSnapshot(PlayerState? player, int currentTick)
    {
        // Without an active NPC and station, the snapshot is empty.
        if (player == null || !player.IsSpawned || player.ActiveNpcId <= 0 || player.ActiveCraftingStationId <= 0)
            return CraftingStateSnapshot.Empty;

        // Passing false leaves the player's interaction fields untouched, even when validation
        // fails.
        if (!TryValidateCraftingContext(player, player.ActiveNpcId, currentTick, out NpcInteractionEvent interaction, out CraftingStationDefinition station, out _, out _, false))
        {
            return CraftingStateSnapshot.Empty;
        }

        List<CraftingRecipeSnapshot> recipes = new(station.RecipeIds.Length);
        for (int i = 0; i < station.RecipeIds.Length; i++)
        {
            int recipeId = station.RecipeIds[i];
            // Recipe ids missing from the catalog are skipped rather than failing the whole
            // snapshot.
            if (!_data.TryGetCraftingRecipe(recipeId, out CraftingRecipeDefinition recipe) || recipe == null)
                continue;

            List<CraftingIngredientSnapshot> ingredients = new(recipe.Ingredients.Count);
            for (int ingredientIndex = 0; ingredientIndex < recipe.Ingredients.Count; ingredientIndex++)
            {
                CraftingIngredientDefinition ingredient = recipe.Ingredients[ingredientIndex];
                // Quantities are per single craft and floored at 1, as in TryCraft.
                ingredients.Add(new CraftingIngredientSnapshot(
                    ingredient.ItemTemplateId,
                    Math.Max(1, ingredient.Quantity)));
            }

            // Puts the player's current level and experience in the recipe's profession next to
            // the requirement and reward, which are floored the same way TryCraft floors them.
            recipes.Add(new CraftingRecipeSnapshot(
                recipe.Id,
                recipe.Name,
                recipe.Description,
                recipe.OutputItemTemplateId,
                Math.Max(1, recipe.OutputQuantity),
                recipe.IsRefine,
                ingredients,
                (int)recipe.Profession,
                Math.Max(0, recipe.RequiredProfessionLevel),
                player.Professions.GetLevel(recipe.Profession),
                player.Professions.GetExperience(recipe.Profession),
                Math.Max(0, recipe.CraftExperienceReward)));
        }

        return new CraftingStateSnapshot(
            true,
            interaction.NpcId,
            station.Id,
            station.Name,
            recipes);
    }

    /// <summary>
    /// Requires an existing interaction with this NPC, re-checks it through NpcSystem.TryInteract,
    /// then resolves the station. With updatePlayerContext, each failure after the NPC id check
    /// clears the context, and success refreshes it.
    /// </summary>
    private bool TryValidateCraftingContext(
        PlayerState player,
        int npcId,
        int currentTick,
        out NpcInteractionEvent interaction,
        out CraftingStationDefinition station,
        out CraftingCommandFailure failure,
        out string? error,
        bool updatePlayerContext = true)
    {
        interaction = default;
        station = null!;
        failure = CraftingCommandFailure.None;
        error = null;

        // A zero or negative id, or one that differs from the player's active NPC, fails without
        // touching the context.
        if (npcId <= 0 || player.ActiveNpcId != npcId)
        {
            failure = CraftingCommandFailure.NpcContextInvalid;
            error = "No active crafting interaction.";
            return false;
        }

        if (!_npcSystem.TryInteract(player.PlayerId, npcId, currentTick, out interaction, out string npcError))
        {
            if (updatePlayerContext)
                player.ClearInteractionContext();

            failure = CraftingCommandFailure.NpcContextInvalid;
            // Falls back to a fixed message when the NPC system gives no error text.
            error = npcError ?? "Crafting interaction expired.";
            return false;
        }

        if (interaction.Kind != NpcInteractionKind.Crafting || interaction.CraftingStationId <= 0)
        {
            if (updatePlayerContext)
                player.ClearInteractionContext();

            failure = CraftingCommandFailure.NpcHasNoCrafting;
            error = "NPC has no crafting station.";
            return false;
        }

        // Once a station is active, the NPC must still report that same station; a changed station
        // ends the interaction.
        if (player.ActiveCraftingStationId > 0 &&
            player.ActiveCraftingStationId != interaction.CraftingStationId)
        {
            if (updatePlayerContext)
                player.ClearInteractionContext();

            failure = CraftingCommandFailure.NpcContextInvalid;
            error = "Crafting interaction context changed.";
            return false;
        }

        if (!_data.TryGetCraftingStation(interaction.CraftingStationId, out station) || station == null)
        {
            if (updatePlayerContext)
                player.ClearInteractionContext();

            failure = CraftingCommandFailure.StationUnavailable;
            error = "Crafting station unavailable.";
            return false;
        }

        if (updatePlayerContext)
        {
            player.ActiveNpcId = interaction.NpcId;
            player.ActiveCraftingStationId = interaction.CraftingStationId;
            player.LastInteractionTick = currentTick;
        }

        return true;
    }

    private static bool TryScaleByQuantity(int perCraft, int quantity, out int total)
    {
        // Multiplying in 64 bits lets the range check see an overflow; for example, 1,000,000 ×
        // 5,000 = 5,000,000,000 exceeds int.MaxValue, so the method returns false with total 0.
        long product = (long)perCraft * quantity;
        if (product > int.MaxValue || product < int.MinValue)
        {
            total = 0;
            return false;
        }

        total = (int)product;
        return true;
    }

    private static int CountItem(in InventoryComponent inventory, int templateId)
    {
        // Non-positive template ids never match and a missing slot array holds nothing, so both
        // give 0.
        if (templateId <= 0 || inventory.Slots == null)
            return 0;

        int total = 0;
        for (int i = 0; i < inventory.Slots.Length; i++)
        {
            ItemInstance stack = inventory.Slots[i];
            if (stack.IsEmpty || stack.TemplateId != templateId)
                continue;
            total += stack.Quantity;
        }

        return total;
    }

    /// <summary>
    /// Copies the component and gives the copy its own slot array, so slot replacements made during
    /// a craft do not reach the player's array until the commit.
    /// </summary>
    private static InventoryComponent CloneInventoryState(in InventoryComponent source)
    {
        InventoryComponent clone = source;
        if (source.Slots == null)
        {
            // A missing array becomes an empty one, so later loops over the copy need no null
            // check.
            clone.Slots = System.Array.Empty<ItemInstance>();
            return clone;
        }

        clone.Slots = new ItemInstance[source.Slots.Length];
        System.Array.Copy(source.Slots, clone.Slots, source.Slots.Length);
        return clone;
    }
}
