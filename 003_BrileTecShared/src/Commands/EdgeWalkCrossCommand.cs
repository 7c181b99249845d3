/*
 * Wraps a single entity id as a command and writes or reads it as one Int32 at the caller's
 * offset. The serializer advances that offset so the next value can follow straight after.
 */
using CombatCore.Determinism;
using System;

namespace BrileTec.Shared.Commands
{
    ///<summary>
    ///Server-authoritative portal transition command.
    ///</summary>
    public struct EdgeWalkCrossCommand : IGameCommand, IDeterministicSerializable
    {
        public int EntityId { get; private set; }

        public EdgeWalkCrossCommand(int entityId)
        {
            EntityId = entityId;
        }

        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }

        public int GetSerializedSize()
        {
            // The only field is one Int32, so the command takes 4 bytes.
            return 4;
        }
    }
}
