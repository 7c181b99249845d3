/*
 * Offers the item in one inventory slot for a total price. The request is carried as three Int32
 * values in entity, slot, price order at the caller's offset.
 */
using CombatCore.Determinism;
using System;
using System.Buffers.Binary;

namespace BrileTec.Shared.Commands
{
    public struct MarketCreateListingCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public int SlotIndex { get; private set; }
        /// <summary>
        /// As an Int32, the price can be at most int.MaxValue; zero or a negative value is kept as
        /// given.
        /// </summary>
        public int TotalPrice { get; private set; }

        public MarketCreateListingCommand(int entityId, int slotIndex, int totalPrice)
        {
            EntityId = entityId;
            SlotIndex = slotIndex;
            TotalPrice = totalPrice;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SlotIndex);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TotalPrice);
        }

        /// <summary>
        /// The read order must match Serialize, entity, then slot, then price.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SlotIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TotalPrice = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // Three Int32 fields give 12 bytes.
            return 12;
        }
    }
}
