/*
 * Splits an encoded object plan into numbered chunks that each fit a lockstep envelope, and
 * rebuilds the plan on the receiving side. CreateChunk and ReadPayload share a 76-byte header
 * carrying the plan's receipt, total size, chunk count, index and data length. ReadPayload
 * recomputes the expected length, so offsets can't drift. ObjectPlanChunkAssembler keeps one
 * pending generation chosen by Expect and copies chunks in by index. It checks duplicates against
 * stored bytes or hashes, and decodes the plan once every chunk has arrived, comparing the
 * result's hash with the receipt.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using BrileTec.Shared.WorldObjects;
using BrileTec.Shared.World;
namespace BrileTec.Shared.Networking;
/// <summary>Identifies one object plan generation by arena, revision and canonical hash.</summary>
public sealed record ObjectPlanReceipt(int ArenaIndex, long Revision, string PlanHash);
/// <summary>Validated chunk packets for an object plan too large for UDP.</summary>
public sealed record ObjectPlanChunkHeader(ObjectPlanReceipt Receipt, int TotalBytes, int ChunkCount, int ChunkIndex);
/// <summary>Total size, ordered 32 KiB chunks and complete-plan SHA-256 validation.</summary>
public static class ObjectPlanChunkProtocol
{
    public const int ChunkDataBytes = 32768;
    /// <summary>
    /// Magic and version, then the 52-byte receipt at 8, total bytes at 60, chunk count at 64,
    /// index at 68 and data length at 72.
    /// </summary>
    public const int HeaderSize = 76;
    public const int MaximumPlanBytes = 16 * 1024 * 1024;
    private const int Magic = 0x4F504331; // OPC1
    private const int Version = 1;

    public static int GetChunkCount(int bytes)
    {
        if (bytes < 40 || bytes > MaximumPlanBytes) throw new InvalidDataException("Invalid object plan byte count.");
        // Ceiling division: 70000 bytes need 3 chunks, and the last one holds 70000 - 65536 = 4464
        // bytes.
        return (bytes + ChunkDataBytes - 1) / ChunkDataBytes;
    }

    public static byte[] CreateChunk(ReadOnlySpan<byte> encodedPlan, ObjectPlanReceipt receipt, int index)
    {
        ObjectPlanReceiptSerializer.Validate(receipt);
        int count = GetChunkCount(encodedPlan.Length);
        // The uint cast folds negative indices into the same out-of-range test.
        if ((uint)index >= count) throw new ArgumentOutOfRangeException(nameof(index));
        int offset = index * ChunkDataBytes;
        int length = Math.Min(ChunkDataBytes, encodedPlan.Length - offset);
        // Checked per chunk with the envelope header included, so a chunk packet that passes fits
        // in one envelope payload.
        if (HeaderSize + length + LockstepEnvelope.HeaderSizeBytes > LockstepEnvelope.MaxPayloadSize)
            throw new InvalidDataException("Object chunk exceeds the complete envelope budget.");

        byte[] result = new byte[HeaderSize + length];
        BinaryPrimitives.WriteInt32LittleEndian(result, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(4), Version);
        ObjectPlanReceiptSerializer.Write(result.AsSpan(8, 52), receipt);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(60), encodedPlan.Length);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(64), count);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(68), index);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(72), length);
        encodedPlan.Slice(offset, length).CopyTo(result.AsSpan(HeaderSize));
        return result;
    }

    public static ReadOnlySpan<byte> ReadPayload(ReadOnlySpan<byte> packet, out ObjectPlanChunkHeader header)
    {
        if (packet.Length < HeaderSize || packet.Length + LockstepEnvelope.HeaderSizeBytes > LockstepEnvelope.MaxPayloadSize ||
            BinaryPrimitives.ReadInt32LittleEndian(packet) != Magic || BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(4)) != Version)
            throw new InvalidDataException("Invalid object chunk header or envelope budget.");
        var receipt = ObjectPlanReceiptSerializer.FromBytes(packet.Slice(8, 52));
        int total = BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(60));
        int count = BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(64));
        int index = BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(68));
        int length = BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(72));
        // Only the last chunk may be shorter; every earlier one must carry exactly ChunkDataBytes.
        int expectedLength = Math.Min(ChunkDataBytes, total - index * ChunkDataBytes);
        // GetChunkCount also throws when the total is outside its bounds.
        if (count != GetChunkCount(total) || index < 0 || index >= count || length != expectedLength || packet.Length != HeaderSize + length)
            throw new InvalidDataException("Invalid object chunk count, offset or length.");
        header = new(receipt, total, count, index);
        return packet.Slice(HeaderSize, length);
    }
}
/// <summary>Completes one receipt-scoped object generation from duplicate-safe chunks.</summary>
public sealed class ObjectPlanChunkAssembler
{
    /// <summary>
    /// Receipt of the generation being assembled; chunks under any other receipt are ignored.
    /// </summary>
    private ObjectPlanReceipt? _expected;
    private byte[]? _buffer;
    private bool[]? _seen;
    /// <summary>
    /// Count of distinct chunk indices filled, compared with the chunk count to detect completion.
    /// </summary>
    private int _received, _totalBytes;
    private ResolvedObjectPlacement[]? _completed;
    /// <summary>
    /// SHA-256 of each chunk, 32 bytes per index, kept after completion so later duplicates can
    /// still be checked once the buffer is released.
    /// </summary>
    private byte[]? _chunkHashes;

    public ObjectPlanReceipt? ExpectedReceipt => _expected;
    public int BufferedBytes => _buffer?.Length ?? 0;
    public bool HasCompletedPlan => _completed is not null;

    public void Reset()
    {
        _expected = null; _buffer = null; _seen = null;
        _received = _totalBytes = 0; _completed = null; _chunkHashes = null;
    }

    public void Expect(ObjectPlanReceipt receipt)
    {
        ObjectPlanReceiptSerializer.Validate(receipt);
        // Within one arena, a lower revision is ignored and an equal revision must match exactly,
        // hash included; a higher revision or another arena discards all progress.
        if (_expected is not null && receipt.ArenaIndex == _expected.ArenaIndex)
        {
            if (receipt.Revision < _expected.Revision) return;
            if (receipt.Revision == _expected.Revision)
            {
                if (receipt != _expected) throw new InvalidDataException("Object base generation changed its canonical hash.");
                return;
            }
        }
        Reset(); _expected = receipt;
    }

    /// <returns>True only for the first valid completion.</returns>
    public bool Accept(ReadOnlySpan<byte> packet, out ResolvedObjectPlacement[]? completed)
    {
        completed = null;
        // Packets are parsed first, so a malformed packet throws even when nothing is expected.
        ReadOnlySpan<byte> payload = ObjectPlanChunkProtocol.ReadPayload(packet, out ObjectPlanChunkHeader header);
        if (_expected is null || header.Receipt != _expected) return false;
        // After completion, a duplicate chunk is compared by hash and, when it matches, returns
        // true again with the same cached plan.
        if (_completed is not null)
        {
            if (header.TotalBytes != _totalBytes) throw new InvalidDataException("Completed object plan byte count changed.");
            Span<byte> duplicateHash = stackalloc byte[32];
            SHA256.HashData(payload, duplicateHash);
            if (!duplicateHash.SequenceEqual(_chunkHashes.AsSpan(header.ChunkIndex * 32, 32)))
                throw new InvalidDataException("Conflicting duplicate object chunk after completion.");
            completed = _completed;
            return true;
        }
        if (_buffer is null)
        {
            // Buffers are sized from the first accepted chunk, and later chunks must agree with
            // these totals.
            _totalBytes = header.TotalBytes;
            _buffer = new byte[_totalBytes];
            _seen = new bool[header.ChunkCount];
            _chunkHashes = new byte[header.ChunkCount * 32];
        }
        if (header.TotalBytes != _totalBytes || header.ChunkCount != _seen!.Length)
            throw new InvalidDataException("Object chunk metadata conflicts with its pending generation.");

        Span<byte> target = _buffer.AsSpan(header.ChunkIndex * ObjectPlanChunkProtocol.ChunkDataBytes, payload.Length);
        // A repeated chunk before completion must match the bytes already stored, and it changes
        // nothing.
        if (_seen[header.ChunkIndex])
        {
            if (!payload.SequenceEqual(target)) throw new InvalidDataException("Conflicting duplicate object chunk.");
            return false;
        }
        payload.CopyTo(target); _seen[header.ChunkIndex] = true; _received++;
        SHA256.HashData(payload, _chunkHashes!.AsSpan(header.ChunkIndex * 32, 32));
        if (_received != _seen.Length) return false;

        // The finally block releases the assembly buffer whether decoding succeeds or throws. A
        // failed decode leaves no completed plan, so the next chunk starts a fresh buffer, while a
        // success keeps _totalBytes and _chunkHashes for the post-completion checks.
        try
        {
            // The returned hash must equal the receipt's plan hash.
            ResolvedObjectPlacement[] result = ResolvedObjectPlanSectionSerializer.FromBytes(_buffer, out string hash);
            if (hash != _expected.PlanHash) throw new InvalidDataException("Completed object plan does not match its snapshot receipt.");
            // A negative arena index skips the per-placement arena check.
            if (_expected.ArenaIndex >= 0)
                foreach (ResolvedObjectPlacement placement in result)
                    if (placement.ArenaIndex != _expected.ArenaIndex) throw new InvalidDataException("Object plan contains another arena.");
            _completed = completed = result;
            return true;
        }
        finally { _buffer = null; _seen = null; _received = 0; }
    }
}
