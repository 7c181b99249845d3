using System.Text.Json;

namespace ReviewLab.Core.Scenarios;

public static class ScenarioProtocol
{
    /// <summary>camelCase JSON; string sets read and write through ScenarioStringSetConverter.</summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new ScenarioStringSetConverter() }
    };

    /// <summary>
    /// 1 to 100 ASCII letters, digits, dots, dashes or underscores, starting with a letter or digit.
    /// </summary>
    public static bool IsId(string? value) =>
        value is { Length: > 0 and <= 100 } && char.IsAsciiLetterOrDigit(value[0]) &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_');
}
