/*
 * Converts a crafting-station snapshot to a flat little-endian byte array and back, following the
 * layout in the class summary. ToBytes first walks the recipes and their ingredients to work out
 * the exact buffer size. It then makes a second walk that writes the fields in the same order, so
 * the two walks must stay in step. FromBytes reads the same order with one running offset and
 * checks each count against the bytes left before allocating an array. It rejects any payload it
 * does not consume exactly.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Binary serializer for the CraftingState section. Layout (little endian):
///
/// Open (isOpen=true):
///   [0]      1   isOpen flag = 1
///   [1-4]    4   NpcId
///   [5-8]    4   StationId
///   [9-...]  str StationName
///   [N]      4   recipe count
///   [N+4..]  repeated recipe records:
///              4   RecipeId
///              4   OutputTemplateId
///              4   OutputQuantity
///              1   IsRefine
///              str Name
///              str Description
///              4   ingredient count
///              repeated 8: ItemTemplateId (4) + Quantity (4)
///              4   Profession
///              4   RequiredProfessionLevel
///              4   CurrentProfessionLevel
///              4   CurrentProfessionExperience
///              4   CraftExperienceReward
///
/// Closed (isOpen=false): same layout with the isOpen flag = 0.
/// </summary>
public static class CraftingStateSectionSerializer
{
    /// <summary>
    /// Null snapshots, recipe lists and ingredient lists are encoded as the empty snapshot or as a
    /// count of zero rather than failing.
    /// </summary>
    public static byte[] ToBytes(CraftingStateSnapshot snapshot)
    {
        var s = snapshot ?? CraftingStateSnapshot.Empty;
        var recipes = s.Recipes ?? Array.Empty<CraftingRecipeSnapshot>();

        // Fixed header: flag, NpcId, StationId and recipe count, plus the encoded station name.
        // With no recipes the buffer is 13 bytes plus the name's encoded size.
        int size = 1 + 4 + 4 + DeterministicSerializer.GetStringSize(s.StationName) + 4;
        for (int i = 0; i < recipes.Count; i++)
        {
            var r = recipes[i];
            // Coalesced the same way again in the write loop, so the counted and written
            // ingredient totals match.
            var ingredients = r.Ingredients ?? Array.Empty<CraftingIngredientSnapshot>();
            // Per recipe: RecipeId, OutputTemplateId, OutputQuantity and the IsRefine byte (13),
            // both strings, the ingredient count (4), 8 bytes per ingredient and five profession
            // ints (20). A recipe with two ingredients takes 53 bytes plus its two strings.
            size += 4 + 4 + 4 + 1;
            size += DeterministicSerializer.GetStringSize(r.Name);
            size += DeterministicSerializer.GetStringSize(r.Description);
            size += 4;
            size += ingredients.Count * 8;
            size += 5 * 4;
        }

        // The buffer is sized exactly, so a field added to the write pass but not to the count
        // above makes a later write run past the end and throw.
        var data = new byte[size];
        var span = data.AsSpan();
        int offset = 0;

        span[offset++] = (byte)(s.IsOpen ? 1 : 0);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), s.NpcId);
        offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), s.StationId);
        offset += 4;
        DeterministicSerializer.WriteString(span, ref offset, s.StationName);
        // Written from the coalesced list, so a null Recipes property goes out as a count of zero.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), recipes.Count);
        offset += 4;

        for (int i = 0; i < recipes.Count; i++)
        {
            var r = recipes[i];
            var ingredients = r.Ingredients ?? Array.Empty<CraftingIngredientSnapshot>();

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), r.RecipeId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), r.OutputTemplateId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), r.OutputQuantity);
            offset += 4;
            span[offset++] = (byte)(r.IsRefine ? 1 : 0);
            DeterministicSerializer.WriteString(span, ref offset, r.Name);
            DeterministicSerializer.WriteString(span, ref offset, r.Description);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), ingredients.Count);
            offset += 4;
            for (int j = 0; j < ingredients.Count; j++)
            {
                var ing = ingredients[j];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), ing.ItemTemplateId);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), ing.Quantity);
                offset += 4;
            }
            // The five profession ints close each record after the variable-length ingredient
            // list, which is why the reader can only check for them once the ingredients are
            // consumed.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), r.Profession);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), r.RequiredProfessionLevel);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), r.CurrentProfessionLevel);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), r.CurrentProfessionExperience);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), r.CraftExperienceReward);
            offset += 4;
        }

        return data;
    }

    /// <summary>
    /// Reads fields in write order with a single offset. Each group of fixed-width fields is
    /// preceded by an EnsureRemaining call sized to that group, and the string reads advance the
    /// offset themselves.
    /// </summary>
    public static CraftingStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;

        ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + 4 + 4, "crafting header");
        // Any non-zero byte reads as open, while ToBytes only writes 0 or 1.
        bool isOpen = data[offset++] != 0;
        int npcId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        int stationId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // A null result becomes an empty string, so the decoded snapshot never carries a null
        // station name.
        string stationName = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 4, "crafting recipe count");
        int recipeCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;

        // Tested before the size bound below, because a negative count would pass that comparison
        // and reach the array allocation.
        if (recipeCount < 0)
        {
            throw new InvalidDataException("CraftingState payload has negative recipe count.");
        }

        // Each recipe carries at least its fixed fields: 13 header bytes, the ingredient count and 20 profession bytes.
        if (recipeCount > (data.Length - offset) / (4 + 4 + 4 + 1 + 4 + 20))
        {
            throw new InvalidDataException("CraftingState payload recipe count exceeds remaining data.");
        }

        // The count is bounded before this allocation, so a corrupt count cannot request a huge
        // array. With 100 bytes left the bound is 100 / 37 = 2 recipes.
        var recipes = new CraftingRecipeSnapshot[recipeCount];
        for (int i = 0; i < recipeCount; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, 4 + 4 + 4 + 1, $"crafting recipe[{i}]");
            int recipeId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int outputTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int outputQuantity = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            bool isRefine = data[offset++] != 0;
            string name = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            string description = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"crafting recipe ingredients[{i}]");
            int ingredientCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            if (ingredientCount < 0)
            {
                throw new InvalidDataException($"CraftingState contains negative ingredient count at recipe index {i}.");
            }

            // Loose bound: the remaining bytes must also hold this recipe's 20 profession bytes
            // and any later recipes, so the per-ingredient check below still guards each read.
            // With 20 bytes left, at most 2 ingredients pass here.
            if (ingredientCount > (data.Length - offset) / 8)
            {
                throw new InvalidDataException($"CraftingState ingredient count exceeds remaining data at recipe index {i}.");
            }

            var ingredients = new CraftingIngredientSnapshot[ingredientCount];
            for (int j = 0; j < ingredientCount; j++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, 8, $"crafting ingredient[{i}:{j}]");
                int itemTemplateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int quantity = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                ingredients[j] = new CraftingIngredientSnapshot(itemTemplateId, quantity);
            }

            ProtocolBinaryIO.EnsureRemaining(data, offset, 20, $"crafting profession[{i}]");
            int profession = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int requiredLevel = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int currentLevel = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int currentExperience = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int craftExperienceReward = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;

            // The constructor takes name and description right after the id, unlike the wire
            // order, so the argument order must follow the constructor and not the layout.
            recipes[i] = new CraftingRecipeSnapshot(
                recipeId, name, description, outputTemplateId, outputQuantity,
                isRefine, ingredients, profession, requiredLevel, currentLevel,
                currentExperience, craftExperienceReward);
        }

        // Extra bytes after the last recipe make the payload invalid rather than being ignored.
        if (offset != data.Length)
        {
            throw new InvalidDataException("CraftingState payload has trailing bytes.");
        }

        return new CraftingStateSnapshot(isOpen, npcId, stationId, stationName, recipes);
    }
}
