/*
 * Rebuilds a chunked static layout payload for the generation named by Expect, then compares the
 * whole buffer's SHA-256, as lowercase hex, with the receipt's PlanHash. Expect must be called
 * first: Accept ignores chunks for any other receipt and throws when a chunk shares the expected
 * revision but not its receipt. Each chunk's hash is kept after completion, so later resends can
 * be checked without the payload.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Reassembly of the static-layout message from chunks that may arrive in any
/// order, verified against the expected receipt hash.
/// </summary>
public sealed class BoundedObjectChunkAssembler
{
    private ObjectPlanReceipt? _expected;
    private byte[]? _buffer;
    /// <summary>
    /// One 32-byte SHA-256 digest per chunk, at offset index × 32.
    /// </summary>
    private byte[]? _chunkHashes;
    private bool[]? _seen;
    private int _received;
    private int _length;

    public ObjectPlanReceipt? ExpectedReceipt => _expected;
    /// <summary>
    /// Drops to zero after the final chunk, whether or not the hash matched, because the buffer is
    /// released.
    /// </summary>
    public int BufferedBytes => _buffer?.Length ?? 0;
    /// <summary>The completed payload remains an idempotent duplicate until a newer generation is expected.</summary>
    public bool HasCompletedPayload { get; private set; }

    public void Reset()
    {
        _expected = null;
        _buffer = null;
        _chunkHashes = null;
        _seen = null;
        _received = 0;
        _length = 0;
        HasCompletedPayload = false;
    }

    public void Expect(ObjectPlanReceipt receipt)
    {
        WorldLayoutReceiptSerializer.Validate(receipt);
        if (_expected is not null)
        {
            // Older revisions are ignored, an equal revision must be the same receipt, and only a
            // newer one resets the transfer state.
            if (receipt.Revision < _expected.Revision) return;
            if (receipt.Revision == _expected.Revision)
            {
                if (receipt != _expected)
                    throw new InvalidDataException("Static layout generation changed its hash.");
                return;
            }
        }

        Reset();
        _expected = receipt;
    }

    public bool Accept(ReadOnlySpan<byte> packet, out byte[]? completed)
    {
        completed = null;
        ReadOnlySpan<byte> payload = ObjectPlanChunkProtocol.ReadPayload(packet, out var header);
        if (_expected is not null && header.Receipt.Revision == _expected.Revision && header.Receipt != _expected)
            throw new InvalidDataException("Static payload chunk changed its generation identity.");
        if (_expected is null || header.Receipt != _expected) return false;
        // After completion a resent chunk must match its stored hash and total size; it returns
        // true but leaves completed null, so the payload is handed out only once.
        if (HasCompletedPayload)
        {
            Span<byte> repeatedSha = stackalloc byte[32];
            SHA256.HashData(payload, repeatedSha);
            if (header.TotalBytes != _length ||
                !repeatedSha.SequenceEqual(_chunkHashes.AsSpan(header.ChunkIndex * 32, 32)))
                throw new InvalidDataException("Conflicting completed static layout chunk.");
            return true;
        }

        // The first accepted chunk fixes the total length and chunk count that every later chunk
        // must repeat.
        if (_buffer is null)
        {
            _length = header.TotalBytes;
            _buffer = new byte[_length];
            _seen = new bool[header.ChunkCount];
            _chunkHashes = new byte[header.ChunkCount * 32];
        }
        if (header.TotalBytes != _length || header.ChunkCount != _seen!.Length)
            throw new InvalidDataException("Conflicting static layout chunk metadata.");

        Span<byte> destination = _buffer.AsSpan(
            header.ChunkIndex * ObjectPlanChunkProtocol.ChunkDataBytes, payload.Length);
        // A duplicate before completion must be byte-identical to what is stored and is not
        // counted again.
        if (_seen[header.ChunkIndex])
        {
            if (!payload.SequenceEqual(destination))
                throw new InvalidDataException("Conflicting duplicate static layout chunk.");
            return false;
        }

        payload.CopyTo(destination);
        SHA256.HashData(payload, _chunkHashes.AsSpan(header.ChunkIndex * 32, 32));
        _seen[header.ChunkIndex] = true;
        _received++;
        if (_received != _seen.Length) return false;

        try
        {
            string actual = Convert.ToHexString(SHA256.HashData(_buffer)).ToLowerInvariant();
            if (actual != _expected.PlanHash)
                throw new InvalidDataException("Static layout payload hash disagrees with its receipt.");
            completed = _buffer;
            HasCompletedPayload = true;
            return true;
        }
        finally
        {
            // A completed hash mismatch is treated as a malformed transfer, not a
            // half-valid layout. Drop the buffer before the caller sees the error.
            _buffer = null;
            _seen = null;
            _received = 0;
        }
    }
}
