/*
 * Sends a diplomacy change for an entity as an Int32 id followed by a team byte and a stance byte,
 * read back in the same order.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

public struct SetDiplomacyCommand : IGameCommand
{
    /// <summary>
    /// Team and stance stay raw bytes; no enum mapping or range check is applied here.
    /// </summary>
    public SetDiplomacyCommand(int entityId, byte team, byte stance)
    {
        EntityId = entityId;
        Team = team;
        Stance = stance;
    }

    public int EntityId { get; private set; }
    public byte Team { get; private set; }
    public byte Stance { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteByte(buffer, ref offset, Team);
        DeterministicSerializer.WriteByte(buffer, ref offset, Stance);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Team = DeterministicSerializer.ReadByte(buffer, ref offset);
        Stance = DeterministicSerializer.ReadByte(buffer, ref offset);
    }

    /// <summary>
    /// Six bytes: four for EntityId and one each for Team and Stance; widening either byte field
    /// changes this.
    /// </summary>
    public int GetSerializedSize() => 6;
}
