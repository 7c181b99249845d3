/*
 * Carries a request to cancel the issuer's in-progress building as two Int32 fields, player entity
 * then issue tick, written and read back in that same order through DeterministicSerializer.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>取消发起者当前在建的建筑。</summary>
public struct CancelBuildingCommand : IGameCommand
{
    public CancelBuildingCommand(int playerEntityId, int issuedTick)
    {
        PlayerEntityId = playerEntityId;
        IssuedTick = issuedTick;
    }

    public int PlayerEntityId { get; private set; }
    public int IssuedTick { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerEntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, IssuedTick);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        PlayerEntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        IssuedTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Eight bytes, four for each Int32 field; Serialize, Deserialize and this count must change
    /// together.
    /// </summary>
    public int GetSerializedSize() => 8;
}
