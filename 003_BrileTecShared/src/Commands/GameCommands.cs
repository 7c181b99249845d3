/*
 * Player commands for skills, chat and squad orders, held as value types that write their
 * parameters to a byte span, or read them back, through DeterministicSerializer. In every struct,
 * Serialize and Deserialize visit the fields in the same order and advance an offset passed by
 * reference, so several commands can be packed back to back in one buffer. GetSerializedSize tells
 * a caller how many bytes Serialize will take, so the buffer can be sized first. For every struct
 * except the chat message, that size is a constant that must be kept in step with the field list
 * by hand.
 */
using CombatCore.Determinism;
using GameAgent.Abstractions;

namespace BrileTec.Shared.Commands
{
    /// <summary>Cast a skill assigned to the caster's hotbar slot toward a target point.</summary>
    public struct CastSkillCommand : IGameCommand, IDeterministicSerializable
    {
        /// <summary>
        /// The properties have private setters, so only this constructor and Deserialize can assign
        /// them; callers can only read the values.
        /// </summary>
        public CastSkillCommand(int entityId, int hotbarSlot, float targetX, float targetY)
        {
            EntityId = entityId;
            HotbarSlot = hotbarSlot;
            TargetX = targetX;
            TargetY = targetY;
        }

        public int EntityId { get; private set; }
        public int HotbarSlot { get; private set; }
        public float TargetX { get; private set; }
        public float TargetY { get; private set; }

        /// <summary>
        /// The field order here is the wire layout: EntityId, HotbarSlot, TargetX, TargetY.
        /// Deserialize must read them back in exactly this order, or every later field is decoded
        /// from the wrong bytes.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, HotbarSlot);
            DeterministicSerializer.WriteSingle(buffer, ref offset, TargetX);
            DeterministicSerializer.WriteSingle(buffer, ref offset, TargetY);
        }

        /// <summary>
        /// This assigns through the private setters of this instance. Called on a temporary copy of
        /// the struct, such as one read from a readonly field, the decoded values are lost with the
        /// copy.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            HotbarSlot = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetX = DeterministicSerializer.ReadSingle(buffer, ref offset);
            TargetY = DeterministicSerializer.ReadSingle(buffer, ref offset);
        }

        /// <summary>
        /// Two Int32 and two Single fields at four bytes each give 4 + 4 + 4 + 4 = 16. Adding or
        /// removing a field means changing this constant as well as both methods.
        /// </summary>
        public int GetSerializedSize() => 16;
    }

    /// <summary>Assign a skill to a hotbar slot.</summary>
    public struct AssignSkillSlotCommand : IGameCommand, IDeterministicSerializable
    {
        public AssignSkillSlotCommand(int entityId, int hotbarSlot, int skillTemplateId)
        {
            EntityId = entityId;
            HotbarSlot = hotbarSlot;
            SkillTemplateId = skillTemplateId;
        }

        public int EntityId { get; private set; }
        public int HotbarSlot { get; private set; }
        public int SkillTemplateId { get; private set; }

        /// <summary>
        /// Three Int32 values, matching the 12 bytes reported by GetSerializedSize.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, HotbarSlot);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SkillTemplateId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            HotbarSlot = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SkillTemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize() => 12;
    }

    /// <summary>Upgrade a skill.</summary>
    public struct UpgradeSkillCommand : IGameCommand, IDeterministicSerializable
    {
        public UpgradeSkillCommand(int entityId, int skillTemplateId)
        {
            EntityId = entityId;
            SkillTemplateId = skillTemplateId;
        }

        public int EntityId { get; private set; }
        public int SkillTemplateId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SkillTemplateId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SkillTemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        /// <summary>
        /// Two Int32 fields: 4 + 4 = 8 bytes.
        /// </summary>
        public int GetSerializedSize() => 8;
    }

    /// <summary>Equip a passive skill into a passive hotbar slot.</summary>
    public struct AssignPassiveSkillSlotCommand : IGameCommand, IDeterministicSerializable
    {
        public AssignPassiveSkillSlotCommand(int entityId, int passiveSlot, int skillTemplateId)
        {
            EntityId = entityId;
            PassiveSlot = passiveSlot;
            SkillTemplateId = skillTemplateId;
        }

        public int EntityId { get; private set; }
        public int PassiveSlot { get; private set; }
        public int SkillTemplateId { get; private set; }

        /// <summary>
        /// Same three-integer layout as AssignSkillSlotCommand, but the middle value is a passive
        /// slot index rather than a hotbar slot.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, PassiveSlot);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SkillTemplateId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            PassiveSlot = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SkillTemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize() => 12;
    }

    /// <summary>Send a chat message.</summary>
    public struct ChatMessageCommand : IGameCommand, IDeterministicSerializable
    {
        public ChatMessageCommand(
            int entityId,
            string message,
            ChatChannel channel = BrileTec.Shared.Commands.ChatChannel.Arena)
        {
            EntityId = entityId;
            // A null message is stored as the empty string, so Serialize and GetStringSize do not
            // receive null from a command built here.
            Message = message ?? string.Empty;
            Channel = channel;
        }

        public int EntityId { get; private set; }
        public string Message { get; private set; }

        /// <summary>Routing hint.</summary>
        public ChatChannel Channel { get; private set; }

        /// <summary>
        /// The channel is written as one byte before the variable-length message, so both fixed
        /// fields sit at known offsets and only the string's length varies.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            // The enum is narrowed to a single byte, and Deserialize casts that byte straight back
            // to ChatChannel.
            DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Channel);
            DeterministicSerializer.WriteString(buffer, ref offset, Message);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Channel = (ChatChannel)DeterministicSerializer.ReadByte(buffer, ref offset);
            // A null result from ReadString is replaced with the empty string, matching what the
            // constructor does.
            Message = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        }

        /// <summary>
        /// The size depends on the text: 4 bytes of EntityId, plus 1 channel byte, plus whatever
        /// GetStringSize reports for Message. It is computed on each call from the current Message.
        /// </summary>
        public int GetSerializedSize()
            => 4 + 1 + DeterministicSerializer.GetStringSize(Message);
    }

    /// <summary>Issues a squad order for the connected player.</summary>
    public struct SquadOrderCommand : IGameCommand, IDeterministicSerializable
    {
        /// <summary>
        /// Unlike the other commands, this one is keyed by PlayerId and aims at an X/Z destination.
        /// OrderKind and Param are raw bytes that are carried unchanged.
        /// </summary>
        public SquadOrderCommand(int playerId, byte orderKind, byte param, float destX, float destZ, int durationTicks)
        {
            PlayerId = playerId;
            OrderKind = orderKind;
            Param = param;
            DestX = destX;
            DestZ = destZ;
            DurationTicks = durationTicks;
        }

        public int PlayerId { get; private set; }
        public byte OrderKind { get; private set; }
        public byte Param { get; private set; }
        public float DestX { get; private set; }
        public float DestZ { get; private set; }
        public int DurationTicks { get; private set; }

        /// <summary>
        /// Layout: PlayerId, OrderKind, Param, DestX, DestZ, DurationTicks. The two single bytes
        /// sit between the Int32 and the floats, so DestX starts 6 bytes after the start of the
        /// command.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
            DeterministicSerializer.WriteByte(buffer, ref offset, OrderKind);
            DeterministicSerializer.WriteByte(buffer, ref offset, Param);
            DeterministicSerializer.WriteSingle(buffer, ref offset, DestX);
            DeterministicSerializer.WriteSingle(buffer, ref offset, DestZ);
            DeterministicSerializer.WriteInt32(buffer, ref offset, DurationTicks);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            OrderKind = DeterministicSerializer.ReadByte(buffer, ref offset);
            Param = DeterministicSerializer.ReadByte(buffer, ref offset);
            DestX = DeterministicSerializer.ReadSingle(buffer, ref offset);
            DestZ = DeterministicSerializer.ReadSingle(buffer, ref offset);
            DurationTicks = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        /// <summary>
        /// One term per field in write order: 4 + 1 + 1 + 4 + 4 + 4 = 18 bytes.
        /// </summary>
        public int GetSerializedSize() => 4 + 1 + 1 + 4 + 4 + 4;
    }
}
