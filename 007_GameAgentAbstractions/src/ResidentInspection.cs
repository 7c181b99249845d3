namespace GameAgent.Abstractions;

/// <summary>Bounded read model for the local resident inspector.</summary>
public sealed record ResidentInspection(
    string Key,
    string Handle,
    string Name,
    int ActorId,
    long Generation,
    ResidentActivity Activity,
    DateTimeOffset? RestUntilUtc,
    string Outcome,
    CombatStrategy Strategy,
    IReadOnlyList<CombatExperience> Fights,
    IReadOnlyList<ResidentExperience> Experiences,
    IReadOnlyDictionary<ExperienceDomain, ResidentConclusion> Conclusions,
    int LastActionTick,
    int AppliedSteps,
    string Persistence)
{
    /// <summary>Current world-clock timestamp.</summary>
    public long SimulationTick { get; init; }

    /// <summary>Runtime ticks per simulated second.</summary>
    public int TicksPerSecond { get; init; }

    /// <summary>Scheduled rest wake tick, null if not resting.</summary>
    public long? RestUntilTick { get; init; }

    /// <summary>Provider preference, or null if inheriting the fleet default.</summary>
    public ResidentModelPreference? ModelPreference { get; init; }

    /// <summary>Current short-lived behavioural goal, or null when the resident is free.</summary>
    public ResidentGoal? Goal { get; init; }

    /// <summary>Known colony building site, null if not yet surveyed.</summary>
    public ResidentBuildSite? BuildSite { get; init; }

    /// <summary>Bounded recent goal judgments, newest first.</summary>
    public IReadOnlyList<ResidentGoalOutcome> GoalHistory { get; init; } = [];

    /// <summary>Quest ids currently blocked off after repeated stuck prerequisites.</summary>
    public IReadOnlyList<int> BlockedQuestIds { get; init; } = [];
}
