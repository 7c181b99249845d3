/*
 * Converts a market state view to and from a little-endian byte payload: a fixed header followed
 * by a variable-length listing list. ToBytes computes the exact buffer size in a first pass and
 * writes every field in a second pass. FromBytes reads the fields back in the same order. It
 * checks that enough bytes remain before each fixed-width group, caps the listing count, and
 * rejects payloads that are not consumed exactly. Any layout change must be made identically in
 * both methods.
 */
using System.Buffers.Binary;
using System.Text;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// One listing entry. Its parameter order matches the per-listing wire order used by both methods.
/// </summary>
public sealed record MarketListingEntry(
    long ListingId,
    string SellerName,
    int ItemTemplateId,
    int Quantity,
    int Durability,
    int TotalPrice);

/// <summary>
/// Encoder/decoder for the market state section of a snapshot.
///
/// Wire layout:
///   int   pendingDeliveryCount
///   int   salesTaxBps
///   int   listingFeeGold
///   int   catalogVersion
///   int   listingCount = N
///   [for each listing]
///     long  ListingId
///     string SellerName
///     int   ItemTemplateId
///     int   Quantity
///     int   Durability
///     int   TotalPrice
/// </summary>
public static class MarketStateSectionSerializer
{
    /// <summary>
    /// FromBytes rejects any larger count. This bounds the array allocated for listings before
    /// their bytes are checked.
    /// </summary>
    private const int MaxListings = 512;

    public static byte[] ToBytes(MarketStateView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // Five 4-byte header ints, 20 bytes in all. This matches the 20-byte header check in
        // FromBytes.
        var size = 4 /* pendingDeliveryCount */ + 4 /* salesTaxBps */ + 4 /* listingFeeGold */ +
                   4 /* catalogVersion */ + 4 /* listingCount */;
        foreach (var listing in view.Listings)
        {
            // Each listing takes 8 bytes for the id, the encoded seller name, and 16 bytes for the
            // four ints. For example, two listings with name sizes s1 and s2 give 20 + (24+s1) +
            // (24+s2).
            size += 8 + DeterministicSerializer.GetStringSize(listing.SellerName) +
                    4 /* ItemTemplateId */ + 4 /* Quantity */ + 4 /* Durability */ + 4 /* TotalPrice */;
        }

        // The buffer is sized exactly, so GetStringSize must agree with the bytes WriteString
        // produces, or the slices below go out of range.
        var payload = new byte[size];
        var span = payload.AsSpan();
        var offset = 0;

        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.PendingDeliveryCount);
        offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.SalesTaxBps);
        offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.ListingFeeGold);
        offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.CatalogVersion);
        offset += 4;
        // The count written here must equal the number of entries the second loop writes.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.Listings.Count);
        offset += 4;

        foreach (var listing in view.Listings)
        {
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(offset, 8), listing.ListingId);
            offset += 8;
            // WriteString advances offset by the bytes it wrote.
            DeterministicSerializer.WriteString(span, ref offset, listing.SellerName);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), listing.ItemTemplateId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), listing.Quantity);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), listing.Durability);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), listing.TotalPrice);
            offset += 4;
        }

        return payload;
    }

    public static MarketStateView FromBytes(ReadOnlySpan<byte> data)
    {
        var offset = 0;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 20, "market state header");
        var pending = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        var taxBps = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        var fee = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        var catalogVersion = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // Checked before allocation so a corrupt count cannot request a huge or negative array.
        if (count < 0 || count > MaxListings)
        {
            throw new InvalidDataException("MarketState payload has invalid listing count.");
        }

        var listings = new MarketListingEntry[count];
        for (var i = 0; i < count; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(long), $"market listing[{i}] id");
            var id = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
            offset += 8;
            // A null seller name is stored as an empty string, so decoded entries never carry
            // null.
            var seller = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            // 16 bytes cover the four int fields that follow the name.
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) * 4, $"market listing[{i}] body");
            var templateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var quantity = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var durability = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var totalPrice = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            listings[i] = new MarketListingEntry(id, seller, templateId, quantity, durability, totalPrice);
        }

        // Leftover bytes mean the layout disagrees with the writer, so the payload is rejected
        // rather than partly accepted.
        if (offset != data.Length)
        {
            throw new InvalidDataException("MarketState payload has trailing bytes.");
        }

        return new MarketStateView(pending, taxBps, fee, catalogVersion, listings);
    }
}
