using System.Text.Json;
using System.Text.Json.Serialization;
using CombatCore.Attacks;

namespace BrileTec.Shared.Items;

/// <summary>
/// Reads WeaponType leniently (any case; numbers; unknown names become None) and writes it by
/// member name, so content keeps working when a weapon name is added or retired.
/// </summary>
public sealed class WeaponTypeJsonConverter : JsonConverter<WeaponType>
{
    public override WeaponType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var number))
            return (WeaponType)number;
        if (reader.TokenType == JsonTokenType.String &&
            Enum.TryParse(reader.GetString(), ignoreCase: true, out WeaponType parsed))
            return parsed;
        return WeaponType.None;
    }

    public override void Write(Utf8JsonWriter writer, WeaponType value, JsonSerializerOptions options)
    {
        if (Enum.IsDefined(value))
            writer.WriteStringValue(value.ToString());
        else
            writer.WriteNumberValue(Convert.ToInt64(value));
    }
}
