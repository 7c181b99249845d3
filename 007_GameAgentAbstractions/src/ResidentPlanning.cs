/*
 * Immutable records hold resident planning data: a combat strategy change with its evidence, a
 * goal with its identifiers, attempts and timing limits, an observed position, and a goal's
 * outcome.
 */
namespace GameAgent.Abstractions;

public sealed record CombatStrategyRevision(
    CombatStrategy Previous,
    CombatStrategy Current,
    string EvidenceId,
    DateTimeOffset OccurredUtc);

public sealed record ResidentGoal(
    string Id,
    ResidentActivity Activity,
    string Action,
    string ExpectedResult,
    int NpcId,
    int TargetId,
    int ResultItemId,
    int Baseline,
    int Attempts,
    DateTimeOffset DeadlineUtc,
    DateTimeOffset RetryAfterUtc)
{
    /// <summary>
    /// Set only by initializer, so it stays null unless a caller supplies it.
    /// </summary>
    public long? DeadlineTick { get; init; }

    public long? RetryAfterTick { get; init; }

    /// <summary>
    /// Defaults to 1 when no initializer sets it.
    /// </summary>
    public int ExpectedQuantity { get; init; } = 1;

    public ResidentGoalLocation? LastObservedLocation { get; init; }
}

public sealed record ResidentGoalLocation(
    int ArenaIndex,
    float X,
    float Z);

public sealed record ResidentGoalOutcome(
    string Id,
    ResidentActivity Activity,
    string Outcome,
    DateTimeOffset OccurredUtc)
{
    public long? OccurredTick { get; init; }
}
