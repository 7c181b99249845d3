/*
 * Converts a trade status snapshot to and from a little-endian byte layout: a presence byte, a
 * 14-byte header, the partner name, then the viewer's offer and the partner's offer. ToBytes sizes
 * the buffer exactly before writing, so the size sum must match every write. FromBytes reads the
 * same fields in the same order, bounds-checks each step and rejects leftover bytes. WriteOffer
 * and ReadOffer are the per-offer halves of both paths.
 */
using System;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Shared binary serializer for the trade-status section.
/// </summary>
public static class TradeStateSectionSerializer
{
    /// <summary>
    /// Upper bound on items per offer when reading; a larger count is rejected before the item
    /// array is allocated.
    /// </summary>
    private const int MaxOfferItems = 8;

    public static byte[] ToBytes(TradeStateView view)
    {
        // A null view or one with session id 0 encodes as the single byte 0, which FromBytes
        // decodes to null rather than to an empty view.
        if (view is null || !view.HasContent)
            return new[] { (byte)0 };

        // Exact byte count: marker, three int32 ids, state and proposer bytes, then the name and
        // both offers; two empty offers add 9 bytes each. A new field must be added here and in
        // both write and read order.
        int size = 1 + 4 + 4 + 1 + 1 + 4 + DeterministicSerializer.GetStringSize(view.PartnerName)
                   + OfferSize(view.MyOffer) + OfferSize(view.PartnerOffer);
        byte[] bytes = new byte[size];
        var span = bytes.AsSpan();
        int offset = 0;
        span[offset++] = 1;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.ViewerPlayerId); offset += 4;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.SessionId); offset += 4;
        span[offset++] = view.State;
        span[offset++] = (byte)(view.ViewerIsProposer ? 1 : 0);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.PartnerPlayerId); offset += 4;
        DeterministicSerializer.WriteString(span, ref offset, view.PartnerName);
        WriteOffer(span, ref offset, view.MyOffer);
        WriteOffer(span, ref offset, view.PartnerOffer);
        return bytes;
    }

    /// <summary>
    /// Returns null for the one-byte empty form and throws InvalidDataException on truncation, a
    /// bad item count or trailing bytes.
    /// </summary>
    public static TradeStateView? FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1, "trade state marker");
        bool present = data[offset++] != 0;
        if (!present)
        {
            if (offset != data.Length)
                throw new InvalidDataException("TradeState empty payload has trailing bytes.");
            return null;
        }
        // 14 bytes cover the viewer, session and partner ids (4 each) plus the state and proposer
        // bytes, all read before the variable-length name.
        ProtocolBinaryIO.EnsureRemaining(data, offset, 14, "trade state header");
        int viewer = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
        int sessionId = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
        byte state = data[offset++];
        bool isProposer = data[offset++] != 0;
        int partnerId = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
        // A null name from the reader becomes an empty string, so the returned view never carries
        // a null PartnerName.
        string partnerName = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
        var myOffer = ReadOffer(data, ref offset, "my offer");
        var partnerOffer = ReadOffer(data, ref offset, "partner offer");
        // The payload must end exactly after the partner offer.
        if (offset != data.Length)
            throw new InvalidDataException("TradeState payload has trailing bytes.");
        return new TradeStateView(viewer, sessionId, state, isProposer, partnerId, partnerName, myOffer, partnerOffer);
    }

    /// <summary>
    /// Gold (4) + confirmed flag (1) + item count (4) + 8 bytes per item; three items give 9 + 24 =
    /// 33 bytes.
    /// </summary>
    private static int OfferSize(TradeOfferView offer) => 4 + 1 + 4 + offer.Items.Count * 8;

    /// <summary>
    /// Field order must match ReadOffer: gold, confirmed byte, count, then template id and quantity
    /// pairs.
    /// </summary>
    private static void WriteOffer(Span<byte> span, ref int offset, TradeOfferView offer)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), offer.Gold);
        offset += 4;
        span[offset++] = (byte)(offer.Confirmed ? 1 : 0);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), offer.Items.Count);
        offset += 4;
        foreach (var item in offer.Items)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), item.TemplateId);
            offset += 4;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), item.Quantity);
            offset += 4;
        }
    }

    private static TradeOfferView ReadOffer(ReadOnlySpan<byte> data, ref int offset, string fieldName)
    {
        ProtocolBinaryIO.EnsureRemaining(data, offset, 9, $"trade {fieldName} header");
        int gold = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        bool confirmed = data[offset++] != 0;
        int count = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // The count is checked against 0..8 before the array is built, so a negative or huge value
        // cannot drive the allocation; each item still gets its own 8-byte bounds check.
        if (count < 0 || count > MaxOfferItems)
            throw new InvalidDataException($"TradeState payload has invalid {fieldName} item count.");
        var items = new TradeOfferEntry[count];
        for (int i = 0; i < count; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, 8, $"trade {fieldName} item[{i}]");
            int template = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int quantity = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            items[i] = new TradeOfferEntry(template, quantity);
        }
        return new TradeOfferView(gold, items, confirmed);
    }
}
