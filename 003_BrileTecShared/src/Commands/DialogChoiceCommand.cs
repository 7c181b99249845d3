/*
 * Carries a player's choice in a dialog as four Int32 ids (entity, decision point, option and
 * dialog instance), written and read in that order at a fixed 16 bytes.
 */
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>下行：玩家在 DiplomacyDialog 选择某个选项。Server 收到后调用
/// DiplomacyDialogService.ApplyChoice，触发变强动作 + 关闭会话 + 推 GPAA decision。</summary>
public struct DialogChoiceCommand : IGameCommand
{
    /// <summary>
    /// All four parameters are plain int, so swapped arguments still compile; they are stored and
    /// serialized in this same order.
    /// </summary>
    public DialogChoiceCommand(int entityId, int decisionPointId, int optionId, int dialogInstanceId)
    {
        EntityId = entityId;
        DecisionPointId = decisionPointId;
        OptionId = optionId;
        DialogInstanceId = dialogInstanceId;
    }

    public int EntityId { get; private set; }
    public int DecisionPointId { get; private set; }
    public int OptionId { get; private set; }
    public int DialogInstanceId { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, DecisionPointId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, OptionId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, DialogInstanceId);
    }

    /// <summary>
    /// Field order here must mirror Serialize exactly, or the ids come back shifted into the wrong
    /// properties.
    /// </summary>
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        DecisionPointId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        OptionId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        DialogInstanceId = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Sixteen bytes: four Int32 fields at four bytes each.
    /// </summary>
    public int GetSerializedSize() => 16;
}
