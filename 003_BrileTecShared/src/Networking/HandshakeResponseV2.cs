/*
 * Turns the server's handshake reply into a little-endian binary record and back, and checks the
 * decoded values against fixed client expectations. ToBytes writes a fixed header, then the region
 * endpoint, session token, message, content fields, reject reason, snapshot interval and, when
 * present, four identity strings. FromBytes reads the same sequence and treats everything after
 * the message as optional, so shorter payloads still decode with default values. Validate runs
 * separately on a decoded or built instance.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace BrileTec.Shared.Networking
{
    /// <summary>
    /// Server-authoritative handshake response payload.
    /// Includes accepted flag, assigned client id, tick rate, snapshot interval, world hash, server timestamp,
    /// and current transfer region endpoint.
    /// </summary>
    public sealed class HandshakeResponseV2
    {
        /// <summary>Whether the handshake was accepted</summary>
        public bool Accepted { get; set; }

        /// <summary>Protocol version agreed on</summary>
        public int ProtocolVersion { get; set; } = 40;

        /// <summary>Compatibility identity metadata. Absent when the server sends the short form.</summary>
        public HandshakeServerIdentity Identity { get; set; }

        /// <summary>Server's current tick number</summary>
        public int ServerTick { get; set; }

        /// <summary>Server-assigned client identifier</summary>
        public int AssignedClientId { get; set; }

        /// <summary>Tick at which client input is enabled (for synchronization)</summary>
        public int InputEnableTick { get; set; }

        /// <summary>Server simulation target (50 TPS)</summary>
        public int TickRate { get; set; }

        /// <summary>Server snapshot publication interval in 50 TPS simulation ticks</summary>
        public int SnapshotIntervalTicks { get; set; }

        /// <summary>Hash of world state for validation</summary>
        public uint WorldHash { get; set; }

        /// <summary>Server timestamp in Windows ticks UTC (for clock sync)</summary>
        public long TimestampUtcTicks { get; set; } = DateTime.UtcNow.Ticks;

        /// <summary>Current transfer destination for this session.</summary>
        public RegionEndpoint RegionEndpoint { get; set; }

        /// <summary>Session token for this session.</summary>
        public SessionToken SessionToken { get; set; }

        /// <summary>Digest identifying this server build's content bundle.</summary>
        public string ContentHash { get; set; } = string.Empty;

        /// <summary>Content generation counter.</summary>
        public uint ContentSeq { get; set; }

        /// <summary>Optional message (e.g., error details)</summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>Machine-readable rejection category.</summary>
        public HandshakeRejectReason RejectReason { get; set; }

        public byte[] ToBytes()
        {
            // The stream grows as fields are appended, and ToArray returns exactly the bytes
            // written, so the output length depends on the string lengths.
            using var ms = new MemoryStream();
            // These two scratch buffers are reused for every numeric field. Each write fills the
            // whole span before ms.Write, so no bytes from a previous field leak through.
            Span<byte> bytes4 = stackalloc byte[4];
            Span<byte> bytes8 = stackalloc byte[8];

            // The flag is stored as 1 or 0, but FromBytes treats any nonzero byte as accepted.
            ms.WriteByte((byte)(Accepted ? 1 : 0));
            BinaryPrimitives.WriteInt32LittleEndian(bytes4, ProtocolVersion);
            ms.Write(bytes4);
            BinaryPrimitives.WriteInt32LittleEndian(bytes4, ServerTick);
            ms.Write(bytes4);
            BinaryPrimitives.WriteInt32LittleEndian(bytes4, AssignedClientId);
            ms.Write(bytes4);
            BinaryPrimitives.WriteInt32LittleEndian(bytes4, InputEnableTick);
            ms.Write(bytes4);
            BinaryPrimitives.WriteInt32LittleEndian(bytes4, TickRate);
            ms.Write(bytes4);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes4, WorldHash);
            ms.Write(bytes4);
            BinaryPrimitives.WriteInt64LittleEndian(bytes8, TimestampUtcTicks);
            ms.Write(bytes8);

            // The three region integers follow the 33-byte header. FromBytes relies on this exact
            // order, so any reordering here must be mirrored there.
            BinaryPrimitives.WriteInt32LittleEndian(bytes4, RegionEndpoint.RegionId);
            ms.Write(bytes4);
            BinaryPrimitives.WriteInt32LittleEndian(bytes4, RegionEndpoint.ShardId);
            ms.Write(bytes4);
            BinaryPrimitives.WriteInt32LittleEndian(bytes4, RegionEndpoint.Port);
            ms.Write(bytes4);
            ProtocolBinaryIO.WriteString(ms, RegionEndpoint.Host);
            ProtocolBinaryIO.WriteString(ms, RegionEndpoint.RegionName);

            BinaryPrimitives.WriteInt64LittleEndian(bytes8, SessionToken.IssuedUtcTicks);
            ms.Write(bytes8);
            BinaryPrimitives.WriteInt64LittleEndian(bytes8, SessionToken.ExpiresUtcTicks);
            ms.Write(bytes8);
            ProtocolBinaryIO.WriteString(ms, SessionToken.Value);

            ProtocolBinaryIO.WriteString(ms, Message);
            // A null ContentHash is written as an empty string, so the field is always present and
            // the reader's offsets stay aligned.
            ProtocolBinaryIO.WriteString(ms, ContentHash ?? string.Empty);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes4, ContentSeq);
            ms.Write(bytes4);
            // Only the low byte of the enum value goes on the wire.
            ms.WriteByte((byte)RejectReason);
            BinaryPrimitives.WriteInt32LittleEndian(bytes4, SnapshotIntervalTicks);
            ms.Write(bytes4);
            // Identity is written only when present, and it carries no length marker. The reader
            // detects it purely by bytes remaining after the snapshot interval, so it must stay
            // the last field.
            var serverIdentity = Identity;
            if (serverIdentity != null)
            {
                ProtocolBinaryIO.WriteString(ms, serverIdentity.Build);
                ProtocolBinaryIO.WriteString(ms, serverIdentity.MinimumClientBuild);
                ProtocolBinaryIO.WriteString(ms, serverIdentity.Environment);
                ProtocolBinaryIO.WriteString(ms, serverIdentity.StorageMode);
            }

            return ms.ToArray();
        }

        public static HandshakeResponseV2 FromBytes(ReadOnlySpan<byte> data)
        {
            var offset = 0;
            // The minimum length is 61 bytes: 1 flag byte, six 4-byte header fields (24), the
            // 8-byte timestamp, three region integers (12) and the two 8-byte token times (16).
            // The check assumes every string is empty, so the reads after the strings are bounded
            // only by ReadString and Slice.
            ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + 24 + 8 + 12 + 16, "handshake response header");

            // Inside the initializer, offset++ runs before the version slice is taken, so the
            // version is read from byte 1.
            var response = new HandshakeResponseV2
            {
                Accepted = data[offset++] != 0,
                ProtocolVersion = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4))
            };
            offset += 4;
            response.ServerTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            response.AssignedClientId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            response.InputEnableTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            response.TickRate = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            response.WorldHash = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            response.TimestampUtcTicks = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
            offset += 8;

            var regionId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var shardId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var port = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var host = ProtocolBinaryIO.ReadString(data, ref offset, "region host");
            var regionName = ProtocolBinaryIO.ReadString(data, ref offset, "region name");
            // The constructor takes host before port, unlike the wire order, where port comes
            // first.
            response.RegionEndpoint = new RegionEndpoint(regionId, shardId, host, port, regionName);

            var issued = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
            offset += 8;
            var expires = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
            offset += 8;
            var tokenValue = ProtocolBinaryIO.ReadString(data, ref offset, "session token");
            response.SessionToken = new SessionToken(tokenValue, issued, expires);

            response.Message = ProtocolBinaryIO.ReadString(data, ref offset, "message");
            // Any failure while reading the content hash or sequence is swallowed and both fields
            // fall back to empty and 0. Offset keeps whatever position those reads reached, and
            // the later optional fields are read from there.
            try
            {
                response.ContentHash = ProtocolBinaryIO.ReadString(data, ref offset, "contentHash");
                response.ContentSeq = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
            }
            catch
            {
                response.ContentHash = string.Empty;
                response.ContentSeq = 0;
            }
            // The reject reason is a single optional byte. If the payload ends here, it keeps its
            // default value.
            if (offset < data.Length)
            {
                response.RejectReason = (HandshakeRejectReason)data[offset];
                offset++;
            }
            // The interval is read only when a full 4 bytes remain. Otherwise it stays 0, which
            // Validate then rejects because 0 is below 1.
            if (data.Length - offset >= 4)
            {
                response.SnapshotIntervalTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
            }

            if (offset < data.Length)
            {
                // The identity trailer is limited to 512 remaining bytes. For example, 600 bytes
                // left after the interval throws before any string is parsed.
                const int maximumIdentityTrailer = 512;
                if (data.Length - offset > maximumIdentityTrailer)
                {
                    throw new InvalidDataException("Server identity metadata is too large.");
                }

                // All four identity strings must be present once the trailer starts, because each
                // ReadString call consumes its field in the order ToBytes wrote them.
                var build = ProtocolBinaryIO.ReadString(data, ref offset, "server build");
                var minimumClientBuild = ProtocolBinaryIO.ReadString(data, ref offset, "minimum client build");
                var environment = ProtocolBinaryIO.ReadString(data, ref offset, "server environment");
                var storageMode = ProtocolBinaryIO.ReadString(data, ref offset, "server storage mode");
                response.Identity = new HandshakeServerIdentity(build, minimumClientBuild, environment, storageMode);
            }

            return response;
        }

        /// <summary>
        /// Validate handshake response for sanity.
        /// </summary>
        public bool Validate(out string errorMessage)
        {
            errorMessage = string.Empty;

            // Checks run in a fixed order: protocol, then tick rate, then snapshot interval. Only
            // the first failure is reported. The value 40 matches the property's default, so a
            // freshly built instance passes this step.
            if (ProtocolVersion != 40)
            {
                errorMessage = $"Protocol mismatch: server={ProtocolVersion}, client={40}.";
                return false;
            }

            // The rate must be exactly 50. Any other value fails, including 0 from a default
            // instance that never had TickRate set.
            if (TickRate != 50)
            {
                errorMessage = $"Server simulation tick rate must be {50} TPS.";
                return false;
            }

            // Only 1 and 2 are accepted. At 50 TPS that means a snapshot every 20 ms or every 40
            // ms.
            if (SnapshotIntervalTicks < 1 ||
                SnapshotIntervalTicks > 2)
            {
                errorMessage = $"Snapshot interval must be between {1} and {2} simulation ticks.";
                return false;
            }

            // Reaching here means all three checks passed and errorMessage is still empty.
            return true;
        }
    }
}
