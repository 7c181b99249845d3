/*
 * Command carrying one entity id, serialized as a single Int32 through DeterministicSerializer;
 * GetSerializedSize reports 4 bytes, matching the one value that Serialize writes and Deserialize
 * reads.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

public struct GrantAdminBoundSetCommand : IGameCommand, IDeterministicSerializable
{
  public GrantAdminBoundSetCommand(int entityId)
  {
    EntityId = entityId;
  }

  public int EntityId { get; private set; }

  public void Serialize(Span<byte> buffer, ref int offset) => DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);

  public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) => EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);

  public int GetSerializedSize() => sizeof(int);
}
