using System;

namespace BrileTec.Shared.WorldEnvironment;

/// <summary>A parsed <c>-weather</c> command; <see cref="Weather"/> is meaningful only for
/// <see cref="WeatherChatAction.Set"/>.</summary>
public readonly record struct WeatherChatRequest(WeatherChatAction Action, WeatherKind Weather);

/// <summary>
/// The typed <c>-weather</c> chat command. A message carrying agent metadata or a
/// non-text kind is not treated as a weather command.
/// </summary>
public static class WeatherChatCommand
{
    public const string Verb = "-weather";
    public const string UsageText = "Usage: -weather [clear|cloudy|rain|snow|auto]";

    /// <summary>
    /// Parses raw player text into a weather request. Returns <c>false</c> when the
    /// text is not a weather command at all; a bare verb yields
    /// <see cref="WeatherChatAction.Cycle"/>, and an unknown sub-command yields
    /// <see cref="WeatherChatAction.Usage"/> so the caller can reply with
    /// <see cref="UsageText"/>.
    /// </summary>
    public static bool TryParse(string? text, out WeatherChatRequest request)
    {
        request = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        ReadOnlySpan<char> trimmed = text.AsSpan().Trim();
        if (!trimmed.StartsWith(Verb.AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Requiring whitespace or the end of text after the verb keeps words like "-weathers" from
        // parsing as the command.
        ReadOnlySpan<char> rest = trimmed[Verb.Length..];
        if (!rest.IsEmpty && !char.IsWhiteSpace(rest[0]))
        {
            return false;
        }
        rest = rest.Trim();

        // Matching is case-insensitive and exact after trimming, so "rain now" falls to Usage
        // instead of Set.
        request = rest.IsEmpty
            ? new WeatherChatRequest(WeatherChatAction.Cycle, WeatherKind.Clear)
            : rest.Equals("clear".AsSpan(), StringComparison.OrdinalIgnoreCase)
                ? new WeatherChatRequest(WeatherChatAction.Set, WeatherKind.Clear)
                : rest.Equals("cloudy".AsSpan(), StringComparison.OrdinalIgnoreCase)
                    ? new WeatherChatRequest(WeatherChatAction.Set, WeatherKind.Cloudy)
                    : rest.Equals("rain".AsSpan(), StringComparison.OrdinalIgnoreCase)
                        ? new WeatherChatRequest(WeatherChatAction.Set, WeatherKind.Rain)
                        : rest.Equals("snow".AsSpan(), StringComparison.OrdinalIgnoreCase)
                            ? new WeatherChatRequest(WeatherChatAction.Set, WeatherKind.Snow)
                            : rest.Equals("auto".AsSpan(), StringComparison.OrdinalIgnoreCase)
                                ? new WeatherChatRequest(WeatherChatAction.Auto, WeatherKind.Clear)
                                : new WeatherChatRequest(WeatherChatAction.Usage, WeatherKind.Clear);
        return true;
    }

    /// <summary>
    /// Parses the typed command from a received chat line. Lines that carry an agent
    /// key or a non-text message kind are ignored.
    /// </summary>
    public static bool TryParseTypedLine(
        in BrileTec.Shared.Networking.ChatMessagePayload payload,
        out WeatherChatRequest request)
    {
        request = default;
        GameAgent.Abstractions.ConversationMetadata? metadata = payload.Metadata;
        // A null metadata counts as a plain typed line and is parsed.
        if (metadata is not null &&
            (metadata.AgentKey.Length > 0 ||
             metadata.Kind != GameAgent.Abstractions.ConversationMessageKind.Speech))
        {
            return false;
        }

        return TryParse(payload.Message, out request);
    }

    /// <summary>
    /// Snow is never reached by cycling; it and any unknown value restart at Clear.
    /// </summary>
    public static WeatherKind Next(WeatherKind current) => current switch
    {
        WeatherKind.Clear => WeatherKind.Cloudy,
        WeatherKind.Cloudy => WeatherKind.Rain,
        _ => WeatherKind.Clear,
    };

    /// <summary>
    /// Unknown enum values display as "clear", matching the fallback in Next.
    /// </summary>
    public static string DisplayName(WeatherKind weather) => weather switch
    {
        WeatherKind.Cloudy => "cloudy",
        WeatherKind.Rain => "rain",
        WeatherKind.Snow => "snow",
        _ => "clear",
    };
}
