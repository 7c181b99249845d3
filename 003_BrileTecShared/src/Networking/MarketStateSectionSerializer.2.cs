/*
 * Converts a market state view to and from a flat little-endian byte layout: a 20-byte header of
 * five 32-bit ints (pending deliveries, sales tax in bps, listing fee, catalog version, listing
 * count), then one record per listing. ToBytes first walks the listings to size the buffer
 * exactly, then writes every field in a fixed order. FromBytes reads them back in that same order,
 * so any field change must be made in both methods together. Seller names use
 * DeterministicSerializer's string encoding on both sides.
 */
using System.Buffers.Binary;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// MarketState section 직렬화기. Span 기반 little-endian, 문자열은 DeterministicSerializer 형식.
/// 보호: 우편 배달 예정 수 / 마켓 세율(bps) / 등록 수수료 / 카탈로그 버전 메타 + 활성 리스팅 요약.
/// </summary>
public static class MarketStateSectionSerializer
{
    // 활성 리스팅은 최대 512건.
    private const int MaxListings = 512;

    public static byte[] ToBytes(MarketStateView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // Each listing then adds 8 + the seller string's encoded size + 16 bytes; for example, two
        // listings whose names encode to 10 and 12 bytes give 20 + 2*24 + 22 = 90.
        int size = 4 + 4 + 4 + 4 + 4 /* pending/tax/fee/catalog/listingCount */;
        foreach (MarketListingEntry l in view.Listings)
        {
            size += 8 /* listingId */ + DeterministicSerializer.GetStringSize(l.SellerName)
                  + 4 /* templateId */ + 4 /* qty */ + 4 /* durability */ + 4 /* totalPrice */;
        }

        // The buffer is exactly the computed size, so the output has no slack bytes, which
        // FromBytes requires.
        byte[] buf = new byte[size];
        Span<byte> span = buf.AsSpan();
        int off = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), view.PendingDeliveryCount);
        off += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), view.SalesTaxBps);
        off += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), view.ListingFeeGold);
        off += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), view.CatalogVersion);
        off += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), view.Listings.Count);
        off += 4;

        foreach (MarketListingEntry l in view.Listings)
        {
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(off, 8), l.ListingId);
            off += 8;
            // WriteString advances off past the encoded string itself, so no manual increment
            // follows.
            DeterministicSerializer.WriteString(span, ref off, l.SellerName);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), l.ItemTemplateId);
            off += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), l.Quantity);
            off += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), l.Durability);
            off += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), l.TotalPrice);
            off += 4;
        }
        return buf;
    }

    public static MarketStateView FromBytes(ReadOnlySpan<byte> data)
    {
        int off = 0;
        // The whole fixed header is bounds-checked once before any field is read.
        ProtocolBinaryIO.EnsureRemaining(data, off, 4 + 4 + 4 + 4 + 4, "market state header");
        int pending = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
        off += 4;
        int taxBps = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
        off += 4;
        int fee = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
        off += 4;
        int catalog = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
        off += 4;
        int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
        off += 4;
        // The count is bounded before the array is allocated, so a corrupt or hostile value cannot
        // trigger a huge or negative allocation; zero yields an empty listing array.
        if (count < 0 || count > MaxListings)
        {
            throw new InvalidDataException("MarketState payload has invalid listing count.");
        }

        var listings = new MarketListingEntry[count];
        for (int i = 0; i < count; i++)
        {
            // The id and the body are checked separately because the variable-length seller string
            // between them is only known after it is read.
            ProtocolBinaryIO.EnsureRemaining(data, off, 8, $"market listing[{i}] id");
            long listingId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(off, 8));
            off += 8;
            string? seller = DeterministicSerializer.ReadString(data, ref off);
            ProtocolBinaryIO.EnsureRemaining(data, off, 4 + 4 + 4 + 4, $"market listing[{i}] body");
            int templateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
            off += 4;
            int qty = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
            off += 4;
            int durability = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
            off += 4;
            int total = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4));
            off += 4;
            // A null seller string is stored as an empty string.
            listings[i] = new MarketListingEntry(listingId, seller ?? string.Empty, templateId, qty, durability, total);
        }

        // The payload must be consumed exactly; leftover bytes mean a layout mismatch and are
        // rejected.
        if (off != data.Length)
        {
            throw new InvalidDataException("MarketState payload has trailing bytes.");
        }

        return new MarketStateView(pending, taxBps, fee, catalog, listings);
    }
}
