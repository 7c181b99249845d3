/*
 * Asks for a single slot of a loot container as three Int32 values (entity, container, slot),
 * written and read in that order at the caller's offset.
 */
using CombatCore.Determinism;
using System;
using System.Buffers.Binary;

namespace BrileTec.Shared.Commands
{
    public struct LootTakeItemCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public int ContainerId { get; private set; }
        /// <summary>
        /// Stored exactly as sent; this type does not reject a negative or out-of-range slot.
        /// </summary>
        public int SlotIndex { get; private set; }

        public LootTakeItemCommand(int entityId, int containerId, int slotIndex)
        {
            EntityId = entityId;
            ContainerId = containerId;
            SlotIndex = slotIndex;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, ContainerId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, SlotIndex);
        }

        /// <summary>
        /// The order must match Serialize; a mismatch would shift every field by 4 bytes with no
        /// error.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            ContainerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            SlotIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // Three Int32 fields of 4 bytes each give 12 bytes.
            return 12;
        }
    }
}
