/*
 * Records that report an issue by code, severity and message, optionally backed by evidence
 * entries naming a capture, metric, value and threshold.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.Procedural;

public sealed record ReviewEvidence(
    string Capture,
    string? Metric = null,
    double? Value = null,
    double? Threshold = null);

public sealed record ReviewIssue(
    string Code,
    IssueSeverity Severity,
    string Message,
    IReadOnlyList<ReviewEvidence>? Evidence = null,
    IReadOnlyList<string>? LocalizedTo = null);
