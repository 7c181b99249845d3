/*
 * Holds an immutable picture of one shop and converts it to and from a compact binary section. The
 * picture has an open flag, NPC and shop ids, a name, and item rows with template id, stock, buy
 * price and sell price. ToBytes sizes the buffer exactly up front and then writes the fields in a
 * fixed order, with every integer little-endian. FromBytes reads them back in the same order and
 * rejects a negative item count, a count larger than the remaining bytes can hold, and trailing
 * bytes. The two methods must keep field order and widths in step, and the Empty instance replaces
 * a null snapshot when writing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

public readonly struct ShopItemSnapshot
{
    public ShopItemSnapshot(int templateId, int stock, int buyPrice, int sellPrice)
    {
        TemplateId = templateId;
        Stock = stock;
        BuyPrice = buyPrice;
        SellPrice = sellPrice;
    }

    public int TemplateId { get; }

    public int Stock { get; }

    public int BuyPrice { get; }

    public int SellPrice { get; }
}

public sealed class ShopStateSnapshot
{
    /// <summary>
    /// Shared closed shop with zero ids, an empty name and no items. ToBytes writes this when it is
    /// given null.
    /// </summary>
    public static ShopStateSnapshot Empty { get; } = new(
        false,
        0,
        0,
        string.Empty,
        Array.Empty<ShopItemSnapshot>());

    public ShopStateSnapshot(
        bool isOpen,
        int npcId,
        int shopId,
        string shopName,
        IReadOnlyList<ShopItemSnapshot> items)
    {
        IsOpen = isOpen;
        NpcId = npcId;
        ShopId = shopId;
        // A null name or a null item list is stored as empty, so readers and the serializer never
        // meet null here.
        ShopName = shopName ?? string.Empty;
        Items = items ?? Array.Empty<ShopItemSnapshot>();
    }

    public bool IsOpen { get; }

    public int NpcId { get; }

    public int ShopId { get; }

    public string ShopName { get; }

    public IReadOnlyList<ShopItemSnapshot> Items { get; }
}

public static class ShopStateSectionSerializer
{
    public static byte[] ToBytes(ShopStateSnapshot snapshot)
    {
        var normalized = snapshot ?? ShopStateSnapshot.Empty;
        var items = normalized.Items ?? Array.Empty<ShopItemSnapshot>();
        var itemCount = items.Count;
        // The total is a 1-byte flag, two 4-byte ids, the encoded name, a 4-byte count and 16
        // bytes per item. For example, two items and a name that encodes to N bytes give 13 + N +
        // 32 = 45 + N bytes.
        var size = 1
            + sizeof(int)
            + sizeof(int)
            + DeterministicSerializer.GetStringSize(normalized.ShopName)
            + sizeof(int)
            + itemCount * (sizeof(int) * 4);
        var data = new byte[size];
        var span = data.AsSpan();
        var offset = 0;

        span[offset++] = normalized.IsOpen ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), normalized.NpcId);
        offset += sizeof(int);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), normalized.ShopId);
        offset += sizeof(int);
        // WriteString advances offset by ref, so the count and items land right after however many
        // bytes the name took.
        DeterministicSerializer.WriteString(span, ref offset, normalized.ShopName);

        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), itemCount);
        offset += sizeof(int);
        // Each item takes 16 bytes in the order TemplateId, Stock, BuyPrice, SellPrice, which is
        // the order FromBytes reads back.
        for (var i = 0; i < itemCount; i++)
        {
            var item = items[i];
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
        var offset = 0;
        // This check covers only the flag byte and the two ids; the name's own length is consumed
        // inside ReadString.
        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(byte) + sizeof(int) + sizeof(int), "shop header");

        // Any nonzero byte reads as open, although ToBytes only ever writes 0 or 1.
        var isOpen = data[offset++] != 0;
        var npcId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        var shopId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        var shopName = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;

        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "shop item count");
        var itemCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        if (itemCount < 0)
        {
            throw new InvalidDataException("ShopState payload has negative item count.");
        }

        // The count is bounded before the array is allocated, so a corrupt count cannot force a
        // huge allocation. Dividing the remaining bytes instead of multiplying the count avoids
        // overflow; for example, 40 remaining bytes allow at most 2 items.
        if (itemCount > (data.Length - offset) / (sizeof(int) * 4))
        {
            throw new InvalidDataException("ShopState payload item count exceeds payload length.");
        }

        var items = new ShopItemSnapshot[itemCount];
        for (var i = 0; i < itemCount; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) * 4, $"shop item[{i}]");
            var templateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            var stock = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            var buyPrice = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            var sellPrice = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            items[i] = new ShopItemSnapshot(templateId, stock, buyPrice, sellPrice);
        }

        // The section must fill the span exactly, so leftover bytes after the last item are an
        // error rather than being ignored.
        if (offset != data.Length)
        {
            throw new InvalidDataException("ShopState payload has trailing bytes.");
        }

        return new ShopStateSnapshot(isOpen, npcId, shopId, shopName, items);
    }
}
