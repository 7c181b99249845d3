/*
 * Defines five party commands built the same way: the acting entity's Int32 id comes first,
 * followed by at most one more value. Invite and kick add an Int32 player id. Accept and decline
 * add an Int64 party id, written with BinaryPrimitives in little-endian order, and leave carries
 * only the entity id. Each Serialize writes at the caller's offset and advances it, and each
 * Deserialize reads the same layout back, so every GetSerializedSize must equal the bytes actually
 * written.
 */
using CombatCore.Determinism;
using System;

namespace BrileTec.Shared.Commands
{
    public struct PartyInviteCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        /// <summary>
        /// The player being invited. The byte layout is identical to PartyKickCommand, two Int32
        /// values.
        /// </summary>
        public int TargetPlayerId { get; private set; }

        public PartyInviteCommand(int entityId, int targetPlayerId)
        {
            EntityId = entityId;
            TargetPlayerId = targetPlayerId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TargetPlayerId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // Two Int32 fields give 8 bytes.
            return 8;
        }
    }

    public struct PartyAcceptCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        /// <summary>
        /// Unlike the Int32 player ids, this is a long and takes 8 bytes in the buffer.
        /// </summary>
        public long PartyId { get; private set; }

        public PartyAcceptCommand(int entityId, long partyId)
        {
            EntityId = entityId;
            PartyId = partyId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            // The name is fully qualified because this file has no using for
            // System.Buffers.Binary. Slice throws if fewer than 8 bytes remain past the offset.
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), PartyId);
            // BinaryPrimitives leaves the offset unchanged, so it is moved past the 8 bytes here.
            offset += 8;
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // Reads the same 8-byte little-endian slice that Serialize wrote, then moves the
            // offset past it.
            PartyId = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(offset, 8));
            offset += 8;
        }

        public int GetSerializedSize()
        {
            // 4 + 8 = 12 bytes.
            return 12;
        }
    }

    public struct PartyDeclineCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public long PartyId { get; private set; }

        public PartyDeclineCommand(int entityId, long partyId)
        {
            EntityId = entityId;
            PartyId = partyId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), PartyId);
            // Without this step, the next write would start inside the party id.
            offset += 8;
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            PartyId = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(offset, 8));
            // Keeps the read position in step with Serialize so that following commands decode
            // correctly.
            offset += 8;
        }

        public int GetSerializedSize()
        {
            // 4 + 8 = 12 bytes.
            return 12;
        }
    }

    public struct PartyLeaveCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }

        public PartyLeaveCommand(int entityId)
        {
            EntityId = entityId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            // The entity id is the whole payload for leaving.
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

    public struct PartyKickCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        /// <summary>
        /// The player to be removed; it is written after the acting entity.
        /// </summary>
        public int TargetPlayerId { get; private set; }

        public PartyKickCommand(int entityId, int targetPlayerId)
        {
            EntityId = entityId;
            TargetPlayerId = targetPlayerId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TargetPlayerId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // Two Int32 fields give 8 bytes.
            return 8;
        }
    }
}
