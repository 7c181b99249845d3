/*
 * Requests demolition of a wall or gate at a tower's slot as three Int32 fields, player, tower and
 * target tick, serialized and read back in that fixed order.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>在指定塔台格子拆除城墙或城门。</summary>
public struct DemolishBuildPieceCommand : IGameCommand
{
    public DemolishBuildPieceCommand(int playerId, int towerId, int targetTick)
    {
        PlayerId = playerId;
        TowerId = towerId;
        TargetTick = targetTick;
    }

    /// <summary>发起施工的玩家 ID。</summary>
    public int PlayerId { get; private set; }
    /// <summary>目标塔台 ID（决定拆除槽位）。</summary>
    public int TowerId { get; private set; }
    /// <summary>目标槽位的 tick。</summary>
    public int TargetTick { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TowerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TargetTick);
    }

    /// <summary>
    /// Reads must keep the PlayerId, TowerId, TargetTick order that Serialize writes, since the
    /// bytes carry no field names.
    /// </summary>
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        PlayerId   = DeterministicSerializer.ReadInt32(buffer, ref offset);
        TowerId    = DeterministicSerializer.ReadInt32(buffer, ref offset);
        TargetTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Twelve bytes, four for each of the three Int32 fields; Serialize, Deserialize and this count
    /// change together.
    /// </summary>
    public int GetSerializedSize() => 12;
}
