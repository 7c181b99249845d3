/*
 * Takes device-capable items away from a player and later hands them back. Withhold clears every
 * inventory and equipment slot whose item can go in the Device slot. TryRelease puts each reserved
 * item back in its recorded slot. With no reservations, it puts a fresh template-6070 item into
 * equipment slot 8, then fills an empty slot 8 from the first bag device. The _released flag makes
 * release run once until Withhold or ResetRelease clears it.
 */
using BrileTec.Shared.Items;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.World;

internal sealed class LastCartLoomCargo
{
    private readonly SimulationContext context;
    /// <summary>
    /// Each entry names the target array (equipment or inventory), the slot index and the item to
    /// put back.
    /// </summary>
    private readonly IReadOnlyList<(bool Equipment, int Slot, ItemInstance Item)> reserved;
    private bool _released;
    public LastCartLoomCargo(SimulationContext context,
        IReadOnlyList<(bool Equipment, int Slot, ItemInstance Item)> reserved)
    {
        this.context = context;
        this.reserved = reserved;
    }

    internal void ResetRelease() => _released = false;

    internal void Withhold(PlayerState player)
    {
        _released = false;
        var inventory = player.InventoryState;
        // Edits go to fresh copies of the slot arrays, which are assigned back to the player only
        // at the end.
        inventory.Slots = (ItemInstance[])inventory.Slots.Clone();
        var equipment = player.EquipmentState;
        equipment.Slots = (ItemInstance[])equipment.Slots.Clone();
        foreach (ref var slot in inventory.Slots.AsSpan())
        {
            if (IsDevice(slot)) slot.Clear();
        }
        foreach (ref var slot in equipment.Slots.AsSpan())
        {
            if (IsDevice(slot)) slot.Clear();
        }

        player.InventoryState = inventory;
        player.EquipmentState = equipment;
        player.ProjectInventoryToUiSlots();
        player.ProjectEquipmentToUiSlots();
    }

    internal bool TryRelease(PlayerState player)
    {
        // If the items were already released, this succeeds without touching the player.
        if (_released) return true;
        var inventory = player.InventoryState;
        inventory.Slots = (ItemInstance[])inventory.Slots.Clone();
        var equipment = player.EquipmentState;
        equipment.Slots = (ItemInstance[])equipment.Slots.Clone();
        if (reserved.Count == 0)
        {
            if (!context.ItemTemplates.TryGet(6070, out var loom))
            {
                return false;
            }
            if (equipment.Slots[8].IsEmpty)
            {
                equipment.Slots[8] = new ItemInstance
                {
                    TemplateId = loom.TemplateId, Quantity = 1,
                    Durability = loom.MaxDurability, OwnerEntityId = player.PlayerId
                };
            }
        }

        foreach (var entry in reserved)
        {
            var target = entry.Equipment ? equipment.Slots : inventory.Slots;
            // The uint cast turns a negative index into a huge one, so one test rejects both ends.
            // A slot holding the same template is overwritten. Failing here returns before
            // anything is assigned back or _released is set.
            if ((uint)entry.Slot >= target.Length
                || (!target[entry.Slot].IsEmpty && target[entry.Slot].TemplateId != entry.Item.TemplateId))
            {
                return false;
            }
            var restored = entry.Item;
            restored.OwnerEntityId = player.PlayerId;
            target[entry.Slot] = restored;
        }
        if (equipment.Slots[8].IsEmpty)
        {
            for (var i = 0; i < inventory.Slots.Length; i++)
            {
                if (IsDevice(inventory.Slots[i]))
                {
                    equipment.Slots[8] = inventory.Slots[i];
                    inventory.Slots[i].Clear();
                    break;
                }
            }
        }
        equipment.LastMutatedTick = context.CurrentTick;
        player.InventoryState = inventory;
        player.EquipmentState = equipment;
        player.ProjectInventoryToUiSlots();
        player.ProjectEquipmentToUiSlots();
        _released = true;
        return true;
    }
    /// <summary>
    /// Empty slots and items whose template is unknown never count as devices.
    /// </summary>
    private bool IsDevice(in ItemInstance item)
        => !item.IsEmpty && context.ItemTemplates.TryGet(item.TemplateId, out var template)
           && template.CanEquip(BrileTec.Shared.UI.EquipmentSlot.Device);
}
