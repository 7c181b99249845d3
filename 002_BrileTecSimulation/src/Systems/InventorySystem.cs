/*
 * Applies stack-based inventory changes to an InventoryComponent passed by ref. The changes are
 * adding by template into a slot range, removing by template, swapping, splitting and dropping
 * from a slot. Slots 0..19 form the loot range and 20..59 the bag range. Calls without a range use
 * every slot, and ranges are clamped to the real slot count. Add methods first top up matching
 * stacks, then open new stacks in the lowest empty slots. When partial adds are not allowed, a
 * matching capacity probe runs first, so the add either fits completely or changes nothing. The
 * durability-aware variants also require equal durability before merging. Each change that moves
 * at least one item stamps LastMutatedTick with the caller's tick.
 */
using System;
using BrileTec.Simulation.Components;
using BrileTec.Shared.Items;
using BrileTec.Simulation.Logging;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Server-authoritative inventory stack rules.
///
/// Loot eligibility is deliberately a separate capacity domain from the normal backpack. This keeps
/// pickup admission tied to the exact 20 raid slots rather than to the visible character window.
/// </summary>
public class InventorySystem
{
    /// <summary>
    /// Template lookup used for stackability, stack size and durability. It defaults to the shared
    /// database.
    /// </summary>
    private readonly IItemTemplateProvider _itemDb;

    public InventorySystem(IItemTemplateProvider? itemDb = null)
    {
        _itemDb = itemDb ?? ItemTemplateDatabase.Shared;
    }

    public int AddItem(ref InventoryComponent inventory, int ownerEntityId, int templateId, int quantity, bool allowPartial, int currentTick)
    {
        // Slots must exist before their length can be read as the range end.
        EnsureSlots(ref inventory);
        return AddItemToRange(ref inventory, ownerEntityId, templateId, quantity, allowPartial, currentTick, 0, inventory.Slots.Length);
    }

    public int AddItemToRange(ref InventoryComponent inventory, int ownerEntityId, int templateId, int quantity, bool allowPartial, int currentTick, int rangeStart, int rangeEndExclusive)
    {
        // A zero or negative quantity adds nothing and leaves the inventory untouched.
        if (quantity <= 0) return 0;
        if (!_itemDb.TryGet(templateId, out var template))
        {
            SimLogger.Warn($"Unknown item template {templateId}");
            return 0;
        }

        EnsureSlots(ref inventory);
        // The range is clamped to the actual slot count. For example, the bag range 20..60 on a
        // 40-slot inventory becomes 20..40, and a range entirely past the end becomes empty.
        var (start, endExclusive) = ClampRange(in inventory, rangeStart, rangeEndExclusive);
        if (start >= endExclusive) return 0;
        // When partial adds are not allowed, the probe makes the add all-or-nothing, and a failed
        // probe returns 0 with no change.
        if (!allowPartial && !CanFitAll(in inventory, template, templateId, quantity, start, endExclusive))
            return 0;

        // Non-stackable items always occupy one slot each. A non-positive MaxStack on a stackable
        // template is treated as 1.
        int maxStack = template.Stackable ? Math.Max(1, template.MaxStack) : 1;
        int remaining = quantity;
        int added = 0;

        // Fill compatible existing stacks first.
        if (template.Stackable)
        {
            for (int i = start; i < endExclusive && remaining > 0; i++)
            {
                ref var slot = ref inventory.Slots[i];
                // Only non-empty stacks of the same template are topped up. Durability is not
                // compared here, unlike in AddItemInstanceToRange.
                if (slot.TemplateId != templateId || slot.IsEmpty) continue;

                // For example, with MaxStack 20, a slot holding 15 has space for 5. A full or
                // over-full slot is skipped.
                int space = Math.Max(0, maxStack - slot.Quantity);
                if (space <= 0) continue;

                int canAdd = Math.Min(remaining, space);
                slot.Quantity += canAdd;
                // An existing owner is kept, and only ownerless stacks take on the adding entity
                // as owner.
                if (slot.OwnerEntityId <= 0)
                    slot.OwnerEntityId = ownerEntityId;

                remaining -= canAdd;
                added += canAdd;
            }
        }

        // Fill empty slots.
        while (remaining > 0)
        {
            // The search restarts at the range start each time. A slot filled on the previous pass
            // is no longer empty, so the next empty slot is found.
            int emptySlot = FindEmptySlotInRange(in inventory, start, endExclusive);
            // When allowPartial is true, running out of empty slots stops here and the return
            // value falls short of quantity.
            if (emptySlot < 0)
                break;

            // For example, 45 stackable items with MaxStack 20 and no existing stacks become new
            // stacks of 20, 20 and 5.
            int newStack = template.Stackable ? Math.Min(remaining, maxStack) : 1;
            // New stacks start at the template's maximum durability.
            inventory.Slots[emptySlot] = new ItemInstance
            {
                TemplateId = templateId,
                Quantity = newStack,
                Durability = template.MaxDurability,
                OwnerEntityId = ownerEntityId
            };

            remaining -= newStack;
            added += newStack;
        }

        if (added > 0)
            inventory.LastMutatedTick = currentTick;

        return added;
    }

    /// <summary>
    /// The loot range is fixed at slots 0..19, whatever the inventory size.
    /// </summary>
    public int AddLootItem(ref InventoryComponent inventory, int ownerEntityId, int templateId, int quantity, bool allowPartial, int currentTick)
        => AddItemToRange(ref inventory, ownerEntityId, templateId, quantity, allowPartial, currentTick, 0, 20);

    /// <summary>
    /// Durability-aware loot insertion. Creature and owner-custom loot must preserve their authored
    /// starting durability; ordinary item creation continues to use the template maximum.
    /// </summary>
    public int AddLootItemInstance(ref InventoryComponent inventory, int ownerEntityId, int templateId, int quantity, int durability, bool allowPartial, int currentTick)
        => AddItemInstanceToRange(ref inventory, ownerEntityId, templateId, quantity, durability, allowPartial, currentTick, 0, 20);

    /// <summary>
    /// The bag range is slots 20..59. It is clamped, so smaller inventories expose fewer bag slots.
    /// </summary>
    public int AddBagItem(ref InventoryComponent inventory, int ownerEntityId, int templateId, int quantity, bool allowPartial, int currentTick)
        => AddItemToRange(ref inventory, ownerEntityId, templateId, quantity, allowPartial, currentTick, 20, 60);

    /// <summary>Durability-aware bag insertion.</summary>
    public int AddBagItemInstance(ref InventoryComponent inventory, int ownerEntityId, int templateId, int quantity, int durability, bool allowPartial, int currentTick)
        => AddItemInstanceToRange(ref inventory, ownerEntityId, templateId, quantity, durability, allowPartial, currentTick, 20, 60);

    /// <summary>Durability-aware capacity probe. It is a single self-contained stack transaction.</summary>
    public bool CanFitBagItem(in InventoryComponent inventory, int templateId, int quantity, int durability)
    {
        // A zero or negative quantity always fits. An unknown template never fits.
        if (quantity <= 0) return true;
        if (!_itemDb.TryGet(templateId, out var template)) return false;

        // A negative durability means the template maximum. The same rule is used when the item is
        // actually added.
        int effectiveDurability = durability >= 0 ? durability : template.MaxDurability;
        return CanFitAllInstance(in inventory, template, templateId, quantity, effectiveDurability, 20, 60);
    }

    private static void EnsureSlots(ref InventoryComponent inventory)
    {
        if (inventory.Slots == null)
        {
            // A missing slot array is replaced with a fresh component. It takes the stored
            // capacity, or 40 slots when none is set.
            int cap = inventory.Capacity > 0 ? inventory.Capacity : 40;
            inventory = InventoryComponent.Create(cap);
        }
    }

    private static (int Start, int EndExclusive) ClampRange(in InventoryComponent inventory, int rangeStart, int rangeEndExclusive)
    {
        // A null slot array yields an empty range, so every range-based caller treats the
        // inventory as having no room.
        int total = inventory.Slots?.Length ?? 0;
        int start = Math.Clamp(rangeStart, 0, total);
        int end = Math.Clamp(rangeEndExclusive, 0, total);
        return (start, end);
    }

    public bool CanFitAll(in InventoryComponent inventory, int templateId, int quantity)
        => CanFitAllInRange(in inventory, templateId, quantity, 0, inventory.Slots?.Length ?? 0);

    public bool CanFitLoot(in InventoryComponent inventory, int templateId, int quantity)
        => CanFitAllInRange(in inventory, templateId, quantity, 0, 20);

    /// <summary>Durability-aware loot capacity probe; this remains one complete transaction per call.</summary>
    public bool CanFitLootItem(in InventoryComponent inventory, int templateId, int quantity, int durability)
    {
        if (quantity <= 0) return true;
        if (!_itemDb.TryGet(templateId, out var template)) return false;

        int effectiveDurability = durability >= 0 ? durability : template.MaxDurability;
        return CanFitAllInstance(in inventory, template, templateId, quantity, effectiveDurability, 0, 20);
    }

    public bool CanFitBag(in InventoryComponent inventory, int templateId, int quantity)
        => CanFitAllInRange(in inventory, templateId, quantity, 20, 60);

    /// <summary>
    /// An unknown template reports false, while a non-positive quantity reports true before the
    /// lookup.
    /// </summary>
    public bool CanFitAllInRange(in InventoryComponent inventory, int templateId, int quantity, int rangeStart, int rangeEndExclusive)
    {
        if (quantity <= 0) return true;
        if (!_itemDb.TryGet(templateId, out var template))
            return false;
        return CanFitAll(in inventory, template, templateId, quantity, rangeStart, rangeEndExclusive);
    }

    /// <summary>
    /// Returns the lowest empty index in the clamped range, or -1 when there is none or no slot
    /// array.
    /// </summary>
    public static int FindEmptySlotInRange(in InventoryComponent inventory, int start, int endExclusive)
    {
        if (inventory.Slots == null) return -1;
        int begin = Math.Max(0, start);
        int end = Math.Min(inventory.Slots.Length, endExclusive);
        for (int i = begin; i < end; i++)
        {
            if (inventory.Slots[i].IsEmpty) return i;
        }
        return -1;
    }

    /// <summary>
    /// Removes from the lowest-index matching stacks first, across every slot, whatever their
    /// durability. For example, stacks of 3 and 5 with 6 requested leave the first slot cleared and
    /// the second at 2.
    /// </summary>
    public int RemoveItem(ref InventoryComponent inventory, int templateId, int quantity, int currentTick)
    {
        if (quantity <= 0 || inventory.Slots == null) return 0;
        int removed = 0;
        for (int i = 0; i < inventory.Slots.Length && quantity > 0; i++)
        {
            ref var slot = ref inventory.Slots[i];
            if (slot.TemplateId != templateId || slot.IsEmpty) continue;
            int take = Math.Min(quantity, slot.Quantity);
            slot.Quantity -= take;
            quantity -= take;
            removed += take;
            if (slot.Quantity <= 0)
                slot.Clear();
        }
        if (removed > 0)
            inventory.LastMutatedTick = currentTick;

        // Returns the amount actually removed, which is less than requested when the inventory
        // holds fewer.
        return removed;
    }

    public bool SwapSlots(ref InventoryComponent inventory, int sourceSlot, int destSlot, int currentTick)
    {
        if (inventory.Slots == null) return false;
        if (sourceSlot < 0 || sourceSlot >= inventory.Slots.Length) return false;
        if (destSlot < 0 || destSlot >= inventory.Slots.Length) return false;
        // Swapping a slot with itself is rejected and does not stamp the mutation tick.
        if (sourceSlot == destSlot) return false;

        ref var a = ref inventory.Slots[sourceSlot];
        ref var b = ref inventory.Slots[destSlot];
        // The whole ItemInstance values are exchanged, so durability and owner move with the
        // items.
        var temp = a;
        a = b;
        b = temp;

        inventory.LastMutatedTick = currentTick;
        return true;
    }

    public bool SplitStack(ref InventoryComponent inventory, int sourceSlot, int destSlot, int quantity, int currentTick)
    {
        if (inventory.Slots == null) return false;
        if (sourceSlot < 0 || sourceSlot >= inventory.Slots.Length) return false;
        if (destSlot < 0 || destSlot >= inventory.Slots.Length) return false;
        if (sourceSlot == destSlot) return false;

        ref var src = ref inventory.Slots[sourceSlot];
        ref var dst = ref inventory.Slots[destSlot];
        // The split amount must be strictly less than the source quantity, so a split always
        // leaves something behind.
        if (src.IsEmpty || quantity <= 0 || quantity >= src.Quantity) return false;

        if (!_itemDb.TryGet(src.TemplateId, out var template)) return false;
        if (!template.Stackable) return false;

        int maxStack = Math.Max(1, template.MaxStack);
        // Every check comes before any write. A false return therefore always leaves both slots
        // unchanged.
        if (quantity > maxStack) return false;

        // The destination must be empty or hold the same template. Durability is not compared.
        if (!dst.IsEmpty && dst.TemplateId != src.TemplateId) return false;
        if (dst.IsEmpty)
        {
            // A new destination stack copies durability and owner from the source.
            dst = new ItemInstance
            {
                TemplateId = src.TemplateId,
                Quantity = quantity,
                Durability = src.Durability,
                OwnerEntityId = src.OwnerEntityId
            };
        }
        else
        {
            // A merge that would exceed MaxStack is refused outright rather than partly applied.
            if (dst.Quantity + quantity > maxStack) return false;
            dst.Quantity += quantity;
            // As with adds, an existing destination owner is kept.
            if (dst.OwnerEntityId <= 0)
                dst.OwnerEntityId = src.OwnerEntityId;
        }

        src.Quantity -= quantity;
        if (src.Quantity <= 0)
            src.Clear();

        inventory.LastMutatedTick = currentTick;
        return true;
    }

    /// <summary>
    /// Only takes items out of the slot and reports how many were taken. For example, asking for 10
    /// from a slot holding 3 takes 3 and clears the slot.
    /// </summary>
    public int DropFromSlot(ref InventoryComponent inventory, int slotIndex, int quantity, int currentTick)
    {
        if (inventory.Slots == null) return 0;
        if (quantity <= 0) return 0;
        if (slotIndex < 0 || slotIndex >= inventory.Slots.Length) return 0;

        ref var src = ref inventory.Slots[slotIndex];
        if (src.IsEmpty) return 0;

        int take = Math.Min(quantity, src.Quantity);
        src.Quantity -= take;
        if (src.Quantity <= 0)
            src.Clear();

        if (take > 0)
            inventory.LastMutatedTick = currentTick;

        return take;
    }

    /// <summary>
    /// Mirrors AddItemToRange, but new stacks take the given durability and merges need an exact
    /// durability match.
    /// </summary>
    private int AddItemInstanceToRange(ref InventoryComponent inventory, int ownerEntityId, int templateId, int quantity, int durability, bool allowPartial, int currentTick, int rangeStart, int rangeEndExclusive)
    {
        if (quantity <= 0) return 0;
        if (!_itemDb.TryGet(templateId, out var template))
        {
            SimLogger.Warn($"Unknown item template {templateId}");
            return 0;
        }

        // A negative durability falls back to the template maximum.
        int effectiveDurability = durability >= 0 ? durability : template.MaxDurability;
        EnsureSlots(ref inventory);

        var (start, endExclusive) = ClampRange(in inventory, rangeStart, rangeEndExclusive);
        if (start >= endExclusive) return 0;
        if (!allowPartial && !CanFitAllInstance(in inventory, template, templateId, quantity, effectiveDurability, start, endExclusive))
            return 0;

        int maxStack = template.Stackable ? Math.Max(1, template.MaxStack) : 1;
        int remaining = quantity;
        int added = 0;

        if (template.Stackable)
        {
            for (int i = start; i < endExclusive && remaining > 0; i++)
            {
                ref var slot = ref inventory.Slots[i];
                // Stacks with a different durability are never merged, so they stay in separate
                // slots.
                if (slot.IsEmpty || slot.TemplateId != templateId || slot.Durability != effectiveDurability) continue;

                int space = Math.Max(0, maxStack - slot.Quantity);
                if (space <= 0) continue;

                int canAdd = Math.Min(remaining, space);
                slot.Quantity += canAdd;
                // As in AddItemToRange, an existing owner is kept; only ownerless stacks take on
                // the new owner.
                if (slot.OwnerEntityId <= 0)
                    slot.OwnerEntityId = ownerEntityId;
                remaining -= canAdd;
                added += canAdd;
            }
        }

        while (remaining > 0)
        {
            int emptySlot = FindEmptySlotInRange(in inventory, start, endExclusive);
            if (emptySlot < 0) break;

            int newStack = template.Stackable ? Math.Min(remaining, maxStack) : 1;
            inventory.Slots[emptySlot] = new ItemInstance
            {
                TemplateId = templateId,
                Quantity = newStack,
                Durability = effectiveDurability,
                OwnerEntityId = ownerEntityId
            };
            remaining -= newStack;
            added += newStack;
        }

        if (added > 0)
            inventory.LastMutatedTick = currentTick;
        return added;
    }

    /// <summary>
    /// Sums the free room in matching stacks, then checks whether the empty slots times the stack
    /// size cover the rest. For example, 50 items with MaxStack 20 and one matching stack at 15
    /// leave 45, which needs 3 empty slots.
    /// </summary>
    private static bool CanFitAllInstance(in InventoryComponent inventory, ItemTemplate template, int templateId, int quantity, int durability, int rangeStart, int rangeEndExclusive)
    {
        if (quantity <= 0) return true;

        int remaining = quantity;
        int maxStack = template.Stackable ? Math.Max(1, template.MaxStack) : 1;
        // Without a slot array the range is empty and any positive quantity fails.
        int start = inventory.Slots != null ? Math.Max(0, rangeStart) : 0;
        int end = inventory.Slots != null ? Math.Min(inventory.Slots.Length, rangeEndExclusive) : 0;
        if (template.Stackable && inventory.Slots != null)
        {
            for (int i = start; i < end && remaining > 0; i++)
            {
                var slot = inventory.Slots[i];
                if (slot.IsEmpty || slot.TemplateId != templateId || slot.Durability != durability) continue;
                // An over-full stack contributes zero room rather than negative room.
                remaining -= Math.Max(0, maxStack - slot.Quantity);
            }
        }

        if (remaining <= 0) return true;
        int emptySlots = 0;
        if (inventory.Slots != null)
        {
            for (int i = start; i < end; i++)
            {
                if (inventory.Slots[i].IsEmpty)
                    emptySlots++;
            }
        }
        return emptySlots * maxStack >= remaining;
    }

    /// <summary>
    /// The same capacity arithmetic as CanFitAllInstance, except that matching stacks are compared
    /// by template alone.
    /// </summary>
    private static bool CanFitAll(in InventoryComponent inventory, ItemTemplate template, int templateId, int quantity, int rangeStart, int rangeEndExclusive)
    {
        int remaining = quantity;
        int maxStack = template.Stackable ? Math.Max(1, template.MaxStack) : 1;
        int start = inventory.Slots != null ? Math.Max(0, rangeStart) : 0;
        int end = inventory.Slots != null ? Math.Min(inventory.Slots.Length, rangeEndExclusive) : 0;

        if (template.Stackable && inventory.Slots != null)
        {
            for (int i = start; i < end && remaining > 0; i++)
            {
                var slot = inventory.Slots[i];
                if (slot.IsEmpty || slot.TemplateId != templateId) continue;
                remaining -= Math.Max(0, maxStack - slot.Quantity);
            }
        }

        if (remaining <= 0) return true;

        int emptySlots = 0;
        if (inventory.Slots != null)
        {
            for (int i = start; i < end; i++)
            {
                if (inventory.Slots[i].IsEmpty)
                    emptySlots++;
            }
        }
        return emptySlots * maxStack >= remaining;
    }
}
