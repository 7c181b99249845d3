/*
 * Holds an entity's equipped items in an array indexed by casting an EquipmentSlot value to int,
 * along with the active weapon slot and a mutation tick. It writes them to a byte buffer as three
 * int32 header values followed by each slot's own record. Because this is a struct with an array
 * field, copies of it share the same Slots array.
 */
using System;
using CombatCore.Determinism;
using BrileTec.Shared.UI;

namespace BrileTec.Simulation.Components;

/// <summary>
/// Component for entity equipment.
/// </summary>
public struct EquipmentComponent : IDeterministicSerializable
{
    public ItemInstance[] Slots;
    public EquipmentSlot ActiveWeaponSlot;
    public int LastMutatedTick;

    public static EquipmentComponent Create(int slotCount)
    {
        // A slot count of zero or less is raised to 1, so a created component always has at least
        // one slot.
        slotCount = Math.Max(1, slotCount);
        return new EquipmentComponent
        {
            Slots = new ItemInstance[slotCount],
            ActiveWeaponSlot = EquipmentSlot.Weapon,
            LastMutatedTick = 0
        };
    }

    public ItemInstance GetSlot(EquipmentSlot slot)
    {
        // An out-of-range index or a null array returns the default ItemInstance, whose zero
        // TemplateId makes it read as empty. The result is a copy of the struct, so changes to it
        // only stick through SetSlot.
        var index = (int)slot;
        if (Slots == null || index < 0 || index >= Slots.Length)
        {
            return default(ItemInstance);
        }
        return Slots[index];
    }

    public void SetSlot(EquipmentSlot slot, ItemInstance item)
    {
        // A write to a slot outside the array is dropped without any error.
        var index = (int)slot;
        if (Slots == null || index < 0 || index >= Slots.Length)
        {
            return;
        }
        Slots[index] = item;
    }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        var slotCount = Slots?.Length ?? 0;
        DeterministicSerializer.WriteInt32(buffer, ref offset, slotCount);
        DeterministicSerializer.WriteInt32(buffer, ref offset, (int)ActiveWeaponSlot);
        DeterministicSerializer.WriteInt32(buffer, ref offset, LastMutatedTick);
        if (Slots != null)
        {
            for (var i = 0; i < Slots.Length; i++)
            {
                Slots[i].Serialize(buffer, ref offset);
            }
        }
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        var slotCount = DeterministicSerializer.ReadInt32(buffer, ref offset);
        // A negative stored count becomes zero, and the array is sized from the stored count
        // rather than from any preset slot count.
        slotCount = Math.Max(0, slotCount);
        ActiveWeaponSlot = (EquipmentSlot)DeterministicSerializer.ReadInt32(buffer, ref offset);
        LastMutatedTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Slots = new ItemInstance[slotCount];
        for (var i = 0; i < Slots.Length; i++)
        {
            // Deserializing through the array element updates the stored struct in place rather
            // than a copy.
            Slots[i].Deserialize(buffer, ref offset);
        }
    }

    /// <summary>
    /// For example, five slots give 12 + 5 × 16 = 92 bytes.
    /// </summary>
    public int GetSerializedSize() => 12 + (Slots?.Length ?? 0) * new ItemInstance().GetSerializedSize();
}
