using System.Collections.Generic;

namespace BrileTec.Shared.GameData.Scenario;

public sealed record ScenarioFactCondition(string Fact, ScenarioConditionOp Op, double Value) : ScenarioCondition;

/// <summary>
/// Record equality compares the Conditions list by reference, so equal-looking trees may differ.
/// </summary>
public sealed record ScenarioAllCondition(IReadOnlyList<ScenarioCondition> Conditions) : ScenarioCondition;

public sealed record ScenarioAnyCondition(IReadOnlyList<ScenarioCondition> Conditions) : ScenarioCondition;

public sealed record ScenarioNotCondition(ScenarioCondition Condition) : ScenarioCondition;
