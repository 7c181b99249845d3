using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrileTec.Shared.Logging;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Enum-agnostic JSON converter factory that reads string tokens tolerantly: unknown/empty
/// tokens map to the enum's zero/default member (<c>default</c>); unknown tokens also log a one-line
/// warning so an editor author can see which entry was mis-typed.
/// Numeric tokens are converted with <see cref="Enum.ToObject(Type, long)"/>.
/// Defined members are written as their name, undefined values as a number.
/// </summary>
public sealed class ContentEnumJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // One converter instance is made per enum type. CanConvert only accepts enums, so the
        // struct, Enum constraint on the generic type always holds here.
        var converterType = typeof(ForgivingEnumConverter<>).MakeGenericType(typeToConvert);
        return (JsonConverter)Activator.CreateInstance(converterType)!;
    }

    private sealed class ForgivingEnumConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
    {
        public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    var text = reader.GetString();
                    // An empty string returns the zero member silently, with no warning. Only
                    // non-empty unknown text is logged.
                    if (string.IsNullOrEmpty(text))
                    {
                        return default;
                    }

                    // Name matching ignores case, so "fire" and "FIRE" both match. A numeric
                    // string such as "7" also parses, even when 7 is not a defined member.
                    if (Enum.TryParse(text, ignoreCase: true, out TEnum parsed))
                    {
                        return parsed;
                    }

                    GameLogger.Warn(
                        LogCategory.System,
                        $"ContentEnumJsonConverter: unknown {typeof(TEnum).Name} '{text}' in content JSON; " +
                        $"defaulting to {default(TEnum)}. Update this build to recognize the new value.");
                    return default;

                case JsonTokenType.Number:
                    if (reader.TryGetInt64(out var numeric))
                    {
                        // Enum.ToObject does not check that the value is defined. An undefined
                        // number such as 99 is kept and later written back as 99.
                        return (TEnum)Enum.ToObject(typeof(TEnum), numeric);
                    }

                    GameLogger.Warn(
                        LogCategory.System,
                        $"ContentEnumJsonConverter: numeric token could not be parsed as int64 for {typeof(TEnum).Name}; defaulting to {default(TEnum)}.");
                    return default;

                // Null, booleans, arrays and objects all fall back to the zero member.
                default:
                    GameLogger.Warn(
                        LogCategory.System,
                        $"ContentEnumJsonConverter: unexpected JSON token '{reader.TokenType}' for {typeof(TEnum).Name}; defaulting to {default(TEnum)}.");
                    return default;
            }
        }

        public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
        {
            // Defined members write as their name, undefined ones as a number.
            if (Enum.IsDefined(value))
            {
                writer.WriteStringValue(value.ToString());
                return;
            }

            // For a ulong-based enum, a value above long.MaxValue makes Convert.ToInt64 throw
            // OverflowException.
            writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }
    }
}
