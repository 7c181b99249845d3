namespace Galtarex.Net;

/// <summary>What a frame carries, read from its code.</summary>
public enum FrameType
{
    Unknown,

    /// <summary>A JSON object: the client's hello ('H') or the server's ('h').</summary>
    Object,

    /// <summary>An opcode and its body ('E').</summary>
    Envelope,
}

/// <summary>
/// One frame off the wire: its one-byte code and its payload. On the wire a frame is the code,
/// the payload length (4 bytes, little-endian) and the payload.
/// </summary>
public readonly struct Frame
{
    public Frame(char code, ReadOnlyMemory<byte> payload)
    {
        Code = code;
        Payload = payload;
    }

    public char Code { get; }
    public ReadOnlyMemory<byte> Payload { get; }

    public FrameType Type => Code switch
    {
        WireProtocol.ClientHelloCode or WireProtocol.ServerHelloCode => FrameType.Object,
        WireProtocol.EnvelopeCode => FrameType.Envelope,
        _ => FrameType.Unknown,
    };
}
