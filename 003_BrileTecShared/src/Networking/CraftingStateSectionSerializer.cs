/*
 * Defines immutable crafting-dialog snapshots and a little-endian binary codec for them. A
 * snapshot holds a station, its NPC, and recipes with ingredients and profession progress. ToBytes
 * walks the recipe list twice: first to compute the exact buffer size, then to write fields in the
 * same order, so the size sums and the writes must change together. FromBytes reads that layout
 * back field by field, guards each fixed-width block with ProtocolBinaryIO.EnsureRemaining, bounds
 * both counts by the bytes left, and throws if any bytes remain after the last recipe.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>Immutable item and quantity pair for one recipe ingredient.</summary>
public readonly struct CraftingIngredientSnapshot
{
    /// <summary>
    /// Each ingredient is written as exactly two 32-bit integers, 8 bytes on the wire.
    /// </summary>
    public CraftingIngredientSnapshot(int itemTemplateId, int quantity)
    {
        this.ItemTemplateId = itemTemplateId;
        this.Quantity = quantity;
    }

    public int ItemTemplateId { get; }
    public int Quantity { get; }
}

/// <summary>Immutable display data for one craftable or refining recipe.</summary>
public readonly struct CraftingRecipeSnapshot
{
    /// <summary>
    /// The five profession arguments default to zero, so callers that omit them still produce a
    /// full record. The serializer always writes all five.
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
        this.RecipeId = recipeId;
        // A null name, description or ingredient list becomes empty here. A default-constructed
        // struct skips this constructor and can still carry nulls.
        this.Name = name ?? string.Empty;
        this.Description = description ?? string.Empty;
        this.OutputTemplateId = outputTemplateId;
        this.OutputQuantity = outputQuantity;
        this.IsRefine = isRefine;
        this.Ingredients = ingredients ?? Array.Empty<CraftingIngredientSnapshot>();
        this.Profession = profession;
        this.RequiredProfessionLevel = requiredProfessionLevel;
        this.CurrentProfessionLevel = currentProfessionLevel;
        this.CurrentProfessionExperience = currentProfessionExperience;
        this.CraftExperienceReward = craftExperienceReward;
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

/// <summary>
/// Crafting dialog snapshot scoped to one processing station and one NPC.
/// </summary>
public sealed class CraftingStateSnapshot
{
    public CraftingStateSnapshot(
        bool isOpen,
        int npcId,
        int stationId,
        string stationName,
        IReadOnlyList<CraftingRecipeSnapshot> recipes)
    {
        this.IsOpen = isOpen;
        this.NpcId = npcId;
        this.StationId = stationId;
        this.StationName = stationName ?? string.Empty;
        this.Recipes = recipes ?? Array.Empty<CraftingRecipeSnapshot>();
    }

    public bool IsOpen { get; }
    public int NpcId { get; }
    public int StationId { get; }
    public string StationName { get; }
    public IReadOnlyList<CraftingRecipeSnapshot> Recipes { get; }

    /// <summary>
    /// ToBytes uses this when given a null snapshot, so null encodes as a closed dialog with zero
    /// ids, an empty station name and no recipes.
    /// </summary>
    public static CraftingStateSnapshot Empty { get; } = new(false, 0, 0, string.Empty, Array.Empty<CraftingRecipeSnapshot>());
}

/// <summary>
/// Wire layout: an isOpen byte, NpcId, StationId, StationName and a recipe count. Each recipe then
/// holds RecipeId, OutputTemplateId, OutputQuantity, an IsRefine byte, Name, Description, an
/// ingredient count with id/quantity pairs, and five profession integers.
/// </summary>
public static class CraftingStateSectionSerializer
{
    public static byte[] ToBytes(CraftingStateSnapshot snapshot)
    {
        CraftingStateSnapshot value = snapshot ?? CraftingStateSnapshot.Empty;
        IReadOnlyList<CraftingRecipeSnapshot> recipes = value.Recipes ?? Array.Empty<CraftingRecipeSnapshot>();
        // The header takes 13 fixed bytes plus the station name's encoded size.
        int size = 1 + 4 + 4 + DeterministicSerializer.GetStringSize(value.StationName) + 4;
        for (int i = 0; i < recipes.Count; i++)
        {
            CraftingRecipeSnapshot recipe = recipes[i];
            // Re-checked because a default CraftingRecipeSnapshot never ran its constructor and
            // can hold a null list.
            IReadOnlyList<CraftingIngredientSnapshot> ingredients = recipe.Ingredients
                ?? Array.Empty<CraftingIngredientSnapshot>();
            // Each recipe's fixed part is three integers plus the refine flag (13 bytes), 4 for
            // the ingredient count and 20 for the profession block. Its ingredients add 8 each and
            // its strings their encoded size. One recipe with two ingredients comes to 53 bytes
            // plus its name and description.
            size += 4 + 4 + 4 + 1;
            size += DeterministicSerializer.GetStringSize(recipe.Name);
            size += DeterministicSerializer.GetStringSize(recipe.Description);
            size += 4;
            size += ingredients.Count * 8;
            size += 5 * 4; // profession, required level, current level, current XP, reward
        }

        byte[] buffer = new byte[size];
        Span<byte> span = buffer.AsSpan();
        int offset = 0;
        span[offset++] = value.IsOpen ? (byte)1 : (byte)0;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), value.NpcId);
        offset += 4;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), value.StationId);
        offset += 4;
        DeterministicSerializer.WriteString(span, ref offset, value.StationName);
        // The count goes after the station name, and FromBytes reads it only once the name has
        // been consumed.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), recipes.Count);
        offset += 4;
        for (int i = 0; i < recipes.Count; i++)
        {
            CraftingRecipeSnapshot recipe = recipes[i];
            IReadOnlyList<CraftingIngredientSnapshot> ingredients = recipe.Ingredients
                ?? Array.Empty<CraftingIngredientSnapshot>();
            // Output template and quantity are written before the refine flag and strings, which
            // is not the constructor's argument order. FromBytes mirrors this order.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), recipe.RecipeId);
            offset += 4;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), recipe.OutputTemplateId);
            offset += 4;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), recipe.OutputQuantity);
            offset += 4;
            span[offset++] = recipe.IsRefine ? (byte)1 : (byte)0;
            DeterministicSerializer.WriteString(span, ref offset, recipe.Name);
            DeterministicSerializer.WriteString(span, ref offset, recipe.Description);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), ingredients.Count);
            offset += 4;
            for (int ingredientIndex = 0; ingredientIndex < ingredients.Count; ingredientIndex++)
            {
                CraftingIngredientSnapshot ingredient = ingredients[ingredientIndex];
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), ingredient.ItemTemplateId);
                offset += 4;
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), ingredient.Quantity);
                offset += 4;
            }
            // The profession block comes after the ingredients, so a reader has to walk the whole
            // ingredient list to reach it.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), recipe.Profession);
            offset += 4;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), recipe.RequiredProfessionLevel);
            offset += 4;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), recipe.CurrentProfessionLevel);
            offset += 4;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), recipe.CurrentProfessionExperience);
            offset += 4;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), recipe.CraftExperienceReward);
            offset += 4;
        }
        return buffer;
    }

    public static CraftingStateSnapshot FromBytes(System.ReadOnlySpan<byte> data)
    {
        int offset = 0;
        // Covers the isOpen byte and the two ids. The station name that follows is read by
        // DeterministicSerializer.ReadString at the offset it reaches.
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + 4 + 4, "crafting header");
        bool isOpen = data[offset++] != 0;
        int npcId = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        int stationId = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        string stationName = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 4, "crafting recipe count");
        int recordCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // A negative count would fail the array allocation below, so it is turned into a format
        // error here.
        if (recordCount < 0)
            throw new InvalidDataException("CraftingState payload has negative recipe count.");
        // Each recipe needs at least 37 fixed bytes (13 header bytes, the 4-byte ingredient count,
        // 20 profession bytes), not counting its strings. With 100 bytes left, at most 2 recipes
        // are allowed. This stops a forged count from allocating a huge array before any recipe is
        // read.
        if (recordCount > (data.Length - offset) / (4 + 4 + 4 + 1 + 4 + 5 * 4))
            throw new InvalidDataException("CraftingState payload recipe count exceeds remaining bytes.");
        var recipes = new CraftingRecipeSnapshot[recordCount];
        for (int i = 0; i < recordCount; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, 4 + 4 + 4 + 1, $"crafting recipe[{i}]");
            int recipeId = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int outputTemplateId = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int outputQuantity = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            bool isRefine = data[offset++] != 0;
            string name = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            string description = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"crafting recipe ingredients[{i}]");
            int ingredientCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            if (ingredientCount < 0)
                throw new InvalidDataException($"CraftingState contains negative ingredient count at recipe index {i}.");
            // The same bound for ingredients, at 8 bytes each: 20 bytes left allows at most 2.
            if (ingredientCount > (data.Length - offset) / 8)
                throw new InvalidDataException($"CraftingState ingredient count exceeds remaining bytes at recipe index {i}.");
            var ingredients = new CraftingIngredientSnapshot[ingredientCount];
            for (int ingredientIndex = 0; ingredientIndex < ingredientCount; ingredientIndex++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, 8, $"crafting ingredient[{i}:{ingredientIndex}]");
                int itemTemplateId = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int quantity = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                ingredients[ingredientIndex] = new CraftingIngredientSnapshot(itemTemplateId, quantity);
            }
            ProtocolBinaryIO.EnsureRemaining(data, offset, 5 * 4, $"crafting profession[{i}]");
            int profession = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int requiredProfessionLevel = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int currentProfessionLevel = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int currentProfessionExperience = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int craftExperienceReward = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            recipes[i] = new CraftingRecipeSnapshot(recipeId, name, description, outputTemplateId, outputQuantity, isRefine, ingredients,
                profession, requiredProfessionLevel, currentProfessionLevel, currentProfessionExperience, craftExperienceReward);
        }
        // A payload is accepted only when it is consumed exactly, so extra or misaligned data is
        // rejected instead of ignored.
        if (offset != data.Length)
            throw new InvalidDataException("CraftingState payload has trailing bytes.");
        return new CraftingStateSnapshot(isOpen, npcId, stationId, stationName, recipes);
    }
}
