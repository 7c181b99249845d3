/*
 * Agent pack data: an archetype names a role pack, a utility tuning and a prompt pack by id, a
 * tuning nests the strategy timing limits, and a role pack holds memorized strategies made of a
 * trigger condition and steps. Every member is init-only, and string and collection members
 * default to empty rather than null. The records only hold values; no code here resolves an id or
 * checks a range.
 */
namespace GameAgent.Abstractions;

/// <summary>
/// Authored agent profile; the pack ids name rows of the role, tuning and prompt tables.
/// </summary>
public sealed record AgentArchetype
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Description { get; init; } = "";
    public string RolePackId { get; init; } = "";
    public string UtilityTuningId { get; init; } = "";
    public string PromptPackId { get; init; } = "";
}

/// <summary>
/// Holds its own UtilityTuningId beside the archetype's; the two fields are independent.
/// </summary>
public sealed record AgentRolePack
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// Record equality compares this list by reference, so packs with equal goals in separate lists
    /// are unequal.
    /// </summary>
    public List<string> Goals { get; init; } = [];
    public List<string> PreferredActions { get; init; } = [];
    public string UtilityTuningId { get; init; } = "";
    /// <summary>
    /// A with-copy of the pack shares this array with the original.
    /// </summary>
    public MemorizedStrategy[] MemorizedStrategies { get; init; } = [];
}

public sealed record AgentRulePack
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public List<string> Rules { get; init; } = [];
}

public sealed record AgentPromptPack
{
    public string Id { get; init; } = "";
    public string System { get; init; } = "";
    public string Reminder { get; init; } = "";
}

public sealed record AgentSkillPack
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public List<int> SkillTemplateIds { get; init; } = [];
}

public sealed record AgentReminderPack
{
    public string Id { get; init; } = "";
    public List<string> Reminders { get; init; } = [];
}

public sealed record AgentUtilityTuning
{
    public string Id { get; init; } = "";
    public double LowHpRetreatRatio { get; init; }
    public double AttackWeight { get; init; }
    public double HealWeight { get; init; }
    public int PlanTtlSeconds { get; init; }
    /// <summary>
    /// A fresh StrategyTuning by default, with both limits at 0.
    /// </summary>
    public StrategyTuning StrategyExecution { get; init; } = new();
}

public sealed record StrategyTuning
{
    public double MinimumReviewSeconds { get; init; }
    public double MaximumSurgeSeconds { get; init; }
}

/// <summary>
/// A stored strategy: when Trigger holds, Steps run in order, using only RequiredCapabilities.
/// </summary>
public sealed record MemorizedStrategy
{
    public string Id { get; init; } = "";
    public bool Survival { get; init; }
    public int Priority { get; init; }
    public string[] RequiredCapabilities { get; init; } = [];
    /// <summary>
    /// Defaults to Kind NumericAtMost, the zero value, with Fact empty and Value 0.
    /// </summary>
    public StrategyCondition Trigger { get; init; } = new();
    public StrategyStep[] Steps { get; init; } = [];
    public double CooldownSeconds { get; init; }
    public double TimeoutSeconds { get; init; }
}

public enum StrategyConditionKind
{
    NumericAtMost
}

public sealed record StrategyCondition
{
    public StrategyConditionKind Kind { get; init; }
    public string Fact { get; init; } = "";
    public double Value { get; init; }
}

public enum StrategyStepKind
{
    /// <summary>
    /// The only member, so every unset step Kind is Wait.
    /// </summary>
    Wait
}

public sealed record StrategyStep
{
    public StrategyStepKind Kind { get; init; }
    public double MaxWaitSeconds { get; init; }
}
