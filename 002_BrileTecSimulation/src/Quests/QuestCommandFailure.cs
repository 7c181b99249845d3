/*
 * Reasons a quest command can fail. None is zero, so a default value names no failure.
 */
namespace BrileTec.Simulation.Quests
{
    public enum QuestCommandFailure
    {
        None = 0,
        PlayerNotReady = 1,
        NpcContextInvalid = 2,
        QuestNotFound = 3,
        NpcDoesNotOfferQuest = 4,
        AlreadyActive = 5,
        AlreadyCompleted = 6,
        PrerequisitesNotMet = 7,
        LevelTooLow = 8,
        QuestNotActive = 9,
        QuestNotClaimable = 10,
        RewardInventoryFull = 11,
    }
}
