using System;
using System.Buffers.Binary;
using System.Text.Json.Serialization;
using CombatCore.Determinism;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Commands;

/// <summary>
/// Records one guide action on a catalog topic. The topic must exist and its revision must match
/// the lesson revision sent.
/// </summary>
public struct GuideProgressCommand : IGameCommand, IDeterministicSerializable
{
    [JsonInclude] public int PlayerId { get; private set; }
    [JsonInclude] public string TopicId { get; private set; }
    [JsonInclude] public int LessonRevision { get; private set; }
    [JsonInclude] public GuideProgressAction Action { get; private set; }
    [JsonInclude] public int Answer { get; private set; }

    public GuideProgressCommand(int playerId, string topicId, int lessonRevision,
        GuideProgressAction action, int answer = -1)
    {
        PlayerId = playerId;
        TopicId = topicId;
        LessonRevision = lessonRevision;
        Action = action;
        Answer = answer;
        Validate();
    }

    /// <summary>
    /// Progress is limited to catalog topics and one valid action.  The answer
    /// value is meaningful only for quiz answers; a signed invalid sentinel
    /// remains serializable so tampered packets reach [Validate] as protocol
    /// errors rather than disconnecting earlier with a generic parser error.
    /// </summary>
    public void Validate()
    {
        // For Answer, the topic must have a correct answer and the choice must be 0, 1 or 2. For
        // every other action, Answer must be the -1 sentinel.
        if (PlayerId <= 0 || !GameGuideCatalog.TryGet(TopicId, out var topic)
            || topic.Revision != LessonRevision || !Enum.IsDefined(Action)
            || (Action == GuideProgressAction.Answer
                ? topic.CorrectAnswer < 0 || Answer is < 0 or > 2
                : Answer != -1))
            throw new ArgumentException("Invalid guide interaction.");
    }
    /// <summary>
    /// 15 fixed bytes (version 1, player 4, revision 4, action 1, answer 4, topic length 1) plus
    /// the UTF-8 topic bytes.
    /// </summary>
    public int GetSerializedSize() => 15 + System.Text.Encoding.UTF8.GetByteCount(TopicId);
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        Validate();
        // Format version byte, which Deserialize requires to be 1.
        DeterministicSerializer.WriteByte(buffer, ref offset, 1);
        DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
        DeterministicSerializer.WriteInt32(buffer, ref offset, LessonRevision);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
        DeterministicSerializer.WriteInt32(buffer, ref offset, Answer);
        var topicBytes = System.Text.Encoding.UTF8.GetBytes(TopicId);
        // The topic length is a single byte. Deserialize accepts only 1..48 bytes.
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)topicBytes.Length);
        topicBytes.CopyTo(buffer[offset..]);
        offset += topicBytes.Length;
    }
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        // 16 bytes is the fixed part plus at least one topic byte.
        if (buffer.Length - offset < 16
            || DeterministicSerializer.ReadByte(buffer, ref offset) != 1)
            throw new ArgumentException("Unsupported guide interaction.");
        PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        LessonRevision = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Action = (GuideProgressAction)DeterministicSerializer.ReadByte(buffer, ref offset);
        Answer = DeterministicSerializer.ReadInt32(buffer, ref offset);
        int topicLength = DeterministicSerializer.ReadByte(buffer, ref offset);
        // The topic must be the last thing in the buffer, with no trailing bytes.
        if (topicLength is < 1 or > 48 || buffer.Length - offset != topicLength)
            throw new ArgumentException("Invalid guide topic length.");
        // The shared strict UTF-8 decoder fails closed on malformed full
        // payloads, including a final byte truncated beneath the declared
        // length, instead of allowing replacement characters into the command.
        TopicId = ProtocolBinaryIO.StrictUtf8.GetString(buffer.Slice(offset, topicLength));
        offset += topicLength;
        // Checks the topic against the catalog, so unknown or outdated topics are rejected after
        // decoding.
        Validate();
    }
}
