/*
 * Records which cells of a fixed-size world grid have been explored, one bit per cell, and
 * converts the grid to and from a compact binary form. WorldToCell maps world positions to cells
 * of CellSize relative to OriginX and OriginZ. IsExplored and MarkExplored ignore cells out of
 * range. ToBytes writes a 16-byte header followed by run-length entries over the packed bytes.
 * FromBytes checks that header against the size of the payload before it decodes into a new grid.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;

namespace BrileTec.Shared.Visibility;

public sealed class ExploredGrid
{
    public const float CellSize = 1.0f;

    private readonly byte[] _bits;

    public int Width { get; }
    public int Height { get; }
    public float OriginX { get; }
    public float OriginZ { get; }

    public ExploredGrid(int width, int height, float originX, float originZ)
    {
        Width = width;
        Height = height;
        OriginX = originX;
        OriginZ = originZ;
        // Rounds up to whole bytes: a 3x3 grid has 9 cells and needs 2 bytes.
        _bits = new byte[(width * height + 7) / 8];
    }

    public bool IsExplored(int cellX, int cellZ)
    {
        // The unsigned cast folds the negative check into one comparison, since -1 becomes a huge
        // uint.
        if ((uint)cellX >= (uint)Width || (uint)cellZ >= (uint)Height)
        {
            return false;
        }

        // Row-major index with the lowest bit first: width 10, cell (3, 2) gives index 23, byte 2,
        // bit 7.
        int flatIndex = cellZ * Width + cellX;
        return (_bits[flatIndex >> 3] & (1 << (flatIndex & 7))) != 0;
    }

    public void MarkExplored(int cellX, int cellZ)
    {
        if ((uint)cellX >= (uint)Width || (uint)cellZ >= (uint)Height)
        {
            return;
        }

        int flatIndex = cellZ * Width + cellX;
        _bits[flatIndex >> 3] |= (byte)(1 << (flatIndex & 7));
    }

    public (int cellX, int cellZ) WorldToCell(float worldX, float worldZ)
    {
        // Floor rather than truncation, so a point 0.5 units before the origin maps to -1 and is
        // rejected instead of landing in cell 0.
        int cellX = (int)MathF.Floor((worldX - OriginX) / CellSize);
        int cellZ = (int)MathF.Floor((worldZ - OriginZ) / CellSize);

        if ((uint)cellX >= (uint)Width || (uint)cellZ >= (uint)Height)
        {
            // (-1, -1) is the outside marker; IsExplored returns false for it and MarkExplored
            // ignores it.
            return (-1, -1);
        }

        return (cellX, cellZ);
    }

    public int CountExplored()
    {
        int count = 0;
        for (int i = 0; i < _bits.Length; i++)
        {
            byte value = _bits[i];
            while (value != 0)
            {
                // Clears the lowest set bit, so the inner loop runs once per set bit: 0b1011 takes
                // three passes.
                value &= (byte)(value - 1);
                count++;
            }
        }

        return count;
    }

    public ReadOnlySpan<byte> RawBits => _bits;
    public int TotalCells => Width * Height;

    // Binary layout:
    //   int Width (4 LE), int Height (4 LE), float OriginX (4 LE), float OriginZ (4 LE),
    //   then RLE-encoded bit array as (byte value, ushort runLength) pairs.
    public byte[] ToBytes()
    {
        using var ms = new MemoryStream();
        // One 4-byte scratch buffer is reused for every header field.
        Span<byte> header = stackalloc byte[4];

        BinaryPrimitives.WriteInt32LittleEndian(header, Width);
        ms.Write(header);
        BinaryPrimitives.WriteInt32LittleEndian(header, Height);
        ms.Write(header);

        // The floats use BitConverter in host byte order; FromBytes reads them back with
        // BitConverter.ToSingle.
        BitConverter.TryWriteBytes(header, OriginX);
        ms.Write(header);
        BitConverter.TryWriteBytes(header, OriginZ);
        ms.Write(header);

        RleEncode(ms, _bits);
        return ms.ToArray();
    }

    public static ExploredGrid FromBytes(ReadOnlySpan<byte> data)
    {
        // 16 bytes is the header alone: two ints and two floats.
        if (data.Length < 16)
            throw new InvalidDataException("ExploredGrid data too short.");

        int offset = 0;
        int width = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
        int height = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4;
        float originX = BitConverter.ToSingle(data.Slice(offset, 4)); offset += 4;
        float originZ = BitConverter.ToSingle(data.Slice(offset, 4)); offset += 4;

        if (width < 0 || height < 0)
            throw new InvalidDataException("ExploredGrid dimensions are negative.");

        // Multiplied in long so large dimensions cannot wrap; the limit also keeps the +7 rounding
        // in the constructor within int.
        long cellCount = (long)width * height;
        if (cellCount > int.MaxValue - 7)
            throw new InvalidDataException("ExploredGrid dimensions are too large.");

        // Every RLE entry (3 bytes) covers at most 65535 bytes of the bit array.
        long byteCount = (cellCount + 7) / 8;
        // Rejects grids the payload cannot fill before allocating: 30 payload bytes hold 10
        // entries and can cover at most 655350 bytes.
        long maxEncodedBytes = (long)((data.Length - offset) / 3) * ushort.MaxValue;
        if (byteCount > maxEncodedBytes)
            throw new InvalidDataException("ExploredGrid data does not cover its dimensions.");

        var grid = new ExploredGrid(width, height, originX, originZ);
        // Bytes not reached by any entry stay zero, which means unexplored.
        RleDecode(data.Slice(offset), grid._bits);
        return grid;
    }

    private static void RleEncode(MemoryStream ms, byte[] data)
    {
        Span<byte> entry = stackalloc byte[3];
        int i = 0;
        while (i < data.Length)
        {
            byte current = data[i];
            int run = 1;
            // Runs stop at 65535 so the length fits the ushort field: 70000 equal bytes are
            // written as runs of 65535 and 4465.
            while (i + run < data.Length && data[i + run] == current && run < ushort.MaxValue)
                run++;

            entry[0] = current;
            BinaryPrimitives.WriteUInt16LittleEndian(entry.Slice(1), (ushort)run);
            ms.Write(entry);
            i += run;
        }
    }

    private static void RleDecode(ReadOnlySpan<byte> rle, byte[] output)
    {
        int pos = 0;
        int outPos = 0;
        // Only complete 3-byte entries are read; a trailing partial entry is ignored, and a run
        // past the end of the output is cut short by Math.Min.
        while (pos + 2 < rle.Length && outPos < output.Length)
        {
            byte value = rle[pos];
            ushort run = BinaryPrimitives.ReadUInt16LittleEndian(rle.Slice(pos + 1, 2));
            pos += 3;
            int end = Math.Min(outPos + run, output.Length);
            for (int i = outPos; i < end; i++)
                output[i] = value;
            outPos = end;
        }
    }
}
