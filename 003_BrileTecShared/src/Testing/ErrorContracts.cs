/*
 * Checks runtime test run requests and their optional pose trace settings before a run. The
 * request's Validate gathers every problem as a message rather than stopping at the first one. It
 * folds in the pose trace's first error, which is null when all of the pose trace rules pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BrileTec.Shared.Testing;

public sealed partial record RuntimePoseTraceOptions
{
    public const int MaximumFrames = 4096;
    public const int MaximumBones = 256;
    public const int MaximumBonePoses = 250_000;
    public const int MaximumBytes = 64 * 1024 * 1024;
    public const float MaximumSeconds = 30f;

    public string? Validate()
    {
        // A null EntityId does not match this pattern and passes, so only a supplied value of zero
        // or below is rejected.
        if (EntityId is <= 0)
            return "poseTrace.entityId must be positive.";
        if (RigId is not null and not ("humanoid" or "wolf" or "spider" or "boar"))
            return "poseTrace.rigId must be humanoid, wolf, spider or boar.";
        // IsFinite is checked first because NaN compares false against both bounds and would
        // otherwise pass.
        if (!float.IsFinite(DurationSeconds)
            || DurationSeconds <= 0f
            || DurationSeconds > MaximumSeconds)
            return "poseTrace.durationSeconds must be finite and in (0, 30].";
        return null;
    }
}

public sealed partial record RuntimeTestRunRequest
{
    /// <summary>
    /// A null Defaults falls back to the constructor defaults, and either way Normalize clamps the
    /// timing fields.
    /// </summary>
    public RuntimeTestRunDefaults ResolveDefaults()
        => (Defaults ?? new RuntimeTestRunDefaults()).Normalize();

    [SuppressMessage("Microsoft.Maintainability", "CA1502:Avoid excessive complexity",
        Justification = "The runtime protocol validation is a single reviewed contract boundary.")]
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(RunId))
            errors.Add("RunId is required.");
        if (string.IsNullOrWhiteSpace(Scenario))
            errors.Add("Scenario is required.");
        var traceError = PoseTrace?.Validate();
        if (traceError is not null)
            errors.Add(traceError);
        if (Steps is null || Steps.Count == 0)
            errors.Add("At least one test step is required.");
        if (Steps is not null)
        {
            // Blank IDs are skipped, and IDs that differ only in case count as duplicates; steps
            // "a", "A" and "b" report "a", the key taken from the first one seen.
            var duplicates = Steps
                .Where(static step => !string.IsNullOrWhiteSpace(step.Id))
                .GroupBy(static step => step.Id, StringComparer.OrdinalIgnoreCase)
                .Where(static group => group.Count() > 1)
                .Select(static group => group.Key)
                .ToArray();
            if (duplicates.Length > 0)
                errors.Add("Step IDs must be unique: " + string.Join(", ", duplicates));
        }
        return errors;
    }
}
