/*
 * Holds a player's quest state: active quests keyed by id, each with per-objective counters and a
 * lifecycle state, plus a set of completed quest ids.
 */
namespace BrileTec.Simulation.Quests;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BrileTec.Shared.Networking;

/// <summary>Authoritative per-player quest progress state.</summary>
public sealed class QuestProgressComponent
{
    public Dictionary<int, QuestProgressState> Active { get; } = new();
    public HashSet<int> Completed { get; } = new();
}

[SuppressMessage("Style", "IDE1006")]
public sealed class QuestProgressState
{
    public QuestProgressState(int questId, int objectiveCount, QuestLifecycleState state = QuestLifecycleState.Active)
    {
        QuestId = questId;
        // There is one counter per objective, each starting at zero. A negative count makes the
        // array allocation throw.
        ObjectiveProgress = new int[objectiveCount];
        State = state;
    }

    public int QuestId { get; }
    public int[] ObjectiveProgress { get; }
    public QuestLifecycleState State { get; set; }
    public int LastUpdatedTick { get; set; }
}
