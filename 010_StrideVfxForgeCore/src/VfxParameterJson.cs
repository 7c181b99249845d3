/*
 * Turns a JSON object of parameter overrides into typed values for a given schema, collecting a
 * warning for each value it cannot read instead of failing. ConvertOverrides matches property
 * names to schema definitions, TryConvert reads each value by the definition's type, and the array
 * and color helpers handle the vector and color shapes. The returned dictionary has the shape
 * VfxParameterBinder.Bind accepts as overrides.
 */
using System.Text.Json;

namespace StrideVfxForge.Core;

public static class VfxParameterJson
{
    public static (Dictionary<string, VfxParameterValue> Values, List<string> Warnings) ConvertOverrides(
        IEnumerable<VfxParameterDefinition> schema, JsonElement json)
    {
        var result = new Dictionary<string, VfxParameterValue>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();
        // A missing or null parameters element yields no values and no warning; any other
        // non-object, such as an array or number, yields one warning.
        if (json.ValueKind != JsonValueKind.Object)
        {
            if (json.ValueKind != JsonValueKind.Undefined && json.ValueKind != JsonValueKind.Null)
                warnings.Add("parameters must be a JSON object of name → value.");
            return (result, warnings);
        }
        // Definitions with blank names are dropped first; ToDictionary throws if two remaining
        // names are equal ignoring case.
        var byName = schema.Where(d => !string.IsNullOrWhiteSpace(d.Name))
            .ToDictionary(d => d.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var property in json.EnumerateObject())
        {
            if (!byName.TryGetValue(property.Name, out var definition)) continue; // unknown
            // Values are stored under the schema's spelling of the name, so if the JSON has both
            // "Speed" and "speed" the later one wins.
            if (TryConvert(definition.Type, property.Value, out var value))
                result[definition.Name] = value;
            else
                warnings.Add($"Parameter '{definition.Name}' could not be converted to {definition.Type}.");
        }
        return (result, warnings);
    }

    private static bool TryConvert(VfxParameterType type, JsonElement value, out VfxParameterValue result)
    {
        result = null!;
        switch (type)
        {
            case VfxParameterType.Float:
                if (value.ValueKind == JsonValueKind.Number && value.TryGetSingle(out float f))
                { result = VfxParameterValue.Float(f); return true; }
                break;
            // TryGetInt32 fails for 1.5 or for numbers outside Int32 range, so those become
            // warnings rather than being rounded or truncated.
            case VfxParameterType.Int:
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int n))
                { result = VfxParameterValue.Int(n); return true; }
                break;
            case VfxParameterType.Bool:
                if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                { result = VfxParameterValue.Bool(value.GetBoolean()); return true; }
                break;
            case VfxParameterType.String:
                // Only a JSON string is accepted; a number is not turned into text.
                if (value.ValueKind == JsonValueKind.String)
                { result = VfxParameterValue.String(value.GetString() ?? string.Empty); return true; }
                break;
            case VfxParameterType.Vector2:
                if (TryReadFloats(value, 2, out var v2))
                { result = VfxParameterValue.Vector2(new VfxVec2(v2[0], v2[1])); return true; }
                break;
            case VfxParameterType.Vector3:
                if (TryReadFloats(value, 3, out var v3))
                { result = VfxParameterValue.Vector3(new VfxVec3(v3[0], v3[1], v3[2])); return true; }
                break;
            case VfxParameterType.Color:
                if (TryReadColor(value, out var c))
                { result = VfxParameterValue.Color(c); return true; }
                break;
        }
        return false;
    }

    private static bool TryReadFloats(JsonElement value, int count, out float[] floats)
    {
        // The array is allocated before the checks, so on failure the caller gets zeros, not null.
        // The length must match exactly: [1,2,3] is rejected for a Vector2.
        floats = new float[count];
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != count) return false;
        int i = 0;
        foreach (var element in value.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetSingle(out floats[i])) return false;
            i++;
        }
        return true;
    }

    private static bool TryReadColor(JsonElement value, out VfxColor color)
    {
        color = VfxColor.White;
        // Arrays of three or four numbers are accepted, and the alpha slot starts at 1, so [1,0,0]
        // gives (1,0,0,1).
        if (value.ValueKind == JsonValueKind.Array && value.GetArrayLength() is 3 or 4)
        {
            int count = value.GetArrayLength();
            Span<float> channels = stackalloc float[4] { 0, 0, 0, 1 };
            int i = 0;
            foreach (var element in value.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Number || !element.TryGetSingle(out channels[i]))
                    return false;
                i++;
            }
            color = new VfxColor(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Each missing or non-numeric channel falls back to 1, so {"r":0.5} gives (0.5,1,1,1)
            // and an empty object gives white; this branch always succeeds.
            color = new VfxColor(ReadChannel(value, "r", 1), ReadChannel(value, "g", 1), ReadChannel(value, "b", 1), ReadChannel(value, "a", 1));
            return true;
        }
        return false;
    }

    private static float ReadChannel(JsonElement value, string name, float fallback) =>
        value.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetSingle(out var f) ? f : fallback;
}
