using System.Buffers.Binary;
using System.Text.Json;

namespace Galtarex.Net;

/// <summary>
/// The frame codec. Every frame is a one-byte code, a 4-byte little-endian payload length and the
/// payload. The hellos are object frames ('H' from the client, 'h' from the server) holding one
/// JSON object; everything after them is an envelope ('E'): a one-byte <see cref="WireOpcode"/>
/// and a body of at most <see cref="MaxBodyBytes"/> bytes, binary or UTF-8 JSON by opcode.
/// </summary>
public static class WireProtocol
{
    public const int MaxBodyBytes = 65_536;
    public const int HeaderBytes = 5;
    public const char ClientHelloCode = 'H';
    public const char ServerHelloCode = 'h';
    public const char EnvelopeCode = 'E';

    /// <summary>The largest payload a frame may declare: an envelope's opcode plus a full body.</summary>
    public const int MaxPayloadBytes = MaxBodyBytes + 1;

    /// <summary>camelCase names, read case-insensitively.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    public static byte[] EncodeClientHello(ClientHello hello) => EncodeObjectFrame(ClientHelloCode, hello);

    public static byte[] EncodeServerHello(ServerHello hello) => EncodeObjectFrame(ServerHelloCode, hello);

    /// <summary>The JSON object of a hello frame, or null for another frame or unreadable JSON.</summary>
    public static T? ReadObjectFrame<T>(Frame frame) where T : class => ReadObjectFrame<T>(ref frame);

    /// <inheritdoc cref="ReadObjectFrame{T}(Frame)"/>
    public static T? ReadObjectFrame<T>(ref Frame frame) where T : class =>
        frame.Type == FrameType.Object ? ReadJson<T>(frame.Payload) : null;

    /// <summary>Encodes an envelope; throws when the body is over the cap.</summary>
    public static byte[] EncodeEnvelope(WireOpcode opcode, ReadOnlySpan<byte> body) =>
        TryEncodeEnvelope(opcode, body, out var frame)
            ? frame
            : throw new ArgumentException(
                $"{opcode} body is {body.Length} bytes, over the {MaxBodyBytes}-byte wire cap", nameof(body));

    /// <summary>Encodes an envelope, or returns false (and an empty frame) when the body is over the cap.</summary>
    public static bool TryEncodeEnvelope(WireOpcode opcode, ReadOnlySpan<byte> body, out byte[] frame)
    {
        if (body.Length > MaxBodyBytes)
        {
            frame = [];
            return false;
        }
        frame = new byte[HeaderBytes + 1 + body.Length];
        WriteHeader(frame, EnvelopeCode, 1 + body.Length);
        frame[HeaderBytes] = (byte)opcode;
        body.CopyTo(frame.AsSpan(HeaderBytes + 1));
        return true;
    }

    /// <summary>Encodes <paramref name="message"/> as a JSON envelope; throws when it is over the cap.</summary>
    public static byte[] EncodeJsonEnvelope<T>(WireOpcode opcode, T message) =>
        TryEncodeJsonEnvelope(opcode, message, out var frame, out var length)
            ? frame
            : throw new ArgumentException(
                $"{opcode} body is {length} bytes, over the {MaxBodyBytes}-byte wire cap", nameof(message));

    /// <summary>Encodes a JSON envelope; <paramref name="bodyLength"/> is the JSON size either way.</summary>
    public static bool TryEncodeJsonEnvelope<T>(WireOpcode opcode, T message, out byte[] frame, out int bodyLength)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        bodyLength = body.Length;
        return TryEncodeEnvelope(opcode, body, out frame);
    }

    /// <summary>The opcode and body of an envelope frame; false for any other frame.</summary>
    public static bool TryReadEnvelope(Frame frame, out WireOpcode opcode, out ReadOnlyMemory<byte> body) =>
        TryReadEnvelope(ref frame, out opcode, out body);

    /// <inheritdoc cref="TryReadEnvelope(Frame, out WireOpcode, out ReadOnlyMemory{byte})"/>
    public static bool TryReadEnvelope(ref Frame frame, out WireOpcode opcode, out ReadOnlyMemory<byte> body)
    {
        if (frame.Type != FrameType.Envelope || frame.Payload.IsEmpty)
        {
            opcode = default;
            body = default;
            return false;
        }
        opcode = (WireOpcode)frame.Payload.Span[0];
        body = frame.Payload[1..];
        return true;
    }

    /// <summary>A JSON body as <typeparamref name="T"/>, or null when it is not valid JSON of that shape.</summary>
    public static T? ReadJson<T>(ReadOnlyMemory<byte> body) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(body.Span, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads a frame header: its code and the payload length it declares.</summary>
    internal static (char Code, int Length) ReadHeader(ReadOnlySpan<byte> header) =>
        ((char)header[0], (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(header[1..]), int.MaxValue));

    private static byte[] EncodeObjectFrame<T>(char code, T message)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        if (json.Length > MaxBodyBytes)
            throw new ArgumentException($"the '{code}' frame is {json.Length} bytes, over the {MaxBodyBytes}-byte wire cap");
        var frame = new byte[HeaderBytes + json.Length];
        WriteHeader(frame, code, json.Length);
        json.CopyTo(frame, HeaderBytes);
        return frame;
    }

    private static void WriteHeader(Span<byte> frame, char code, int length)
    {
        frame[0] = (byte)code;
        BinaryPrimitives.WriteUInt32LittleEndian(frame[1..], (uint)length);
    }
}
