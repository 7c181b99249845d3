/*
 * Builds System.Text.Json options for reading and writing designer object content. Property names
 * match case-insensitively and are written in camel case, unknown members are rejected, and the
 * three enums must appear as names rather than integers. Vector3 and Quaternion go through custom
 * converters that share ReadCoordinates, which demands an object holding each of x, y, z (and w
 * for rotations) exactly once as a finite number. Writing emits the same lowercase object shape.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.WorldObjects;

/// <summary>
/// Strictly decodes designer content with finite, complete XYZ/WXYZ values and no aliases or
/// untracked members.
/// </summary>
public static class WorldObjectContentJson
{
    /// <summary>
    /// Each call returns a new options instance with its own converter list.
    /// </summary>
    public static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            IncludeFields = true,
            WriteIndented = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };
        // With integer values disallowed, a number such as 2 in place of a shape name fails to
        // parse; the null naming policy writes member names unchanged.
        options.Converters.Add(new JsonStringEnumConverter<ObjectColliderShape>(namingPolicy: null, allowIntegerValues: false));
        options.Converters.Add(new JsonStringEnumConverter<ObjectSlopePolicy>(namingPolicy: null, allowIntegerValues: false));
        options.Converters.Add(new JsonStringEnumConverter<ObjectIntactState>(namingPolicy: null, allowIntegerValues: false));
        options.Converters.Add(new VectorConverter());
        options.Converters.Add(new RotationConverter());
        return options;
    }

    private static float[] ReadCoordinates(ref Utf8JsonReader reader, bool rotation)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Coordinates must be an object.");
        // Each bit of supplied marks one coordinate already read: bit 0 for x, 1 for y, 2 for z
        // and 3 for w.
        var values = new float[rotation ? 4 : 3];
        int supplied = 0;
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException("Expected a coordinate name.");
            int index = reader.GetString() switch
            {
                "x" => 0,
                "y" => 1,
                "z" => 2,
                "w" when rotation => 3,
                _ => -1
            };
            // After x and z, supplied is 0b101, so a second z hits bit 2 and throws; a w inside a
            // vector maps to -1 and throws as unknown.
            if (index < 0 || (supplied & (1 << index)) != 0)
                throw new JsonException("Unknown or duplicate coordinate.");
            // Both the parse and the IsFinite test must pass, so NaN or an infinite value is
            // rejected rather than stored.
            if (!reader.Read() || reader.TokenType != JsonTokenType.Number ||
                !reader.TryGetSingle(out float value) || !float.IsFinite(value))
                throw new JsonException("Coordinates must be finite numbers.");
            values[index] = value;
            supplied |= 1 << index;
        }
        // The loop can also stop because input ran out, so the end token is rechecked; a complete
        // mask is 0b111 = 7 for vectors and 0b1111 = 15 for rotations.
        if (reader.TokenType != JsonTokenType.EndObject || supplied != (1 << values.Length) - 1)
            throw new JsonException("Missing coordinate.");
        return values;
    }

    private sealed class VectorConverter : JsonConverter<Vector3>
    {
        public override Vector3 Read(
            ref Utf8JsonReader reader,
            Type type,
            JsonSerializerOptions options)
        {
            // ReadCoordinates leaves the reader on the closing brace, which is where a converter's
            // Read must end.
            var values = ReadCoordinates(ref reader, rotation: false);
            return new Vector3(values[0], values[1], values[2]);
        }

        public override void Write(
            Utf8JsonWriter writer,
            Vector3 value,
            JsonSerializerOptions options)
        {
            // Names are written in lowercase because ReadCoordinates matches them exactly;
            // PropertyNameCaseInsensitive does not reach inside this converter.
            writer.WriteStartObject();
            writer.WriteNumber("x", value.X);
            writer.WriteNumber("y", value.Y);
            writer.WriteNumber("z", value.Z);
            writer.WriteEndObject();
        }
    }

    private sealed class RotationConverter : JsonConverter<Quaternion>
    {
        public override Quaternion Read(
            ref Utf8JsonReader reader,
            Type type,
            JsonSerializerOptions options)
        {
            var values = ReadCoordinates(ref reader, rotation: true);
            return new Quaternion(values[0], values[1], values[2], values[3]);
        }

        public override void Write(
            Utf8JsonWriter writer,
            Quaternion value,
            JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteNumber("x", value.X);
            writer.WriteNumber("y", value.Y);
            writer.WriteNumber("z", value.Z);
            writer.WriteNumber("w", value.W);
            writer.WriteEndObject();
        }
    }
}
