/*
 * Shared helpers for the length-prefixed string fields and 16-byte Guid fields used by packet
 * serializers. The writers append to a Stream, while the readers take a span and advance an offset
 * owned by the caller. Each reader calls EnsureRemaining before touching bytes, so a short payload
 * raises InvalidDataException naming the field.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace BrileTec.Shared.Networking;

internal static class ProtocolBinaryIO
{
    /// <summary>UTF-8 without a BOM that throws on invalid bytes instead of substituting them.</summary>
    public static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static void WriteString(Stream stream, string? value)
    {
        value ??= string.Empty;
        int byteCount = Encoding.UTF8.GetByteCount(value);
        // The 2-byte length prefix caps a string at 65,535 UTF-8 bytes, counted in bytes rather
        // than characters.
        if (byteCount > ushort.MaxValue)
        {
            throw new InvalidOperationException("String is too long for protocol field.");
        }

        Span<byte> lengthBytes = stackalloc byte[sizeof(ushort)];
        BinaryPrimitives.WriteUInt16LittleEndian(lengthBytes, (ushort)byteCount);
        stream.Write(lengthBytes);

        if (byteCount == 0)
        {
            return;
        }

        // Strings of up to 256 bytes are encoded on the stack. Longer ones use a rented array,
        // which may be larger than requested, so only the encoded count is written.
        if (byteCount <= 256)
        {
            Span<byte> stackBuffer = stackalloc byte[256];
            int written = Encoding.UTF8.GetBytes(value.AsSpan(), stackBuffer);
            stream.Write(stackBuffer[..written]);
        }
        else
        {
            byte[] pooled = ArrayPool<byte>.Shared.Rent(byteCount);
            try
            {
                int written = Encoding.UTF8.GetBytes(value.AsSpan(), pooled);
                stream.Write(pooled, 0, written);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(pooled);
            }
        }
    }

    public static string ReadString(ReadOnlySpan<byte> data, ref int offset, string fieldName)
    {
        EnsureRemaining(data, offset, sizeof(ushort), fieldName);
        ushort length = BinaryPrimitives.ReadUInt16LittleEndian(data[offset..(offset + sizeof(ushort))]);
        offset += sizeof(ushort);

        // The prefix states how many bytes follow, and this check confirms they are all present
        // before decoding.
        EnsureRemaining(data, offset, length, fieldName);
        string value = length == 0
            ? string.Empty
            : Encoding.UTF8.GetString(data.Slice(offset, length));
        offset += length;
        return value;
    }

    public static void WriteGuid(Stream stream, Guid value)
    {
        Span<byte> bytes = stackalloc byte[16];
        // The Guid's own 16-byte layout is written, and the span constructor in ReadGuid reads
        // that same layout back.
        value.TryWriteBytes(bytes);
        stream.Write(bytes);
    }

    public static Guid ReadGuid(ReadOnlySpan<byte> data, ref int offset, string fieldName)
    {
        EnsureRemaining(data, offset, 16, fieldName);
        Guid id = new(data.Slice(offset, 16));
        offset += 16;
        return id;
    }

    public static void EnsureRemaining(ReadOnlySpan<byte> data, int offset, int requiredBytes, string fieldName)
    {
        // The test compares against data.Length − offset only after confirming offset is in range,
        // which avoids overflow from offset + requiredBytes. For example, length 10, offset 8 and
        // 4 required fails because 4 > 2.
        if (requiredBytes < 0 || offset < 0 || offset > data.Length || requiredBytes > data.Length - offset)
        {
            throw new InvalidDataException($"Payload truncated while reading {fieldName}.");
        }
    }
}
