namespace BrileTec.Shared.Testing;

/// <summary>
/// Observation token and guard primitives for headless runtime tests.
/// </summary>
public sealed record RuntimeTestStep(
    string Id,
    string Kind,
    RuntimeTestStepArguments? Args = null,
    RuntimeTestAwaitCondition? Await = null,
    int? DelayAfterMs = null,
    int? TimeoutMs = null,
    bool RequiresFreshObservation = false,
    string? ObservationFrameId = null);

/// <summary>
/// Unique observation token used to guard mutation steps.
/// </summary>
public sealed record RuntimeObservationToken(
    string RunId,
    string FrameId,
    long SceneEpoch,
    int Tick,
    string Fingerprint,
    DateTime ExpiresAtUtc);

/// <summary>
/// Captured observation plus backend provenance.
/// </summary>
public sealed record RuntimeObservationMetadata(
    RuntimeObservationToken Token,
    DateTime CapturedAtUtc,
    bool IsDegraded,
    string CaptureBackend,
    int Width,
    int Height,
    string CapturePath,
    string? DegradedReason = null);

/// <summary>
/// Runtime observation freshness and mutation guard policy.
/// </summary>
public static class RuntimeObservationGuards
{
    /// <summary>
    /// Determines whether an observation is fresh for the expected run.
    /// </summary>
    public static bool IsFresh(
        RuntimeObservationMetadata? observation,
        string runId,
        DateTime nowUtc)
    {
        if (observation == null || string.IsNullOrWhiteSpace(runId))
            return false;

        if (!string.Equals(observation.Token.RunId, runId, StringComparison.Ordinal))
            return false;

        return nowUtc <= observation.Token.ExpiresAtUtc;
    }

    /// <summary>
    /// Validates a mutation-capable step against observation identity and lease state.
    /// </summary>
    public static RuntimeMutationValidationResult ValidateAndConsumeMutation(
        RuntimeObservationMetadata? observation,
        string runId,
        string expectedFrameId,
        DateTime nowUtc,
        ISet<string> consumedLeases)
    {
        if (observation == null)
            return RuntimeMutationValidationResult.Denied("missing_observation", "No runtime observation token is available.");

        if (string.IsNullOrWhiteSpace(runId))
            return RuntimeMutationValidationResult.Denied("missing_run_id", "RunId is required for observation validation.");

        // Run ids are compared ordinally, so case differences count as a mismatch.
        if (!string.Equals(observation.Token.RunId, runId, StringComparison.Ordinal))
        {
            return RuntimeMutationValidationResult.Denied(
                "observation_run_mismatch",
                $"Observation token belongs to run '{observation.Token.RunId}', not '{runId}'.");
        }

        // A null, empty or whitespace expected frame skips the frame check, so any frame of the
        // current run passes.
        if (!string.IsNullOrWhiteSpace(expectedFrameId) &&
            !string.Equals(observation.Token.FrameId, expectedFrameId, StringComparison.Ordinal))
        {
            return RuntimeMutationValidationResult.Denied(
                "observation_frame_mismatch",
                $"Step references frame '{expectedFrameId}' but current observation frame is '{observation.Token.FrameId}'.");
        }

        // Expiry is inclusive: a token is still valid at exactly ExpiresAtUtc, matching IsFresh.
        if (nowUtc > observation.Token.ExpiresAtUtc)
            return RuntimeMutationValidationResult.Denied("stale_observation", "Observation token is expired.");

        // The registry is checked after the identity and expiry checks, so a stale or mismatched
        // token reports that reason even without a registry.
        if (consumedLeases == null)
            return RuntimeMutationValidationResult.Denied("lease_registry_missing", "Observation lease registry is unavailable.");

        // For run "r1" and frame "f7" the key is "r1:f7".
        var leaseKey = BuildLeaseKey(observation.Token.RunId, observation.Token.FrameId);
        // The lease is recorded only after every other check passes, so a denied step never uses
        // up the frame. The key ignores expiry, so a renewed token for the same run and frame
        // stays consumed.
        if (!consumedLeases.Add(leaseKey))
        {
            return RuntimeMutationValidationResult.Denied(
                "observation_already_consumed",
                $"Observation frame '{observation.Token.FrameId}' was already consumed.");
        }

        return RuntimeMutationValidationResult.Allowed(observation.Token);
    }

    /// <summary>
    /// Builds a deterministic key for observation replay protection.
    /// </summary>
    public static string BuildLeaseKey(string runId, string frameId)
        => $"{runId}:{frameId}";

    /// <summary>
    /// Renews the observation token lease window.
    /// </summary>
    public static RuntimeObservationMetadata RenewLease(
        RuntimeObservationMetadata observation,
        DateTime nowUtc,
        int leaseMs)
    {
        if (observation == null)
            throw new ArgumentNullException(nameof(observation));

        // Zero or negative leases are raised to 1 ms; with leaseMs = -5 the token expires at
        // nowUtc plus 1 ms.
        var safeLease = leaseMs < 1 ? 1 : leaseMs;
        // The new expiry counts from nowUtc, not from the old expiry, and can therefore move
        // earlier.
        var token = observation.Token with
        {
            ExpiresAtUtc = nowUtc.AddMilliseconds(safeLease),
        };

        // Returns a new record; the input observation keeps its old token.
        return observation with { Token = token };
    }
}

/// <summary>
/// Validation result for mutation-capable runtime steps.
/// </summary>
public sealed record RuntimeMutationValidationResult(
    bool IsAllowed,
    string? ErrorCode,
    string? Message,
    RuntimeObservationToken? ConsumedToken)
{
    /// <summary>
    /// Creates an allowed result.
    /// </summary>
    public static RuntimeMutationValidationResult Allowed(RuntimeObservationToken token)
        => new(true, null, null, token);

    /// <summary>
    /// Creates a denied result.
    /// </summary>
    public static RuntimeMutationValidationResult Denied(string errorCode, string message)
        => new(false, errorCode, message, null);
}
