/*
 * Encodes beam path state as a little-endian byte section and decodes it back with strict checks.
 * The layout is a version byte and a path count, then for each path a cast id, a segment-count
 * byte and fixed 33-byte segments. ToBytes sizes the array in a first pass and then writes.
 * FromBytes bounds every count against the bytes left before allocating, validates each segment
 * and rejects trailing bytes.
 */
using BrileTec.Shared.Contracts.Snapshot;
using BitConverter = System.BitConverter;
using Vector2 = System.Numerics.Vector2;

namespace BrileTec.Shared.Networking;

public static class BeamPathStateSectionSerializer
{
    /// <summary>
    /// Three 8-byte vectors, one contact byte and two 4-byte ids: 24 + 1 + 8 = 33.
    /// </summary>
    private const int SegmentSize = 33;
    public const byte Version = 1;
    public const int MaximumSegments = 3;

    public static byte[] ToBytes(BeamPathStateSnapshot state)
    {
        int total = 5;
        foreach (BeamPathEntrySnapshot path in state.Paths)
        {
            int segmentCount = path.Segments.Count;
            // Counts outside 1 to MaximumSegments are rejected during sizing, which also keeps the
            // later byte cast of the count in range.
            if (segmentCount is < 1 or > MaximumSegments) throw new InvalidDataException("Invalid beam segment count.");
            // Each path adds a 4-byte cast id, a count byte and 33 bytes per segment, so one path
            // of two segments gives 5 + 5 + 66 = 76; an overflowing total throws instead of
            // wrapping.
            checked { total += 5 + path.Segments.Count * SegmentSize; }
        }

        byte[] bytes = new byte[total];
        Span<byte> destination = bytes.AsSpan();
        int at = 0;
        destination[at++] = Version;
        WriteInt(destination, ref at, state.Paths.Count);
        foreach (BeamPathEntrySnapshot entry in state.Paths)
        {
            WriteInt(destination, ref at, entry.CastId);
            destination[at++] = checked((byte)entry.Segments.Count);
            foreach (BeamPathSegmentSnapshot segment in entry.Segments)
            {
                // Segments are validated while writing, so an invalid one throws after earlier
                // rows are already in the discarded array.
                Validate(segment);
                WriteVector(destination, ref at, segment.Start);
                WriteVector(destination, ref at, segment.End);
                WriteVector(destination, ref at, segment.Normal);
                destination[at++] = (byte)segment.Contact;
                WriteInt(destination, ref at, segment.TargetEntityId);
                WriteInt(destination, ref at, segment.WallId);
            }
        }
        return bytes;
    }

    public static BeamPathStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < 5 || data[0] != Version) throw new InvalidDataException("Unsupported beam path payload.");
        int offset = 1;
        int count = ReadInt(data, ref offset);
        // The smallest path is 5 header bytes plus one 33-byte segment, 38 bytes, so no larger
        // count can fit; with 76 bytes left at most 2 paths pass.
        if (count < 0 || count > (data.Length - offset) / 38) throw new InvalidDataException("Invalid beam path count.");
        BeamPathEntrySnapshot[] result = new BeamPathEntrySnapshot[count];
        HashSet<int> identities = new();
        for (int pathIndex = 0; pathIndex < count; pathIndex++)
        {
            if (data.Length - offset < 5) throw new InvalidDataException("Truncated beam path.");
            int castId = ReadInt(data, ref offset);
            int segmentCount = data[offset++];
            // A repeated cast id, a segment count outside 1 to 3, or too few bytes for the
            // declared segments rejects the payload.
            if (!identities.Add(castId) || segmentCount is < 1 or > MaximumSegments || data.Length - offset < segmentCount * SegmentSize)
                throw new InvalidDataException("Invalid beam segments.");
            BeamPathSegmentSnapshot[] segments = new BeamPathSegmentSnapshot[segmentCount];
            for (int i = 0; i < segmentCount; i++)
            {
                Vector2 start = ReadVector(data, ref offset);
                Vector2 end = ReadVector(data, ref offset);
                Vector2 normal = ReadVector(data, ref offset);
                // Wire order is start, end, normal, contact, target, wall, while the constructor
                // takes contact before normal; Validate checks the contact byte against the
                // defined enum values.
                BeamContactKind contact = (BeamContactKind)data[offset++];
                segments[i] = new BeamPathSegmentSnapshot(
                    start,
                    end,
                    contact,
                    normal,
                    ReadInt(data, ref offset),
                    ReadInt(data, ref offset));
                Validate(segments[i]);
            }

            result[pathIndex] = new BeamPathEntrySnapshot(castId, segments);
        }

        // Every byte must be consumed; leftover data rejects the whole section.
        if (offset != data.Length) throw new InvalidDataException("Beam path payload has trailing bytes.");
        return result.Length == 0 ? BeamPathStateSnapshot.Empty : new BeamPathStateSnapshot(result);
    }

    private static void Validate(BeamPathSegmentSnapshot segment)
    {
        // Besides the three vectors, the segment's Length must be finite and its contact a defined
        // BeamContactKind value.
        if (!Finite(segment.Start) || !Finite(segment.End) || !Finite(segment.Normal) ||
            !float.IsFinite(segment.Length) || !Enum.IsDefined(segment.Contact))
            throw new InvalidDataException("Non-finite or invalid beam contact.");
    }

    private static bool Finite(Vector2 value) => float.IsFinite(value.X) && float.IsFinite(value.Y);

    private static void WriteInt(Span<byte> data, ref int offset, int value)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), value);
        offset += 4;
    }

    private static int ReadInt(ReadOnlySpan<byte> data, ref int offset)
    {
        int value = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        return value;
    }

    private static void WriteVector(Span<byte> data, ref int offset, Vector2 value)
    {
        WriteInt(data, ref offset, BitConverter.SingleToInt32Bits(value.X));
        WriteInt(data, ref offset, BitConverter.SingleToInt32Bits(value.Y));
    }

    private static Vector2 ReadVector(ReadOnlySpan<byte> data, ref int offset) =>
        new(BitConverter.Int32BitsToSingle(ReadInt(data, ref offset)), BitConverter.Int32BitsToSingle(ReadInt(data, ref offset)));
}
