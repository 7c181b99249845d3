/*
 * Describes one snapshot section as a type tag plus a window over a byte array. Two constructors
 * start the window at zero and can set the pooled flag. The third takes an offset into a caller's
 * buffer and always leaves the flag false. PayloadSpan exposes just the window, while Payload
 * itself may be longer than PayloadLength.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;

namespace BrileTec.Shared.Networking;

public readonly struct SnapshotSectionV2
{
    /// <summary>
    /// A null payload becomes an empty array with length 0, and the window covers the whole array.
    /// </summary>
    public SnapshotSectionV2(SnapshotSectionType sectionType, byte[] payload)
        : this(sectionType, payload, payload?.Length ?? 0, false)
    {
    }

    public SnapshotSectionV2(
        SnapshotSectionType sectionType,
        byte[] payload,
        int payloadLength,
        bool pooledPayload)
    {
        SectionType = sectionType;
        Payload = payload ?? Array.Empty<byte>();
        // The uint cast makes a negative length fail the same check as one longer than the array.
        if ((uint)payloadLength > Payload.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadLength));
        }

        PayloadOffset = 0;
        PayloadLength = payloadLength;
        PooledPayload = pooledPayload;
    }

    /// <summary>
    /// Unlike the other constructors, this one throws on a null buffer instead of replacing it.
    /// </summary>
    public SnapshotSectionV2(SnapshotSectionType sectionType, byte[] buffer, int payloadOffset, int payloadLength)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // The offset is checked first, so buffer.Length - payloadOffset cannot go negative. For
        // example, a 10-byte buffer with offset 8 allows lengths 0 to 2.
        if ((uint)payloadOffset > buffer.Length || (uint)payloadLength > buffer.Length - payloadOffset)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadLength));
        }

        SectionType = sectionType;
        Payload = buffer;
        PayloadOffset = payloadOffset;
        PayloadLength = payloadLength;
        PooledPayload = false;
    }

    public SnapshotSectionType SectionType { get; }
    public byte[] Payload { get; }
    public int PayloadOffset { get; }
    public int PayloadLength { get; }
    public bool PooledPayload { get; }
    public ReadOnlySpan<byte> PayloadSpan => Payload.AsSpan(PayloadOffset, PayloadLength);
}
