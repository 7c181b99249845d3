/*
 * Packs one tick's snapshot sections into a flat little-endian frame and parses such frames back.
 * The wire layout is an int32 tick and a uint16 section count, followed by each section as a type
 * byte, an int32 payload length and the payload bytes. ComputeSerializedSize gives the exact byte
 * count that SerializeCore writes. TryReduceToSerializedSize uses the same arithmetic to drop
 * sections until a frame fits a size budget. Sections are written, parsed and searched in list
 * order.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace BrileTec.Shared.Networking;

public sealed class SnapshotFrameV2
{
    /// <summary>
    /// Tick (4 bytes) plus section count (2 bytes), so 6 bytes.
    /// </summary>
    private const int HeaderSize = sizeof(int) + sizeof(ushort);
    private const int MaxSectionCount = 64;

    /// <summary>
    /// A null section list becomes empty. A non-null list is stored as given, not copied.
    /// </summary>
    public SnapshotFrameV2(int tick, IReadOnlyList<SnapshotSectionV2> sections)
    {
        Tick = tick;
        Sections = sections ?? Array.Empty<SnapshotSectionV2>();
    }

    public int Tick { get; }
    public IReadOnlyList<SnapshotSectionV2> Sections { get; }

    public byte[] ToBytes()
    {
        return SerializeCore(usePool: false, out _);
    }

    /// <summary>
    /// The caller takes the rented array and must use length rather than the array's Length,
    /// because ArrayPool can hand back a larger array than requested.
    /// </summary>
    public byte[] ToPooledBytes(out int length)
    {
        return SerializeCore(usePool: true, out length);
    }

    /// <summary>
    /// Each section costs 5 header bytes plus its payload. For example, payloads of 100 and 20
    /// bytes give 6 + 105 + 25 = 136.
    /// </summary>
    public int ComputeSerializedSize()
    {
        var size = HeaderSize;
        for (var i = 0; i < Sections.Count; i++)
        {
            size += sizeof(byte) + sizeof(int) + Sections[i].PayloadLength;
        }

        return size;
    }

    /// <summary>
    /// Drops whole sections type by type in omissionPriority order until the frame fits. Within one
    /// type, sections are removed from the last to the first, and the check stops as soon as the
    /// size is within budget. For example, with the 136-byte frame above and a budget of 120,
    /// listing the 20-byte section's type first removes it and yields 111 bytes. On failure the
    /// original frame and an empty omitted list are returned, not a partial reduction.
    /// </summary>
    public bool TryReduceToSerializedSize(
        int maxSerializedSize,
        IReadOnlyList<SnapshotSectionType> omissionPriority,
        out SnapshotFrameV2 reducedFrame,
        out IReadOnlyList<SnapshotSectionType> omittedSections)
    {
        ArgumentNullException.ThrowIfNull(omissionPriority);

        var currentSize = ComputeSerializedSize();
        if (currentSize <= maxSerializedSize)
        {
            reducedFrame = this;
            omittedSections = Array.Empty<SnapshotSectionType>();
            return true;
        }

        // A budget smaller than the 6-byte header can never be met, so it fails without removing
        // anything.
        if (maxSerializedSize < HeaderSize || Sections.Count == 0 || omissionPriority.Count == 0)
        {
            reducedFrame = this;
            omittedSections = Array.Empty<SnapshotSectionType>();
            return false;
        }

        var include = new bool[Sections.Count];
        Array.Fill(include, true);
        var omitted = new List<SnapshotSectionType>();

        for (var priorityIndex = 0; priorityIndex < omissionPriority.Count; priorityIndex++)
        {
            var sectionType = omissionPriority[priorityIndex];
            // Already-excluded slots are skipped, so a type that is repeated in omissionPriority
            // adds nothing on its second pass.
            for (var sectionIndex = Sections.Count - 1; sectionIndex >= 0; sectionIndex--)
            {
                if (!include[sectionIndex])
                {
                    continue;
                }

                var section = Sections[sectionIndex];
                if (section.SectionType != sectionType)
                {
                    continue;
                }

                include[sectionIndex] = false;
                omitted.Add(sectionType);
                currentSize -= sizeof(byte) + sizeof(int) + section.PayloadLength;
                if (currentSize > maxSerializedSize)
                {
                    continue;
                }

                // The kept sections stay in their original relative order. omittedSections records
                // one entry per removed section, in removal order.
                var reducedSections = new List<SnapshotSectionV2>(Sections.Count - omitted.Count);
                for (var index = 0; index < Sections.Count; index++)
                {
                    if (include[index])
                    {
                        reducedSections.Add(Sections[index]);
                    }
                }

                reducedFrame = new SnapshotFrameV2(Tick, reducedSections);
                omittedSections = omitted;
                return true;
            }
        }

        reducedFrame = this;
        omittedSections = Array.Empty<SnapshotSectionType>();
        return false;
    }

    private byte[] SerializeCore(bool usePool, out int payloadLength)
    {
        // This limit also keeps the later checked ushort cast from overflowing.
        if (Sections.Count > MaxSectionCount)
        {
            throw new InvalidOperationException(
                $"Section count exceeds protocol limit ({MaxSectionCount}).");
        }

        var required = ComputeSerializedSize();
        payloadLength = required;
        var bytes = usePool ? ArrayPool<byte>.Shared.Rent(required) : new byte[required];
        var span = bytes.AsSpan();

        BinaryPrimitives.WriteInt32LittleEndian(span[..sizeof(int)], Tick);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(sizeof(int), sizeof(ushort)), checked((ushort)Sections.Count));

        var writeOffset = HeaderSize;
        for (var index = 0; index < Sections.Count; index++)
        {
            var section = Sections[index];
            // The section type is narrowed to a single byte on the wire.
            span[writeOffset++] = (byte)section.SectionType;
            var sectionPayloadLength = section.PayloadLength;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(writeOffset, sizeof(int)), sectionPayloadLength);
            writeOffset += sizeof(int);

            // A zero-length section writes only its 5-byte header.
            if (sectionPayloadLength > 0)
            {
                section.PayloadSpan.CopyTo(span.Slice(writeOffset, sectionPayloadLength));
                writeOffset += sectionPayloadLength;
            }
        }

        return bytes;
    }

    /// <summary>
    /// Hands pooled payload arrays back to the shared ArrayPool. It skips empty ones and sections
    /// whose PooledPayload flag is false. It must run only after the frame has been serialized,
    /// because serialization reads the payloads.
    /// </summary>
    public void ReturnPooledSectionPayloads()
    {
        for (var index = 0; index < Sections.Count; index++)
        {
            var section = Sections[index];
            if (!section.PooledPayload || section.Payload.Length == 0)
            {
                continue;
            }

            ArrayPool<byte>.Shared.Return(section.Payload);
        }
    }

    /// <summary>
    /// Parses a slice of an existing array. Each section is built from the caller's buffer with an
    /// absolute offset (start + offset) and a length, whereas FromBytes copies each payload with
    /// ToArray.
    /// </summary>
    public static SnapshotFrameV2 FromBuffer(byte[] buffer, int start, int length)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // The check is written as length > buffer.Length - start so that start + length cannot
        // overflow int.
        if (start < 0 || length < 0 || start > buffer.Length || length > buffer.Length - start)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        var span = new ReadOnlySpan<byte>(buffer, start, length);
        if (span.Length < HeaderSize)
        {
            throw new InvalidDataException("SnapshotFrameV2 payload too short.");
        }

        var offset = 0;
        var tick = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        var sectionCount = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset, sizeof(ushort)));
        offset += sizeof(ushort);

        if (sectionCount > MaxSectionCount)
        {
            throw new InvalidDataException("SnapshotFrameV2 section count exceeds protocol limits.");
        }

        var sections = new SnapshotSectionV2[sectionCount];
        for (var index = 0; index < sectionCount; index++)
        {
            ProtocolBinaryIO.EnsureRemaining(span, offset, sizeof(byte) + sizeof(int), $"section header {index}");

            var sectionType = (SnapshotSectionType)span[offset++];
            var sectionPayloadLength = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset, sizeof(int)));
            offset += sizeof(int);

            // A negative length, or one running past the end of the slice, is rejected before the
            // offset advances.
            if (sectionPayloadLength < 0 || sectionPayloadLength > span.Length - offset)
            {
                throw new InvalidDataException($"Invalid section length for section {index}.");
            }

            sections[index] = new SnapshotSectionV2(sectionType, buffer, start + offset, sectionPayloadLength);
            offset += sectionPayloadLength;
        }

        // The frame must be consumed exactly; a byte left after the last section is an error.
        if (offset != span.Length)
        {
            throw new InvalidDataException("SnapshotFrameV2 payload has trailing bytes.");
        }

        return new SnapshotFrameV2(tick, sections);
    }

    /// <summary>
    /// Same validation as FromBuffer, but every non-empty payload is copied into its own array, so
    /// the result does not depend on data.
    /// </summary>
    public static SnapshotFrameV2 FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
        {
            throw new InvalidDataException("SnapshotFrameV2 payload too short.");
        }

        var offset = 0;
        var tick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        var sectionCount = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset, sizeof(ushort)));
        offset += sizeof(ushort);

        if (sectionCount > MaxSectionCount)
        {
            throw new InvalidDataException("SnapshotFrameV2 section count exceeds protocol limits.");
        }

        var sections = new SnapshotSectionV2[sectionCount];
        for (var index = 0; index < sectionCount; index++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(byte) + sizeof(int), $"section header {index}");

            var sectionType = (SnapshotSectionType)data[offset++];
            var sectionPayloadLength = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);

            if (sectionPayloadLength < 0 || sectionPayloadLength > data.Length - offset)
            {
                throw new InvalidDataException($"Invalid section length for section {index}.");
            }

            var payload = sectionPayloadLength == 0
                ? Array.Empty<byte>()
                : data.Slice(offset, sectionPayloadLength).ToArray();
            offset += sectionPayloadLength;

            sections[index] = new SnapshotSectionV2(sectionType, payload);
        }

        if (offset != data.Length)
        {
            throw new InvalidDataException("SnapshotFrameV2 payload has trailing bytes.");
        }

        return new SnapshotFrameV2(tick, sections);
    }

    /// <summary>
    /// If several sections share a type, only the first one in list order is returned.
    /// </summary>
    public bool TryGetSection(SnapshotSectionType type, out ReadOnlySpan<byte> payload)
    {
        for (var index = 0; index < Sections.Count; index++)
        {
            if (Sections[index].SectionType != type)
            {
                continue;
            }

            payload = Sections[index].PayloadSpan;
            return true;
        }

        payload = ReadOnlySpan<byte>.Empty;
        return false;
    }

    public static SnapshotFrameV2 CreateWorldStateFrame(int tick, byte[] worldStatePayload)
    {
        // A null payload yields an empty WorldState section.
        var section = new SnapshotSectionV2(SnapshotSectionType.WorldState, worldStatePayload ?? Array.Empty<byte>());
        return new SnapshotFrameV2(tick, new[] { section });
    }
}
