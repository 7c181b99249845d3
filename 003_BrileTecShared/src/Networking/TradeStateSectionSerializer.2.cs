/*
 * Encodes one player's view of a trade as a byte section and decodes it back. A null view, or one
 * without content, becomes a single zero byte. Otherwise a 1 marker is followed by the fixed
 * header, the partner name through DeterministicSerializer, and the viewer's and the partner's
 * offers in that order. ToBytes computes the exact size first and writes into one array, while
 * FromBytes mirrors the same order with bounds checks and rejects trailing bytes.
 */
using System.Buffers.Binary;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking
{
    /// <summary>
    /// <see cref="WorldStateCodec"/> 的交易 section。
    /// 只有带内容的 <see cref="TradeStateView"/> 才往下走内容分支；
    /// 其余情况一律只传一个字节的空标记。
    /// </summary>
    public static class TradeStateSectionSerializer
    {
        /// <summary>
        /// A fresh array is returned on each call, so a caller that modifies the result does not
        /// affect later calls.
        /// </summary>
        private static byte[] EmptyBytes()
        {
            // ── 仅一个布尔：本玩家当前没有交易（绝大多数 tick 的常态）──
            var bytes = new byte[1];
            bytes[0] = 0;
            return bytes;
        }

        /// <summary>
        /// Size example: a name that encodes to N bytes, with offers of 2 and 0 items, needs 15 + N
        /// + (9 + 16) + 9 bytes.
        /// </summary>
        public static byte[] ToBytes(TradeStateView view)
        {
            if (view is null || !view.HasContent)
                return EmptyBytes();

            // ── 先算总字节数，一次性分配 ──
            int dynamicSize = DeterministicSerializer.GetStringSize(view.PartnerName)
                              + OfferSize(view.MyOffer) + OfferSize(view.PartnerOffer);
            // 1(marker) + 4(viewer) + 4(session) + 1(state) + 1(isProposer)
            //  + 4(partnerId) + string + 2 × offer
            var bytes = new byte[1 + 4 + 4 + 1 + 1 + 4 + dynamicSize];
            var span = bytes.AsSpan();
            int offset = 0;

            span[offset++] = 1; // 有交易内容

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), view.ViewerPlayerId);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), view.SessionId);
            offset += sizeof(int);
            span[offset++] = view.State;
            span[offset++] = (byte)(view.ViewerIsProposer ? 1 : 0);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), view.PartnerPlayerId);
            offset += sizeof(int);

            DeterministicSerializer.WriteString(span, ref offset, view.PartnerName);
            WriteOffer(span, ref offset, view.MyOffer);
            WriteOffer(span, ref offset, view.PartnerOffer);
            return bytes;
        }

        public static TradeStateView FromBytes(ReadOnlySpan<byte> data)
        {
            int offset = 0;
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(byte), "trade state marker");
            // Any nonzero marker counts as content, although ToBytes only writes 1.
            bool hasContent = data[offset++] != 0;
            if (!hasContent)
            {
                // The empty form must be exactly one byte. It decodes to null, so a null view and
                // a view without content both round-trip to null.
                if (offset != data.Length)
                    throw new InvalidDataException("TradeState empty payload has trailing bytes.");
                return null;
            }
            // These 14 bytes cover viewer id, session id, the state and proposer bytes, and
            // partner id. The name and the offers are checked as they are read.
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + sizeof(int) + 2 + sizeof(int), "trade state header");

            int viewerPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            int sessionId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            byte state = data[offset++];
            // Any nonzero byte reads as true.
            bool viewerIsProposer = data[offset++] != 0;
            int partnerPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);

            // A null result from ReadString is replaced with string.Empty, so the view is not
            // built with a null partner name.
            string partnerName = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            var myOffer = ReadOffer(data, ref offset, "my offer");
            var partnerOffer = ReadOffer(data, ref offset, "partner offer");

            if (offset != data.Length)
                throw new InvalidDataException("TradeState payload has trailing bytes.");

            return new TradeStateView(viewerPlayerId, sessionId, state, viewerIsProposer,
                partnerPlayerId, partnerName, myOffer, partnerOffer);
        }

        // 5 + 4：一个 offer 的固定字段大小：4(gold) + 1(confirmed) + 4(itemCount)
        // 每件物品 8 字节：TemplateId + Quantity
        private static int OfferSize(TradeOfferView offer) => 5 + 4 + offer.Items.Count * 4 + offer.Items.Count * 4;

        // offer 的物品数量没有任何业务理由超过这个上限；先拒绝再分配，避免一个坏
        // 字段让客户端按原始 int.MaxValue 预分配
        private const int MaxOfferItems = 8;

        /// <summary>
        /// Writes gold, the confirmed flag as 0 or 1, the item count, then TemplateId and Quantity
        /// for each item. This must match the 9 + 8 × count bytes that OfferSize reserves, or the
        /// writes run past the array.
        /// </summary>
        private static void WriteOffer(Span<byte> span, ref int offset, TradeOfferView offer)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), offer.Gold);
            offset += sizeof(int);
            span[offset++] = (byte)(offer.Confirmed ? 1 : 0);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), offer.Items.Count);
            offset += sizeof(int);
            foreach (var entry in offer.Items)
            {
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), entry.TemplateId);
                offset += sizeof(int);
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), entry.Quantity);
                offset += sizeof(int);
            }
        }

        private static TradeOfferView ReadOffer(ReadOnlySpan<byte> data, ref int offset, string fieldName)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) * 2 + sizeof(byte), "trade " + fieldName + " header");
            int gold = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            bool confirmed = data[offset++] != 0;
            int itemCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            // The count is bounded before the entries array is allocated. Negative counts and more
            // than MaxOfferItems items are rejected.
            if (itemCount < 0 || itemCount > MaxOfferItems)
            {
                throw new InvalidDataException(
                    "TradeState payload has invalid " + fieldName + " item count.");
            }

            var entries = new TradeOfferEntry[itemCount];
            for (int i = 0; i < itemCount; i++)
            {
                // Each item's 8 bytes are checked separately, so a truncation error names the
                // exact item index that was cut off.
                ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) * 2, $"trade {fieldName} item[{i}]");
                int templateId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
                int quantity = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
                offset += sizeof(int);
                entries[i] = new TradeOfferEntry(templateId, quantity);
            }

            return new TradeOfferView(gold, entries, confirmed);
        }
    }
}
