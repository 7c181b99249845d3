/*
 * Records a runtime test run: a run-level summary with its status and step counts, plus one result
 * record per step.
 */
namespace BrileTec.Shared.Testing;

public sealed record RuntimeTestManifest(
    int SchemaVersion,
    string RunId,
    string Scenario,
    DateTime StartedAtUtc,
    DateTime CompletedAtUtc,
    string Status,
    int TotalSteps,
    int SucceededSteps,
    int FailedSteps,
    IReadOnlyList<RuntimeTestStepResult> Steps,
    RuntimeTestRunDefaults Defaults);

/// <summary>
/// Message, Observation and ErrorCode default to null, so a step result needs only its id, kind,
/// status and times.
/// </summary>
public sealed record RuntimeTestStepResult(
    string StepId,
    string Kind,
    string Status,
    DateTime StartedAtUtc,
    DateTime CompletedAtUtc,
    string? Message = null,
    RuntimeObservationMetadata? Observation = null,
    string? ErrorCode = null);
