/*
 * Decides whether a scenario condition tree holds for one player. Evaluate walks the tree
 * recursively: fact leaves read a number from the player through TryGetFact and test it with
 * Compare, while all, any and not nodes combine their children with short-circuiting. Facts are
 * strings, either fixed names or prefixed forms that carry a flag name, a quest id, or a quest id
 * and an objective index. An unknown condition type or unreadable fact evaluates to false, and a
 * null condition evaluates to true. The wave system is optional; without it waveNumber reads as 0.
 */
using System;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Spawning;

namespace BrileTec.Simulation.Scenario;

public sealed class ScenarioConditionEvaluator
{
    /// <summary>
    /// Tolerance used only by Eq and Ne, so for example 2.99995 counts as equal to 3.
    /// </summary>
    private const double Epsilon = 0.0001;
    private readonly SimulationContext _context;
    private readonly WaveSystem _waveSystem;

    public ScenarioConditionEvaluator(SimulationContext context, WaveSystem waveSystem = null)
    {
        _context = context;
        _waveSystem = waveSystem;
    }

    public bool Evaluate(ScenarioCondition condition, PlayerState player)
    {
        // Null counts as satisfied here and in nested positions, so a not node wrapping null is
        // false.
        if (condition is null) return true;
        switch (condition)
        {
            case ScenarioFactCondition fact:
                // A fact that cannot be read fails the condition whatever the operator, so Ne on
                // an unknown fact is also false.
                return TryGetFact(fact.Fact, player, out double value) && Compare(value, fact.Op, fact.Value);
            // An empty all node is true, while an empty any node below is false.
            case ScenarioAllCondition all:
                foreach (ScenarioCondition child in all.Conditions)
                    if (!Evaluate(child,player)) return false;
                return true;
            case ScenarioAnyCondition any:
                foreach (ScenarioCondition child in any.Conditions)
                    if (Evaluate(child,player)) return true;
                return false;
            case ScenarioNotCondition not:
                return !Evaluate(not.Condition,player);
            default:
                return false;
        }
    }

    private bool TryGetFact(string fact, PlayerState player, out double value)
    {
        value = 0;
        switch (fact)
        {
            case "level": value = player.Progression.Level; return true;
            case "gold": value = player.Money; return true;
            // Health as a percentage, for example 45 of 60 gives 75; a maximum of zero gives 0
            // instead of dividing by zero.
            case "hpPct": value = player.Vitals.MaxHealth > 0 ? player.Vitals.Health * 100.0 / player.Vitals.MaxHealth : 0; return true;
            case "arenaIndex": value = player.ArenaIndex; return true;
            case "waveNumber": value = _waveSystem?.GetSnapshotForArena(player.ArenaIndex).WaveNumber ?? 0; return true;
            case "activeQuestCount": value = player.Quests.Active.Count; return true;
        }
        // Reads 1 if the text after the prefix is in the player's flag set, otherwise 0;
        // "flag:met" checks the flag "met".
        if (fact.StartsWith("flag:", StringComparison.Ordinal))
        {
            value = player.Scenario.Flags.Contains(fact.Substring("flag:".Length)) ? 1 : 0;
            return true;
        }
        // The quest id is parsed with default int parsing; text that does not parse falls through
        // to the later checks and ends as false.
        if (fact.StartsWith("questState:", StringComparison.Ordinal) &&
            int.TryParse(fact.Substring("questState:".Length), out int stateQuest))
        {
            value = ResolveQuestState(player, stateQuest);
            return true;
        }
        if (fact.StartsWith("questObjective:", StringComparison.Ordinal))
        {
            // "questObjective:12:0" splits into three parts; NumberStyles.None rejects signs and
            // whitespace, and the fact is unreadable, not 0, when the quest is unknown, completed,
            // not active or claimable, or the index exceeds either objective list.
            string[] parts = fact.Split(':');
            if (parts.Length != 3 || !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int objectiveQuest) ||
                objectiveQuest <= 0 || !int.TryParse(parts[2], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int objectiveIndex) || objectiveIndex < 0 ||
                !_context.GameData.TryGetQuest(objectiveQuest, out var quest) ||
                objectiveIndex >= quest.Objectives.Count || player.Quests.Completed.Contains(objectiveQuest) ||
                !player.Quests.Active.TryGetValue(objectiveQuest, out var progress) ||
                (progress.State != Shared.Networking.QuestLifecycleState.Active &&
                 progress.State != Shared.Networking.QuestLifecycleState.Claimable) ||
                objectiveIndex >= progress.ObjectiveProgress.Length)
                return false;
            value = progress.ObjectiveProgress[objectiveIndex];
            return true;
        }
        return false;
    }

    /// <summary>
    /// Maps quest status to 3 completed, 2 claimable, 1 any other active entry and 0 unknown;
    /// completion is checked first so it wins over an active entry.
    /// </summary>
    private static int ResolveQuestState(PlayerState player, int questId)
    {
        if (player.Quests.Completed.Contains(questId)) return 3;
        if (player.Quests.Active.TryGetValue(questId, out var progress))
            return progress.State == Shared.Networking.QuestLifecycleState.Claimable ? 2 : 1;
        return 0;
    }

    private static bool Compare(double left, ScenarioConditionOp op, double right)
    {
        switch (op)
        {
            // Equality uses the tolerance while the ordering operators compare exactly; an unknown
            // operator is false.
            case ScenarioConditionOp.Eq: return Math.Abs(left - right) < Epsilon;
            case ScenarioConditionOp.Ne: return Math.Abs(left - right) >= Epsilon;
            case ScenarioConditionOp.Lt: return left < right;
            case ScenarioConditionOp.Le: return left <= right;
            case ScenarioConditionOp.Gt: return left > right;
            case ScenarioConditionOp.Ge: return left >= right;
            default: return false;
        }
    }
}
