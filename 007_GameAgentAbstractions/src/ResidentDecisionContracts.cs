/*
 * Immutable records describe a resident decision exchange: a brief carries persona, current
 * activity, situation, strategy, allowed activities and evidence; a proposal and its result come
 * back with status, latency and cost; an inspection summarizes counts and status per key.
 */
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public sealed record ResidentDecisionBrief(
    ResidentDecisionStamp Stamp,
    ResidentDecisionKind Kind,
    string Persona,
    ResidentActivity Activity,
    string Situation,
    CombatStrategy Strategy,
    IReadOnlyList<ResidentActivity> AvailableActivities,
    IReadOnlyList<ResidentExperience> Evidence)
{
    /// <summary>
    /// Defaults to 1 unless an initializer sets another value.
    /// </summary>
    public int Version { get; init; } = 1;
    /// <summary>
    /// Null stays distinct from false.
    /// </summary>
    public bool? HumanNearby { get; init; }
}

public sealed record ResidentDecisionProposal(
    ResidentActivity Activity,
    CombatStrategy Strategy,
    string Reason);

public sealed record ResidentModelPreference(
    ResidentActivity Activity,
    string Reason,
    DateTimeOffset UntilUtc);

/// <summary>
/// Latency and cost default to zero when omitted.
/// </summary>
public sealed record ResidentDecisionResult(
    ResidentDecisionProposal Proposal,
    string Status,
    long LatencyMs = 0,
    decimal CostUsd = 0m)
{
    public ResidentDecisionStamp? SourceStamp { get; init; }
}

public sealed record ResidentDecisionInspection(
    string Key,
    bool Running,
    bool Pending,
    string Status,
    long LastLatencyMs,
    int Applied,
    int Rejected)
{
    /// <summary>
    /// Stays "not_called" unless an initializer replaces it.
    /// </summary>
    public string ProviderStatus { get; init; } = "not_called";
}
