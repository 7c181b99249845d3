/*
 * Models a JSON-serializable scenario condition tree where leaves pair a fact name, operator and
 * number, and other records nest child conditions; System.Text.Json reads "kind" to choose the
 * record to create.
 */
using System.Collections.Generic;

using System.Text.Json.Serialization;

namespace BrileTec.Shared.GameData.Scenario;

/// <summary>
/// Base of the condition tree; JSON carries the concrete kind in "kind".
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ScenarioFactCondition), "fact")]
[JsonDerivedType(typeof(ScenarioAllCondition), "all")]
[JsonDerivedType(typeof(ScenarioAnyCondition), "any")]
[JsonDerivedType(typeof(ScenarioNotCondition), "not")]
public abstract record ScenarioCondition;

/// <summary>
/// Leaf of the tree; it only stores data and evaluates nothing.
/// </summary>
public sealed record ScenarioFactCondition(string Fact, ScenarioConditionOp Op, double Value) : ScenarioCondition;

public sealed record ScenarioAllCondition(IReadOnlyList<ScenarioCondition> Conditions) : ScenarioCondition;

public sealed record ScenarioAnyCondition(IReadOnlyList<ScenarioCondition> Conditions) : ScenarioCondition;

/// <summary>
/// Wraps exactly one child, which may be any kind.
/// </summary>
public sealed record ScenarioNotCondition(ScenarioCondition Condition) : ScenarioCondition;
