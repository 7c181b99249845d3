/*
 * Carries the server's answer to a handshake: acceptance, protocol and tick settings, the assigned
 * client id, the region endpoint to use, a session token and a message, followed by optional
 * content and reject fields. ToBytes writes everything little-endian in one fixed order. FromBytes
 * reads the required part in the same order, then picks up each optional trailing field only when
 * enough bytes remain and leaves defaults otherwise. Validate runs on the decoded result and pins
 * protocol version, tick rate and snapshot interval to fixed values.
 */
using System.Buffers.Binary;

namespace BrileTec.Shared.Networking;

public sealed class HandshakeResponseV2
{
    public bool Accepted { get; set; }
    public int ProtocolVersion { get; set; } = 20;
    public string Message { get; set; } = string.Empty;
    public int ServerTick { get; set; }
    /// <summary>
    /// The default stamps the creation time, but FromBytes always overwrites it with the
    /// transmitted value.
    /// </summary>
    public long TimestampUtcTicks { get; set; } = DateTime.UtcNow.Ticks;
    public int AssignedClientId { get; set; }
    public int InputEnableTick { get; set; }
    public int TickRate { get; set; }
    public int SnapshotIntervalTicks { get; set; }
    public uint WorldHash { get; set; }
    public RegionEndpoint RegionEndpoint { get; set; }
    public SessionToken SessionToken { get; set; }
    /// <summary>
    /// Server-side effective content hash.
    /// </summary>
    public string ContentHash { get; set; } = string.Empty;
    public uint ContentSeq { get; set; }
    public HandshakeRejectReason RejectReason { get; set; }

    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        // Two reusable scratch buffers of 4 and 8 bytes serve all int32/uint32 fields and all
        // int64 fields respectively.
        Span<byte> buffer32 = stackalloc byte[sizeof(int)];
        Span<byte> buffer64 = stackalloc byte[sizeof(long)];

        // Accepted is sent as one byte, 1 or 0; FromBytes treats any non-zero byte as true.
        stream.WriteByte(Accepted ? (byte)1 : (byte)0);

        BinaryPrimitives.WriteInt32LittleEndian(buffer32, ProtocolVersion);
        stream.Write(buffer32);

        BinaryPrimitives.WriteInt32LittleEndian(buffer32, ServerTick);
        stream.Write(buffer32);

        BinaryPrimitives.WriteInt32LittleEndian(buffer32, AssignedClientId);
        stream.Write(buffer32);

        BinaryPrimitives.WriteInt32LittleEndian(buffer32, InputEnableTick);
        stream.Write(buffer32);

        BinaryPrimitives.WriteInt32LittleEndian(buffer32, TickRate);
        stream.Write(buffer32);

        BinaryPrimitives.WriteUInt32LittleEndian(buffer32, WorldHash);
        stream.Write(buffer32);

        BinaryPrimitives.WriteInt64LittleEndian(buffer64, TimestampUtcTicks);
        stream.Write(buffer64);

        // The endpoint is split into three integers followed by its host and region-name strings.
        // FromBytes rebuilds it in the same order through the RegionEndpoint constructor.
        BinaryPrimitives.WriteInt32LittleEndian(buffer32, RegionEndpoint.RegionId);
        stream.Write(buffer32);
        BinaryPrimitives.WriteInt32LittleEndian(buffer32, RegionEndpoint.ShardId);
        stream.Write(buffer32);
        BinaryPrimitives.WriteInt32LittleEndian(buffer32, RegionEndpoint.Port);
        stream.Write(buffer32);

        ProtocolBinaryIO.WriteString(stream, RegionEndpoint.Host);
        ProtocolBinaryIO.WriteString(stream, RegionEndpoint.RegionName);

        BinaryPrimitives.WriteInt64LittleEndian(buffer64, SessionToken.IssuedUtcTicks);
        stream.Write(buffer64);
        BinaryPrimitives.WriteInt64LittleEndian(buffer64, SessionToken.ExpiresUtcTicks);
        stream.Write(buffer64);
        ProtocolBinaryIO.WriteString(stream, SessionToken.Value);

        ProtocolBinaryIO.WriteString(stream, Message);

        // Security fields appended after Message. Pre-security clients are
        // tolerant because FromBytes only attempts to read them when there
        // is enough payload left. Order: ContentHash, ContentSeq, RejectReason,
        // then SnapshotIntervalTicks.
        ProtocolBinaryIO.WriteString(stream, ContentHash ?? string.Empty);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer32, ContentSeq);
        stream.Write(buffer32);
        // RejectReason is written as a single byte, so only its low 8 bits survive.
        stream.WriteByte((byte)RejectReason);

        BinaryPrimitives.WriteInt32LittleEndian(buffer32, SnapshotIntervalTicks);
        stream.Write(buffer32);

        return stream.ToArray();
    }

    public static HandshakeResponseV2 FromBytes(ReadOnlySpan<byte> data)
    {
        var offset = 0;

        // The check counts 1 + 24 + 24 + 12 = 61 bytes. That is the Accepted byte, six 4-byte
        // fields, the 8-byte timestamp plus the two 8-byte token times, and the three region
        // integers. The two token times actually sit after the region strings.
        ProtocolBinaryIO.EnsureRemaining(
            data,
            offset,
            1 + sizeof(int) * 5 + sizeof(uint) + sizeof(long) * 3 + sizeof(int) * 3,
            "handshake response header");

        var response = new HandshakeResponseV2
        {
            Accepted = data[offset++] != 0,
            ProtocolVersion = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int))),
        };
        offset += sizeof(int);

        response.ServerTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        response.AssignedClientId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        response.InputEnableTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        response.TickRate = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        response.WorldHash = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, sizeof(uint)));
        offset += sizeof(uint);

        response.TimestampUtcTicks = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, sizeof(long)));
        offset += sizeof(long);

        var regionId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        var shardId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        var regionPort = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        var regionHost = ProtocolBinaryIO.ReadString(data, ref offset, "region host");
        var regionName = ProtocolBinaryIO.ReadString(data, ref offset, "region name");
        response.RegionEndpoint = new RegionEndpoint(regionId, shardId, regionHost, regionPort, regionName);

        // These two longs come after variable-length strings, so if the payload ends early it is
        // Slice that throws, not the header check.
        var issuedUtcTicks = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, sizeof(long)));
        offset += sizeof(long);
        var expiresUtcTicks = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, sizeof(long)));
        offset += sizeof(long);
        var tokenValue = ProtocolBinaryIO.ReadString(data, ref offset, "session token");
        response.SessionToken = new SessionToken(tokenValue, issuedUtcTicks, expiresUtcTicks);

        response.Message = ProtocolBinaryIO.ReadString(data, ref offset, "message");

        // Optional security fields. Missing fields fall back to default values.
        try
        {
            // Both fields are read inside one try, so a failure on either resets both to empty and
            // 0. offset keeps whatever advance already happened, and the reads below start from
            // there.
            response.ContentHash = ProtocolBinaryIO.ReadString(data, ref offset, "contentHash");
            response.ContentSeq = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, sizeof(uint)));
            offset += sizeof(uint);
        }
        catch
        {
            response.ContentHash = string.Empty;
            response.ContentSeq = 0;
        }

        // The reject reason is taken from the next byte when at least one remains; otherwise it
        // keeps the enum's zero default.
        if (offset < data.Length)
        {
            response.RejectReason = (HandshakeRejectReason)data[offset];
            offset += sizeof(byte);
        }

        // SnapshotIntervalTicks appended after RejectReason. Old senders omit it;
        // receivers enforce [1,2] via HandshakeResponseV2.Validate.
        if (data.Length - offset >= sizeof(int))
        {
            // When fewer than 4 bytes remain, the interval stays 0, which Validate rejects, so a
            // response without this field cannot pass validation.
            response.SnapshotIntervalTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
        }

        return response;
    }

    public bool Validate(out string errorMessage)
    {
        errorMessage = string.Empty;

        // The expected version is fixed at 20, the same value the request defaults to and checks.
        if (ProtocolVersion != 20)
        {
            errorMessage =
                $"Protocol mismatch: server={ProtocolVersion}, client={20}.";
            return false;
        }

        // Only exactly 50 ticks per second is accepted.
        if (TickRate != 50)
        {
            errorMessage = $"Server simulation tick rate must be {50} TPS.";
            return false;
        }

        // Accepts 1 or 2. At 50 TPS an interval of 2 means a snapshot every other tick, 25 per
        // second.
        var snap = SnapshotIntervalTicks;
        if (snap < 1 ||
            snap > 2)
        {
            errorMessage =
                $"Snapshot interval must be between {1} and {2} simulation ticks.";
            return false;
        }

        return true;
    }
}
