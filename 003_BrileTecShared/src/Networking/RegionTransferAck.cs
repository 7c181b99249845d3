using System;
using System.Buffers.Binary;
using System.IO;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Represents a target server's response to a region transfer request.
/// </summary>
public sealed class RegionTransferAck
{
    /// <summary>
    /// Unique transfer identifier.
    /// </summary>
    public Guid TransferId { get; set; }

    /// <summary>
    /// Result code indicating whether the target server accepted the transfer.
    /// </summary>
    public TransferResultCode ResultCode { get; set; }

    /// <summary>
    /// The tick at which the players resume on the target server.
    /// </summary>
    public int ResumeTick { get; set; }

    /// <summary>
    /// Optional informational message (e.g., why the target rejected the transfer).
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Serializes the ack into a byte array for transmission.
    /// </summary>
    public byte[] ToBytes()
    {
        // Field order here is the wire layout and must match FromBytes: transfer id, one result
        // byte, four-byte little-endian tick, then the message.
        using var ms = new MemoryStream();
        Span<byte> buffer = stackalloc byte[4];

        ProtocolBinaryIO.WriteGuid(ms, TransferId);
        // The result code is written as a single byte, so only its low eight bits travel.
        ms.WriteByte((byte)ResultCode);
        BinaryPrimitives.WriteInt32LittleEndian(buffer, ResumeTick);
        ms.Write(buffer);
        ProtocolBinaryIO.WriteString(ms, Message);

        return ms.ToArray();
    }

    /// <summary>
    /// Deserializes the ack from a byte array.
    /// </summary>
    public static RegionTransferAck FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        var ack = new RegionTransferAck
        {
            TransferId = ProtocolBinaryIO.ReadGuid(data, ref offset, "TransferId"),
        };

        // Checks the result byte and the tick together, so neither read below runs past the end of
        // the data.
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + 4, "RegionTransferAck header");
        ack.ResultCode = (TransferResultCode)data[offset];
        offset += 1;
        ack.ResumeTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        ack.Message = ProtocolBinaryIO.ReadString(data, ref offset, "Message");

        return ack;
    }
}
