/*
 * Encodes a list of NPC snapshots as one count-prefixed little-endian section and decodes it back
 * into NpcSnapshot values. ToBytes first sums the exact buffer size, which is 28 fixed bytes plus
 * the encoded name per NPC. It then writes the same fields in the same order. FromBytes reads them
 * back in that order, using ProtocolBinaryIO for bounds checks and DeterministicSerializer for
 * names, and it rejects trailing bytes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Sekcja <see cref="NetworkMessageType.NpcState"/>. Layout (little-endian):
/// - [int]  count
/// per-npc:
/// - [int]      NpcId
/// - [int]      ArenaIndex
/// - [int]      ShopId                   (0 = no shop)
/// - [int]      CraftingStationId
/// - [float]    X
/// - [float]    Z
/// - [float]    InteractionRadius
/// - [string]   Name                     (int32 length + UTF-8)
/// </summary>
public static class NpcStateSectionSerializer
{
    public static byte[] ToBytes(IReadOnlyList<NpcSnapshot> npcs)
    {
        // Null and empty lists both encode as a lone zero count, 4 bytes long.
        if (npcs == null || npcs.Count == 0)
        {
            byte[] empty = new byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(empty, 0);
            return empty;
        }

        // This sizing pass must cover exactly the fields written in the loop below. If it came out
        // short, a slice would fail while writing. If it came out long, zero bytes would be left
        // at the end, which FromBytes rejects as trailing.
        int size = sizeof(int);
        for (int i = 0; i < npcs.Count; i++)
        {
            NpcSnapshot npc = npcs[i];
            size += sizeof(int);   // id
            size += 3 * sizeof(int);// arena, shopId, craftingStationId
            size += 3 * sizeof(float);// x, z, radius
            size += DeterministicSerializer.GetStringSize(npc.Name);
        }

        byte[] bytes = new byte[size];
        Span<byte> data = bytes;
        int offset = 0;

        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), npcs.Count);
        offset += sizeof(int);
        for (int i = 0; i < npcs.Count; i++)
        {
            NpcSnapshot npc = npcs[i];
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), npc.NpcId);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), npc.ArenaIndex);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), npc.ShopId);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), npc.CraftingStationId);
            offset += sizeof(int);
            BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, sizeof(float)), npc.X);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, sizeof(float)), npc.Z);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, sizeof(float)), npc.InteractionRadius);
            offset += sizeof(float);
            // The name comes last in each entry, after the three floats, matching the read order.
            DeterministicSerializer.WriteString(data, ref offset, npc.Name);
        }

        return bytes;
    }

    public static IReadOnlyList<NpcSnapshot> FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        if (data.Length < sizeof(int))
        {
            throw new InvalidDataException("NpcState payload too short.");
        }

        int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        // A zero or negative count yields an empty list.
        if (count <= 0)
        {
            return Array.Empty<NpcSnapshot>();
        }

        // Rejects counts that could not fit even with empty names, before the array is allocated.
        // For example, with 60 bytes after the count, 60 / 28 = 2, so a count of 3 fails here.
        if (count > (data.Length - offset) / 28)
        {
            throw new InvalidDataException("NpcState entry count exceeds payload length.");
        }

        NpcSnapshot[] npcs = new NpcSnapshot[count];
        for (int i = 0; i < count; i++)
        {
            // Checks only the fixed 28-byte part that comes before the name.
            ProtocolBinaryIO.EnsureRemaining(data, offset, 28, $"npc[{i}]");
            int id = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int arena = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int shopId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int craftingStationId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            float x = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            float z = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            float radius = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            // A null result from ReadString is stored as an empty name.
            string name = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            npcs[i] = new NpcSnapshot(id, name, x, z, arena, shopId, craftingStationId, radius);
        }

        // Every byte must be consumed by the declared entries.
        if (offset != data.Length)
        {
            throw new InvalidDataException("NpcState payload has trailing bytes.");
        }

        return npcs;
    }
}
