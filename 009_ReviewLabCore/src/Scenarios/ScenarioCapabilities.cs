/*
 * Describes what a scenario target supports and checks operation arguments against declared
 * parameters. Validate looks up one argument by name, turns it into a JsonElement and tests its
 * kind, allowed values and inclusive bounds by Type, throwing InvalidDataException on failure. The
 * string-set converter reads a JSON string array into an ordinal HashSet after size and duplicate
 * checks, and writes sets sorted ordinally.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ReviewLab.Core.Scenarios;

public sealed record ScenarioCapabilities(
    string GameId,
    string BuildSha256,
    string ContentSha256,
    IReadOnlySet<string> Capabilities,
    IReadOnlySet<string> Operations,
    IReadOnlySet<string> Observations,
    IReadOnlyDictionary<string, IReadOnlyList<ScenarioParameter>>? Parameters = null);

public sealed record ScenarioParameter(
    string Name,
    string Type,
    bool Required = false,
    double? Minimum = null,
    double? Maximum = null,
    IReadOnlyList<string>? Values = null)
{
    internal void Validate(JsonObject arguments)
    {
        // A missing key, a JSON null, or an object or array value all land here, so an optional
        // parameter given as an object passes unchecked.
        if (arguments[Name] is not JsonValue value)
        {
            if (Required) throw new InvalidDataException("Required operation parameter is missing: " + Name);
            return;
        }
        var element = JsonSerializer.SerializeToElement(value);
        var valid = Type switch
        {
            "boolean" => element.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "string" => element.ValueKind == JsonValueKind.String &&
                        (Values is null || Values.Contains(element.GetString())),
            "integer" => element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var integer) &&
                         (Minimum is null || integer >= Minimum) && (Maximum is null || integer <= Maximum),
            "number" => element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var number) &&
                        double.IsFinite(number) && (Minimum is null || number >= Minimum) &&
                        (Maximum is null || number <= Maximum),
            _ => false
        };
        if (!valid) throw new InvalidDataException("Operation parameter has an invalid type or range: " + Name);
    }
}

internal sealed class ScenarioStringSetConverter : JsonConverter<IReadOnlySet<string>>
{
    public override IReadOnlySet<string> Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var values = JsonSerializer.Deserialize<string[]>(ref reader, options)
                     ?? throw new JsonException("Missing capability set.");
        // Allows at most 256 entries of 1 to 100 characters with no ordinal duplicates, so
        // ["a","A"] passes but ["a","a"] throws.
        if (values.Length > 256 || values.Any(value => value is null || value.Length is < 1 or > 100) ||
            values.Distinct(StringComparer.Ordinal).Count() != values.Length)
            throw new JsonException("Invalid capability set.");
        return new HashSet<string>(values, StringComparer.Ordinal);
    }

    public override void Write(
        Utf8JsonWriter writer, IReadOnlySet<string> value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value.Order(StringComparer.Ordinal).ToArray(), options);
}
