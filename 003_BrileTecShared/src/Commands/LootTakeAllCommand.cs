/*
 * Packs an entity id and a container id as two Int32 values, entity first, and unpacks them in the
 * same order. The shared offset moves past each value, so the caller can keep writing or reading
 * after this command.
 */
using CombatCore.Determinism;
using System;
using System.Buffers.Binary;

namespace BrileTec.Shared.Commands
{
    ///<summary>
    ///Take all items from a loot container in one request.
    ///</summary>
    public struct LootTakeAllCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public int ContainerId { get; private set; }

        public LootTakeAllCommand(int entityId, int containerId)
        {
            EntityId = entityId;
            ContainerId = containerId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, ContainerId);
        }

        /// <summary>
        /// Both fields are plain Int32 values, so swapping these reads would quietly exchange the
        /// two ids without raising any error.
        /// </summary>
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            ContainerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // Two Int32 fields give 8 bytes.
            return 8;
        }
    }
}
