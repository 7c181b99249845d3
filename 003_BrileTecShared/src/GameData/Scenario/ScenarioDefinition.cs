using System.Text.Json.Serialization;

namespace BrileTec.Shared.GameData.Scenario;

/// <summary>
/// Side-less spatial role for scenario markers. No settlement, faction, diplomacy,
/// or artistic-workshop vocabulary is valid until a reviewed loader slice imports
/// it. The enum presently carries no settlement coupling at all.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<WorldResidentRole>))]
public enum WorldResidentRole { Gatherer, Steward, Courier, Guard }

/// <summary>
/// JSON carries these as member names, so renaming a member changes the JSON form, while reordering
/// changes only the numeric value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ScenarioTriggerKind>))]
public enum ScenarioTriggerKind : byte
{
    /// <summary>Reachable only by explicit catalog entry; never defaulted.</summary>
    None,
    NpcInteract,
    WaveStarted,
    HealthBelowPct,
    EnterArena,
}

[JsonConverter(typeof(JsonStringEnumConverter<ScenarioConditionOp>))]
public enum ScenarioConditionOp : byte { Eq, Ne, Lt, Le, Gt, Ge }

[JsonConverter(typeof(JsonStringEnumConverter<ScenarioEffectType>))]
public enum ScenarioEffectType : byte
{
    /// <summary>
    /// None is 0, the value of any default-initialized effect type.
    /// </summary>
    None,
    GrantQuest,
    GiveGold,
    GiveItem,
    SetFlag,
    ClearFlag,
    SendMessage,
}

/// <summary>
/// Info is the first member and so the zero value of this enum.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ScenarioDialogOptionKind>))]
public enum ScenarioDialogOptionKind : byte { Info, Accept, Decline, Wait, Leave }
