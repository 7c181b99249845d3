using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace CombatCore.Determinism;

/// <summary>
/// Little-endian reads and writes that advance the offset. A buffer too short for the value
/// throws ArgumentOutOfRangeException (as Span.Slice does) and leaves the offset where it was.
/// </summary>
public static class DeterministicSerializer
{
    public static void WriteInt32(Span<byte> buffer, ref int offset, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(offset, 4), value);
        offset += 4;
    }

    public static int ReadInt32(ReadOnlySpan<byte> buffer, ref int offset)
    {
        int value = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(offset, 4));
        offset += 4;
        return value;
    }

    public static void WriteSingle(Span<byte> buffer, ref int offset, float value)
    {
        BinaryPrimitives.WriteSingleLittleEndian(buffer.Slice(offset, 4), value);
        offset += 4;
    }

    public static float ReadSingle(ReadOnlySpan<byte> buffer, ref int offset)
    {
        float value = BinaryPrimitives.ReadSingleLittleEndian(buffer.Slice(offset, 4));
        offset += 4;
        return value;
    }

    public static void WriteByte(Span<byte> buffer, ref int offset, byte value)
    {
        buffer.Slice(offset, 1)[0] = value;
        offset += 1;
    }

    public static byte ReadByte(ReadOnlySpan<byte> buffer, ref int offset)
    {
        byte value = buffer.Slice(offset, 1)[0];
        offset += 1;
        return value;
    }

    /// <summary>
    /// One byte, 1 for true and 0 for false; any nonzero byte reads as true.
    /// </summary>
    public static void WriteBool(Span<byte> buffer, ref int offset, bool value) =>
        WriteByte(buffer, ref offset, value ? (byte)1 : (byte)0);

    public static bool ReadBool(ReadOnlySpan<byte> buffer, ref int offset) => ReadByte(buffer, ref offset) != 0;

    /// <summary>
    /// X, Y then Z, 12 bytes.
    /// </summary>
    public static void WriteVector3(Span<byte> buffer, ref int offset, Vector3 value)
    {
        var target = buffer.Slice(offset, 12);
        BinaryPrimitives.WriteSingleLittleEndian(target, value.X);
        BinaryPrimitives.WriteSingleLittleEndian(target.Slice(4), value.Y);
        BinaryPrimitives.WriteSingleLittleEndian(target.Slice(8), value.Z);
        offset += 12;
    }

    public static Vector3 ReadVector3(ReadOnlySpan<byte> buffer, ref int offset)
    {
        var source = buffer.Slice(offset, 12);
        var value = new Vector3(
            BinaryPrimitives.ReadSingleLittleEndian(source),
            BinaryPrimitives.ReadSingleLittleEndian(source.Slice(4)),
            BinaryPrimitives.ReadSingleLittleEndian(source.Slice(8)));
        offset += 12;
        return value;
    }

    /// <summary>
    /// A 4-byte UTF-8 byte count, then the bytes; "abc" takes 7 bytes. Null is written as count
    /// -1 with no bytes and reads back as null.
    /// </summary>
    public static void WriteString(Span<byte> buffer, ref int offset, string? value)
    {
        int byteCount = value is null ? -1 : Encoding.UTF8.GetByteCount(value);
        var target = buffer.Slice(offset, 4 + Math.Max(0, byteCount));
        BinaryPrimitives.WriteInt32LittleEndian(target, byteCount);
        if (value is not null)
        {
            Encoding.UTF8.GetBytes(value, target.Slice(4));
        }

        offset += target.Length;
    }

    /// <summary>
    /// A count below -1 or beyond the buffer throws ArgumentOutOfRangeException.
    /// </summary>
    public static string? ReadString(ReadOnlySpan<byte> buffer, ref int offset)
    {
        int byteCount = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(offset, 4));
        if (byteCount == -1)
        {
            offset += 4;
            return null;
        }

        string value = Encoding.UTF8.GetString(buffer.Slice(offset + 4, byteCount));
        offset += 4 + byteCount;
        return value;
    }

    /// <summary>
    /// The bytes WriteString takes: 4 plus the UTF-8 byte count.
    /// </summary>
    public static int GetStringSize(string? value) => 4 + (value is null ? 0 : Encoding.UTF8.GetByteCount(value));
}
