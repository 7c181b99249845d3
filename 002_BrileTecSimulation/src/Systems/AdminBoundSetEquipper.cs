using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Auto-equips every equipment slot that 1) is empty and 2) has at least one
/// admin-bound candidate in the player's inventory. When several admin-bound
/// items could fill the same slot, the one with the highest sum of declared
/// stat values wins (ties broken by higher BaseValue, then by the lower
/// TemplateId for determinism). Non-admin items are ignored. Already-filled
/// slots are never disturbed.
/// </summary>
public static class AdminBoundSetEquipper
{
    /// <summary>
    /// Names an admin-bound candidate whose equip attempt failed. Reason is never blank.
    /// </summary>
    public readonly record struct AutoEquipSkip(int TemplateId, string Reason);

    // Order intentionally favours armour spread out from the central body
    // (chest, legs) before extremities, then accessories last — gives the
    // visible “set” more consistently than walking MainHand first would.
    private static readonly EquipmentSlot[] SlotOrder =
    {
        EquipmentSlot.Armor,
        EquipmentSlot.Boots,
        EquipmentSlot.Helmet,
        EquipmentSlot.Cosmetic,
        EquipmentSlot.Necklace,
        EquipmentSlot.Weapon,
        EquipmentSlot.Offhand,
        EquipmentSlot.Accessory
    };

    /// <summary>
    /// Returns only failed attempts; successful equips are not listed, and null arguments give an
    /// empty list. Slots are filled in SlotOrder, so an earlier slot takes the best item before
    /// later slots are considered.
    /// </summary>
    public static IReadOnlyList<AutoEquipSkip> EquipBest(
        PlayerState player,
        EquipmentSystem equipment,
        IItemTemplateProvider catalog,
        int currentTick)
    {
        if (player == null || equipment == null || catalog == null)
            return Array.Empty<AutoEquipSkip>();

        var skips = new List<AutoEquipSkip>();
        foreach (var slot in SlotOrder)
        {
            if (!player.EquipmentState.GetSlot(slot).IsEmpty)
                continue;

            // Re-read for each slot because an earlier TryEquip may have changed the inventory. A
            // null slot array ends the whole pass, not just this slot.
            var inventory = player.InventoryState;
            if (inventory.Slots == null)
                break;

            int candidateIndex = -1;
            ItemTemplate candidate = null;
            for (int i = 0; i < inventory.Slots.Length; i++)
            {
                var instance = inventory.Slots[i];
                if (instance.IsEmpty)
                    continue;
                if (!catalog.TryGet(instance.TemplateId, out var template))
                    continue;
                if (!template.AdminBound)
                    continue;
                if (!template.IsEquippable)
                    continue;
                if (!template.CanEquip(slot))
                    continue;
                // Stacks of more than one are never auto-equipped.
                if (template.Stackable && instance.Quantity > 1)
                    continue;

                // The comparison is strictly greater, so among equally ranked items, including
                // copies of one template, the lowest inventory index wins.
                if (candidate == null || CompareCandidates(template, candidate) > 0)
                {
                    candidate = template;
                    candidateIndex = i;
                }
            }

            if (candidate != null && candidateIndex >= 0)
            {
                bool ok = equipment.TryEquip(player, candidateIndex, slot, currentTick, out var reason);
                // A failed item is not excluded, so it may be tried again for a later slot it can
                // fill.
                if (!ok)
                    skips.Add(new AutoEquipSkip(candidate.TemplateId, string.IsNullOrWhiteSpace(reason) ? "cannot equip" : reason));
            }
        }
        return skips;
    }

    /// <summary>
    /// Positive when a outranks b. For example, stats 3+4=7 beat a single 5. At equal sums,
    /// BaseValue 20 beats 10. At equal sums and values, TemplateId 101 beats 205.
    /// </summary>
    private static int CompareCandidates(ItemTemplate a, ItemTemplate b)
    {
        int score = StatSum(a).CompareTo(StatSum(b));
        if (score != 0)
            return score;
        if (a.BaseValue != b.BaseValue)
            return a.BaseValue.CompareTo(b.BaseValue);
        return b.TemplateId.CompareTo(a.TemplateId);
    }

    /// <summary>
    /// Sums all declared stat values. A template with no stats scores 0.
    /// </summary>
    private static int StatSum(ItemTemplate template)
    {
        int sum = 0;
        foreach (var pair in template.Stats)
            sum += pair.Value;
        return sum;
    }
}
