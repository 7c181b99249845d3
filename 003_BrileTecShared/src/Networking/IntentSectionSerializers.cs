/*
 * Encodes beam path state as a versioned little-endian byte section and parses it back under
 * strict bounds. It also splits large static payloads into fixed-size chunks, and assemblers
 * rebuild those chunks in any order. A beam section holds a version byte, a path count, and for
 * each path a cast id, a segment count and fixed 33-byte segments. Parsing rejects bad versions,
 * counts, non-finite geometry, duplicate cast ids and trailing bytes. Each assembler is first
 * given a receipt through Expect, then fed packets through Accept until every chunk is present and
 * the whole buffer hashes to the receipt's PlanHash.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Collections.Generic;
using System.Numerics;

namespace BrileTec.Shared.Networking;

/// <summary>Server-owned visible beam path geometry.</summary>
public readonly record struct BeamPathSegmentSnapshot(
    Vector2 Start, Vector2 End, BeamContactKind Contact, Vector2 Normal,
    int TargetEntityId = 0, int WallId = -1)
{
    /// <summary>
    /// Derived rather than stored, and Validate checks that it is finite: two finite but distant
    /// points such as (-3e38, 0) and (3e38, 0) give a distance beyond float range, which becomes
    /// infinity.
    /// </summary>
    public float Length => Vector2.Distance(Start, End);
}
/// <summary>Visible beam path owned by one server-authored cast.</summary>
public sealed record BeamPathEntrySnapshot(
    int CastId, IReadOnlyList<BeamPathSegmentSnapshot> Segments);

/// <summary>Complete typed state replacement for BeamPathState.</summary>
public sealed class BeamPathStateSnapshot
{
    /// <summary>
    /// FromBytes returns this shared instance whenever the decoded path count is zero.
    /// </summary>
    public static BeamPathStateSnapshot Empty { get; } = new([]);
    public BeamPathStateSnapshot(
        IReadOnlyList<BeamPathEntrySnapshot> paths) => Paths = paths;
    public IReadOnlyList<BeamPathEntrySnapshot> Paths { get; }
}

/// <summary>
/// Declared BeamPathState v1 section: ordered unique cast paths, each with one
/// to three geometry-first segments and a sparse authored target token.
/// No identity, route, draw style, timing, EID or object reference is encoded.
/// </summary>
public static class BeamPathStateSectionSerializer
{
    public const byte Version = 1;
    public const int MaximumSegments = 3;
    /// <summary>
    /// Six floats (Start, End and Normal, each X and Y), one contact byte and two ints: 24 + 1 + 8
    /// = 33 bytes.
    /// </summary>
    const int SegmentSize = sizeof(float) * 6 + 1 + sizeof(int) * 2;

    public static byte[] ToBytes(BeamPathStateSnapshot state)
    {
        // The starting 5 bytes are the version byte plus the 4-byte path count.
        int size = 5;
        // This first pass checks segment counts and sizes the buffer before anything is written.
        // Each path adds 5 bytes (cast id and count byte) plus 33 per segment, so one path of two
        // segments gives 5 + 5 + 66 = 76 bytes, and checked turns overflow into an exception.
        foreach (var path in state.Paths)
        {
            int segments = path.Segments.Count;
            if (segments < 1 || segments > MaximumSegments)
                throw new InvalidDataException("Invalid beam segment count.");
            size = checked(size + 5 + path.Segments.Count * SegmentSize);
        }

        var data = new byte[size];
        var span = data.AsSpan();
        int offset = 0;
        span[offset++] = Version;
        WriteInt(span, ref offset, state.Paths.Count);
        foreach (var path in state.Paths)
        {
            WriteInt(span, ref offset, path.CastId);
            // The byte cast cannot truncate, because the first pass limited each count to 1..3.
            span[offset++] = (byte)path.Segments.Count;
            foreach (var segment in path.Segments)
            {
                // Segments are validated while they are written, so a non-finite point throws
                // midway and the partly filled array is never returned.
                Validate(segment);
                WriteVector(span, ref offset, segment.Start);
                WriteVector(span, ref offset, segment.End);
                WriteVector(span, ref offset, segment.Normal);
                span[offset++] = (byte)segment.Contact;
                WriteInt(span, ref offset, segment.TargetEntityId);
                WriteInt(span, ref offset, segment.WallId);
            }
        }
        return data;
    }

    public static BeamPathStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < 5 || data[0] != Version)
            throw new InvalidDataException("Unsupported beam path payload.");
        int offset = 1;
        int count = ReadInt(data, ref offset);
        // Every path needs at least 5 + 33 = 38 bytes, so a count larger than the remaining bytes
        // divided by 38 cannot fit. For example, 81 remaining bytes allow at most 2 paths, and a
        // larger count is rejected before the entries array is allocated.
        if (count < 0 || count > (data.Length - offset) / (5 + SegmentSize))
            throw new InvalidDataException("Invalid beam path count.");
        var entries = new BeamPathEntrySnapshot[count];
        var unique = new HashSet<int>();
        for (int i = 0; i < count; i++)
        {
            // Each path header needs its 4-byte cast id and 1-byte segment count.
            if (data.Length - offset < 5)
                throw new InvalidDataException("Truncated beam path.");
            int castId = ReadInt(data, ref offset);
            int segmentCount = data[offset++];
            // Duplicate cast ids, since HashSet.Add returns false on a repeat, are rejected before
            // any segment bytes are read. So are counts outside 1..3 and segment data longer than
            // the bytes left.
            if (!unique.Add(castId) || segmentCount < 1 ||
                segmentCount > MaximumSegments ||
                data.Length - offset < segmentCount * SegmentSize)
                throw new InvalidDataException("Invalid beam segments.");
            var segments = new BeamPathSegmentSnapshot[segmentCount];
            for (int j = 0; j < segmentCount; j++)
            {
                var start = ReadVector(data, ref offset);
                var end = ReadVector(data, ref offset);
                var normal = ReadVector(data, ref offset);
                var contact = (BeamContactKind)data[offset++];
                // The two ReadInt calls run left to right, so TargetEntityId and then WallId are
                // read in the same order ToBytes wrote them.
                segments[j] = new BeamPathSegmentSnapshot(
                    start, end, contact, normal, ReadInt(data, ref offset),
                    ReadInt(data, ref offset));
                // The contact byte is cast without checking, so Validate here rejects undefined
                // contact values as well as non-finite coordinates and length.
                Validate(segments[j]);
            }
            entries[i] = new BeamPathEntrySnapshot(castId, segments);
        }
        // Rejecting leftover bytes means only payloads that parse exactly to their end are
        // accepted.
        if (offset != data.Length)
            throw new InvalidDataException("Beam path payload has trailing bytes.");
        return count == 0 ? BeamPathStateSnapshot.Empty : new(entries);
    }

    /// <summary>
    /// ToBytes and FromBytes both use this check, so the same geometry rules hold in both
    /// directions.
    /// </summary>
    static void Validate(BeamPathSegmentSnapshot segment)
    {
        if (!Finite(segment.Start) || !Finite(segment.End) ||
            !Finite(segment.Normal) || !float.IsFinite(segment.Length) ||
            !Enum.IsDefined(segment.Contact))
            throw new InvalidDataException("Non-finite or invalid beam contact.");
    }
    static bool Finite(Vector2 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y);
    static void WriteInt(Span<byte> data, ref int offset, int value)
    { BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), value); offset += 4; }
    static int ReadInt(ReadOnlySpan<byte> data, ref int offset)
    { var value = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4; return value; }
    /// <summary>
    /// Floats travel as their raw IEEE bit patterns in little-endian ints, so the exact bits come
    /// back on read.
    /// </summary>
    static void WriteVector(Span<byte> data, ref int offset, Vector2 value)
    { WriteInt(data, ref offset, BitConverter.SingleToInt32Bits(value.X)); WriteInt(data, ref offset, BitConverter.SingleToInt32Bits(value.Y)); }
    static Vector2 ReadVector(ReadOnlySpan<byte> data, ref int offset) =>
        new(BitConverter.Int32BitsToSingle(ReadInt(data, ref offset)),
            BitConverter.Int32BitsToSingle(ReadInt(data, ref offset)));
}

/// <summary>
/// Bounded, idempotent reassembler for object-plan.v1 payloads.
/// Chunks that arrive before the exact receipt is expected are ignored.
/// A different receipt of the same revision, hash disagreement or byte-set
/// change is a hard generation failure.
/// </summary>
public sealed class BoundedObjectChunkAssembler
{
    /// <summary>
    /// The receipt currently accepted. Only Expect and Reset change it.
    /// </summary>
    ObjectPlanReceipt? _expected;
    byte[]? _buffer;
    /// <summary>
    /// One 32-byte SHA-256 per chunk. The finally block in Accept leaves it in place, so chunks
    /// repeated after completion can still be checked once the buffer is dropped.
    /// </summary>
    byte[]? _chunkHashes;
    bool[]? _seen;
    /// <summary>
    /// Counts distinct chunk indexes stored. The payload is complete when it equals the length of
    /// _seen.
    /// </summary>
    int _received;
    int _length;

    public ObjectPlanReceipt? ExpectedReceipt => _expected;
    public int BufferedBytes => _buffer?.Length ?? 0;
    /// <summary>
    /// Set only after the full-payload hash matches, and cleared only by Reset, which also runs
    /// when Expect receives a higher revision.
    /// </summary>
    public bool HasCompletedPayload { get; private set; }


    public void Reset()
    {
        _expected = null; _buffer = null; _chunkHashes = null; _seen = null; _received = 0;
        _length = 0;
        HasCompletedPayload = false;
    }

    /// <summary>
    /// Receipts with a lower revision are ignored, so a late announcement cannot roll the
    /// generation back. A higher revision discards all buffered state.
    /// </summary>
    public void Expect(ObjectPlanReceipt receipt)
    {
        WorldLayoutReceiptSerializer.Validate(receipt);
        if (_expected is not null)
        {
            if (receipt.Revision < _expected.Revision) return;
            if (receipt.Revision == _expected.Revision)
            {
                // Idempotently retain the already-authoritative generation before
                // its first chunk arrives (runtime may ensure immediately after
                // connect). The bytes/receipt comparison in Accept still rejects
                // any attempted same-revision replacement.
                if (receipt != _expected)
                    throw new InvalidDataException("Static layout generation changed its hash.");
                return;
            }
        }
        Reset(); _expected = receipt;
    }

    public bool Accept(ReadOnlySpan<byte> packet, out byte[]? completed)
    {
        completed = null;
        var payload = ObjectPlanChunkProtocol.ReadPayload(packet, out var header);
        // A packet with the expected revision but a different receipt is a hard failure, whereas
        // other revisions and packets arriving before any Expect are only ignored below.
        if (_expected is not null && header.Receipt.Revision == _expected.Revision &&
            header.Receipt != _expected)
            throw new InvalidDataException(
                "Static payload chunk changed its generation identity.");
        if (_expected is null || header.Receipt != _expected) return false;
        // After completion, a repeated chunk is checked against its stored hash and total length.
        // It returns true, but completed stays null, so the bytes are handed out only once.
        if (HasCompletedPayload)
        {
            Span<byte> duplicateHash = stackalloc byte[32];
            System.Security.Cryptography.SHA256.HashData(payload, duplicateHash);
            if (header.TotalBytes != _length ||
                !duplicateHash.SequenceEqual(_chunkHashes.AsSpan(header.ChunkIndex * 32, 32)))
                throw new InvalidDataException("Conflicting completed static layout chunk.");
            return true;
        }
        // The first matching chunk fixes the total length and chunk count for this generation.
        if (_buffer is null)
        {
            _length = header.TotalBytes;
            _buffer = new byte[_length];
            _seen = new bool[header.ChunkCount];
            _chunkHashes = new byte[header.ChunkCount * 32];
        }
        if (header.TotalBytes != _length || header.ChunkCount != _seen!.Length)
            throw new InvalidDataException("Conflicting static layout chunk metadata.");
        // Chunk data is placed at a 32768-byte stride, so chunk 2 starts at byte 65536.
        Span<byte> target = _buffer.AsSpan(
            header.ChunkIndex * 32768, payload.Length);
        // A repeated chunk before completion must match the bytes already stored. It returns false
        // and does not count twice.
        if (_seen[header.ChunkIndex])
        {
            if (!payload.SequenceEqual(target))
                throw new InvalidDataException("Conflicting duplicate static layout chunk.");
            return false;
        }
        payload.CopyTo(target);
        System.Security.Cryptography.SHA256.HashData(
            payload, _chunkHashes.AsSpan(header.ChunkIndex * 32, 32));
        _seen[header.ChunkIndex] = true;
        _received++;
        if (_received != _seen!.Length) return false;
        // The finally block drops the working buffer after both success and a hash mismatch. After
        // a mismatch, the next matching chunk allocates fresh arrays and reassembly starts over.
        try
        {
            // The comparison uses the lowercase hex form of the SHA-256 of the whole buffer.
            var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(_buffer)).ToLowerInvariant();
            if (actual != _expected.PlanHash)
                throw new InvalidDataException("Static layout payload hash disagrees with its receipt.");
            completed = _buffer;
            HasCompletedPayload = true;
            return true;
        }
        finally { _buffer = null; _seen = null; _received = 0; }
    }
}

/// <summary>build-environment-chunk.v1 packet boundary.</summary>
public static class BuildEnvironmentChunkProtocol
{
    public const int ChunkDataBytes = 32 * 1024;
    public const int MaximumBytes = 1024 * 1024;
    /// <summary>
    /// 1 MiB divided into 32 KiB chunks gives exactly 32 chunks.
    /// </summary>
    public const int MaximumChunks = 32;
    /// <summary>
    /// The 76-byte header holds a 4-byte marker, a version of 1, a 52-byte receipt, then four ints:
    /// total bytes, chunk count, chunk index and payload length.
    /// </summary>
    public const int HeaderSize = 4 + 4 + 52 + 4 * 4;
    const int Magic = 0x42454331;

    /// <summary>
    /// Payloads of fewer than 20 bytes or more than MaximumBytes are rejected. Otherwise the count
    /// rounds up: 70000 bytes gives (70000 + 32767) / 32768 = 3 chunks.
    /// </summary>
    public static int GetChunkCount(int bytes)
    {
        if (bytes < 20 || bytes > MaximumBytes)
            throw new InvalidDataException("Invalid build environment byte count.");
        return (bytes + ChunkDataBytes - 1) / ChunkDataBytes;
    }

    public static byte[] CreateChunk(
        ReadOnlySpan<byte> encoded, ObjectPlanReceipt receipt, int index)
    {
        WorldLayoutReceiptSerializer.Validate(receipt);
        int count = GetChunkCount(encoded.Length);
        // The unsigned comparison also rejects negative indexes.
        if ((uint)index >= (uint)count) throw new ArgumentOutOfRangeException(nameof(index));
        int offset = index * ChunkDataBytes;
        // Only the last chunk is short: for 70000 bytes, index 2 carries 70000 - 65536 = 4464
        // bytes.
        int payloadBytes = Math.Min(ChunkDataBytes, encoded.Length - offset);
        // The packet plus the envelope's own header must fit within the envelope's maximum payload
        // size.
        if (HeaderSize + payloadBytes + LockstepEnvelope.HeaderSizeBytes > LockstepEnvelope.MaxPayloadSize)
            throw new InvalidDataException("Build environment chunk exceeds the envelope ceiling.");
        var packet = new byte[HeaderSize + payloadBytes];
        BinaryPrimitives.WriteInt32LittleEndian(packet, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4), 1);
        ObjectPlanReceiptSerializer.Write(
            packet.AsSpan(8, 52), receipt);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(60), encoded.Length);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(64), count);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(68), index);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(72), payloadBytes);
        encoded.Slice(offset, payloadBytes).CopyTo(packet.AsSpan(HeaderSize));
        return packet;
    }

    public static ReadOnlySpan<byte> ReadPayload(
        ReadOnlySpan<byte> packet, out ObjectPlanChunkHeader header)
    {
        // The length, envelope ceiling, marker and version are checked before any field at a fixed
        // offset is read.
        if (packet.Length < HeaderSize ||
            packet.Length + LockstepEnvelope.HeaderSizeBytes > LockstepEnvelope.MaxPayloadSize ||
            BinaryPrimitives.ReadInt32LittleEndian(packet) != Magic ||
            BinaryPrimitives.ReadInt32LittleEndian(packet[4..]) != 1)
            throw new InvalidDataException(
                "Invalid build environment chunk header or envelope ceiling.");
        var receipt = ObjectPlanReceiptSerializer.FromBytes(packet.Slice(8, 52));
        WorldLayoutReceiptSerializer.Validate(receipt);
        int total = BinaryPrimitives.ReadInt32LittleEndian(packet[60..]);
        int count = BinaryPrimitives.ReadInt32LittleEndian(packet[64..]);
        int index = BinaryPrimitives.ReadInt32LittleEndian(packet[68..]);
        int payloadBytes = BinaryPrimitives.ReadInt32LittleEndian(packet[72..]);
        // Every field is recomputed from total and must agree with it. GetChunkCount also throws
        // for totals outside its range, and the packet length must match the declared payload
        // exactly.
        if (count != GetChunkCount(total) || (uint)index >= (uint)count ||
            payloadBytes != Math.Min(ChunkDataBytes, total - index * ChunkDataBytes) ||
            packet.Length != HeaderSize + payloadBytes)
            throw new InvalidDataException("Invalid build environment chunk count, offset or length.");
        header = new(receipt, total, count, index);
        // The returned span points into the packet's memory rather than a copy. The assembler
        // copies it into its buffer.
        return packet.Slice(HeaderSize, payloadBytes);
    }
}

/// <summary>Bounded, order-independent build-environment byte reassembler.</summary>
public sealed class BuildEnvironmentChunkAssembler
{
    ObjectPlanReceipt? _expected;
    byte[]? _buffer;
    bool[]? _seen;
    byte[]? _chunkHashes;
    int _received, _length;
    /// <summary>
    /// Keeps the verified payload so that chunks repeated after completion return the same array
    /// again.
    /// </summary>
    byte[]? _completed;

    public int BufferedBytes => _buffer?.Length ?? 0;
    public ObjectPlanReceipt? ExpectedReceipt => _expected;

    public void Reset()
    { _expected = null; _buffer = null; _seen = null; _chunkHashes = null; _received = 0; _length = 0; _completed = null; }

    public void Expect(ObjectPlanReceipt receipt)
    {
        WorldLayoutReceiptSerializer.Validate(receipt);
        if (_expected is not null)
        {
            if (receipt.Revision < _expected.Revision) return;
            if (receipt.Revision == _expected.Revision)
            {
                if (receipt != _expected)
                    throw new InvalidDataException("Build environment generation changed its hash.");
                return;
            }
        }
        Reset(); _expected = receipt;
    }

    public bool Accept(ReadOnlySpan<byte> packet, out byte[]? completed)
    {
        completed = null;
        var payload = BuildEnvironmentChunkProtocol.ReadPayload(packet, out var header);
        if (_expected is not null && header.Receipt.Revision == _expected.Revision &&
            header.Receipt != _expected)
            throw new InvalidDataException("Build environment chunk changed its generation identity.");
        if (_expected is null || header.Receipt != _expected) return false;
        // Unlike the object-plan assembler, a consistent repeat after completion hands back the
        // completed bytes every time.
        if (_completed is not null)
        {
            Span<byte> duplicateHash = stackalloc byte[32];
            System.Security.Cryptography.SHA256.HashData(payload, duplicateHash);
            if (header.TotalBytes != _length ||
                !duplicateHash.SequenceEqual(_chunkHashes.AsSpan(header.ChunkIndex * 32, 32)))
                throw new InvalidDataException("Conflicting completed build environment chunk.");
            completed = _completed;
            return true;
        }
        if (_buffer is null)
        {
            _length = header.TotalBytes; _buffer = new byte[_length];
            _seen = new bool[header.ChunkCount];
            _chunkHashes = new byte[header.ChunkCount * 32];
        }
        if (header.TotalBytes != _length || header.ChunkCount != _seen!.Length)
            throw new InvalidDataException("Conflicting build environment chunk metadata.");
        // Chunk data is placed at ChunkDataBytes times the index, the same offset CreateChunk read
        // it from.
        var target = _buffer.AsSpan(
            header.ChunkIndex * BuildEnvironmentChunkProtocol.ChunkDataBytes, payload.Length);
        if (_seen[header.ChunkIndex])
        {
            if (!payload.SequenceEqual(target))
                throw new InvalidDataException("Conflicting duplicate build environment chunk.");
            return false;
        }
        payload.CopyTo(target);
        System.Security.Cryptography.SHA256.HashData(
            payload, _chunkHashes.AsSpan(header.ChunkIndex * 32, 32));
        _seen[header.ChunkIndex] = true; _received++;
        if (_received != _seen!.Length) return false;
        // The working buffer is cleared whether the hash matches or not. Only _completed and the
        // per-chunk hashes remain after success.
        try
        {
            var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(_buffer))
                .ToLowerInvariant();
            if (actual != _expected.PlanHash)
                throw new InvalidDataException("Build environment bytes disagree with snapshot receipt.");
            _completed = completed = _buffer; return true;
        }
        finally { _buffer = null; _seen = null; _received = 0; }
    }
}
