/*
 * Links an entity, the NPC offering the quest and the quest id as three Int32 values, written and
 * read in that order at the caller's offset.
 */
using CombatCore.Determinism;
using System;

namespace BrileTec.Shared.Commands
{
    ///<summary>Accept a quest from an NPC dialog.</summary>
    public struct QuestAcceptCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }
        public int NpcId { get; private set; }
        public int QuestId { get; private set; }

        public QuestAcceptCommand(int entityId, int npcId, int questId)
        {
            EntityId = entityId;
            NpcId = npcId;
            QuestId = questId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, NpcId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, QuestId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            // The read order must match Serialize, or NpcId and QuestId would swap without any
            // error.
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            NpcId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            QuestId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // Three Int32 fields give 12 bytes.
            return 12;
        }
    }
}
