using System.Text.Json.Nodes;

namespace ReviewLab.Core.Scenarios;

/// <summary>
/// Kind is "fixture" or "local-save-copy"; a save copy carries the SHA-256 of the save.
/// </summary>
public sealed record ScenarioStartingState(string Kind, string Reference, string? Sha256);

public sealed record ScenarioLimits(int DurationSeconds, long DiagnosticBytes);

/// <summary>One game operation with named scalar arguments.</summary>
public sealed record ScenarioStep
{
    public string Operation { get; init; } = "";
    public JsonObject Arguments { get; init; } = new();
}

/// <summary>
/// Compares an observation with Expected; Comparison is "equal", "at-least" or "at-most".
/// </summary>
public sealed record ScenarioCheck
{
    public string Observation { get; init; } = "";
    public string Comparison { get; init; } = "equal";
    public JsonNode? Expected { get; init; }
}
