/*
 * Moves an item from an inventory slot into an equipment slot, carrying the entity, the source
 * slot index and the target EquipmentSlot as three Int32 values.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>下行：背包格子 → 装备槽（同槽交换）。coin 上锁时 server 返回 InvalidOperation。</summary>
public struct EquipItemCommand : IGameCommand
{
    public EquipItemCommand(int entityId, int sourceSlot, UI.EquipmentSlot targetSlot)
    {
        EntityId = entityId;
        SourceSlot = sourceSlot;
        TargetSlot = targetSlot;
    }

    public int EntityId { get; private set; }
    public int SourceSlot { get; private set; }
    public UI.EquipmentSlot TargetSlot { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, SourceSlot);
        // The enum goes over the wire as its underlying int, so renumbering EquipmentSlot members
        // changes what a stored or in-flight payload means.
        DeterministicSerializer.WriteInt32(buffer, ref offset, (int)TargetSlot);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        SourceSlot = DeterministicSerializer.ReadInt32(buffer, ref offset);
        // Any Int32 casts to the enum, so an undefined slot value is accepted here unchanged.
        TargetSlot = (UI.EquipmentSlot)DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    public int GetSerializedSize() => 12;
}
