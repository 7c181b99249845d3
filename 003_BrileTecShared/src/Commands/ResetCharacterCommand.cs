/*
 * Carries a character-reset request with the entity id, the typed confirmation phrase and an
 * optional character name; the two strings make its size depend on their content.
 */
using System.Text.Json.Serialization;
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>确认 UI 二次确认后发给 server，清空 player 进度。</summary>
/// <remarks>
/// 二次确认是 UX：UI 拿到 Phrase + 展示当前角色摘要，玩家键入 "RESET" 后才发送。
/// 服务器仍校验 Phrase 防止脚本绕过。
/// </remarks>
public struct ResetCharacterCommand : IGameCommand
{
    /// <summary>
    /// The expected confirmation text; this struct stores ConfirmPhrase as typed and never compares
    /// it with Phrase itself.
    /// </summary>
    public const string Phrase = "RESET";

    /// <summary>
    /// Null arguments become empty strings, so a constructed command hands non-null values to
    /// Serialize and GetStringSize.
    /// </summary>
    public ResetCharacterCommand(int entityId, string confirmPhrase, string characterName = null)
    {
        EntityId = entityId;
        ConfirmPhrase = confirmPhrase ?? string.Empty;
        CharacterName = characterName ?? string.Empty;
    }

    public int EntityId { get; private set; }
    public string ConfirmPhrase { get; private set; }
    public string CharacterName { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteString(buffer, ref offset, ConfirmPhrase);
        DeterministicSerializer.WriteString(buffer, ref offset, CharacterName);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        ConfirmPhrase = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        CharacterName = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
    }

    /// <summary>
    /// Four bytes for the id plus each string's reported size, recomputed on every call from the
    /// current values.
    /// </summary>
    public int GetSerializedSize() => 4
        + DeterministicSerializer.GetStringSize(ConfirmPhrase)
        + DeterministicSerializer.GetStringSize(CharacterName);
}
