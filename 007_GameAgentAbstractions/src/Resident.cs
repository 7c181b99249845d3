using System;
using System.Collections.Generic;

namespace GameAgent.Abstractions;

/// <summary>
/// Authoritative build site captured from an established game character.
/// </summary>
public sealed record ResidentBuildSite(int ArenaIndex, float X, float Z, float CellSize, int TemplateId);

/// <summary>
/// Durable travel plan constrained by the same game-reported arena metadata as a build site.
/// </summary>
public sealed record ResidentTravelPlan(float X, float Z, int ArenaIndex, string Purpose, long DeadlineTick);

/// <summary>
/// Persisted snapshot of one resident; its collection properties start empty rather than null, so a
/// freshly created state can be appended to without checks.
/// </summary>
public sealed class ResidentState
{
    /// <summary>
    /// Version starts at 1 and Generation at 0 for a newly created state.
    /// </summary>
    public int Version { get; set; } = 1;
    public long Generation { get; set; } = 0;
    public bool CharacterEstablished { get; set; }
    public ResidentGoal Goal { get; set; }

    public ResidentModelPreference ModelPreference { get; set; }

    /// <summary>
    /// Structured outcome memory for strategy choice.
    /// </summary>
    public List<ResidentGoalOutcome> GoalHistory { get; set; } = [];

    /// <summary>
    /// Persisted accumulation of accountable resident-driven simulation time.
    /// Residents are durable actors, so their cadence cannot be process-local.
    /// </summary>
    public ResidentSimulationClock Clock { get; set; } = new();

    /// <summary>
    /// Durable pickup acceptances keyed by stable spawn identity and game tick.
    /// </summary>
    public Dictionary<string, long> PickupRetryTicks { get; set; } = [];

    public CombatStrategy Strategy { get; set; } = new();

    /// <summary>
    /// Bounded combat records.
    /// </summary>
    public List<CombatExperience> Fights { get; set; } = [];

    /// <summary>
    /// Normalized lessons with binding degree and source references.
    /// </summary>
    public List<ResidentExperience> Experiences { get; set; } = [];
    public List<CombatStrategyRevision> StrategyHistory { get; set; } = [];

    /// <summary>
    /// Synthesized belief by broad life dimension.
    /// </summary>
    public Dictionary<ExperienceDomain, ResidentConclusion> Conclusions { get; set; } = [];
    /// <summary>
    /// Completed steps keyed by string and mapped to a long value, kept with the state so they
    /// survive a restart.
    /// </summary>
    public Dictionary<string, long> CompletedSteps { get; set; } = [];
    public ResidentBuildSite BuildSite { get; set; }

    /// <summary>
    /// Primary career activity.
    /// </summary>
    public ResidentActivity Activity { get; set; }
    /// <summary>
    /// Rest can be bounded by wall-clock time, by game tick, or by both; each is null when that
    /// bound is unset.
    /// </summary>
    public DateTimeOffset? RestUntilUtc { get; set; }
    public long? RestUntilTick { get; set; }

    /// <summary>
    /// Awake resident-driven time.
    /// </summary>
    public double ActiveSeconds { get; set; }
    public long ActiveTicks { get; set; }
    public long NextRoutineTick { get; set; }

    /// <summary>
    /// Step being pursued.
    /// </summary>
    public string RoutineKind { get; set; }
    /// <summary>
    /// Attempt count for the current routine step.
    /// </summary>
    public int RoutineAttempts { get; set; }
    /// <summary>
    /// Starts as "Not started" until the first outcome is recorded.
    /// </summary>
    public string LastOutcome { get; set; } = "Not started";

    public AgentCommitment LostTargetOrder { get; set; }
    /// <summary>
    /// Null means the order's target is currently in sight; otherwise it holds the tick at which
    /// the target was first lost.
    /// </summary>
    public long? OrderTargetLostSinceTick { get; set; }

    /// <summary>
    /// Observed index in the returned route.
    /// </summary>
    public int RouteIndex { get; set; }

    /// <summary>
    /// Pending destination.
    /// </summary>
    public ResidentTravelPlan Travel { get; set; }
}
