using BrileTec.Shared.GameData;
using BrileTec.Simulation.Input.Commands;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Quests;

/// <summary>Stable failure reasons for quest command execution (debug / future feedback events).</summary>
public enum QuestCommandFailure : int
{
    /// <summary>
    /// Zero means success. The other values count up implicitly, so append new ones at the end.
    /// </summary>
    None = 0,
    PlayerNotReady,
    NpcContextInvalid,
    QuestNotFound,
    NpcDoesNotOfferQuest,
    AlreadyActive,
    AlreadyCompleted,
    PrerequisitesNotMet,
    LevelTooLow,
    QuestNotActive,
    QuestNotClaimable,
    RewardInventoryFull
}
