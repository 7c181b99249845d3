/*
 * Holds two commands. One names a listing to cancel by its Int64 id, and the other carries only an
 * entity id. Each writes its fields in declaration order at the caller's offset and reads them
 * back in that same order.
 */
using CombatCore.Determinism;
using System;
using System.Buffers.Binary;

namespace BrileTec.Shared.Commands
{
    public struct MarketCancelListingCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public long ListingId { get; private set; }

        public MarketCancelListingCommand(int entityId, long listingId)
        {
            EntityId = entityId;
            ListingId = listingId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            // The offset is moved forward manually after this write. Without that step, the next
            // value written to the buffer would overwrite these 8 bytes.
            BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), ListingId);
            offset += 8;
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // Starting from offset 0, the entity id occupies bytes 0–3 and the listing id bytes
            // 4–11, leaving the offset at 12.
            ListingId = BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(offset, 8));
            offset += 8;
        }

        public int GetSerializedSize()
        {
            // 4 + 8 = 12 bytes.
            return 12;
        }
    }

    public struct MarketClaimDeliveryCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }

        public MarketClaimDeliveryCommand(int entityId)
        {
            EntityId = entityId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // One Int32 field gives 4 bytes.
            return 4;
        }
    }
}
