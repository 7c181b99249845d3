using System;
using System.Text;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Represents a message sent from server to a specific client for UI display.
/// </summary>
public sealed class ServerMessage
{
    /// <summary>
    /// Message type for categorization.
    /// </summary>
    public ServerMessageType MessageType { get; set; }

    /// <summary>
    /// User-facing message text.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Optional context data (e.g., session ID, lock name, etc.).
    /// </summary>
    public string? Context { get; set; }

    /// <summary>
    /// Serializes the message to a byte array for transmission.
    /// </summary>
    public byte[] ToBytes()
    {
        var messageBytes = Encoding.UTF8.GetBytes(Message ?? string.Empty);
        // A null context and an empty one both go out as length zero, and FromBytes turns either
        // back into null.
        var contextBytes = Encoding.UTF8.GetBytes(Context ?? string.Empty);

        // Each length travels in a two-byte field, so 65535 bytes is the most either string can
        // carry.
        if (messageBytes.Length > 65535 || contextBytes.Length > 65535)
        {
            throw new InvalidOperationException("Message or context too long");
        }

        // Format: [type:1] [msg_len:2] [msg:n] [ctx_len:2] [ctx:m]
        var buffer = new byte[1 + 2 + messageBytes.Length + 2 + contextBytes.Length];
        int offset = 0;

        buffer[offset++] = (byte)MessageType;
        // Lengths are big-endian, high byte first: 300 bytes is written as 0x01 then 0x2C.
        buffer[offset++] = (byte)(messageBytes.Length >> 8);
        buffer[offset++] = (byte)(messageBytes.Length & 0xFF);
        Array.Copy(messageBytes, 0, buffer, offset, messageBytes.Length);
        offset += messageBytes.Length;

        buffer[offset++] = (byte)(contextBytes.Length >> 8);
        buffer[offset++] = (byte)(contextBytes.Length & 0xFF);
        if (contextBytes.Length > 0)
        {
            Array.Copy(contextBytes, 0, buffer, offset, contextBytes.Length);
        }

        return buffer;
    }

    /// <summary>
    /// Deserializes a message from a byte array.
    /// </summary>
    public static ServerMessage FromBytes(ReadOnlySpan<byte> data)
    {
        // Five bytes is the smallest valid frame: the type byte plus two zero-length fields.
        if (data.Length < 1 + 2 + 2)
        {
            throw new InvalidOperationException("Invalid server message data");
        }

        int offset = 0;
        var messageType = (ServerMessageType)data[offset++];

        var messageLength = (data[offset++] << 8) | data[offset++];
        if (offset + messageLength > data.Length)
        {
            throw new InvalidOperationException("Invalid message length");
        }

        var message = Encoding.UTF8.GetString(data.Slice(offset, messageLength));
        offset += messageLength;

        string? context = null;
        // The context length field may be absent; a missing field, a zero length or a length past
        // the end all leave Context null without an error.
        if (offset + 2 <= data.Length)
        {
            var contextLength = (data[offset++] << 8) | data[offset++];
            if (contextLength > 0 && offset + contextLength <= data.Length)
            {
                context = Encoding.UTF8.GetString(data.Slice(offset, contextLength));
            }
        }

        return new ServerMessage
        {
            MessageType = messageType,
            Message = message,
            Context = context,
        };
    }
}
