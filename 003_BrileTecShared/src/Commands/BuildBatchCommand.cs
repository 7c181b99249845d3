/*
 * Carries up to 32 build items requested for a target tick, in a fixed binary form: a 12-byte
 * header of player, tick and count, then 44 bytes per item. Serialize checks only the item count,
 * while Deserialize also rejects bad IDs, templates, flags, coordinates and any batch whose summed
 * PlacementCount exceeds MaxItems.
 */
using System;
using System.Buffers.Binary;
using System.Text.Json.Serialization;
using CombatCore.Determinism;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Commands;

public struct BuildBatchCommand : IGameCommand, IDeterministicSerializable
{
    public const int MaxItems = 32;

    /// <summary>
    /// A single item costs one placement; a line costs each cell of the Manhattan path between its
    /// grid ends, both ends included.
    /// </summary>
    public static int PlacementCount(BuildBatchItem item)
    {
        if (!item.IsLine)
            return 1;
        // Long arithmetic keeps extreme coordinates from overflowing; a line from (2,1) to (5,-1)
        // gives 1 + 3 + 2 = 6.
        long run = 1L + Math.Abs((long)item.EndGridX - item.GridX) + Math.Abs((long)item.EndGridZ - item.GridZ);
        // Longer runs collapse to MaxItems + 1, which is enough to fail the budget check while
        // still fitting in an int.
        return run <= MaxItems ? (int)run : MaxItems + 1;
    }
    public int PlayerId { get; private set; }
    public int TargetTick { get; private set; }
    public BuildBatchItem[] Items { get; private set; }
    public BuildBatchCommand(int playerId, int targetTick, BuildBatchItem[] items)
    {
        PlayerId = playerId;
        TargetTick = targetTick;
        Items = items;
    }

    /// <summary>
    /// Per item this counts an 8-byte request ID plus nine 4-byte values, matching what Serialize
    /// writes.
    /// </summary>
    public int GetSerializedSize() => 12 + Items.Length * 44;
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        int count = Items.Length;
        if (count < 1 || count > MaxItems)
            throw new ArgumentException("Invalid build batch size.");
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TargetTick);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Items.Length);
        foreach (BuildBatchItem item in Items)
        {
            BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), item.RequestId);
            offset += 8;
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.TemplateId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.IsLine ? 1 : 0);
            // Floats travel as raw bit patterns, so X and Z round-trip exactly; a NaN or infinity
            // is only caught when reading.
            DeterministicSerializer.WriteInt32(buffer, ref offset, BitConverter.SingleToInt32Bits(item.X));
            DeterministicSerializer.WriteInt32(buffer, ref offset, BitConverter.SingleToInt32Bits(item.Z));
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.GridX);
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.GridZ);
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.EndGridX);
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.EndGridZ);
            DeterministicSerializer.WriteInt32(buffer, ref offset, item.Rotation);
        }
    }
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        TargetTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
        int count = DeterministicSerializer.ReadInt32(buffer, ref offset);
        // The items must end the buffer exactly: count 2 needs 88 remaining bytes, and one byte
        // more or less is rejected.
        if (count < 1 || count > MaxItems || buffer.Length - offset != count * 44)
            throw new ArgumentException("Invalid build batch payload.");
        Items = new BuildBatchItem[count];
        // Starting at 0 forces the first request ID to be at least 1 and each later one to be
        // larger, so IDs 3, 8 pass while 3, 3 throws.
        long previousId = 0;
        int placements = 0;
        for (int i = 0; i < count; i++)
        {
            long id = BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(offset, 8));
            offset += 8;
            int templateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int line = DeterministicSerializer.ReadInt32(buffer, ref offset);
            float x = BitConverter.Int32BitsToSingle(DeterministicSerializer.ReadInt32(buffer, ref offset));
            float z = BitConverter.Int32BitsToSingle(DeterministicSerializer.ReadInt32(buffer, ref offset));
            int gridX = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int gridZ = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int endGridX = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int endGridZ = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int rotation = DeterministicSerializer.ReadInt32(buffer, ref offset);
            if (id <= previousId || templateId <= 0 || line < 0 || line > 1 || !float.IsFinite(x) || !float.IsFinite(z))
                throw new ArgumentException("Invalid build batch item.");
            Items[i] = new BuildBatchItem(id, templateId, line == 1, x, z, gridX, gridZ, endGridX, endGridZ, rotation);
            // The budget is summed across items: three 11-cell lines reach 33 on the third item
            // and throw.
            placements += PlacementCount(Items[i]);
            if (placements > MaxItems || Math.Abs((long)gridX) > 4096 || Math.Abs((long)gridZ) > 4096 || Math.Abs((long)endGridX) > 4096 || Math.Abs((long)endGridZ) > 4096)
                throw new ArgumentException("Build batch exceeds the placement budget.");
            previousId = id;
        }
    }
}
