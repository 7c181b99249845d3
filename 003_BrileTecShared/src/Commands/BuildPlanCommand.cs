/*
 * Carries a versioned build plan of up to 128 placements for a player, identified by a non-empty
 * Guid and a revision of 1 or more. The wire form is a 28-byte header of player, plan ID, revision
 * and count, then 36 bytes per item with no request ID. Validate runs before every write and after
 * every read, so both directions share the same limits.
 */
using System;
using System.Buffers.Binary;
using System.Text.Json.Serialization;
using CombatCore.Determinism;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Commands;

public struct BuildPlanCommand : IGameCommand, IDeterministicSerializable
{
    public const int MaxPlacements = 128;
    public int PlayerId { get; private set; }
    public Guid PlanId { get; private set; }
    public int Revision { get; private set; }
    public BuildBatchItem[] Items { get; private set; }
    public BuildPlanCommand(int playerId, Guid planId, int revision, BuildBatchItem[] items)
    {
        PlayerId = playerId; PlanId = planId; Revision = revision; Items = items;
    }
    /// <summary>
    /// 28 is player 4 + Guid 16 + revision 4 + count 4; a null Items sizes to the header alone.
    /// </summary>
    public int GetSerializedSize() => 28 + (Items?.Length ?? 0) * 36;
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        Validate();
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        PlanId.TryWriteBytes(buffer.Slice(offset, 16)); offset += 16;
        DeterministicSerializer.WriteInt32(buffer, ref offset, Revision);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Items.Length);
        foreach (var item in Items)
        {
            // Writes nine int32 values per item in the order Deserialize reads them back; the
            // request ID is not among them.
            foreach (int value in new[] { item.TemplateId, item.IsLine ? 1 : 0, BitConverter.SingleToInt32Bits(item.X), BitConverter.SingleToInt32Bits(item.Z), item.GridX, item.GridZ, item.EndGridX, item.EndGridZ, item.Rotation })
                DeterministicSerializer.WriteInt32(buffer, ref offset, value);
        }
    }
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        // Checks that the fixed header is present before any field is read.
        if (buffer.Length - offset < 28) throw new ArgumentException("Incomplete build plan.");
        PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        PlanId = new Guid(buffer.Slice(offset, 16)); offset += 16;
        Revision = DeterministicSerializer.ReadInt32(buffer, ref offset);
        int count = DeterministicSerializer.ReadInt32(buffer, ref offset);
        // Item bytes must fill the rest of the buffer exactly: count 3 needs 108 remaining bytes.
        if (count < 1 || count > MaxPlacements || buffer.Length - offset != count * 36) throw new ArgumentException("Invalid build plan size.");
        Items = new BuildBatchItem[count];
        for (int i = 0; i < count; i++)
        {
            int template = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int line = DeterministicSerializer.ReadInt32(buffer, ref offset);
            if (line < 0 || line > 1) throw new ArgumentException("Invalid build plan kind.");
            float x = BitConverter.Int32BitsToSingle(DeterministicSerializer.ReadInt32(buffer, ref offset));
            float z = BitConverter.Int32BitsToSingle(DeterministicSerializer.ReadInt32(buffer, ref offset));
            int gx = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int gz = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int ex = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int ez = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int rotation = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // Request IDs are renumbered 1 to count in arrival order, so whatever IDs the sender
            // held are not kept.
            Items[i] = new BuildBatchItem(i + 1, template, line == 1, x, z, gx, gz, ex, ez, rotation);
        }
        Validate();
    }
    public void Validate()
    {
        if (PlanId == Guid.Empty || Revision < 1 || Items == null || Items.Length is < 1 or > MaxPlacements)
            throw new ArgumentException("Invalid build plan identity or count.");
        long charge = 0;
        foreach (var item in Items)
        {
            if (item.TemplateId <= 0 || !float.IsFinite(item.X) || !float.IsFinite(item.Z)
                || Math.Abs((long)item.GridX) > 4096 || Math.Abs((long)item.GridZ) > 4096
                || Math.Abs((long)item.EndGridX) > 4096 || Math.Abs((long)item.EndGridZ) > 4096
                || item.Rotation is not (0 or 90 or 180 or 270))
                throw new ArgumentException("Invalid build plan placement.");
            // A line charges 1 plus its Manhattan length, as PlacementCount does in
            // BuildBatchCommand but without a cap; the range check above bounds each line at
            // 16385, so the long sum cannot overflow. For example, 127 singles plus one 2-cell
            // line charge 129 and throw.
            charge += item.IsLine ? 1 + Math.Abs((long)item.EndGridX - item.GridX) + Math.Abs((long)item.EndGridZ - item.GridZ) : 1;
        }
        if (charge > MaxPlacements) throw new ArgumentException("Build plan exceeds 128 pieces.");
    }
}
