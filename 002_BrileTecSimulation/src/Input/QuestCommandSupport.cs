/*
 * Maps a quest command failure to a rejection reason: player-not-ready and NPC-context failures
 * both become QuestContextInvalid, and any other failure becomes a claim or accept rejection
 * chosen by isClaim.
 */
using BrileTec.Simulation.Quests;
using BrileTec.Shared.Events;

namespace BrileTec.Simulation.Input;

internal static class QuestCommandSupport
{
    internal static CommandRejectionReason MapQuestFailureToReason(QuestCommandFailure failure, bool isClaim)
    {
        return failure switch
        {
            QuestCommandFailure.PlayerNotReady => CommandRejectionReason.QuestContextInvalid,
            QuestCommandFailure.NpcContextInvalid => CommandRejectionReason.QuestContextInvalid,
            _ => isClaim ? CommandRejectionReason.QuestClaimRejected : CommandRejectionReason.QuestAcceptRejected
        };
    }
}
