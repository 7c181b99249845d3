/*
 * Defines two fixed-size skill commands: one casts the skill in a hotbar slot at a point, the
 * other binds a skill template to a slot. Both store their constructor arguments unchanged and
 * write them in declaration order. Deserialize reads them back in that order, and
 * GetSerializedSize returns the fixed total.
 */
using System;
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands {
    /// <summary>
    /// Casts the skill assigned to one hotbar slot at a target position.
    /// </summary>
    public struct CastSkillCommand : IGameCommand, IDeterministicSerializable {
        /// <summary>
        /// No range check on the slot or the coordinates; values go on the wire as given.
        /// </summary>
        public CastSkillCommand(int entityId, int hotbarSlot, float targetX, float targetY) {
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
        /// Layout: EntityId, HotbarSlot, TargetX, TargetY, each written through
        /// DeterministicSerializer.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset) {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, HotbarSlot);
            DeterministicSerializer.WriteSingle(buffer, ref offset, TargetX);
            DeterministicSerializer.WriteSingle(buffer, ref offset, TargetY);
        }
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            HotbarSlot = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetX = DeterministicSerializer.ReadSingle(buffer, ref offset);
            TargetY = DeterministicSerializer.ReadSingle(buffer, ref offset);
        }
        /// <summary>
        /// Two ints and two floats: 16 bytes.
        /// </summary>
        public int GetSerializedSize() { return 4 + 4 + 4 + 4; }
    }

    /// <summary>
    /// Binds a skill to a hotbar slot.
    /// </summary>
    public struct AssignSkillSlotCommand : IGameCommand, IDeterministicSerializable {
        /// <summary>
        /// The slot and the template ID are stored without checks.
        /// </summary>
        public AssignSkillSlotCommand(int entityId, int hotbarSlot, int skillTemplateId) {
            EntityId = entityId;
            HotbarSlot = hotbarSlot;
            SkillTemplateId = skillTemplateId;
        }

        public int EntityId { get; private set; }
        public int HotbarSlot { get; private set; }
        public int SkillTemplateId { get; private set; }

        public void Serialize(Span<byte> buffer, ref int offset) {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, HotbarSlot);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SkillTemplateId);
        }
        /// <summary>
        /// Reads back EntityId, HotbarSlot and SkillTemplateId in write order.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            HotbarSlot = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SkillTemplateId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }
        /// <summary>
        /// Three ints: 12 bytes.
        /// </summary>
        public int GetSerializedSize() { return 4 + 4 + 4; }
    }
}
