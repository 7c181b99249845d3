/*
 * Declares the records that carry a runtime test run, its per-run timing defaults, typed await
 * conditions and pose trace options. The validation rules for the request and the pose trace live
 * in their partial declarations.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.Testing;

public sealed partial record RuntimePoseTraceOptions(
    int? EntityId = null,
    string? RigId = null,
    float DurationSeconds = 10f);

/// <summary>
/// Defaults applied to a run.
/// All timing fields are milliseconds.
/// </summary>
public sealed record RuntimeTestRunDefaults(
    int StepDelayMs = RuntimeTestConstants.DefaultStepDelayMs,
    int StepTimeoutMs = RuntimeTestConstants.DefaultStepTimeoutMs,
    int ObservationLeaseMs = RuntimeTestConstants.DefaultObservationLeaseMs,
    bool AllowDegradedCapture = false)
{
    /// <summary>
    /// Clamps bad timings rather than rejecting them: a StepDelayMs of -5 becomes 0, a
    /// StepTimeoutMs of 0 becomes 1, and an ObservationLeaseMs of 500 becomes 1000.
    /// AllowDegradedCapture is kept unchanged.
    /// </summary>
    public RuntimeTestRunDefaults Normalize()
        => this with
        {
            StepDelayMs = Math.Max(0, StepDelayMs),
            StepTimeoutMs = Math.Max(1, StepTimeoutMs),
            ObservationLeaseMs = Math.Max(1_000, ObservationLeaseMs),
        };
}

/// <summary>Runtime-only typed condition.</summary>
public sealed record RuntimeTestAwaitCondition(
    string Type,
    int? PlayerId = null,
    int? ArenaIndex = null,
    float? X = null,
    float? Z = null,
    float? Tolerance = null,
    int? Count = null,
    string? QuestStateName = null,
    bool? QuestGiverOpen = null);

/// <summary>Runtime-only typed run.</summary>
public sealed partial record RuntimeTestRunRequest(
    string RunId,
    string Scenario,
    string? OutputRoot,
    RuntimeTestRunDefaults Defaults,
    IReadOnlyList<RuntimeTestStep> Steps,
    RuntimePoseTraceOptions? PoseTrace = null);
