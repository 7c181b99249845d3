/*
 * Decides whether an authored condition tree holds for one player. Evaluate recurses through all,
 * any and not nodes. At the leaves it reads a named fact with TryGetFact and compares it to the
 * authored value with Compare. Unknown node types, unknown facts and unknown operators all yield
 * false. The waveNumber fact needs SetWaveSystem and reads 0 without it.
 */
using System;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Spawning;

namespace BrileTec.Simulation.Scenario;

/// <summary>
/// Evaluates authored scenario conditions against one player's state. Pure: reads only,
/// never mutates — a false condition or an unknown fact simply means the requirement is
/// not met.
/// </summary>
public sealed class ScenarioConditionEvaluator
{
    private readonly SimulationContext _context;
    private WaveSystem? _waveSystem;

    public ScenarioConditionEvaluator(SimulationContext context)
    {
        _context = context;
    }

    public void SetWaveSystem(WaveSystem waveSystem) => _waveSystem = waveSystem;

    /// <summary>Null condition means no conditions — always passes.</summary>
    public bool Evaluate(ScenarioCondition? condition, PlayerState player)
    {
        switch (condition)
        {
            case null:
                return true;
            case ScenarioFactCondition fact:
                return TryGetFact(fact.Fact, player, out double value)
                       && Compare(value, fact.Op, fact.Value);
            case ScenarioAllCondition all:
                // All stops at the first false child and is true when empty; Any stops at the
                // first true child and is false when empty.
                foreach (var child in all.Conditions) if (!Evaluate(child, player)) return false;
                return true;
            case ScenarioAnyCondition any:
                foreach (var child in any.Conditions) if (Evaluate(child, player)) return true;
                return false;
            case ScenarioNotCondition not:
                return !Evaluate(not.Condition, player);
            // An unknown condition type counts as unmet, and under a Not node it becomes true.
            default:
                return false;
        }
    }

    private bool TryGetFact(string fact, PlayerState player, out double value)
    {
        value = 0;
        switch (fact)
        {
            case "level":
                value = player.Progression.Level;
                return true;
            case "gold":
                value = player.Money;
                return true;
            case "hpPct":
                // A MaxHealth of 0 reads as 0 percent rather than dividing by zero; 50 of 80
                // health reads as 62.5.
                value = player.Vitals.MaxHealth > 0 ? player.Vitals.Health * 100.0 / player.Vitals.MaxHealth : 0;
                return true;
            case "arenaIndex":
                value = player.ArenaIndex;
                return true;
            case "waveNumber":
                value = _waveSystem?.GetSnapshotForArena(player.ArenaIndex).WaveNumber ?? 0;
                return true;
            case "activeQuestCount":
                value = player.Quests.Active.Count;
                return true;
        }

        if (fact.StartsWith("flag:", StringComparison.Ordinal))
        {
            // The text after the five-character prefix is the flag name, so "flag:" followed by a
            // name reads 1 when that flag is set and 0 otherwise.
            value = player.Scenario.Flags.Contains(fact[5..]) ? 1 : 0;
            return true;
        }

        // The text after the eleven-character prefix must parse as an int; otherwise the fact is
        // unknown and the condition fails.
        if (fact.StartsWith("questState:", StringComparison.Ordinal)
            && int.TryParse(fact[11..], out int questId))
        {
            value = ResolveQuestState(player, questId);
            return true;
        }

        return false; // unknown fact: fail safe
    }

    private static int ResolveQuestState(PlayerState player, int questId)
    {
        if (player.Quests.Completed.Contains(questId))
            return (int)QuestLifecycleState.Completed;
        // Active quests map only to Ready or Available, and a completed quest is found first even
        // if it is still active.
        if (player.Quests.Active.TryGetValue(questId, out var state))
            return state.State == QuestLifecycleState.Ready
                ? (int)QuestLifecycleState.Ready
                : (int)QuestLifecycleState.Available;
        return (int)QuestLifecycleState.Unavailable;
    }

    private const double Epsilon = 0.0001;

    /// <summary>
    /// Eq and Ne use a tolerance of 0.0001 so that ratios such as hpPct can match whole authored
    /// values; the ordering operators compare exactly.
    /// </summary>
    private static bool Compare(double left, ScenarioConditionOp op, double right) => op switch
    {
        ScenarioConditionOp.Eq => Math.Abs(left - right) < Epsilon,
        ScenarioConditionOp.Ne => Math.Abs(left - right) >= Epsilon,
        ScenarioConditionOp.Lt => left < right,
        ScenarioConditionOp.Le => left <= right,
        ScenarioConditionOp.Gt => left > right,
        ScenarioConditionOp.Ge => left >= right,
        _ => false,
    };
}
