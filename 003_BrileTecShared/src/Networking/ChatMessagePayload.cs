using System;
using System.IO;
using System.Text.Json;
using CombatCore.Determinism;
using GameAgent.Abstractions;
using BrileTec.Shared.Commands;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Wire-format payload for chat messages.
/// </summary>
public struct ChatMessagePayload : IDeterministicSerializable
{
    /// <summary>Gets the optional agent-conversation metadata; null for ordinary player chat or legacy payloads.</summary>
    public ConversationMetadata? Metadata { get; private set; }

    /// <summary>
    /// Creates a chat message payload.
    /// </summary>
    /// <param name="senderEntityId">The sender's entity identifier.</param>
    /// <param name="senderName">The sender's display name.</param>
    /// <param name="message">The chat message text.</param>
    /// <param name="channel">The chat channel.</param>
    /// <param name="arenaIndex">The arena index.</param>
    /// <param name="metadata">The optional agent-conversation metadata.</param>
    /// <param name="onlyPlayerId">The optional target player ID; zero for non-private chat.</param>
    [System.Text.Json.Serialization.JsonConstructor]
    public ChatMessagePayload(int senderEntityId, string senderName, string message, ChatChannel channel, int arenaIndex,
        ConversationMetadata? metadata = null, int onlyPlayerId = 0)
    {
        this.SenderEntityId = senderEntityId;
        this.SenderName = senderName ?? string.Empty;
        this.Message = message ?? string.Empty;
        this.Channel = channel;
        this.ArenaIndex = arenaIndex;
        this.Metadata = metadata;
        this.OnlyPlayerId = onlyPlayerId;
    }

    /// <summary>Gets the sender's entity identifier.</summary>
    public int SenderEntityId { get; private set; }
    /// <summary>Gets the sender's display name.</summary>
    public string SenderName { get; private set; }
    /// <summary>Gets the chat message text.</summary>
    public string Message { get; private set; }
    /// <summary>Gets the chat channel.</summary>
    public ChatChannel Channel { get; private set; }
    /// <summary>Gets the arena index.</summary>
    public int ArenaIndex { get; private set; }
    /// <summary>Gets the optional target player ID. Zero means this chat is not private.</summary>
    public int OnlyPlayerId { get; private set; }

    /// <summary>Serializes the payload to a buffer.</summary>
    /// <param name="buffer">The output buffer.</param>
    /// <param name="offset">The write offset, advanced after writing.</param>
    public void Serialize(Span<byte> buffer, ref int offset)
    {
        // Field order here is the wire format and must match Deserialize exactly; reordering a
        // write breaks every reader.
        DeterministicSerializer.WriteInt32(buffer, ref offset, this.SenderEntityId);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)this.Channel);
        DeterministicSerializer.WriteInt32(buffer, ref offset, this.ArenaIndex);
        DeterministicSerializer.WriteString(buffer, ref offset, this.SenderName);
        DeterministicSerializer.WriteString(buffer, ref offset, this.Message);
        DeterministicSerializer.WriteInt32(buffer, ref offset, this.OnlyPlayerId);
        // A null Metadata goes out as an empty string, and Deserialize turns an empty string back
        // into null.
        DeterministicSerializer.WriteString(buffer, ref offset,
            this.Metadata == null ? string.Empty : JsonSerializer.Serialize(this.Metadata));
    }

    /// <summary>Deserializes the payload from a buffer.</summary>
    /// <param name="buffer">The input buffer.</param>
    /// <param name="offset">The read offset, advanced after reading.</param>
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        this.SenderEntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        // The byte cast accepts any value from 0 to 255, so the channel is range-checked only
        // after all fields are read.
        this.Channel = (ChatChannel)DeterministicSerializer.ReadByte(buffer, ref offset);
        this.ArenaIndex = DeterministicSerializer.ReadInt32(buffer, ref offset);
        this.SenderName = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        this.Message = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        this.OnlyPlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        string metadataJson = DeterministicSerializer.ReadString(buffer, ref offset) ?? string.Empty;
        // The 32 * 1024 = 32768 character cap is applied before the JSON parse, so an oversized
        // string is rejected before parsing.
        if (metadataJson.Length > 32 * 1024)
            throw new InvalidDataException("Chat metadata too large.");
        this.Metadata = metadataJson.Length == 0
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<ConversationMetadata>(metadataJson);
        // The constructor does not apply these limits; they are checked only on read. The rule is:
        // message up to 200 characters, name up to 100, and metadata with every reference field
        // present and both enums defined.
        if (!Enum.IsDefined(typeof(ChatChannel), this.Channel)
            || this.Message.Length > 200
            || this.SenderName.Length > 100
            || (this.Metadata is { } metadata
                && (metadata.AgentKey == null
                    || metadata.RecipientName == null
                    || metadata.MessageId == null
                    || metadata.ReplyTo == null
                    || !Enum.IsDefined(metadata.Kind)
                    || !Enum.IsDefined(metadata.Disposition))))
            throw new InvalidDataException("Invalid chat payload.");
    }

    /// <summary>Gets the serialized size in bytes.</summary>
    public int GetSerializedSize()
    {
        // This must stay in step with Serialize. The 9 covers the sender id, channel byte and
        // arena index, and the 4 covers OnlyPlayerId. Metadata is serialized to JSON here and
        // again in Serialize, so both calls must produce the same text.
        return 9 + DeterministicSerializer.GetStringSize(this.SenderName)
            + DeterministicSerializer.GetStringSize(this.Message) + 4
            + DeterministicSerializer.GetStringSize(this.Metadata == null ? string.Empty : JsonSerializer.Serialize(this.Metadata));
    }

    /// <summary>Converts this payload to a byte array.</summary>
    public byte[] ToBytes()
    {
        byte[] result = new byte[this.GetSerializedSize()];
        int offset = 0;
        this.Serialize(result, ref offset);
        return result;
    }

    /// <summary>Creates a payload from a byte array.</summary>
    /// <param name="bytes">The input bytes.</param>
    /// <returns>The deserialized payload.</returns>
    public static ChatMessagePayload FromBytes(ReadOnlySpan<byte> bytes)
    {
        var payload = new ChatMessagePayload();
        int offset = 0;
        payload.Deserialize(bytes, ref offset);
        // The whole span must be consumed, so a payload with extra bytes appended is rejected
        // rather than partly read.
        if (offset != bytes.Length)
            throw new System.IO.InvalidDataException("ChatMessagePayload has trailing bytes.");
        return payload;
    }
}
