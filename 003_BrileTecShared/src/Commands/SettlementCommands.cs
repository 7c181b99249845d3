/*
 * Defines the settlement commands: founding, role changes, membership actions, gate opening, tower
 * repair, deposits, leaving, disbanding and pardons. Each struct writes its fields in a fixed
 * order, Deserialize reads them back in that same order, and GetSerializedSize gives the matching
 * byte count. The only content rule is the string length cap in SettlementCommandLimits.
 * Constructors quietly cut strings to the cap, while decoding refuses longer strings with
 * InvalidDataException, so anything built here decodes on the receiving side. Other fields are
 * carried exactly as given.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using CombatCore.Determinism;
using BrileTec.Shared.Settlement;

namespace BrileTec.Shared.Commands {
    /// <summary>
    /// Wire-size caps for settlement command strings.
    /// </summary>
    public static class SettlementCommandLimits {
        /// <summary>
        /// Counted in UTF-16 chars (string.Length), not encoded bytes; used for the founding name.
        /// </summary>
        public const int MaxNameLength = 24;
        /// <summary>
        /// Shared by SetRole's MemberKey and Pardon's AggressorKey.
        /// </summary>
        public const int MaxMemberKeyLength = 64;

        /// <summary>
        /// Reads the whole string, moving offset past it, before comparing the length, so the cap
        /// limits what is accepted rather than what is read. A null result becomes empty, so
        /// decoded fields are never null.
        /// </summary>
        internal static string ReadCappedString(ReadOnlySpan<byte> buffer, ref int offset, int maxChars, string fieldName) {
            string s = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
            if (s.Length > maxChars) {
                throw new InvalidDataException($"Settlement command {fieldName} exceeds {maxChars} characters.");
            }
            return s;
        }

        /// <summary>
        /// Truncates rather than throwing: a 30-char name keeps its first 24 chars, and null
        /// becomes empty. This keeps constructor-built values within what ReadCappedString accepts.
        /// </summary>
        internal static string Cap(string value, int maxChars) {
            if (value == null) value = string.Empty;
            return value.Length > maxChars ? value.Substring(0, maxChars) : value;
        }
    }

    /// <summary>
    /// Asks the server to found a settlement with the given name.
    /// </summary>
    public struct SettlementFoundCommand : IGameCommand, IDeterministicSerializable {
        public SettlementFoundCommand(int entityId, string name) { EntityId = entityId; Name = SettlementCommandLimits.Cap(name, SettlementCommandLimits.MaxNameLength); }
        public int EntityId { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Writes EntityId, then Name in DeterministicSerializer's string format.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset) { DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId); DeterministicSerializer.WriteString(buffer, ref offset, Name); }
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) { EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset); Name = SettlementCommandLimits.ReadCappedString(buffer, ref offset, SettlementCommandLimits.MaxNameLength, "name"); }
        /// <summary>
        /// Must track Serialize: 4 for EntityId plus the encoded name.
        /// </summary>
        public int GetSerializedSize() { return 4 + DeterministicSerializer.GetStringSize(Name); }
    }

    /// <summary>
    /// Asks the server to change a member's role.
    /// </summary>
    public struct SettlementSetRoleCommand : IGameCommand, IDeterministicSerializable {
        /// <summary>
        /// Only MemberKey is capped; Role is a raw byte with no range.
        /// </summary>
        public SettlementSetRoleCommand(int entityId, int settlementId, int targetPlayerId, string memberKey, byte role) {
            EntityId = entityId; SettlementId = settlementId; TargetPlayerId = targetPlayerId; MemberKey = SettlementCommandLimits.Cap(memberKey, SettlementCommandLimits.MaxMemberKeyLength); Role = role;
        }
        public int EntityId { get; private set; }
        public int SettlementId { get; private set; }
        public int TargetPlayerId { get; private set; }
        public string MemberKey { get; private set; }
        public byte Role { get; private set; }

        /// <summary>
        /// Layout: EntityId, SettlementId, TargetPlayerId, MemberKey, Role.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset) { DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId); DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId); DeterministicSerializer.WriteInt32(buffer, ref offset, TargetPlayerId); DeterministicSerializer.WriteString(buffer, ref offset, MemberKey); DeterministicSerializer.WriteByte(buffer, ref offset, Role); }
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) { EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset); SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset); TargetPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset); MemberKey = SettlementCommandLimits.ReadCappedString(buffer, ref offset, SettlementCommandLimits.MaxMemberKeyLength, "member key"); Role = DeterministicSerializer.ReadByte(buffer, ref offset); }
        /// <summary>
        /// 12 for the three ints, then the encoded key, then 1 for Role.
        /// </summary>
        public int GetSerializedSize() { return 12 + DeterministicSerializer.GetStringSize(MemberKey) + 1; }
    }

    /// <summary>
    /// A fixed 14-byte command with no strings; Action and EntryRole go on the wire as one byte
    /// each.
    /// </summary>
    public struct SettlementMembershipCommand : IGameCommand, IDeterministicSerializable {
        public SettlementMembershipCommand(int entityId, SettlementMembershipAction action, int settlementId, int targetPlayerId, SettlementRole entryRole) {
            EntityId = entityId; Action = action; SettlementId = settlementId; TargetPlayerId = targetPlayerId; EntryRole = entryRole;
        }
        public int EntityId { get; private set; }
        public SettlementMembershipAction Action { get; private set; }
        public int SettlementId { get; private set; }
        public int TargetPlayerId { get; private set; }
        public SettlementRole EntryRole { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) { DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId); DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action); DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId); DeterministicSerializer.WriteInt32(buffer, ref offset, TargetPlayerId); DeterministicSerializer.WriteByte(buffer, ref offset, (byte)EntryRole); }
        /// <summary>
        /// Bytes are cast straight to the enums, so values with no named member come back
        /// unchanged.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) { EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset); Action = (SettlementMembershipAction)DeterministicSerializer.ReadByte(buffer, ref offset); SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset); TargetPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset); EntryRole = (SettlementRole)DeterministicSerializer.ReadByte(buffer, ref offset); }
        /// <summary>
        /// 4 + 1 + 4 + 4 + 1 = 14, in write order.
        /// </summary>
        public int GetSerializedSize() { return 4 + 1 + 4 + 4 + 1; }
    }

    /// <summary>
    /// Carries a 64-bit StructureId, the only long among these commands, for 13 bytes in all.
    /// </summary>
    public struct SettlementGateSetOpenCommand : IGameCommand, IDeterministicSerializable {
        public SettlementGateSetOpenCommand(int entityId, long structureId, bool open) {
            EntityId = entityId; StructureId = structureId; Open = open;
        }
        public int EntityId { get; private set; }
        public long StructureId { get; private set; }
        public bool Open { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            // BinaryPrimitives takes no offset, so the 8 bytes go into a slice and offset moves by
            // hand; Slice throws ArgumentOutOfRangeException when fewer than 8 bytes remain.
            BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), StructureId);
            offset += 8;
            DeterministicSerializer.WriteBool(buffer, ref offset, Open);
        }
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // Reads the same little-endian 8 bytes back, with the same manual advance.
            StructureId = BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(offset, 8));
            offset += 8;
            Open = DeterministicSerializer.ReadBool(buffer, ref offset);
        }
        /// <summary>
        /// 4 for EntityId, 8 for StructureId, and 1 counted for Open.
        /// </summary>
        public int GetSerializedSize() { return 4 + 8 + 1; }
    }

    public struct SettlementRepairCommand : IGameCommand, IDeterministicSerializable {
        /// <summary>
        /// All three ints are stored as given; 12 bytes on the wire.
        /// </summary>
        public SettlementRepairCommand(int entityId, int towerId, int targetTick) { EntityId = entityId; TowerId = towerId; TargetTick = targetTick; }
        public int EntityId { get; private set; }
        public int TowerId { get; private set; }
        public int TargetTick { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) { DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId); DeterministicSerializer.WriteInt32(buffer, ref offset, TowerId); DeterministicSerializer.WriteInt32(buffer, ref offset, TargetTick); }
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) { EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset); TowerId = DeterministicSerializer.ReadInt32(buffer, ref offset); TargetTick = DeterministicSerializer.ReadInt32(buffer, ref offset); }
        public int GetSerializedSize() { return 12; }
    }

    public struct SettlementDepositCommand : IGameCommand, IDeterministicSerializable {
        /// <summary>
        /// Amount is carried as a signed int with no range check here.
        /// </summary>
        public SettlementDepositCommand(int entityId, int settlementId, int amount) { EntityId = entityId; SettlementId = settlementId; Amount = amount; }
        public int EntityId { get; private set; }
        public int SettlementId { get; private set; }
        public int Amount { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) { DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId); DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId); DeterministicSerializer.WriteInt32(buffer, ref offset, Amount); }
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) { EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset); SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset); Amount = DeterministicSerializer.ReadInt32(buffer, ref offset); }
        public int GetSerializedSize() { return 12; }
    }

    /// <summary>
    /// Same 8-byte layout as SettlementDisbandCommand, so the payload bytes alone can't tell the
    /// two apart.
    /// </summary>
    public struct SettlementLeaveCommand : IGameCommand, IDeterministicSerializable {
        public SettlementLeaveCommand(int entityId, int settlementId) { EntityId = entityId; SettlementId = settlementId; }
        public int EntityId { get; private set; }
        public int SettlementId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) { DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId); DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId); }
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) { EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset); SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset); }
        public int GetSerializedSize() { return 8; }
    }

    /// <summary>
    /// Layout mirrors SettlementLeaveCommand byte for byte.
    /// </summary>
    public struct SettlementDisbandCommand : IGameCommand, IDeterministicSerializable {
        public SettlementDisbandCommand(int entityId, int settlementId) { EntityId = entityId; SettlementId = settlementId; }
        public int EntityId { get; private set; }
        public int SettlementId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) { DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId); DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId); }
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) { EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset); SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset); }
        public int GetSerializedSize() { return 8; }
    }

    public struct SettlementPardonCommand : IGameCommand, IDeterministicSerializable {
        /// <summary>
        /// AggressorKey shares the 64-char member-key cap.
        /// </summary>
        public SettlementPardonCommand(int entityId, int settlementId, string aggressorKey) { EntityId = entityId; SettlementId = settlementId; AggressorKey = SettlementCommandLimits.Cap(aggressorKey, SettlementCommandLimits.MaxMemberKeyLength); }
        public int EntityId { get; private set; }
        public int SettlementId { get; private set; }
        public string AggressorKey { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) { DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId); DeterministicSerializer.WriteInt32(buffer, ref offset, SettlementId); DeterministicSerializer.WriteString(buffer, ref offset, AggressorKey); }
        /// <summary>
        /// Over-long keys fail with a message naming the aggressor key field.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) { EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset); SettlementId = DeterministicSerializer.ReadInt32(buffer, ref offset); AggressorKey = SettlementCommandLimits.ReadCappedString(buffer, ref offset, SettlementCommandLimits.MaxMemberKeyLength, "aggressor key"); }
        /// <summary>
        /// 8 for the two ints plus the encoded key.
        /// </summary>
        public int GetSerializedSize() { return 8 + DeterministicSerializer.GetStringSize(AggressorKey); }
    }
}
