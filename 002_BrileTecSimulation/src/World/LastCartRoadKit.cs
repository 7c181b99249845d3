/*
 * Runs two prologue steps for quest 64. TryCollectQuiver releases the withheld cargo and adds four
 * link-head items, restoring both snapshots and the release flag if the items do not fit. TryClaim
 * checks that the quest and class data look as expected. It then builds a cloned bag with the
 * rewards and the class's single first-skill book, strips all link-heads and ensures the starter
 * loom. Only after that does it commit the bag, complete the quest and set the done flag.
 */
using System.Linq;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.World;

internal static class LastCartRoadKit
{
    internal const int QuestId = 64;
    internal const int LinkHeadsTemplateId = 7311;
    internal const string DoneFlag = "prologue_done";

    internal static bool TryCollectQuiver(SimulationContext context, PlayerState player)
    {
        if (!player.IsAlive || !player.IsSpawned
            || !context.ItemTemplates.TryGet(LinkHeadsTemplateId, out var heads) || heads.Name != "Crown Link-Heads")
        {
            return false;
        }
        var restore = player.InventoryState;
        var equipmentBefore = player.EquipmentState;
        // With no cargo the comparison is null == false, which is false, so the release is skipped
        // rather than treated as a failure.
        if (context.LastCartCargo?.TryRelease(player) == false) return false;
        var updated = Clone(player.InventoryState);
        var inventory = new InventorySystem(context.ItemTemplates);
        // If fewer than 4 are added, the code rolls back to the snapshots taken before the release
        // and clears the release flag so a later call releases again.
        if (inventory.AddBagItem(ref updated, player.PlayerId, LinkHeadsTemplateId, 4, false, context.CurrentTick) != 4)
        {
            player.InventoryState = restore;
            player.EquipmentState = equipmentBefore;
            context.LastCartCargo?.ResetRelease();
            player.ProjectInventoryToUiSlots();
            player.ProjectEquipmentToUiSlots();
            return false;
        }
        player.InventoryState = updated;
        player.ProjectInventoryToUiSlots();
        return true;
    }

    internal static bool TryClaim(SimulationContext context, PlayerState player, ProgressionSystem progression)
    {
        if (!player.IsAlive || !player.IsSpawned
            || !context.GameData.TryGetQuest(QuestId, out var quest)
            || quest.IsRepeatable || quest.Title != "Road Kit"
            || quest.Rewards.Experience != 0 || quest.Rewards.Money != 0
            || !context.GameData.TryGetClass(player.Progression.ClassId, out var cls))
        {
            return false;
        }
        var complete = player.Quests.Completed.Contains(QuestId);
        // If the quest is both completed and flagged, this returns true again. If only one of the
        // two is set, the state counts as broken and returns false.
        if (complete || player.Scenario.Flags.Contains(DoneFlag))
        {
            return complete && player.Scenario.Flags.Contains(DoneFlag);
        }
        var firstSkill = cls.StartingSkills.FirstOrDefault();
        var linkHeadRecipes = context.ItemTemplates.All
            .Where(item => item.SkillBook?.SkillId == firstSkill).ToArray();
        // Exactly one skill-book item must teach the class's first starting skill.
        if (linkHeadRecipes.Length != 1
            || !context.ItemTemplates.TryGet(6070, out var loom))
        {
            return false;
        }

        var inventory = new InventorySystem(context.ItemTemplates);
        var updated = Clone(player.InventoryState);
        foreach (var reward in quest.Rewards.Items)
        {
            // The quest data must not list the loom or any class starting item, and every reward
            // must fit in full; otherwise the claim fails with nothing applied.
            if (reward.ItemTemplateId == loom.TemplateId || cls.StartingItems.Contains(reward.ItemTemplateId)
                || reward.Quantity <= 0
                || inventory.AddBagItem(ref updated, player.PlayerId, reward.ItemTemplateId,
                    reward.Quantity, false, context.CurrentTick) != reward.Quantity)
            {
                return false;
            }
        }
        if (inventory.AddBagItem(ref updated, player.PlayerId, linkHeadRecipes[0].TemplateId, 1,
                false, context.CurrentTick) != 1)
        {
            return false;
        }
        // Removes every link-head stack from the new bag, including those TryCollectQuiver added.
        foreach (ref var slot in updated.Slots.AsSpan())
        {
            if (slot.TemplateId == LinkHeadsTemplateId) slot.Clear();
        }
        var loomResult = progression.EnsureStarterLoom(player, context.CurrentTick);
        // A skipped issue (no class yet) or a missing loom template is a failure here, and the
        // bag changes stay unapplied.
        if (loomResult is ProgressionSystem.StarterLoomOutcome.Skipped
            or ProgressionSystem.StarterLoomOutcome.MissingTemplate)
        {
            return false;
        }
        player.InventoryState = updated;
        player.ProjectInventoryToUiSlots();
        player.Quests.Active.Remove(QuestId);
        player.Quests.Completed.Add(QuestId);
        player.Scenario.Flags.Add(DoneFlag);
        return true;
    }

    /// <summary>
    /// Copies the component with its own slot array (empty when the source has none), so bag edits
    /// stay off the player's array until assigned.
    /// </summary>
    private static InventoryComponent Clone(InventoryComponent source)
    {
        var clone = source;
        clone.Slots = source.Slots is null
            ? Array.Empty<ItemInstance>() : (ItemInstance[])source.Slots.Clone();
        return clone;
    }
}
