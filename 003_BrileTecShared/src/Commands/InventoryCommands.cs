/*
 * Defines the inventory and loot commands: add, ground pickup, slot swap, drop, split, use and
 * gold claim. Each struct stores its constructor arguments in private-set properties, writes them
 * with DeterministicSerializer in declaration order, reads them back in the same order, and
 * reports a constant byte size matching those writes. All fields are Int32 except AddItemCommand's
 * trailing bool, so every size is a multiple of four, plus one byte there.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>上行：把 templateId + quantity 直接加进背包；AllowPartial=true 时允许部分成功（满则 drop）。</summary>
public struct AddItemCommand : IGameCommand
{
    /// <summary>
    /// Omitting allowPartial sends false, so partial success is not allowed unless the caller asks
    /// for it.
    /// </summary>
    public AddItemCommand(int entityId, int templateId, int quantity, bool allowPartial = false)
    {
        EntityId = entityId;
        TemplateId = templateId;
        Quantity = quantity;
        AllowPartial = allowPartial;
    }

    public int EntityId { get; private set; }
    public int TemplateId { get; private set; }
    public int Quantity { get; private set; }
    public bool AllowPartial { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TemplateId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Quantity);
        // The bool is written last, after the three Int32 fields, and is the only field in this
        // file narrower than four bytes.
        DeterministicSerializer.WriteBool(buffer, ref offset, AllowPartial);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        TemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Quantity = DeterministicSerializer.ReadInt32(buffer, ref offset);
        // ReadBool comes last to mirror Serialize; reading it earlier would shift Quantity and the
        // flag into each other's bytes.
        AllowPartial = DeterministicSerializer.ReadBool(buffer, ref offset);
    }

    /// <summary>
    /// 13 bytes: three Int32 fields at 4 each plus 1 counted for the bool.
    /// </summary>
    public int GetSerializedSize() => 13;
}

/// <summary>
/// 上行：从地面 ground item 主动拾取（SecondAction contextual prompt 触发）。
/// Server 端架构精神上是 combine："Server removes the physical GroundItem
/// only after fully processing an AddItemCommand that accepted the quantity.
/// On dedup merge, the removal must credit the actually-applied amount."
/// WorldItemEntityId 可选；未广播 local-only ground pile 时 server 会按 x/y/template 反查。
/// </summary>
public struct PickupItemCommand : IGameCommand
{
    /// <summary>
    /// A null worldItemEntityId is stored as 0, so passing null and passing 0 produce identical
    /// bytes and the payload stays four Int32 values.
    /// </summary>
    public PickupItemCommand(int entityId, int templateId, int quantity, int? worldItemEntityId = null)
    {
        EntityId = entityId;
        TemplateId = templateId;
        Quantity = quantity;
        WorldItemEntityId = worldItemEntityId ?? 0;
    }

    public int EntityId { get; private set; }
    public int TemplateId { get; private set; }
    public int Quantity { get; private set; }
    public int WorldItemEntityId { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        // The first three fields share AddItemCommand's order; the fourth is always written, even
        // when it is 0.
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TemplateId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Quantity);
        DeterministicSerializer.WriteInt32(buffer, ref offset, WorldItemEntityId);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        TemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Quantity = DeterministicSerializer.ReadInt32(buffer, ref offset);
        WorldItemEntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Sixteen bytes: four Int32 fields, WorldItemEntityId included even when it is 0.
    /// </summary>
    public int GetSerializedSize() => 16;
}

/// <summary>上行：两个背包格子交换位置。</summary>
public struct SwapInventorySlotsCommand : IGameCommand
{
    /// <summary>
    /// Source and destination are plain slot indices; nothing in this struct checks their range or
    /// whether they are equal.
    /// </summary>
    public SwapInventorySlotsCommand(int entityId, int sourceSlot, int destinationSlot)
    {
        EntityId = entityId;
        SourceSlot = sourceSlot;
        DestinationSlot = destinationSlot;
    }

    public int EntityId { get; private set; }
    public int SourceSlot { get; private set; }
    public int DestinationSlot { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, SourceSlot);
        DeterministicSerializer.WriteInt32(buffer, ref offset, DestinationSlot);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        SourceSlot = DeterministicSerializer.ReadInt32(buffer, ref offset);
        DestinationSlot = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Twelve bytes for three Int32 fields.
    /// </summary>
    public int GetSerializedSize() => 12;
}

/// <summary>上行：丢弃格子上的物品（spawn 地面道具）。</summary>
public struct DropItemCommand : IGameCommand
{
    /// <summary>
    /// The command holds no template id, so the item is identified only by SlotIndex, and Quantity
    /// is sent as given.
    /// </summary>
    public DropItemCommand(int entityId, int slotIndex, int quantity)
    {
        EntityId = entityId;
        SlotIndex = slotIndex;
        Quantity = quantity;
    }

    public int EntityId { get; private set; }
    public int SlotIndex { get; private set; }
    public int Quantity { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, SlotIndex);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Quantity);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        SlotIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Quantity = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Twelve bytes: entity, slot index and quantity.
    /// </summary>
    public int GetSerializedSize() => 12;
}

/// <summary>下行：把一个格子按指定数量拆分到另一个**独立空格**（不允许与现有同 template merge）。</summary>
public struct SplitItemCommand : IGameCommand
{
    /// <summary>
    /// Source, destination and quantity are three ints in a row, so swapping them at a call site
    /// still compiles.
    /// </summary>
    public SplitItemCommand(int entityId, int sourceSlotIndex, int destinationSlotIndex, int quantity)
    {
        EntityId = entityId;
        SourceSlotIndex = sourceSlotIndex;
        DestinationSlotIndex = destinationSlotIndex;
        Quantity = quantity;
    }

    public int EntityId { get; private set; }
    public int SourceSlotIndex { get; private set; }
    public int DestinationSlotIndex { get; private set; }
    public int Quantity { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, SourceSlotIndex);
        DeterministicSerializer.WriteInt32(buffer, ref offset, DestinationSlotIndex);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Quantity);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        // Read order mirrors Serialize; a mismatch would silently swap the source and destination
        // slots rather than fail.
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        SourceSlotIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
        DestinationSlotIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Quantity = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Sixteen bytes: entity, source, destination and quantity as four Int32 values.
    /// </summary>
    public int GetSerializedSize() => 16;
}

/// <summary>上行：双击背包 slot → server 走 PickupContextAction.InventoryItem 分支。</summary>
public struct UseInventoryItemCommand : IGameCommand
{
    /// <summary>
    /// Identifies the item only by entity and slot index, with no template or quantity.
    /// </summary>
    public UseInventoryItemCommand(int entityId, int slotIndex)
    {
        EntityId = entityId;
        SlotIndex = slotIndex;
    }

    public int EntityId { get; private set; }
    public int SlotIndex { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, SlotIndex);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        SlotIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    public int GetSerializedSize() => 8;
}

/// <summary>上行：按 goldDropId 把 GoldDrop picked-visual 落袋（spec §9.3）。</summary>
public struct GoldClaimCommand : IGameCommand
{
    /// <summary>
    /// Claims one gold drop by its id for the given entity; the two ids are read back in write
    /// order.
    /// </summary>
    public GoldClaimCommand(int entityId, int goldDropId)
    {
        EntityId = entityId;
        GoldDropId = goldDropId;
    }

    public int EntityId { get; private set; }
    public int GoldDropId { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, GoldDropId);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        GoldDropId = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Eight bytes: entity id then gold drop id.
    /// </summary>
    public int GetSerializedSize() => 8;
}
