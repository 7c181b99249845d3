/*
 * Turns a ShopStateSnapshot into a little-endian byte payload and back: an open byte, the NPC id,
 * the shop id, the shop name, an item count, then sixteen bytes per item. ToBytes sizes the buffer
 * exactly before writing, and FromBytes reads the fields in the same order, rejecting negative or
 * oversized counts and any leftover bytes, so both methods must change together.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

public static class ShopStateSectionSerializer
{
    public static byte[] ToBytes(ShopStateSnapshot snapshot)
    {
        // A null snapshot serializes as the closed, empty shop.
        snapshot = snapshot ?? ShopStateSnapshot.Empty;
        IReadOnlyList<ShopItemSnapshot> items = snapshot.Items ?? Array.Empty<ShopItemSnapshot>();
        int itemCount = items.Count;

        // The fixed part is 1 + 4 + 4 + name size + 4 bytes; with a name of S bytes and two items
        // the buffer is 13 + S + 32 bytes, and the writes below fill it exactly.
        int size = 1 + sizeof(int) + sizeof(int) + DeterministicSerializer.GetStringSize(snapshot.ShopName) + sizeof(int);
        size += itemCount * (sizeof(int) * 4);

        byte[] data = new byte[size];
        Span<byte> span = data.AsSpan();
        int offset = 0;

        span[offset++] = snapshot.IsOpen ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), snapshot.NpcId);
        offset += sizeof(int);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), snapshot.ShopId);
        offset += sizeof(int);
        DeterministicSerializer.WriteString(span, ref offset, snapshot.ShopName);

        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), itemCount);
        offset += sizeof(int);

        for (int i = 0; i < itemCount; i++)
        {
            ShopItemSnapshot item = items[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), item.TemplateId);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), item.Stock);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), item.BuyPrice);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), item.SellPrice);
            offset += sizeof(int);
        }

        return data;
    }

    public static ShopStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        // Covers only the open byte and the two ids; the name is read next by
        // DeterministicSerializer.ReadString.
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + (sizeof(int) * 2), "shop header");

        bool isOpen = data[offset++] != 0;
        int npcId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        int shopId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        // A null name from the reader becomes empty, matching the constructor.
        string shopName = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "shop item count");
        int itemCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        if (itemCount < 0)
            throw new InvalidDataException("ShopState payload has negative item count.");
        // Bounds the count by the remaining bytes before allocating, so a corrupt count cannot
        // request a huge array; for example, 40 bytes left allows at most 2 items.
        if (itemCount > (data.Length - offset) / (sizeof(int) * 4))
            throw new InvalidDataException("ShopState payload item count exceeds payload length.");

        ShopItemSnapshot[] items = new ShopItemSnapshot[itemCount];
        for (int i = 0; i < itemCount; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) * 4, $"shop item[{i}]");
            int templateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int stock = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int buyPrice = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int sellPrice = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            items[i] = new ShopItemSnapshot(templateId, stock, buyPrice, sellPrice);
        }
        // Every byte must be consumed, so a payload longer than its declared items is rejected
        // rather than silently truncated.
        if (offset != data.Length)
            throw new InvalidDataException("ShopState payload has trailing bytes.");
        return new ShopStateSnapshot(isOpen, npcId, shopId, shopName, items);
    }
}
