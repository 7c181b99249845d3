/*
 * Defines two handoff packets, each keyed by a transfer Guid. The prepare packet carries a
 * character with its source and destination regions, and the commit packet carries a tick and a
 * hash string. ToBytes writes the fields in a fixed order to a MemoryStream, using
 * ProtocolBinaryIO and little-endian ints. FromBytes reads them back in that order from a span,
 * advancing one offset and checking for room before each group.
 */
using System.Buffers.Binary;
using System.IO;

namespace BrileTec.Shared.Networking;

public sealed class RegionTransferPrepare
{
    /// <summary>
    /// New instances get a fresh random id, which FromBytes overwrites with the decoded one.
    /// </summary>
    public Guid TransferId { get; set; } = Guid.NewGuid();
    public int CharacterId { get; set; }
    public int SourceRegionId { get; set; }
    public int DestinationRegionId { get; set; }
    public int ApplyAtTick { get; set; }
    public string ResumeToken { get; set; } = string.Empty;
    public long ResumeTokenIssuedUtcTicks { get; set; }

    public byte[] ToBytes()
    {
        using MemoryStream stream = new();
        // The 4-byte and 8-byte scratch spans are reused for every field. This works because each
        // Write copies the bytes into the stream before the next field overwrites them.
        Span<byte> int32 = stackalloc byte[sizeof(int)];
        Span<byte> int64 = stackalloc byte[sizeof(long)];

        ProtocolBinaryIO.WriteGuid(stream, TransferId);
        BinaryPrimitives.WriteInt32LittleEndian(int32, CharacterId);
        stream.Write(int32);
        BinaryPrimitives.WriteInt32LittleEndian(int32, SourceRegionId);
        stream.Write(int32);
        BinaryPrimitives.WriteInt32LittleEndian(int32, DestinationRegionId);
        stream.Write(int32);
        BinaryPrimitives.WriteInt32LittleEndian(int32, ApplyAtTick);
        stream.Write(int32);
        BinaryPrimitives.WriteInt64LittleEndian(int64, ResumeTokenIssuedUtcTicks);
        stream.Write(int64);
        // The token goes last as a 2-byte length followed by its UTF-8 bytes, for 16 + 16 + 8 + 2
        // + n bytes in all. For example, a 10-byte token yields a 52-byte packet.
        ProtocolBinaryIO.WriteString(stream, ResumeToken);

        return stream.ToArray();
    }

    public static RegionTransferPrepare FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        RegionTransferPrepare packet = new()
        {
            TransferId = ProtocolBinaryIO.ReadGuid(data, ref offset, nameof(TransferId))
        };

        // One check covers the four ints and the tick count, 24 bytes, which are then read without
        // further checks.
        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) * 4 + sizeof(long), "RegionTransferPrepare fields");
        packet.CharacterId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        packet.SourceRegionId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        packet.DestinationRegionId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        packet.ApplyAtTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        packet.ResumeTokenIssuedUtcTicks = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, sizeof(long)));
        offset += sizeof(long);
        packet.ResumeToken = ProtocolBinaryIO.ReadString(data, ref offset, nameof(ResumeToken));

        return packet;
    }
}

public sealed class RegionTransferCommit
{
    public Guid TransferId { get; set; }
    public int CommitTick { get; set; }
    public string DirectiveHash { get; set; } = string.Empty;

    public byte[] ToBytes()
    {
        using MemoryStream stream = new();
        Span<byte> int32 = stackalloc byte[sizeof(int)];

        ProtocolBinaryIO.WriteGuid(stream, TransferId);
        BinaryPrimitives.WriteInt32LittleEndian(int32, CommitTick);
        stream.Write(int32);
        // The layout is the 16-byte id, the 4-byte tick, then the length-prefixed hash: 22 bytes
        // plus the hash.
        ProtocolBinaryIO.WriteString(stream, DirectiveHash);

        return stream.ToArray();
    }

    public static RegionTransferCommit FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        RegionTransferCommit packet = new()
        {
            TransferId = ProtocolBinaryIO.ReadGuid(data, ref offset, nameof(TransferId))
        };

        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), nameof(CommitTick));
        packet.CommitTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        packet.DirectiveHash = ProtocolBinaryIO.ReadString(data, ref offset, nameof(DirectiveHash));

        return packet;
    }
}
