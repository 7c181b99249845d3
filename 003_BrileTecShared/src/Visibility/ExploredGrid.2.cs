using System;
using System.Buffers.Binary;
using System.IO;

namespace BrileTec.Shared.Visibility;

/// <summary>
/// Fog-of-war explored grid using 1 unit = 1 terrain tile mapping.
/// Player position maps directly to grid cell via integer floor.
/// </summary>
public sealed class ExploredGrid
{
    /// <summary>
    /// Fixed cell size: 1 unit = 1 terrain tile.
    /// </summary>
    public const float CellSize = 1f;

    /// <summary>
    /// One bit per cell, row-major (index = cellZ * Width + cellX), least significant bit first
    /// within each byte.
    /// </summary>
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
        // Rounds up to whole bytes: a 10x10 grid needs 100 bits, so (100 + 7) / 8 = 13 bytes.
        _bits = new byte[(width * height + 7) / 8];
    }

    /// <summary>
    /// Whether a grid cell has been explored. Returns false for out-of-bounds coordinates.
    /// </summary>
    public bool IsExplored(int cellX, int cellZ)
    {
        // The unsigned casts turn negative coordinates into large values, so one comparison per
        // axis rejects both below-zero and past-the-end cells.
        if ((uint)cellX >= (uint)Width || (uint)cellZ >= (uint)Height) return false;

        var index = cellZ * Width + cellX;
        return (_bits[index >> 3] & (1 << (index & 7))) != 0;
    }

    /// <summary>
    /// Mark a grid cell as explored. No-op for out-of-bounds coordinates.
    /// </summary>
    public void MarkExplored(int cellX, int cellZ)
    {
        if ((uint)cellX >= (uint)Width || (uint)cellZ >= (uint)Height) return;

        var index = cellZ * Width + cellX;
        _bits[index >> 3] |= (byte)(1 << (index & 7));
    }

    /// <summary>
    /// Convert world coordinates to grid cell coords (1 unit = 1 tile).
    /// Returns (-1, -1) if outside grid bounds.
    /// </summary>
    public (int cellX, int cellZ) WorldToCell(float worldX, float worldZ)
    {
        // Floor rather than a plain cast so positions just left of or below the origin map to cell
        // -1 and are rejected; a cast would round -0.5 to 0.
        var cellX = (int)MathF.Floor((worldX - OriginX));
        var cellZ = (int)MathF.Floor((worldZ - OriginZ));

        if ((uint)cellX >= (uint)Width || (uint)cellZ >= (uint)Height)
            return (-1, -1);

        return (cellX, cellZ);
    }

    /// <summary>
    /// Count how many cells have been explored.
    /// </summary>
    public int CountExplored()
    {
        var count = 0;
        for (var i = 0; i < _bits.Length; i++)
        {
            var b = _bits[i];
            // Clearing the lowest set bit on each pass counts set bits in as many steps as there
            // are bits.
            while (b != 0) { b &= (byte)(b - 1); count++; }
        }
        return count;
    }

    /// <summary>
    /// Raw bit-packed data (read-only reference).
    /// </summary>
    public ReadOnlySpan<byte> RawBits => _bits;

    /// <summary>
    /// Total number of cells in the grid.
    /// </summary>
    public int TotalCells => Width * Height;

    /// <summary>
    /// Serialize grid to bytes for network transfer.
    /// Format: [width:int][height:int][originX:float][originZ:float][rle-compressed-data...]
    /// </summary>
    public byte[] ToBytes()
    {
        using var ms = new MemoryStream();
        Span<byte> buf = stackalloc byte[4];

        BinaryPrimitives.WriteInt32LittleEndian(buf, Width);
        ms.Write(buf);
        BinaryPrimitives.WriteInt32LittleEndian(buf, Height);
        ms.Write(buf);
        // Origins use the machine's byte order while width and height are always little-endian;
        // FromBytes reads them the same way, so both ends must share endianness.
        BitConverter.TryWriteBytes(buf, OriginX);
        ms.Write(buf);
        BitConverter.TryWriteBytes(buf, OriginZ);
        ms.Write(buf);

        RleEncode(ms, _bits);
        return ms.ToArray();
    }

    /// <summary>
    /// Deserialize grid from bytes received over the network.
    /// </summary>
    public static ExploredGrid FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < 16)
            throw new InvalidDataException("ExploredGrid data too short.");

        var offset = 0;
        var width = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        var height = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        var originX = BitConverter.ToSingle(data.Slice(offset, 4));
        offset += 4;
        var originZ = BitConverter.ToSingle(data.Slice(offset, 4));
        offset += 4;

        if (width < 0 || height < 0)
            throw new InvalidDataException("ExploredGrid dimensions are negative.");

        var cellCount = (long)width * height;
        // Adding 7 before the check keeps the byte-count rounding inside int range.
        if (cellCount + 7 > int.MaxValue)
            throw new InvalidDataException("ExploredGrid dimensions are too large.");

        // Every byte of the grid is covered by a run record of at most ushort.MaxValue bytes.
        var byteCount = (cellCount + 7) / 8;
        // Each run record is 3 bytes and covers at most 65535 grid bytes. This rejects payloads
        // whose declared size could not be filled, before the grid array is allocated.
        var maxCoveredBytes = (long)((data.Length - offset) / 3) * ushort.MaxValue;
        if (byteCount > maxCoveredBytes)
            throw new InvalidDataException("ExploredGrid data does not cover its dimensions.");

        var grid = new ExploredGrid(width, height, originX, originZ);
        RleDecode(data.Slice(offset), grid._bits);
        return grid;
    }

    private static void RleEncode(MemoryStream ms, byte[] data)
    {
        Span<byte> buf = stackalloc byte[3];
        var i = 0;
        while (i < data.Length)
        {
            var value = data[i];
            var runLength = 1;
            // Runs are capped at ushort.MaxValue so the length fits the 2-byte field; longer
            // stretches split into several records.
            while (i + runLength < data.Length && data[i + runLength] == value && runLength < ushort.MaxValue)
                runLength++;

            buf[0] = value;
            BinaryPrimitives.WriteUInt16LittleEndian(buf.Slice(1), (ushort)runLength);
            ms.Write(buf);

            i += runLength;
        }
    }

    private static void RleDecode(ReadOnlySpan<byte> rle, byte[] output)
    {
        var outIdx = 0;
        var inIdx = 0;
        // Needs a full 3-byte record; a trailing partial record is ignored. Output bytes not
        // covered by any record stay zero (unexplored).
        while (inIdx + 2 < rle.Length && outIdx < output.Length)
        {
            var value = rle[inIdx];
            var runLength = BinaryPrimitives.ReadUInt16LittleEndian(rle.Slice(inIdx + 1, 2));
            inIdx += 3;

            // Runs that go past the grid end are cut off, so extra data can never write outside
            // the array.
            var end = Math.Min(outIdx + runLength, output.Length);
            for (var j = outIdx; j < end; j++)
                output[j] = value;
            outIdx = end;
        }
    }
}
