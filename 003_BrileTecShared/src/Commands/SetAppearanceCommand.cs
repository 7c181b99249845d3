/*
 * Command carrying an entity id and a 64-bit packed appearance value, written as 12 little-endian
 * bytes: the Int32 id first, then the Int64 value. Serialize and Deserialize each advance the
 * caller's offset by 4 and then by 8, so both must keep this field order and the total must stay
 * equal to GetSerializedSize's 4 + 8.
 */
using System.Buffers.Binary;
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>Command to update an actor's appearance state.</summary>
public struct SetAppearanceCommand : IGameCommand, IDeterministicSerializable
{
  public SetAppearanceCommand(int entityId, long packed)
  {
    EntityId = entityId;
    Packed = packed;
  }

  public int EntityId { get; private set; }
  public long Packed { get; private set; }

  public int GetSerializedSize() => 4 + 8;

  public void Serialize(Span<byte> buffer, ref int offset)
  {
    BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(offset), EntityId);
    offset += 4;
    BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset), Packed);
    offset += 8;
  }

  public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
  {
    EntityId = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(offset));
    offset += 4;
    Packed = BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(offset));
    offset += 8;
  }
}
