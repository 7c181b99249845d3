namespace GameAgent.Abstractions;

/// <summary>Immutable provenance for a resident execution boundary.</summary>
public sealed record ResidentDecisionStamp(
    string Key,
    int ActorId,
    long Generation,
    string ControlOwner,
    int SceneEpoch,
    string GoalId,
    DateTimeOffset ValidUntilUtc)
{
    /// <summary>Bounded strategy revision captured in the prompt.</summary>
    public int StrategyRevision { get; init; }

    /// <summary>Optional expiry for the bounded supporting artifacts.</summary>
    public DateTimeOffset? ContextExpiresUtc { get; init; }
}
