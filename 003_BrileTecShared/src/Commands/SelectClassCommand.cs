/*
 * Sends the chosen class id and an optional character name for an entity; both strings become
 * empty when null, and the name is optional when reading as well.
 */
using System.Text.Json.Serialization;
using CombatCore.Determinism;

namespace BrileTec.Shared.Commands;

/// <summary>玩家在创角 UI 选定职业后发送，服务器切换 ClassComponent.CurrentClassId 并写库。</summary>
public struct SelectClassCommand : IGameCommand
{
    public SelectClassCommand(int entityId, string classId, string characterName = null)
    {
        EntityId = entityId;
        ClassId = classId ?? string.Empty;
        CharacterName = characterName ?? string.Empty;
    }

    public int EntityId { get; private set; }

    /// <summary>ClassTemplate.ClassId，如 "warrior"。</summary>
    public string ClassId { get; private set; }
    public string CharacterName { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, EntityId);
        DeterministicSerializer.WriteString(buffer, ref offset, ClassId);
        DeterministicSerializer.WriteString(buffer, ref offset, CharacterName);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        EntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        ClassId = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        // The name is read only while bytes remain, so a payload ending right after ClassId yields
        // an empty name and ReadString is not called on an exhausted buffer.
        CharacterName = offset < buffer.Length ? (DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty) : string.Empty;
    }

    /// <summary>
    /// Counts both strings even when CharacterName is empty, matching Serialize, which always
    /// writes it.
    /// </summary>
    public int GetSerializedSize() => 4 + DeterministicSerializer.GetStringSize(ClassId) + DeterministicSerializer.GetStringSize(CharacterName);
}
