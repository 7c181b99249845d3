namespace Galtarex.Game;

using Galtarex.Contracts;

/// <summary>
/// A resolved launch request — the values the match room needs.
/// </summary>
public sealed record MatchLaunchPlan
{
    /// <summary>
    /// Host has no initializer, so it stays null unless set. Port likewise defaults to 0.
    /// </summary>
    public string Host { get; init; }

    public int Port { get; init; }

    /// <summary><c>challenger</c> (default) or <c>master</c>.</summary>
    public string Role { get; init; } = "challenger";

    public string Name { get; init; } = string.Empty;
    public string ClassId { get; init; } = string.Empty;
    public string? GolgufusUserId { get; init; }

    public string? IdentityKind { get; init; }

    public ScenarioDefinition? Scenario { get; init; }

    public ulong? Seed { get; init; }

    /// <summary>Default 1000.</summary>
    public long Pot { get; init; } = 1000;

    public MatchLaunchPlan()
    {
    }
}
