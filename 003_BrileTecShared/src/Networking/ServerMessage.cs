/*
 * Encodes a server message as a compact binary frame and parses it back. The frame is one type
 * byte, a two-byte big-endian message length, the UTF-8 message, a two-byte big-endian context
 * length and the UTF-8 context. A null context is written as length zero and read back as null.
 */
using System.Text;

namespace BrileTec.Shared.Networking;

public sealed class ServerMessage
{
    public ServerMessageType MessageType { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Context { get; set; }

    public byte[] ToBytes()
    {
        var messageBytes = Encoding.UTF8.GetBytes(Message ?? string.Empty);
        var contextBytes = Encoding.UTF8.GetBytes(Context ?? string.Empty);
        if (messageBytes.Length > ushort.MaxValue || contextBytes.Length > ushort.MaxValue)
            throw new InvalidOperationException("Message or context too long");

        // Size is the type byte plus both length prefixes and both bodies. For example, Message
        // "hi" with no context gives 7 bytes: type, 0x00, 0x02, 'h', 'i', 0x00, 0x00.
        var bytes = new byte[3 + messageBytes.Length + 2 + contextBytes.Length];
        var offset = 0;
        bytes[offset++] = (byte)MessageType;
        bytes[offset++] = (byte)(messageBytes.Length >> 8);
        bytes[offset++] = (byte)(messageBytes.Length & 0xff);
        Array.Copy(messageBytes, 0, bytes, offset, messageBytes.Length);
        offset += messageBytes.Length;
        bytes[offset++] = (byte)(contextBytes.Length >> 8);
        bytes[offset++] = (byte)(contextBytes.Length & 0xff);
        if (contextBytes.Length > 0)
            Array.Copy(contextBytes, 0, bytes, offset, contextBytes.Length);
        return bytes;
    }

    public static ServerMessage FromBytes(ReadOnlySpan<byte> data)
    {
        // Five bytes is the smallest complete frame: the type byte, an empty message length and an
        // empty context length.
        if (data.Length < 5)
            throw new InvalidOperationException("Invalid server message data");
        var offset = 0;
        var messageType = (ServerMessageType)data[offset++];
        int messageLength = (data[offset++] << 8) | data[offset++];
        if (offset + messageLength > data.Length)
            throw new InvalidOperationException("Invalid message length");
        var message = Encoding.UTF8.GetString(data.Slice(offset, messageLength));
        offset += messageLength;
        string? context = null;
        // A missing, zero-length or overrunning context is read as null rather than failing, so an
        // empty context string round-trips as null.
        if (offset + 2 <= data.Length)
        {
            var contextLength = (data[offset++] << 8) | data[offset++];
            if (contextLength > 0 && offset + contextLength <= data.Length)
                context = Encoding.UTF8.GetString(data.Slice(offset, contextLength));
        }
        return new ServerMessage { MessageType = messageType, Message = message, Context = context };
    }
}
