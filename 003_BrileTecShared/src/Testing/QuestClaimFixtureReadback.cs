/*
 * Checks a quest-state snapshot against the claim fixture's expected outcome. The giver window's
 * open flag must match the caller's flag, exactly one quest entry must belong to the fixture's
 * quest and NPC pair, and that entry's lifecycle state must fit the expected label.
 */
using System;
using System.Linq;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Testing;

public static class QuestClaimFixtureReadback
{
    public static bool Matches(
        QuestStateSnapshot? state,
        string expectedState,
        bool? giverOpen)
    {
        // Only the labels "claimable" and "completed" are accepted; any other label, a null
        // snapshot or an unset giverOpen returns false.
        if (state is null || !giverOpen.HasValue || expectedState is not "claimable" and not "completed")
            return false;

        var giverWindowOpen = state.IsOpen && state.NpcId == QuestClaimFixtureAdmission.NpcId;
        if (giverWindowOpen != giverOpen.Value)
            return false;

        var matches = state.Quests
            .Where(quest => quest.QuestId == QuestClaimFixtureAdmission.QuestId &&
                            quest.NpcId == QuestClaimFixtureAdmission.NpcId)
            .ToArray();
        // Zero entries and duplicate entries for the fixture pair both fail.
        if (matches.Length != 1)
            return false;

        var quest = matches[0];
        if (expectedState == "completed")
            return quest.State == QuestLifecycleState.Completed;

        // A claimable quest must also carry exactly one kill objective for target 29, already at 3
        // of 3.
        return quest.State == QuestLifecycleState.Claimable &&
               quest.Objectives.Count == 1 &&
               quest.Objectives[0].Type == QuestObjectiveType.KillCreature &&
               quest.Objectives[0].TargetId == 29 &&
               quest.Objectives[0].CurrentCount == 3 &&
               quest.Objectives[0].RequiredCount == 3;
    }
}
