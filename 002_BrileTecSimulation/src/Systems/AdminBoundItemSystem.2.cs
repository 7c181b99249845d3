/*
 * Strips admin-bound items from spawned players every tick, and separately equips a player's
 * admin-bound kit from the backpack. For each player, Update reads the inventory and equipment
 * components, clears matching slots and then assigns the component back. When anything was
 * removed, it follows this order: normalize the weapon-swap loadout (only if equipment changed),
 * recalculate stats, then project both inventory and equipment to the UI. EquipBest picks one
 * backpack item per empty equipment slot and passes the actual move to EquipmentSystem.TryEquip.
 */
using System;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Systems;

// Admin-bound items never stay with a player: each simulation tick the backpack and equipment of
// every spawned player are scrubbed of them, so no transfer path can hand one away.
// God mode is the lone, deliberate exception: it scrubs the backpack but keeps the authored kit
// worn, so the operator can wield the tooling without it becoming a transferable item.
public sealed class AdminBoundItemSystem
{
    /// <summary>
    /// Template catalog used to decide which slot contents are admin-bound.
    /// </summary>
    private readonly IItemTemplateProvider _itemDb;
    private readonly EquipmentSystem _equipment;
    private readonly StatsSystem _stats;

    public AdminBoundItemSystem(IItemTemplateProvider itemDb, EquipmentSystem equipment, StatsSystem stats)
    {
        // A null catalog falls back to the shared database instead of throwing, unlike the two
        // systems below.
        _itemDb = itemDb ?? ItemTemplateDatabase.Shared;
        _equipment = equipment ?? throw new ArgumentNullException(nameof(equipment));
        _stats = stats ?? throw new ArgumentNullException(nameof(stats));
    }

    public void Update(SimulationContext context)
    {
        if (context == null)
            return;

        int currentTick = context.CurrentTick;

        foreach (PlayerState player in context.GetAllPlayers())
        {
            if (player == null || !player.IsSpawned)
                continue;

            // God mode is read once per player and gates only the equipment pass; the backpack is
            // scrubbed regardless.
            bool godMode = GodModeBypass.IsActive(player);
            bool inventoryMutated = false;

            InventoryComponent inventory = player.InventoryState;
            if (inventory.Slots != null)
            {
                for (int i = 0; i < inventory.Slots.Length; i++)
                {
                    if (inventory.Slots[i].IsEmpty)
                        continue;

                    // An item whose template id is missing from the catalog is left in place,
                    // since it cannot be judged admin-bound.
                    if (!_itemDb.TryGet(inventory.Slots[i].TemplateId, out ItemTemplate definition))
                        continue;

                    if (!definition.AdminBound)
                        continue;

                    inventory.Slots[i].Clear();
                    inventoryMutated = true;
                }

                // The tick stamp and write-back happen only when a slot was cleared, so untouched
                // players keep their previous LastMutatedTick.
                if (inventoryMutated)
                {
                    inventory.LastMutatedTick = currentTick;
                    player.InventoryState = inventory;
                }
            }

            bool equipmentStripped = false;
            if (!godMode)
            {
                EquipmentComponent equipment = player.EquipmentState;
                if (equipment.Slots != null)
                {
                    for (int i = 0; i < equipment.Slots.Length; i++)
                    {
                        if (equipment.Slots[i].IsEmpty)
                            continue;

                        if (!_itemDb.TryGet(equipment.Slots[i].TemplateId, out ItemTemplate definition))
                            continue;

                        if (!definition.AdminBound)
                            continue;

                        equipment.Slots[i].Clear();
                        equipmentStripped = true;
                    }

                    if (equipmentStripped)
                    {
                        equipment.LastMutatedTick = currentTick;
                        player.EquipmentState = equipment;
                    }
                }
            }

            // Players with nothing removed skip normalization, stat recalculation and UI
            // projection.
            if (!inventoryMutated && !equipmentStripped)
                continue;

            // Stats are recalculated after either kind of removal, and both UI views are
            // refreshed, whichever component changed.
            if (equipmentStripped)
                _equipment.NormalizeWeaponSwapLoadout(player, currentTick);
            _stats.RecalculatePlayerStats(player, currentTick);
            player.ProjectInventoryToUiSlots();
            player.ProjectEquipmentToUiSlots();
        }
    }
}

// Equips the account's admin-bound kit from the backpack. Walks a fixed slot order: for each slot
// still empty, take the matching admin-bound template with the best stat total (ties fall back to
// base value, then the lower template id). Every equip the equipment system rejects is returned
// with its reason.
public static class AdminBoundSetEquipper
{
    public readonly record struct AutoEquipSkip(int TemplateId, string Reason);

    // Fixed slot walk order.
    private static readonly EquipmentSlot[] SlotOrder =
    {
        EquipmentSlot.Weapon,
        EquipmentSlot.Tunic,
        EquipmentSlot.Costume,

        EquipmentSlot.Cloak,
        EquipmentSlot.Face,
        EquipmentSlot.Helm,
        EquipmentSlot.Necklace,
        EquipmentSlot.Belt
    };

    public static System.Collections.Generic.IReadOnlyList<AutoEquipSkip> EquipBest(
        PlayerState player,
        EquipmentSystem equipment,
        IItemTemplateProvider catalog,
        int currentTick)
    {
        if (player == null || equipment == null || catalog == null)
            return Array.Empty<AutoEquipSkip>();

        var skips = new System.Collections.Generic.List<AutoEquipSkip>();
        foreach (EquipmentSlot slot in SlotOrder)
        {
            // An occupied slot is never replaced, even by a better admin-bound item.
            if (!player.EquipmentState.GetSlot(slot).IsEmpty)
                continue;

            // The inventory is read fresh for each equipment slot, so the scan sees whatever
            // earlier TryEquip calls left in it.
            InventoryComponent inventory = player.InventoryState;
            // A null slot array ends the whole walk and returns the skips gathered so far.
            if (inventory.Slots == null)
                break;

            int chosenSlot = -1;
            ItemTemplate chosen = null;
            for (int slotIndex = 0; slotIndex < inventory.Slots.Length; slotIndex++)
            {
                ItemInstance instance = inventory.Slots[slotIndex];
                if (instance.IsEmpty)
                    continue;
                if (!catalog.TryGet(instance.TemplateId, out ItemTemplate template))
                    continue;
                if (!template.AdminBound || !template.IsEquippable || !template.CanEquip(slot))
                    continue;
                // A stack of two or more stackable items is passed over, while a single stackable
                // unit may still be chosen.
                if (instance.Quantity > 1 && template.Stackable)
                    continue;
                // The strict greater-than keeps the earlier backpack slot when two slots hold the
                // same template, because only then does CompareCandidates return 0.
                if (chosen == null || CompareCandidates(template, chosen) > 0)
                {
                    chosen = template;
                    chosenSlot = slotIndex;
                }
            }

            // A slot with no eligible candidate is not reported as a skip.
            if (chosen == null || chosenSlot < 0)
                continue;

            // A failed equip is recorded with the system's reason, or with "cannot equip" when
            // that reason is blank.
            if (!equipment.TryEquip(player, chosenSlot, slot, currentTick, out string reason))
            {
                skips.Add(new AutoEquipSkip(
                    chosen.TemplateId,
                    string.IsNullOrWhiteSpace(reason) ? "cannot equip" : reason));
            }
        }

        return skips;
    }

    /// <summary>
    /// Returns a positive value when a ranks above b. For example, with stat sums of 12 and 12 and
    /// base values of 50 and 40, a wins. With sums and values equal and ids 7 and 9,
    /// b.TemplateId.CompareTo(a.TemplateId) is 9 compared with 7, which is positive, so id 7 wins.
    /// </summary>
    private static int CompareCandidates(ItemTemplate a, ItemTemplate b)
    {
        int aScore = StatSum(a);
        int bScore = StatSum(b);
        if (aScore != bScore)
            return aScore.CompareTo(bScore);
        if (a.BaseValue != b.BaseValue)
            return a.BaseValue.CompareTo(b.BaseValue);
        return b.TemplateId.CompareTo(a.TemplateId);
    }

    /// <summary>
    /// Adds every stat value, so negative stats lower the total, and an empty Stats map scores 0.
    /// </summary>
    private static int StatSum(ItemTemplate template)
    {
        int sum = 0;
        foreach (System.Collections.Generic.KeyValuePair<string, int> pair in template.Stats)
            sum += pair.Value;
        return sum;
    }
}
