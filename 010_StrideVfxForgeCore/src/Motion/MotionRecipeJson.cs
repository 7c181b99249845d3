/*
 * Converts motion recipes to and from JSON with one cached option set, calling the recipe's
 * Validate before writing and after reading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StrideVfxForge.Core.Motion;

public static class MotionRecipeJson
{
    private static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // Web defaults give camelCase, case-insensitive property names. The converter writes enums
        // as camelCase strings and also accepts integer values.
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            IncludeFields = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
        };
    }

    public static string Serialize(MotionRecipe recipe)
    {
        // Validating before writing means an invalid recipe throws instead of producing JSON.
        recipe.Validate();
        return JsonSerializer.Serialize(recipe, Options);
    }

    public static MotionRecipe Deserialize(string json)
    {
        // A JSON literal null deserializes to null, so it is turned into a JsonException.
        var recipe = JsonSerializer.Deserialize<MotionRecipe>(json, Options)
            ?? throw new JsonException("Motion recipe is null.");
        recipe.Validate();
        return recipe;
    }
}
