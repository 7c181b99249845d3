/*
 * Records one scenario run: its definition and hash, status, creation and finish times, reset
 * count, error, pending operation, check results and step outcomes; unless set, the schema version
 * is 1, status is "prepared" and CreatedUtc is construction time.
 */
namespace ReviewLab.Core.Scenarios;

public sealed record ScenarioRunManifest
{
    public int SchemaVersion { get; init; } = 1;
    public required string RunId { get; init; }
    public required ScenarioDefinition Scenario { get; init; }
    public required string DefinitionSha256 { get; init; }
    public string Status { get; init; } = "prepared";
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedUtc { get; init; }
    public int ResetCount { get; init; }
    public string? Error { get; init; }
    public bool EvidenceTruncated { get; init; }
    public string? PendingOperation { get; init; }
    public IReadOnlyList<ScenarioCheckResult> Results { get; init; } = [];
    public IReadOnlyList<ScenarioStepOutcome> Operations { get; init; } = [];
}
