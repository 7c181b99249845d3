/*
 * Two immutable records carry the outcome of one scenario step and of one observation check.
 */
using System.Text.Json.Nodes;

namespace ReviewLab.Core.Scenarios;

public sealed record ScenarioStepOutcome(int Index, string Operation, JsonObject Arguments, bool Applied, string? Error);

public sealed record ScenarioCheckResult(string Observation, bool? Passed, string Actual, string? Reason = null);
