/*
 * Sends an entity id and an NPC id as two Int32 values, written and read in that order. Together
 * the two calls advance the caller's offset by 8 bytes.
 */
using CombatCore.Determinism;
using System;

namespace BrileTec.Shared.Commands
{
    ///<summary>
    ///Server-authoritative NPC interaction request.
    ///</summary>
    public struct NpcInteractCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public int NpcId { get; private set; }

        public NpcInteractCommand(int entityId, int npcId)
        {
            EntityId = entityId;
            NpcId = npcId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, NpcId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            // NpcId follows EntityId, as it does in Serialize.
            NpcId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // Two Int32 fields give 8 bytes.
            return 8;
        }
    }
}
