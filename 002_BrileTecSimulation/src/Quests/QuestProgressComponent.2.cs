/*
 * Stores quest progress: active quests keyed by quest id, each with lifecycle state, per-objective
 * counters and last-update tick, plus the ids of completed quests.
 */
using BrileTec.Shared.Networking;

namespace BrileTec.Simulation.Quests;

public sealed class QuestProgressComponent
{
    public Dictionary<int, QuestProgressState> Active { get; } = new();

    public HashSet<int> Completed { get; } = new();
}

public sealed class QuestProgressState
{
    public QuestProgressState(int questId, int objectiveCount, QuestLifecycleState state = QuestLifecycleState.NotStarted)
    {
        QuestId = questId;
        // One zero-initialized counter per objective; objectiveCount 3 gives [0, 0, 0].
        ObjectiveProgress = new int[objectiveCount];
        State = state;
    }

    public int QuestId { get; }

    public int[] ObjectiveProgress { get; }

    public QuestLifecycleState State { get; set; }

    public int LastUpdatedTick { get; set; }
}
