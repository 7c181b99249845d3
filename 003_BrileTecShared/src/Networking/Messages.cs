/*
 * Holds two unrelated parts: fixed geometry and actor data for a cart escort route, and a frame
 * format for lockstep messages on a stream. LastCartRoute is pure data plus small math helpers. It
 * has no state except a lazily built branch that reads the road geometry's wheel stop point on
 * first use. LockstepEnvelope writes each frame as a 15-byte little-endian header followed by the
 * payload, and its checksum covers only the payload. The sync and async readers parse the header,
 * bound the length, read the payload and compare checksums. They log and return false or null on
 * any failure rather than throwing.
 */
using System;
using System.Buffers;
using System.IO;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using BrileTec.Shared.Hashing;
using BrileTec.Shared.Logging;

namespace BrileTec.Shared.Networking
{
    /// <summary>Authoritative route for the gated last cart escort.</summary>
    public static class LastCartRoute
    {
        /// <summary>
        /// ActorOffset and InteractionRadiusFor compare against these ids, and any other id gets a
        /// zero offset or the default radius.
        /// </summary>
        public const int PellId = 990001;
        public const int NimId = 990002;
        public const int ElbaId = 990003;
        public const int MarenId = 990006;
        public const int CartPropId = 990101;
        /// <summary>
        /// 511 sets bits 0 through 8, nine bits in all.
        /// </summary>
        public const int CompletedCheckpointMask = 511;
        /// <summary>
        /// Evaluates to 2.08 units.
        /// </summary>
        public const float Speed = 3.2f * 0.65f;
        public const float WaitDistance = 24f;
        /// <summary>
        /// Sits 6 units below WaitDistance, so the wait and resume thresholds differ.
        /// </summary>
        public const float ResumeDistance = 18f;
        public const float RoadHalfWidth = 2.6f;
        public const float ArrivalRadius = 6f;
        public const float InteractionRadius = 3.5f;
        public const float GateInteractionRadius = 2.4f;
        /// <summary>
        /// Endpoint A or B ids give 2, Maren gives 2.4, and every other id gives 3.5.
        /// </summary>
        public static float InteractionRadiusFor(int id) => id is LastCartDefense.EndpointAId or LastCartDefense.EndpointBId ? 2f : id == MarenId ? GateInteractionRadius : InteractionRadius;
        public const float CarryPitch = -0.55f;
        public static Vector3 CartScale => new(1f, 2f, 2f);
        public static Vector3 CartAxle => new(0f, .778931f, -.474976f);
        /// <summary>
        /// Scales the axle to (0, 1.557862, -0.949952), rotates that point about X by pitch, and
        /// subtracts the rotated point from the unrotated one. The result is the root shift that
        /// keeps the axle in place when the cart pitches, and a pitch of 0 yields Vector3.Zero.
        /// </summary>
        public static Vector3 CartRootOffset(float pitch) => CartAxle * CartScale - Vector3.Transform(CartAxle * CartScale, Quaternion.CreateFromAxisAngle(Vector3.UnitX, pitch));
        public static Vector2 WheelStopOffset => new(-1.1f, -1.4f);
        public static Vector2 StorageOffset => new(-2.15f, .85f);
        public static Vector2 SupplyOffset => new(-2.25f, -.25f);
        public const int ApproachGoalSearchCells = 4;
        public const float ApproachGoalMaxDistance = 4f;
        /// <summary>
        /// Eight points, each written as a half value doubled, so the first point is (-62, -47).
        /// </summary>
        private static readonly Vector2[] ConvoyPoints =
        [
            new(-31f * 2f, -23.5f * 2f), new(-24f * 2f, -10f * 2f), new(-24f * 2f, 6f * 2f),
            new(-12.5f * 2f, -4f * 2f), new(5f * 2f, -4f * 2f), new(8f * 2f, 0.5f * 2f),
            new(26f * 2f, 6f * 2f), new(35f * 2f, 18f * 2f),
        ];
        /// <summary>
        /// Lazy defers reading LastCartRoadGeometry.WheelStopPoint until WedgeBranch is first used.
        /// The branch runs from the first convoy point to that stop.
        /// </summary>
        private static readonly Lazy<Vector2[]> WedgePoints = new(() => [ConvoyPoints[0], Navigation.LastCartRoadGeometry.WheelStopPoint]);
        /// <summary>
        /// The first point equals Convoy[2], (-48, 12), so this branch leaves the convoy path
        /// there.
        /// </summary>
        private static readonly Vector2[] ArcherPoints = [new(-24f * 2f, 6f * 2f), new(-26f * 2f, 15f * 2f)];
        /// <summary>
        /// These spans wrap the arrays read-only, so callers cannot overwrite the route.
        /// </summary>
        public static ReadOnlySpan<Vector2> Convoy => ConvoyPoints;
        public static ReadOnlySpan<Vector2> WedgeBranch => WedgePoints.Value;
        public static ReadOnlySpan<Vector2> ArcherBranch => ArcherPoints;
        /// <summary>
        /// Maps an escort step to an index into Convoy. For example, step 3 gives 2, step 8 gives
        /// 6, any step of 10 or more gives the last index 7, and zero or negative steps give 0.
        /// </summary>
        public static int StopIndex(int step) => step switch
        {
            <= 1 => 0,
            2 or 3 => 2,
            4 => 4,
            5 or 6 => 5,
            7 or 8 or 9 => 6,
            _ => 7,
        };
        /// <summary>
        /// Only Pell, Nim and Elba have offsets, and every other id stays at the origin.
        /// </summary>
        public static Vector2 ActorOffset(int id) => id == PellId ? new Vector2(0, 4.3f) : id == NimId ? new Vector2(-2.8f, 0) : id == ElbaId ? new Vector2(2.8f, -.8f) : Vector2.Zero;
        /// <summary>
        /// Rotates a 2D offset by yaw. With yaw = π/2 it returns (y, -x), so (1, 0) becomes (0,
        /// -1).
        /// </summary>
        public static Vector2 Rotate(Vector2 local, float yaw) => new(local.X * MathF.Cos(yaw) + local.Y * MathF.Sin(yaw), -local.X * MathF.Sin(yaw) + local.Y * MathF.Cos(yaw));
    }

    /// <summary>
    /// Lockstep message framing over streams.
    /// </summary>
    public readonly struct LockstepEnvelope
    {
        private const int HeaderSize = 15; // 1 type + 2 sequence + 4 tick + 4 payloadLen + 4 checksum
        /// <summary>
        /// The constructor, both writers and both readers all enforce this bound.
        /// </summary>
        private const int MaxPayloadBytes = 65536; // 64KB max payload

        /// <summary>
        /// A null payload gives length 0.
        /// </summary>
        public LockstepEnvelope(LockstepMessageType type, ushort sequence, int tick, byte[] payload)
            : this(type, sequence, tick, payload, payload?.Length ?? 0)
        {
        }

        /// <summary>
        /// The length may be shorter than the array, so only the first payloadLength bytes count,
        /// as PayloadSpan shows. A null payload becomes an empty array, so any positive length then
        /// throws. The range check runs first, which means only an array longer than 65536 reaches
        /// the size check.
        /// </summary>
        public LockstepEnvelope(LockstepMessageType type, ushort sequence, int tick, byte[] payload, int payloadLength)
        {
            Type = type;
            Sequence = sequence;
            Tick = tick;
            Payload = payload ?? [];
            if (payloadLength < 0 || payloadLength > Payload.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(payloadLength));
            }

            if (payloadLength > MaxPayloadBytes)
            {
                throw new ArgumentException($"Payload exceeds maximum size of {MaxPayloadBytes} bytes", nameof(payload));
            }

            PayloadLength = payloadLength;
        }

        public LockstepMessageType Type { get; }
        public ushort Sequence { get; }
        public int Tick { get; }
        public byte[] Payload { get; }
        public int PayloadLength { get; }
        public ReadOnlySpan<byte> PayloadSpan => Payload.AsSpan(0, PayloadLength);

        public static int MaxPayloadSize => MaxPayloadBytes;
        public static int HeaderSizeBytes => HeaderSize;

        /// <summary>
        /// Builds header and payload in one pooled buffer and sends them in a single stream.Write
        /// call.
        /// </summary>
        public static void Write(Stream stream, LockstepMessageType type, ushort sequence, int tick, scoped ReadOnlySpan<byte> payload)
        {
            ArgumentNullException.ThrowIfNull(stream);
            if (payload.Length > MaxPayloadBytes)
            {
                throw new ArgumentException($"Payload exceeds maximum size of {MaxPayloadBytes} bytes", nameof(payload));
            }

            var totalSize = HeaderSize + payload.Length;
            // Rented arrays can be larger than requested, so the code slices to exactly totalSize
            // before writing.
            var sendBuffer = ArrayPool<byte>.Shared.Rent(totalSize);
            try
            {
                var sendSpan = sendBuffer.AsSpan(0, totalSize);
                WriteHeader(sendSpan, type, sequence, tick, payload);

                // Copy payload after the header
                payload.CopyTo(sendSpan[HeaderSize..]);

                // Single write operation
                stream.Write(sendSpan);
            }
            finally
            {
                // Runs even if stream.Write throws, so the pooled array is always given back.
                ArrayPool<byte>.Shared.Return(sendBuffer);
            }
        }

        /// <summary>
        /// Byte offsets are type at 0, sequence at 1, tick at 3, length at 7 and checksum at 11.
        /// The checksum covers only the payload, so header fields are not verified.
        /// </summary>
        private static void WriteHeader(Span<byte> destination, LockstepMessageType type, ushort sequence, int tick, ReadOnlySpan<byte> payload)
        {
            destination[0] = (byte)type;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(1, 2), sequence);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(3, 4), tick);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(7, 4), payload.Length);

            // Checksum
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(11, 4), ComputeChecksum(payload));
        }

        public static bool TryRead(Stream stream, out LockstepEnvelope envelope)
        {
            return TryRead(stream, out envelope, out _);
        }

        /// <summary>
        /// Returns false for a null or unreadable stream, a short header, an out-of-range length, a
        /// short payload or a checksum mismatch. closedBeforeAnyByte is set only when the header
        /// read got zero bytes, which separates a stream that ended between frames from one cut
        /// mid-frame.
        /// </summary>
        public static bool TryRead(Stream stream, out LockstepEnvelope envelope, out bool closedBeforeAnyByte)
        {
            envelope = default;
            closedBeforeAnyByte = false;
            if (stream is null || !stream.CanRead)
            {
                return false;
            }

            Span<byte> header = stackalloc byte[HeaderSize];
            if (!ReadExactly(stream, header, out int headerRead))
            {
                closedBeforeAnyByte = headerRead == 0;
                return false;
            }

            var type = (LockstepMessageType)header[0];
            var sequence = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(1, 2));
            var tick = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header.Slice(3, 4));
            var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header.Slice(7, 4));
            var checksum = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(11, 4));

            // The length is validated before allocation, so a corrupt header can never cause an
            // array larger than 65536 bytes.
            if (length < 0 || length > MaxPayloadBytes)
            {
                GameLogger.Warn(LogCategory.Network, $"Invalid payload length: {length}");
                return false;
            }

            // An empty payload still has its checksum computed and compared, so it must match the
            // writer's checksum of an empty span.
            var payload = length == 0 ? [] : new byte[length];
            if (length > 0 && !ReadExactly(stream, payload, out int payloadRead))
            {
                GameLogger.Warn(LogCategory.Network, $"Failed to read payload of {length} bytes");
                return false;
            }

            var computedChecksum = ComputeChecksum(payload);
            if (checksum != computedChecksum)
            {
                GameLogger.Warn(LogCategory.Network, $"Checksum mismatch: expected {checksum}, got {computedChecksum}");
                return false;
            }

            envelope = new LockstepEnvelope(type, sequence, tick, payload);
            return true;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until the span is full. A
        /// read of zero or less means the stream ended, and bytesRead then holds the partial count.
        /// </summary>
        private static bool ReadExactly(Stream stream, Span<byte> buffer, out int bytesRead)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = stream.Read(buffer[offset..]);
                if (read <= 0)
                {
                    bytesRead = offset;
                    return false;
                }

                offset += read;
            }

            bytesRead = offset;
            return true;
        }

        /// <summary>
        /// Async counterpart of TryRead that returns null on every failure. It does not report
        /// whether the stream closed before the first byte.
        /// </summary>
        public static async ValueTask<LockstepEnvelope?> TryReadAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            if (stream is null || !stream.CanRead)
            {
                return null;
            }

            // The pooled array may exceed 15 bytes, so ReadExactlyAsync is given HeaderSize as the
            // count.
            var header = ArrayPool<byte>.Shared.Rent(HeaderSize);
            LockstepMessageType type;
            ushort sequence;
            int tick, length;
            uint checksum;

            try
            {
                if (!await ReadExactlyAsync(stream, header, HeaderSize, cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }

                type = (LockstepMessageType)header[0];
                sequence = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(1, 2));
                tick = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(3, 4));
                length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(7, 4));
                checksum = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(11, 4));
            }
            finally
            {
                // The header fields are already copied into locals, so the array can be returned
                // before the payload read.
                ArrayPool<byte>.Shared.Return(header);
            }

            if (length < 0 || length > MaxPayloadBytes)
            {
                GameLogger.Warn(LogCategory.Network, $"Invalid payload length: {length}");
                return null;
            }

            var buffer = length == 0 ? [] : new byte[length];
            if (length > 0 && !await ReadExactlyAsync(stream, buffer, length, cancellationToken).ConfigureAwait(false))
            {
                GameLogger.Warn(LogCategory.Network, $"Failed to read payload of {length} bytes");
                return null;
            }

            var computedChecksum = ComputeChecksum(buffer);
            if (checksum != computedChecksum)
            {
                GameLogger.Warn(LogCategory.Network, $"Checksum mismatch: expected {checksum}, got {computedChecksum}");
                return null;
            }

            return new LockstepEnvelope(type, sequence, tick, buffer);
        }

        /// <summary>
        /// Fills exactly count bytes from the start of buffer and passes the token to every read.
        /// It returns false when a read yields no data.
        /// </summary>
        private static async ValueTask<bool> ReadExactlyAsync(Stream stream, byte[] buffer, int count, CancellationToken cancellationToken)
        {
            int offset = 0;
            while (offset < count)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(offset, count - offset), cancellationToken).ConfigureAwait(false);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// Async counterpart of Write with the same size check and the same single pooled frame.
        /// </summary>
        public static async ValueTask WriteEnvelopeAsync(Stream stream, LockstepMessageType type, ushort sequence, int tick, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(stream);
            if (payload.Length > MaxPayloadBytes)
            {
                throw new ArgumentException($"Payload exceeds maximum size of {MaxPayloadBytes} bytes", nameof(payload));
            }

            var totalLength = HeaderSize + payload.Length;
            var frame = ArrayPool<byte>.Shared.Rent(totalLength);

            try
            {
                // Serialize header and payload into the pooled frame to avoid large allocations.
                WriteHeader(frame.AsSpan(0, HeaderSize), type, sequence, tick, payload.Span);

                // The header occupies the first 15 bytes, so the payload copy starts right after
                // it.
                payload.Span.CopyTo(frame.AsSpan(HeaderSize));

                await stream.WriteAsync(frame.AsMemory(0, totalLength), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(frame);
            }
        }

        /// <summary>
        /// The writers and both readers all route through this method, so both ends compute the
        /// checksum the same way.
        /// </summary>
        private static uint ComputeChecksum(ReadOnlySpan<byte> payload)
        {
            return Fnv1a.Hash32(payload);
        }
    }
}
