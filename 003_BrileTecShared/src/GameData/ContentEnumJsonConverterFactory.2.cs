/*
 * Lets System.Text.Json read and write any enum type in content JSON without failing on values
 * this build does not know. The factory claims every enum type and builds a
 * `ForgivingEnumConverter` closed over it. On read, a case-insensitive name or an integer becomes
 * the enum value, and anything unreadable becomes the zero value with a warning. On write, a named
 * value goes out as its name and any other value goes out as its number.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrileTec.Shared.Logging;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Generic, open content-schema enum converter. It has no closed allow-list
/// and needs no update when content only adds a value.
/// Deserializing an unrecognized string falls back to the enum's zero value
/// instead of aborting the file.
/// </summary>
public sealed class ContentEnumJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // Builds the generic converter at run time because the enum type is only known then. For
        // example, a `DamageType` argument yields `ForgivingEnumConverter<DamageType>`.
        Type converterType = typeof(ForgivingEnumConverter<>).MakeGenericType(typeToConvert);
        return (JsonConverter)Activator.CreateInstance(converterType)!;
    }

    private sealed class ForgivingEnumConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
    {
        public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    string? text = reader.GetString();
                    if (string.IsNullOrEmpty(text))
                        return default;
                    // `Enum.TryParse` also accepts numeric strings, so the text "3" parses to the
                    // value 3 even if no member is defined for 3.
                    if (Enum.TryParse(text, ignoreCase: true, out TEnum parsed))
                        return parsed;
                    GameLogger.Warn(LogCategory.Content,
                        $"ContentEnumJsonConverter: unknown {typeof(TEnum).Name} '{text}' in content JSON; " +
                        $"defaulting to {default(TEnum)}. Update this build to recognize the new value.");
                    return default;
                case JsonTokenType.Number:
                    // No check is made that the number names a member, so an undefined integer is
                    // kept as it is rather than replaced with the zero value.
                    if (reader.TryGetInt64(out long number))
                        return (TEnum)Enum.ToObject(typeof(TEnum), number);
                    GameLogger.Warn(LogCategory.Content,
                        $"ContentEnumJsonConverter: numeric token could not be parsed as int64 for {typeof(TEnum).Name}; defaulting to {default(TEnum)}.");
                    return default;
                default:
                    GameLogger.Warn(LogCategory.Content,
                        $"ContentEnumJsonConverter: unexpected JSON token '{reader.TokenType}' for {typeof(TEnum).Name}; defaulting to {default(TEnum)}.");
                    return default;
            }
        }

        public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
        {
            // Undefined values, such as those kept by the numeric read path, are written back as
            // numbers, so they survive a read and a write unchanged.
            if (Enum.IsDefined(value))
                writer.WriteStringValue(value.ToString());
            else
                writer.WriteNumberValue(Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
