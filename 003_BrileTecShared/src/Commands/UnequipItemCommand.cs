/*
 * Moves an item from an equipment slot back to the inventory, sending the entity id, the source
 * EquipmentSlot as an Int32 and the destination inventory index.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>下行：装备槽 → 背包空格（指定或自动找空格）。</summary>
public struct UnequipItemCommand : IGameCommand
{
    /// <summary>
    /// destinationSlot defaults to -1, so callers who name no slot send the auto-placement value;
    /// every argument is still serialized.
    /// </summary>
    public UnequipItemCommand(int entityId, UI.EquipmentSlot sourceSlot, int destinationSlot = -1)
    {
        EntityId = entityId;
        SourceSlot = sourceSlot;
        DestinationSlot = destinationSlot;
    }

    public int EntityId { get; private set; }
    /// <summary>装备槽枚举值（EquipmentSlot），按 int 序列化。</summary>
    public UI.EquipmentSlot SourceSlot { get; private set; }
    /// <summary>-1 = 自动找第一个空格。</summary>
    public int DestinationSlot { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, (int)SourceSlot);
        DeterministicSerializer.WriteInt32(buffer, ref offset, DestinationSlot);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        SourceSlot = (UI.EquipmentSlot)DeterministicSerializer.ReadInt32(buffer, ref offset);
        DestinationSlot = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Twelve bytes: three Int32 values, the enum included, with -1 encoded like any other int.
    /// </summary>
    public int GetSerializedSize() => 12;
}
