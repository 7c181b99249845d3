/*
 * Sets an entity's selected target by sending two Int32 ids, the selecting entity then the target,
 * in a fixed order.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>
/// Both ids are plain ints, so swapped constructor arguments still compile.
/// </summary>
public struct SelectTargetCommand : IGameCommand
{
    public SelectTargetCommand(int entityId, int targetId)
    {
        EntityId = entityId;
        TargetId = targetId;
    }

    public int EntityId { get; private set; }
    public int TargetId { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TargetId);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        TargetId = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Eight bytes: EntityId and TargetId at four each.
    /// </summary>
    public int GetSerializedSize() => 8;
}
