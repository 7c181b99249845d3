/*
 * Splits an encoded build environment into chunks of at most 32768 bytes, each behind a fixed
 * 76-byte header with the receipt, total size, chunk count, chunk index and chunk length, and
 * rebuilds it on the receiving side. ReadPayload checks every header field against what
 * CreateChunk would write for the same total. The assembler follows the same generation rules as
 * the static layout assembler but keeps the finished buffer and returns it again for each later
 * resend.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace BrileTec.Shared.Networking;

public static class BuildEnvironmentChunkProtocol
{
    private const int Magic = 0x42454331;
    public const int ChunkDataBytes = 32768;
    /// <summary>
    /// Magic, version, 52-byte receipt, total bytes, chunk count, chunk index and chunk length: 76
    /// bytes.
    /// </summary>
    public const int HeaderSize = 4 + 4 + 52 + 4 + 4 + 4 + 4;
    public const int MaximumBytes = 1 << 20;
    public const int MaximumChunks = 32;

    public static int GetChunkCount(int bytes)
    {
        // Totals must run from 20 bytes up to 1 MiB; ReadPayload relies on this throw to reject a
        // bad total.
        if (bytes is < 20 or > MaximumBytes) throw new InvalidDataException("Invalid build environment byte count.");
        // Ceiling division: 70000 bytes gives (70000 + 32767) / 32768 = 3 chunks, the last holding
        // 70000 − 65536 = 4464 bytes.
        return (bytes + ChunkDataBytes - 1) / ChunkDataBytes;
    }

    public static byte[] CreateChunk(ReadOnlySpan<byte> encoded, ObjectPlanReceipt receipt, int index)
    {
        WorldLayoutReceiptSerializer.Validate(receipt);
        int count = GetChunkCount(encoded.Length);
        // The unsigned comparison also rejects negative indices.
        if ((uint)index >= (uint)count) throw new ArgumentOutOfRangeException(nameof(index));
        int offset = index * ChunkDataBytes;
        int length = Math.Min(ChunkDataBytes, encoded.Length - offset);
        // The chunk plus the lockstep envelope's own header must fit within the envelope's payload
        // limit.
        if (HeaderSize + length + LockstepEnvelope.HeaderSizeBytes > LockstepEnvelope.MaxPayloadSize)
            throw new InvalidDataException("Build environment chunk exceeds the envelope ceiling.");

        byte[] bytes = new byte[HeaderSize + length];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), 1);
        ObjectPlanReceiptSerializer.Write(bytes.AsSpan(8, 52), receipt);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(60), encoded.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(64), count);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(68), index);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(72), length);
        encoded.Slice(offset, length).CopyTo(bytes.AsSpan(HeaderSize));
        return bytes;
    }

    public static ReadOnlySpan<byte> ReadPayload(ReadOnlySpan<byte> packet, out ObjectPlanChunkHeader header)
    {
        // The packet, with the envelope header added, must fit the same ceiling CreateChunk
        // enforces, and both the magic and version 1 must match.
        if (packet.Length < HeaderSize ||
            packet.Length + LockstepEnvelope.HeaderSizeBytes > LockstepEnvelope.MaxPayloadSize ||
            BinaryPrimitives.ReadInt32LittleEndian(packet) != Magic ||
            BinaryPrimitives.ReadInt32LittleEndian(packet[4..]) != 1)
            throw new InvalidDataException("Invalid build environment chunk header or envelope ceiling.");

        ObjectPlanReceipt receipt = ObjectPlanReceiptSerializer.FromBytes(packet.Slice(8, 52));
        WorldLayoutReceiptSerializer.Validate(receipt);
        int total = BinaryPrimitives.ReadInt32LittleEndian(packet[60..]);
        int count = BinaryPrimitives.ReadInt32LittleEndian(packet[64..]);
        int index = BinaryPrimitives.ReadInt32LittleEndian(packet[68..]);
        int length = BinaryPrimitives.ReadInt32LittleEndian(packet[72..]);
        // Each field must equal what CreateChunk derives from the total, so chunk i must be the
        // lesser of 32768 and the bytes left after i × 32768, and the packet must hold exactly
        // that payload.
        if (count != GetChunkCount(total) || (uint)index >= (uint)count ||
            length != Math.Min(ChunkDataBytes, total - index * ChunkDataBytes) ||
            packet.Length != HeaderSize + length)
            throw new InvalidDataException("Invalid build environment chunk count, offset or length.");
        header = new(receipt, total, count, index);
        return packet.Slice(HeaderSize, length);
    }
}

public sealed class BuildEnvironmentChunkAssembler
{
    private ObjectPlanReceipt? _expected;
    private byte[]? _buffer;
    private bool[]? _seen;
    private byte[]? _chunkHashes;
    private int _received;
    private int _length;
    /// <summary>
    /// Kept after completion so resent chunks of the same receipt get the finished payload again;
    /// Reset or a newer Expect clears it.
    /// </summary>
    private byte[]? _completed;

    public int BufferedBytes => _buffer?.Length ?? 0;
    public ObjectPlanReceipt? ExpectedReceipt => _expected;

    public void Reset()
    {
        _expected = null;
        _buffer = null;
        _seen = null;
        _chunkHashes = null;
        _received = 0;
        _length = 0;
        _completed = null;
    }

    public void Expect(ObjectPlanReceipt receipt)
    {
        WorldLayoutReceiptSerializer.Validate(receipt);
        if (_expected is not null)
        {
            // Older revisions are ignored, an equal revision must be the identical receipt, and a
            // newer one discards everything buffered or completed.
            if (receipt.Revision < _expected.Revision) return;
            if (receipt.Revision == _expected.Revision)
            {
                if (receipt != _expected)
                    throw new InvalidDataException("Build environment generation changed its hash.");
                return;
            }
        }
        Reset();
        _expected = receipt;
    }

    public bool Accept(ReadOnlySpan<byte> packet, out byte[]? completed)
    {
        completed = null;
        ReadOnlySpan<byte> payload = BuildEnvironmentChunkProtocol.ReadPayload(packet, out var header);
        if (_expected is not null && header.Receipt.Revision == _expected.Revision && header.Receipt != _expected)
            throw new InvalidDataException("Build environment chunk changed its generation identity.");
        if (_expected is null || header.Receipt != _expected) return false;
        // Unlike the static layout assembler, a valid resend after completion returns true with
        // the same completed array each time.
        if (_completed is not null)
        {
            Span<byte> repeatedSha = stackalloc byte[32];
            SHA256.HashData(payload, repeatedSha);
            if (header.TotalBytes != _length ||
                !repeatedSha.SequenceEqual(_chunkHashes.AsSpan(header.ChunkIndex * 32, 32)))
                throw new InvalidDataException("Conflicting completed build environment chunk.");
            completed = _completed;
            return true;
        }
        if (_buffer is null)
        {
            _length = header.TotalBytes;
            _buffer = new byte[_length];
            _seen = new bool[header.ChunkCount];
            _chunkHashes = new byte[header.ChunkCount * 32];
        }
        if (header.TotalBytes != _length || header.ChunkCount != _seen!.Length)
            throw new InvalidDataException("Conflicting build environment chunk metadata.");
        Span<byte> destination = _buffer.AsSpan(
            header.ChunkIndex * BuildEnvironmentChunkProtocol.ChunkDataBytes, payload.Length);
        // An identical duplicate before completion is ignored and not counted; a differing one
        // throws.
        if (_seen[header.ChunkIndex])
        {
            if (!payload.SequenceEqual(destination))
                throw new InvalidDataException("Conflicting duplicate build environment chunk.");
            return false;
        }
        payload.CopyTo(destination);
        SHA256.HashData(payload, _chunkHashes.AsSpan(header.ChunkIndex * 32, 32));
        _seen[header.ChunkIndex] = true; _received++;
        if (_received != _seen.Length) return false;
        try
        {
            if (Convert.ToHexString(SHA256.HashData(_buffer)).ToLowerInvariant() != _expected.PlanHash)
                throw new InvalidDataException("Build environment bytes disagree with snapshot receipt.");
            _completed = completed = _buffer;
            return true;
        }
        finally { _buffer = null; _seen = null; _received = 0; }
    }
}
