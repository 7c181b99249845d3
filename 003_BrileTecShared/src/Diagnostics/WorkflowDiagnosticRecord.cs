/*
 * Records carrying workflow check outcomes: a report groups diagnostics with identity values and
 * derives an overall state, and a log event holds one component's check result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileTec.Shared.Diagnostics;

public sealed record WorkflowDiagnostic(
    string Code,
    string State,
    string Summary,
    string Remediation);

public sealed record WorkflowDiagnosticReport(
    int SchemaVersion,
    string CorrelationId,
    DateTimeOffset CheckedUtc,
    string Scope,
    IReadOnlyList<WorkflowDiagnostic> Checks,
    IReadOnlyDictionary<string, string> Identity)
{
    /// <summary>
    /// Any "failed" wins; "passed" needs at least one check, all passed or not-applicable, so an
    /// empty list yields "unknown".
    /// </summary>
    public string State =>
        Checks.Any(c => c.State == "failed") ? "failed" :
        Checks.Count > 0 && Checks.All(c => c.State is "passed" or "not-applicable")
            ? "passed" : "unknown";
}

public sealed record WorkflowLogEvent(
    DateTimeOffset CheckedUtc,
    string CorrelationId,
    string Component,
    string Code,
    string State,
    long DurationMs = 0,
    int? ExitCode = null);
