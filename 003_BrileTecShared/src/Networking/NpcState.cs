/*
 * Describes NPCs, meaning their id, name, position, arena, shop, crafting station and interaction
 * radius, and serializes lists of them. Each list is written as a 4-byte count followed by
 * variable-length records. Each record has four little-endian ints, then three floats, then the
 * name written by DeterministicSerializer. Decoding reads fields in the same order, bounds the
 * count by the 28-byte fixed part, and rejects leftover bytes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Read-only value type; a null name is stored as an empty string.
/// </summary>
public readonly struct NpcSnapshot
{
    /// <summary>
    /// Overload without a crafting station; it passes 0 for CraftingStationId.
    /// </summary>
    public NpcSnapshot(
        int npcId,
        string name,
        float x,
        float z,
        int arenaIndex,
        int shopId,
        float interactionRadius)
        : this(npcId, name, x, z, arenaIndex, shopId, 0, interactionRadius)
    {
    }

    public NpcSnapshot(
        int npcId,
        string name,
        float x,
        float z,
        int arenaIndex,
        int shopId,
        int craftingStationId,
        float interactionRadius)
    {
        NpcId = npcId;
        Name = name ?? string.Empty;
        X = x;
        Z = z;
        ArenaIndex = arenaIndex;
        ShopId = shopId;
        CraftingStationId = craftingStationId;
        InteractionRadius = interactionRadius;
    }

    public int NpcId { get; }
    public string Name { get; }
    public float X { get; }
    public float Z { get; }
    public int ArenaIndex { get; }
    public int ShopId { get; }
    public int CraftingStationId { get; }
    public float InteractionRadius { get; }
}

public static class NpcStateSectionSerializer
{
    public static byte[] ToBytes(IReadOnlyList<NpcSnapshot> npcs)
    {
        // Null and empty lists both encode as a lone 4-byte zero count.
        if (npcs == null || npcs.Count == 0)
        {
            var empty = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(empty, 0);
            return empty;
        }

        // Sizing pass: 28 fixed bytes per NPC plus the name's encoded size. GetStringSize must
        // agree with what WriteString emits, or the slices below run past the buffer.
        var total = 4;
        for (var i = 0; i < npcs.Count; i++)
        {
            var npc = npcs[i];
            total += 4 + 4 + 4 + 4;
            total += 4 + 4 + 4;
            total += DeterministicSerializer.GetStringSize(npc.Name);
        }

        var buf = new byte[total];
        var data = buf.AsSpan();
        var off = 0;
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(off, 4), npcs.Count);
        off += 4;
        for (var i = 0; i < npcs.Count; i++)
        {
            var npc = npcs[i];
            // Wire order is the four ints, then the three floats, then the name, which differs
            // from the constructor's parameter order; FromBytes must read in this exact sequence.
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(off, 4), npc.NpcId);
            off += 4;
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(off, 4), npc.ArenaIndex);
            off += 4;
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(off, 4), npc.ShopId);
            off += 4;
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(off, 4), npc.CraftingStationId);
            off += 4;
            BinaryPrimitives.WriteSingleLittleEndian(data.Slice(off, 4), npc.X);
            off += 4;
            BinaryPrimitives.WriteSingleLittleEndian(data.Slice(off, 4), npc.Z);
            off += 4;
            BinaryPrimitives.WriteSingleLittleEndian(data.Slice(off, 4), npc.InteractionRadius);
            off += 4;
            DeterministicSerializer.WriteString(data, ref off, npc.Name);
        }

        return buf;
    }

    public static IReadOnlyList<NpcSnapshot> FromBytes(ReadOnlySpan<byte> data)
    {
        var off = 0;
        if (data.Length < 4) throw new InvalidDataException("NpcState payload too short.");
        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
        off += 4;
        // A zero or negative count returns an empty list without reading anything further.
        if (count <= 0) return Array.Empty<NpcSnapshot>();
        // Every record needs at least its 28 fixed bytes, so e.g. 60 bytes after the header allow
        // at most 2 NPCs. Dividing rather than multiplying count by 28 avoids overflow.
        if (count > (data.Length - off) / 28)
            throw new InvalidDataException("NpcState entry count exceeds payload length.");
        var result = new NpcSnapshot[count];
        for (var i = 0; i < count; i++)
        {
            // Covers only the fixed fields; bounds for the name are left to ReadString.
            ProtocolBinaryIO.EnsureRemaining(data, off, 28, $"npc[{i}]");
            var npcId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
            off += 4;
            var arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
            off += 4;
            var shopId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
            off += 4;
            var craftingStationId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
            off += 4;
            var x = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(off, 4));
            off += 4;
            var z = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(off, 4));
            off += 4;
            var interactionRadius = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(off, 4));
            off += 4;
            // A null name from ReadString is mapped to empty, matching what the constructor would
            // store.
            var name = DeterministicSerializer.ReadString(data, ref off) ?? string.Empty;
            result[i] = new NpcSnapshot(
                npcId,
                name,
                x,
                z,
                arenaIndex,
                shopId,
                craftingStationId,
                interactionRadius);
        }

        // Bytes left after the last record fail decoding rather than being ignored.
        if (off != data.Length)
            throw new InvalidDataException("NpcState payload has trailing bytes.");
        return result;
    }
}
