/*
 * Record types carrying agent state: a character's arena position and activity, a memory summary,
 * and optional memory details with relationships. They hold data only, and AgentMemoryView reaches
 * AgentMemoryDetails through its nullable Details property.
 */
namespace GameAgent.Abstractions;

public sealed record AgentWorldCharacter(
    string AgentKey,
    int EntityId,
    string Name,
    int ArenaIndex,
    float X,
    float Z,
    string Activity,
    bool Commander = false)
{
    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    public string Reason { get; init; } = "";
}

public sealed record AgentMemoryView(
    string AgentKey,
    long Generation,
    int RetentionDays,
    int LearnedCount,
    int WorkingCount,
    int Queued,
    string Commitment,
    string Durability,
    string LastOutcome = "",
    DateTimeOffset? CommitmentUntil = null,
    bool Processing = false)
{
    /// <summary>
    /// Null unless set. It is init-only, so attach it in an initializer or with-expression.
    /// </summary>
    public AgentMemoryDetails? Details { get; init; }
}

/// <summary>
/// The counts are stored apart from the arrays, so nothing here keeps them equal to the array
/// lengths.
/// </summary>
public sealed record AgentMemoryDetails(
    ResidentExperience[] Experiences,
    ResidentConclusion[] Conclusions,
    AgentRelationshipView[] Relationships,
    int ExperienceCount,
    int ConclusionCount,
    int RelationshipCount);

public sealed record AgentRelationshipView(string AccountId, double Score, DateTimeOffset UpdatedUtc);
