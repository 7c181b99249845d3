namespace GameAgent.Abstractions;

/// <summary>
/// One bounded memory or learning produced by a resident's work. The confidence
/// defaults to full when omitted.
/// </summary>
public sealed record ResidentExperience(
    string Id,
    ExperienceDomain Domain,
    string Summary,
    DateTimeOffset OccurredUtc,
    string Evidence,
    float Confidence = 1.0f)
{
    /// <summary>
    /// Not set by the constructor, so it keeps the enum default unless given in an initializer.
    /// </summary>
    public ExperienceEvidenceKind Kind { get; init; }
    public string? AccountId { get; init; }
    /// <summary>
    /// Null means the memory carries no expiry.
    /// </summary>
    public DateTimeOffset? ExpiresUtc { get; init; }
}

/// <summary>A synthesized durable conclusion with the ids of its evidence.</summary>
public sealed record ResidentConclusion(
    string Summary,
    string[] EvidenceIds,
    DateTimeOffset? ExpiresUtc);

/// <summary>
/// Compact evidence returned from a challenge.
/// </summary>
public sealed record CombatExperience(
    int StartTick,
    int EndTick,
    float DamageTaken,
    int Attacks,
    int Casts,
    int RejectedActions,
    bool Retreated,
    bool Died,
    int StrategyRevision);
