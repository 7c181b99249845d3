/*
 * Mixes field widths. The Int32 entity id and expected price go through DeterministicSerializer,
 * while the Int64 listing id between them is written directly with BinaryPrimitives in
 * little-endian order. Serialize and Deserialize walk the same 16-byte layout.
 */
using CombatCore.Determinism;
using System;
using System.Buffers.Binary;

namespace BrileTec.Shared.Commands
{
    public struct MarketBuyListingCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public long ListingId { get; private set; }
        public int ExpectedTotalPrice { get; private set; }

        public MarketBuyListingCommand(int entityId, long listingId, int expectedTotalPrice)
        {
            EntityId = entityId;
            ListingId = listingId;
            ExpectedTotalPrice = expectedTotalPrice;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            // BinaryPrimitives takes no offset, so the value goes into an 8-byte slice and the
            // offset is moved forward by hand on the next line. Slice throws if fewer than 8 bytes
            // remain.
            BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), ListingId);
            offset += 8;
            DeterministicSerializer.WriteInt32(buffer, ref offset, ExpectedTotalPrice);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // The offset must move forward here exactly as it did in Serialize, or the price would
            // be read from the middle of the listing id.
            ListingId = BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(offset, 8));
            offset += 8;
            ExpectedTotalPrice = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // 4 (entity) + 8 (listing) + 4 (price) = 16 bytes.
            return 16;
        }
    }
}
