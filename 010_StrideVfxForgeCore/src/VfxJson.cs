using System.Text.Json;
using System.Text.Json.Serialization;

namespace StrideVfxForge.Core;

public static class VfxJson
{
    public static JsonSerializerOptions CreateOptions(bool writeIndented = true, bool strict = false)
    {
        // Web defaults give camelCase names; enums are written as camelCase strings and read back
        // case-insensitively. Strict reading refuses members the type does not have.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = writeIndented,
            PropertyNameCaseInsensitive = true,
            UnmappedMemberHandling = strict ? JsonUnmappedMemberHandling.Disallow : JsonUnmappedMemberHandling.Skip,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
        };
        return options;
    }

    /// <summary>
    /// A fresh options instance is built on every call.
    /// </summary>
    public static string SerializeEffect(VfxEffectSpec effect) => JsonSerializer.Serialize(effect, CreateOptions());

    /// <summary>
    /// Returns null when the JSON is the literal null.
    /// </summary>
    public static VfxEffectSpec? DeserializeEffect(string json) => JsonSerializer.Deserialize<VfxEffectSpec>(json, CreateOptions());
}
