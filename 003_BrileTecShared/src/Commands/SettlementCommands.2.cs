/*
 * Settlement commands (founding, roles, membership, gate state, repair, deposit, leaving,
 * disbanding, pardon) held as value types that write and read their fields with
 * DeterministicSerializer, in a fixed order over a shared offset. String fields are limited in two
 * ways. The constructors silently truncate them through SettlementCommandLimits.Cap, while
 * Deserialize rejects an over-long string with InvalidDataException through ReadCappedString. A
 * command built through its constructor therefore stays within the limit the reader enforces. The
 * gate command writes its 64-bit identifier with BinaryPrimitives directly and advances the offset
 * by hand.
 */
using CombatCore.Determinism;
using GameAgent.Abstractions;

namespace BrileTec.Shared.Commands
{
    /// <summary>
    /// Shared length caps for settlement string fields, with one helper that applies them at
    /// construction and one that applies them at read time.
    /// </summary>
    public static class SettlementCommandLimits
    {
        /// <summary>
        /// Maximum settlement name length, counted as string.Length (UTF-16 code units).
        /// </summary>
        public const int MaxNameLength = 24;
        /// <summary>
        /// One cap shared by member keys and aggressor keys.
        /// </summary>
        public const int MaxMemberKeyLength = 64;

        /// <summary>
        /// The string is read first and checked afterwards, so when the check fails the offset has
        /// already moved past the string. fieldName is used only in the exception message.
        /// </summary>
        internal static string ReadCappedString(ReadOnlySpan<byte> buffer, ref int offset, int maxChars, string fieldName)
        {
            // A null from ReadString becomes the empty string, which always passes the length
            // check.
            var value = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
            // A length equal to maxChars is accepted; one more throws. For example, a 24-character
            // name passes and a 25-character name throws.
            if (value.Length > maxChars)
                throw new InvalidDataException($"Settlement command {fieldName} exceeds {maxChars} characters.");
            return value;
        }

        /// <summary>
        /// Truncates instead of throwing. Null becomes empty, a string of up to maxChars is
        /// returned unchanged, and a longer one keeps its first maxChars characters, so a
        /// 30-character name keeps its first 24.
        /// </summary>
        internal static string Cap(string? value, int maxChars)
        {
            value ??= string.Empty;
            return value.Length <= maxChars ? value : value[..maxChars];
        }
    }

    public struct SettlementFoundCommand : IGameCommand, IDeterministicSerializable
    {
        /// <summary>
        /// The name is capped here so that Serialize never writes a name longer than the receiving
        /// Deserialize accepts.
        /// </summary>
        public SettlementFoundCommand(int entityId, string name)
        {
            EntityId = entityId;
            Name = SettlementCommandLimits.Cap(name, SettlementCommandLimits.MaxNameLength);
        }

        public int EntityId { get; private set; }
        public string Name { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteString(buffer, ref offset, Name);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Name = SettlementCommandLimits.ReadCappedString(
                buffer,
                ref offset,
                SettlementCommandLimits.MaxNameLength,
                "name");
        }

        /// <summary>
        /// 4 bytes of EntityId plus what GetStringSize reports for the already capped name.
        /// </summary>
        public int GetSerializedSize()
            => 4 + DeterministicSerializer.GetStringSize(Name);
    }

    public struct SettlementSetRoleCommand : IGameCommand, IDeterministicSerializable
    {
        /// <summary>
        /// role is a raw byte here, whereas SettlementMembershipCommand uses the SettlementRole
        /// enum for its entry role.
        /// </summary>
        public SettlementSetRoleCommand(int entityId, int settlementId, int targetPlayerId, string memberKey, byte role)
        {
            EntityId = entityId;
            SettlementId = settlementId;
            TargetPlayerId = targetPlayerId;
            MemberKey = SettlementCommandLimits.Cap(memberKey, SettlementCommandLimits.MaxMemberKeyLength);
            Role = role;
        }

        public int EntityId { get; private set; }
        public int SettlementId { get; private set; }
        public int TargetPlayerId { get; private set; }
        public string MemberKey { get; private set; }
        public byte Role { get; private set; }

        /// <summary>
        /// The Role byte comes after the variable-length key, so its position depends on the key's
        /// encoded size and a reader can reach it only by reading the string first.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TargetPlayerId);
            DeterministicSerializer.WriteString(buffer, ref offset, MemberKey);
            DeterministicSerializer.WriteByte(buffer, ref offset, Role);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // An over-long key throws InvalidDataException after the three integers have already
            // been assigned and before Role is read.
            MemberKey = SettlementCommandLimits.ReadCappedString(
                buffer,
                ref offset,
                SettlementCommandLimits.MaxMemberKeyLength,
                "member key");
            Role = DeterministicSerializer.ReadByte(buffer, ref offset);
        }

        /// <summary>
        /// Three Int32 fields make the 12, then comes the key's encoded size, then 1 byte for Role.
        /// </summary>
        public int GetSerializedSize()
            => 12 + DeterministicSerializer.GetStringSize(MemberKey) + 1;
    }

    public struct SettlementMembershipCommand : IGameCommand, IDeterministicSerializable
    {
        /// <summary>
        /// This command has no string fields, so nothing is capped; action and entryRole are enums
        /// stored as single bytes on the wire.
        /// </summary>
        public SettlementMembershipCommand(
            int entityId,
            SettlementMembershipAction action,
            int settlementId,
            int targetPlayerId,
            BrileTec.Shared.Settlement.SettlementRole entryRole)
        {
            EntityId = entityId;
            Action = action;
            SettlementId = settlementId;
            TargetPlayerId = targetPlayerId;
            EntryRole = entryRole;
        }

        public int EntityId { get; private set; }
        public SettlementMembershipAction Action { get; private set; }
        public int SettlementId { get; private set; }
        public int TargetPlayerId { get; private set; }
        public BrileTec.Shared.Settlement.SettlementRole EntryRole { get; private set; }

        /// <summary>
        /// Order: EntityId, Action byte, SettlementId, TargetPlayerId, EntryRole byte. Because the
        /// action byte sits between Int32 values, SettlementId starts 5 bytes into the command.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TargetPlayerId);
            DeterministicSerializer.WriteByte(buffer, ref offset, (byte)EntryRole);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // Both bytes are cast straight back to their enum types as read.
            Action = (SettlementMembershipAction)DeterministicSerializer.ReadByte(buffer, ref offset);
            SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            EntryRole = (BrileTec.Shared.Settlement.SettlementRole)DeterministicSerializer.ReadByte(buffer, ref offset);
        }

        /// <summary>
        /// 4 + 1 + 4 + 4 + 1 = 14 bytes.
        /// </summary>
        public int GetSerializedSize() => 14;
    }

    /// <summary>
    /// StructureId is the only long among these commands and is encoded without
    /// DeterministicSerializer.
    /// </summary>
    public struct SettlementGateSetOpenCommand : IGameCommand, IDeterministicSerializable
    {
        public SettlementGateSetOpenCommand(int entityId, long structureId, bool open)
        {
            EntityId = entityId;
            StructureId = structureId;
            Open = open;
        }

        public int EntityId { get; private set; }
        public long StructureId { get; private set; }
        public bool Open { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            // BinaryPrimitives takes no offset reference, so the value is written in little-endian
            // order into an 8-byte slice at the current offset. Span.Slice throws
            // ArgumentOutOfRangeException if fewer than 8 bytes remain.
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), StructureId);
            // Without this manual advance, the bool would be written over the first byte of
            // StructureId.
            offset += 8;
            DeterministicSerializer.WriteBool(buffer, ref offset, Open);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // Mirrors Serialize: read the little-endian long from an 8-byte slice, then move the
            // offset past it before Open is read.
            StructureId = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(offset, 8));
            offset += 8;
            Open = DeterministicSerializer.ReadBool(buffer, ref offset);
        }

        /// <summary>
        /// 4 bytes of EntityId, 8 bytes of StructureId and 1 byte counted for the bool give 13.
        /// </summary>
        public int GetSerializedSize() => 13;
    }

    public struct SettlementRepairCommand : IGameCommand, IDeterministicSerializable
    {
        /// <summary>
        /// targetTick is carried as a plain Int32 beside the tower id; nothing here checks its
        /// range.
        /// </summary>
        public SettlementRepairCommand(int entityId, int towerId, int targetTick)
        {
            EntityId = entityId;
            TowerId = towerId;
            TargetTick = targetTick;
        }

        public int EntityId { get; private set; }
        public int TowerId { get; private set; }
        public int TargetTick { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TowerId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TargetTick);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TowerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize() => 12;
    }

    public struct SettlementDepositCommand : IGameCommand, IDeterministicSerializable
    {
        public SettlementDepositCommand(int entityId, int settlementId, int amount)
        {
            EntityId = entityId;
            SettlementId = settlementId;
            Amount = amount;
        }

        public int EntityId { get; private set; }
        public int SettlementId { get; private set; }
        public int Amount { get; private set; }

        /// <summary>
        /// Amount is written as a signed Int32 with no check, so zero or negative values reach the
        /// reader unchanged.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, Amount);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Amount = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize() => 12;
    }

    public struct SettlementLeaveCommand : IGameCommand, IDeterministicSerializable
    {
        /// <summary>
        /// Leave and disband share the same two-integer, 8-byte layout; only the struct type tells
        /// them apart.
        /// </summary>
        public SettlementLeaveCommand(int entityId, int settlementId)
        {
            EntityId = entityId;
            SettlementId = settlementId;
        }

        public int EntityId { get; private set; }
        public int SettlementId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize() => 8;
    }

    public struct SettlementDisbandCommand : IGameCommand, IDeterministicSerializable
    {
        public SettlementDisbandCommand(int entityId, int settlementId)
        {
            EntityId = entityId;
            SettlementId = settlementId;
        }

        public int EntityId { get; private set; }
        public int SettlementId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize() => 8;
    }

    public struct SettlementPardonCommand : IGameCommand, IDeterministicSerializable
    {
        /// <summary>
        /// The aggressor key uses the same 64-character cap as member keys.
        /// </summary>
        public SettlementPardonCommand(int entityId, int settlementId, string aggressorKey)
        {
            EntityId = entityId;
            SettlementId = settlementId;
            AggressorKey = SettlementCommandLimits.Cap(aggressorKey, SettlementCommandLimits.MaxMemberKeyLength);
        }

        public int EntityId { get; private set; }
        public int SettlementId { get; private set; }
        public string AggressorKey { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId);
            DeterministicSerializer.WriteString(buffer, ref offset, AggressorKey);
        }

        /// <summary>
        /// An over-long aggressor key throws with "aggressor key" in the message, so this failure
        /// can be told apart from a member-key failure.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            AggressorKey = SettlementCommandLimits.ReadCappedString(
                buffer,
                ref offset,
                SettlementCommandLimits.MaxMemberKeyLength,
                "aggressor key");
        }

        /// <summary>
        /// Two Int32 fields make the 8, plus the encoded size of the capped key.
        /// </summary>
        public int GetSerializedSize()
            => 8 + DeterministicSerializer.GetStringSize(AggressorKey);
    }
}
