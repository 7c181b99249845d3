/*
 * Decides whether a runtime observation token still fits a run and frame, and records its use so a
 * mutation can rely on it once. IsFresh only compares the run and expiry.
 * ValidateAndConsumeMutation checks in a fixed order and returns the first denial reason. It
 * consumes the token only after every check passes, by adding a key to the set the caller passes
 * in. That set is the only state shared between calls, so callers must pass the same set each time
 * for single use to hold. RenewLease returns a new metadata record with a later expiry.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Shared.Testing;

public static class RuntimeObservationGuards
{
    public static bool IsFresh(RuntimeObservationMetadata? observation, string runId, DateTime nowUtc)
    {
        if (observation is null || string.IsNullOrWhiteSpace(runId))
        {
            return false;
        }

        if (!string.Equals(observation.Token.RunId, runId, StringComparison.Ordinal))
        {
            return false;
        }

        // The bound is inclusive, so a token is still fresh at the exact instant it expires.
        return nowUtc <= observation.Token.ExpiresAtUtc;
    }

    public static RuntimeMutationValidationResult ValidateAndConsumeMutation(
        RuntimeObservationMetadata? observation,
        string runId,
        string expectedFrameId,
        DateTime nowUtc,
        ISet<string>? consumedLeases)
    {
        if (observation is null)
        {
            return RuntimeMutationValidationResult.Denied(
                "missing_observation",
                "No runtime observation token is available.");
        }

        if (string.IsNullOrWhiteSpace(runId))
        {
            return RuntimeMutationValidationResult.Denied("missing_run_id", "RunId is required for observation validation.");
        }

        if (!string.Equals(observation.Token.RunId, runId, StringComparison.Ordinal))
        {
            return RuntimeMutationValidationResult.Denied(
                "observation_run_mismatch",
                $"Observation token belongs to run '{observation.Token.RunId}', not '{runId}'.");
        }

        // A null, empty or whitespace expected frame skips the frame check, so any frame in the
        // matching run is accepted.
        if (!string.IsNullOrWhiteSpace(expectedFrameId)
            && !string.Equals(observation.Token.FrameId, expectedFrameId, StringComparison.Ordinal))
        {
            return RuntimeMutationValidationResult.Denied(
                "observation_frame_mismatch",
                $"Step references frame '{expectedFrameId}' but current observation frame is '{observation.Token.FrameId}'.");
        }

        if (nowUtc > observation.Token.ExpiresAtUtc)
        {
            return RuntimeMutationValidationResult.Denied(
                "stale_observation",
                "Observation token is expired.");
        }

        if (consumedLeases is null)
        {
            return RuntimeMutationValidationResult.Denied(
                "lease_registry_missing",
                "Observation lease registry is unavailable.");
        }

        // The token's run id equals runId at this point, so the key reflects the caller's run, for
        // example "r1:f7".
        var leaseKey = BuildLeaseKey(observation.Token.RunId, observation.Token.FrameId);
        // ISet.Add returns false when the key is already present. The key is added only here, so
        // denied calls never use up the lease.
        if (!consumedLeases.Add(leaseKey))
        {
            return RuntimeMutationValidationResult.Denied(
                "observation_already_consumed",
                $"Observation frame '{observation.Token.FrameId}' was already consumed.");
        }

        return RuntimeMutationValidationResult.Allowed(observation.Token);
    }

    public static string BuildLeaseKey(string runId, string frameId)
    {
        return $"{runId}:{frameId}";
    }

    public static RuntimeObservationMetadata RenewLease(RuntimeObservationMetadata observation, DateTime nowUtc, int leaseMs)
    {
        if (observation is null)
        {
            throw new ArgumentNullException(nameof(observation));
        }

        // Non-positive leases are clamped to one millisecond, so 0 or -5 gives nowUtc plus 1 ms,
        // while 500 gives nowUtc plus half a second.
        var normalizedLeaseMs = leaseMs < 1 ? 1 : leaseMs;
        // The with expression copies the records, so the observation passed in keeps its old
        // expiry.
        var renewedToken = observation.Token with
        {
            ExpiresAtUtc = nowUtc.AddMilliseconds(normalizedLeaseMs)
        };
        return observation with { Token = renewedToken };
    }
}
