/*
 * Keeps a fixed number of item slots and supports lookups by template, quantity totals and a
 * first-free-slot search. It serializes as capacity, mutation tick and slot count, followed by
 * each slot's record. Whether a slot is empty is judged only by ItemInstance.IsEmpty, so a slot
 * that has a template id but zero quantity counts as free.
 */
using System;
using CombatCore.Determinism;

namespace BrileTec.Simulation.Components;

/// <summary>
/// Component for entity inventory.
/// Uses a fixed-size array for deterministic performance.
/// </summary>
public struct InventoryComponent : IDeterministicSerializable
{
    public const int DefaultCapacity = 40;

    public ItemInstance[] Slots; // Use array instead of span in struct
    public int Capacity;
    public int LastMutatedTick;

    public static InventoryComponent Create(int capacity = DefaultCapacity)
    {
        // Capacity and the array length start out equal and are at least 1.
        capacity = Math.Max(1, capacity);
        return new InventoryComponent
        {
            Capacity = capacity,
            Slots = new ItemInstance[capacity],
            LastMutatedTick = 0
        };
    }

    public int OccupiedCount
    {
        get
        {
            if (Slots == null) return 0;
            var count = 0;
            for (var i = 0; i < Slots.Length; i++)
            {
                if (!Slots[i].IsEmpty)
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Sums over every matching non-empty slot, so stacks split across slots add up. For example,
    /// slots holding (7, 3), (7, 5) and (7, 0) give 8 for template 7, because the last slot is
    /// empty.
    /// </summary>
    public int GetQuantity(int templateId)
    {
        if (Slots == null) return 0;
        var count = 0;
        for (var i = 0; i < Slots.Length; i++)
        {
            if (Slots[i].TemplateId == templateId && !Slots[i].IsEmpty)
            {
                count += Slots[i].Quantity;
            }
        }
        return count;
    }

    /// <summary>
    /// A requested quantity of zero or less is always met, since the sum is never negative.
    /// </summary>
    public bool HasItem(int templateId, int quantity = 1) => GetQuantity(templateId) >= quantity;

    /// <summary>
    /// Returns the lowest free index, or -1 when every slot is taken or the array is null.
    /// </summary>
    public int FindEmptySlot()
    {
        if (Slots == null) return -1;
        for (var i = 0; i < Slots.Length; i++)
        {
            if (Slots[i].IsEmpty)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns only the first matching slot, not the one holding the largest stack.
    /// </summary>
    public int FindSlotWithItem(int templateId)
    {
        if (Slots == null) return -1;
        for (var i = 0; i < Slots.Length; i++)
        {
            if (Slots[i].TemplateId == templateId && !Slots[i].IsEmpty)
            {
                return i;
            }
        }
        return -1;
    }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, Capacity);
        DeterministicSerializer.WriteInt32(buffer, ref offset, LastMutatedTick);
        var slotCount = Slots?.Length ?? 0;
        DeterministicSerializer.WriteInt32(buffer, ref offset, slotCount);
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
        Capacity = DeterministicSerializer.ReadInt32(buffer, ref offset);
        LastMutatedTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
        var slotCount = DeterministicSerializer.ReadInt32(buffer, ref offset);
        // The stored count is clamped to [0, Capacity], and the array is sized to Capacity. Any
        // trailing slots that are not read stay default, which means empty. With a Capacity of 0
        // or less, both the count and the array length end up 0.
        slotCount = Math.Max(0, Math.Min(slotCount, Capacity));
        Slots = new ItemInstance[Capacity > 0 ? Capacity : slotCount];
        for (var i = 0; i < Slots.Length && i < slotCount; i++)
        {
            Slots[i].Deserialize(buffer, ref offset);
        }
    }

    /// <summary>
    /// With the default 40 slots this is 12 + 40 × 16 = 652 bytes.
    /// </summary>
    public int GetSerializedSize() => 12 + ((Slots?.Length ?? 0) * new ItemInstance().GetSerializedSize());
}
