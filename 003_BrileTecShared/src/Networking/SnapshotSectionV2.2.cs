/*
 * Describes one snapshot section as a type tag plus a window, given by an offset and a length,
 * into a byte array. The two array-only constructors start the window at 0 and let the caller mark
 * the array as pooled. The offset constructor wraps a slice of a buffer and never marks it pooled.
 * PayloadSpan exposes only the window.
 */
namespace BrileTec.Shared.Networking;

public readonly struct SnapshotSectionV2
{
    public SnapshotSectionV2(SnapshotSectionType sectionType, byte[] payload)
        : this(sectionType, payload, payload?.Length ?? 0, pooledPayload: false)
    {
    }

    public SnapshotSectionV2(SnapshotSectionType sectionType, byte[] payload, int payloadLength, bool pooledPayload)
    {
        SectionType = sectionType;
        // A null payload becomes an empty array, so the short constructor given null yields length
        // 0 instead of throwing.
        Payload = payload ?? Array.Empty<byte>();
        if (payloadLength < 0 || payloadLength > Payload.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadLength));
        }

        PayloadOffset = 0;
        PayloadLength = payloadLength;
        PooledPayload = pooledPayload;
    }

    public SnapshotSectionV2(SnapshotSectionType sectionType, byte[] buffer, int payloadOffset, int payloadLength)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // The check is written as a subtraction so that offset + length cannot overflow. For
        // example, with a 10-byte buffer, offset 8 and length 3, it throws.
        if (payloadOffset < 0 || payloadLength < 0 || payloadOffset > buffer.Length || payloadLength > buffer.Length - payloadOffset)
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
