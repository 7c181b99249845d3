/*
 * Carries one chat line from server to client as a fixed-order record: sender entity id, channel
 * byte and arena index, followed by the sender name and message strings, all written through
 * DeterministicSerializer. ToBytes allocates exactly GetSerializedSize bytes and serializes into
 * them. FromBytes deserializes from offset zero into a fresh value and rejects the payload unless
 * every byte was consumed.
 */
using System;
using System.IO;
using CombatCore.Determinism;
using BrileTec.Shared.Commands;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Server→client payload for chat lines.
/// </summary>
public struct ChatMessagePayload : IDeterministicSerializable
{
    public ChatMessagePayload(int senderEntityId, string senderName, string message, ChatChannel channel, int arenaIndex)
    {
        SenderEntityId = senderEntityId;
        SenderName = senderName ?? string.Empty;
        Message = message ?? string.Empty;
        Channel = channel;
        ArenaIndex = arenaIndex;
    }

    public int SenderEntityId { get; private set; }
    public string SenderName { get; private set; }
    public string Message { get; private set; }
    public ChatChannel Channel { get; private set; }
    /// <summary>Arena index for <see cref="ChatChannel.Arena"/>; -1 for Global.</summary>
    public int ArenaIndex { get; private set; }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        DeterministicSerializer.WriteInt32(buffer, ref offset, SenderEntityId);
        // The channel travels as a single byte, so its enum values must fit in 0 to 255.
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Channel);
        DeterministicSerializer.WriteInt32(buffer, ref offset, ArenaIndex);
        DeterministicSerializer.WriteString(buffer, ref offset, SenderName);
        DeterministicSerializer.WriteString(buffer, ref offset, Message);
    }

    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        SenderEntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        Channel = (ChatChannel)DeterministicSerializer.ReadByte(buffer, ref offset);
        ArenaIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
        SenderName = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        Message = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
    }

    public int GetSerializedSize()
    {
        // The 4-byte sender id, 1-byte channel and 4-byte arena index come before the two strings,
        // so the fixed part is 9 bytes.
        return 4 + 1 + 4
            + DeterministicSerializer.GetStringSize(SenderName)
            + DeterministicSerializer.GetStringSize(Message);
    }

    public byte[] ToBytes()
    {
        var buffer = new byte[GetSerializedSize()];
        var offset = 0;
        Serialize(buffer, ref offset);
        return buffer;
    }

    public static ChatMessagePayload FromBytes(ReadOnlySpan<byte> bytes)
    {
        // The properties have private setters, so parsing fills a default value through
        // Deserialize instead of using the constructor. Null strings read from the wire become
        // empty.
        var result = new ChatMessagePayload();
        var offset = 0;
        result.Deserialize(bytes, ref offset);
        // The offset must land exactly on the end, so a payload with extra bytes throws instead of
        // being accepted.
        if (offset != bytes.Length)
        {
            throw new InvalidDataException("ChatMessagePayload has trailing bytes.");
        }
        return result;
    }
}
