/*
 * Trade-session commands (propose, respond, update offer, confirm) held as value types that write
 * and read their fields through DeterministicSerializer in a fixed order over a shared offset. The
 * proposal names the other entity, and the later commands refer to a session by its id. The offer
 * update is the only variable-length command. It carries a count-prefixed list of at most 8 slot
 * indices, truncated when the command is built and rejected on read when the count falls outside 0
 * to 8.
 */
using CombatCore.Determinism;
using GameAgent.Abstractions;

namespace BrileTec.Shared.Commands
{
    public struct TradeProposeCommand : IGameCommand, IDeterministicSerializable
    {
        public TradeProposeCommand(int entityId, int targetEntityId)
        {
            EntityId = entityId;
            TargetEntityId = targetEntityId;
        }

        public int EntityId { get; private set; }
        public int TargetEntityId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TargetEntityId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetEntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        /// <summary>
        /// Two Int32 fields: 8 bytes.
        /// </summary>
        public int GetSerializedSize() => 8;
    }

    public struct TradeRespondCommand : IGameCommand, IDeterministicSerializable
    {
        public TradeRespondCommand(int entityId, int sessionId, bool accept)
        {
            EntityId = entityId;
            SessionId = sessionId;
            Accept = accept;
        }

        public int EntityId { get; private set; }
        public int SessionId { get; private set; }
        public bool Accept { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SessionId);
            DeterministicSerializer.WriteBool(buffer, ref offset, Accept);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SessionId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Accept = DeterministicSerializer.ReadBool(buffer, ref offset);
        }

        /// <summary>
        /// 4 + 4 + 1 byte counted for the bool = 9.
        /// </summary>
        public int GetSerializedSize() => 9;
    }

    public struct TradeUpdateOfferCommand : IGameCommand, IDeterministicSerializable
    {
        /// <summary>
        /// gold is stored as given; only the slot list is limited.
        /// </summary>
        public TradeUpdateOfferCommand(int entityId, int sessionId, int gold, int[] slotIndices)
        {
            EntityId = entityId;
            SessionId = sessionId;
            Gold = gold;
            // Null becomes an empty array, so Serialize and GetSerializedSize can always read
            // Length.
            slotIndices ??= Array.Empty<int>();
            // With up to 8 indices, the caller's array is kept by reference, so later changes to
            // it show up in this command. A longer array is copied into a new array of its first 8
            // entries, so 10 indices become indices 0 through 7.
            SlotIndices = slotIndices.Length <= 8
                ? slotIndices
                : slotIndices[..8];
        }

        public int EntityId { get; private set; }
        public int SessionId { get; private set; }
        public int Gold { get; private set; }
        public int[] SlotIndices { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SessionId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, Gold);
            // The count is written before the indices so the reader knows how many Int32 values
            // follow.
            DeterministicSerializer.WriteInt32(buffer, ref offset, SlotIndices.Length);
            for (var i = 0; i < SlotIndices.Length; i++)
                DeterministicSerializer.WriteInt32(buffer, ref offset, SlotIndices[i]);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SessionId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Gold = DeterministicSerializer.ReadInt32(buffer, ref offset);
            var count = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // A negative count or one above 8 is rejected before allocation, so a bad count cannot
            // ask for a huge array. Counts of 0 and of exactly 8 are accepted.
            if (count < 0 || count > 8)
                throw new InvalidDataException($"Trade offer item count {count} exceeds {8}.");

            var indices = new int[count];
            for (var i = 0; i < count; i++)
                indices[i] = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SlotIndices = indices;
        }

        /// <summary>
        /// Three fixed Int32 fields plus the count make 16 bytes, then four bytes per index. With 3
        /// indices that is 16 + 12 = 28 bytes, and at the cap of 8 it is 48.
        /// </summary>
        public int GetSerializedSize() => 4 + 4 + 4 + 4 + (4 * SlotIndices.Length);
    }

    public struct TradeConfirmCommand : IGameCommand, IDeterministicSerializable
    {
        public TradeConfirmCommand(int entityId, int sessionId, bool confirmed)
        {
            EntityId = entityId;
            SessionId = sessionId;
            Confirmed = confirmed;
        }

        public int EntityId { get; private set; }
        public int SessionId { get; private set; }
        public bool Confirmed { get; private set; }

        /// <summary>
        /// Same 9-byte layout as TradeRespondCommand, with Confirmed in place of Accept.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SessionId);
            DeterministicSerializer.WriteBool(buffer, ref offset, Confirmed);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SessionId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Confirmed = DeterministicSerializer.ReadBool(buffer, ref offset);
        }

        public int GetSerializedSize() => 9;
    }
}
