/*
 * Carries a trade-cancel request's entity id and session id, written as two 32-bit integers
 * through DeterministicSerializer with the entity id first. Deserialize must read them back in
 * that same order.
 */
using System;
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

public struct TradeCancelCommand : IGameCommand, IDeterministicSerializable
{
    public TradeCancelCommand(int entityId, int sessionId)
    {
        EntityId = entityId;
        SessionId = sessionId;
    }

    public int EntityId { get; private set; }
    public int SessionId { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset) { DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId); DeterministicSerializer.WriteInt32(buffer, ref offset, SessionId); }
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) { EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset); SessionId = DeterministicSerializer.ReadInt32(buffer, ref offset); }
    /// <summary>
    /// Two four-byte integers give a fixed size of eight bytes.
    /// </summary>
    public int GetSerializedSize() => 8;
}
