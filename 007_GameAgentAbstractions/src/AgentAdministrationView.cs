/*
 * Immutable snapshot that pairs spend, reservation and daily-limit figures with health and
 * per-agent memory views.
 */
namespace GameAgent.Abstractions;

public sealed record AgentAdministrationView(
    string Provider,
    string Model,
    decimal SpentUsd,
    decimal ReservedUsd,
    decimal DailyLimitUsd,
    string Health,
    AgentMemoryView[] Agents)
{
    public AgentInferenceHealth? Inference { get; init; }
    /// <summary>
    /// Defaults to an empty array, not null, when left unset.
    /// </summary>
    public AgentWorldCharacter[] Characters { get; init; } = [];
}
