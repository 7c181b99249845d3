using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using BrileTec.Shared.Physics;

namespace BrileTec.Shared.Navigation;

/// <summary>
/// One arena's blocked-cell grid, tagged with the routing fingerprint it was
/// built against. Part of the connect handshake: server sends one per arena,
/// client verifies the fingerprint against its own steady-state and keeps the
/// grid for client-side path preview.
/// </summary>
public sealed class ArenaGridSnapshot
{
    public int ArenaId { get; }

    /// <summary>
    /// Server-computed routing fingerprint (nav + obstacle + spawn hash) at
    /// snapshot time. Client recomputes from its own prefabs; mismatch means
    /// content drift and the grid is dropped rather than trusted.
    /// </summary>
    public int Version { get; }

    public NavigationGridSnapshot Grid { get; }

    public ArenaGridSnapshot(int arenaId, int version, NavigationGridSnapshot grid)
    {
        ArenaId = arenaId;
        Version = version;
        // A null grid is rejected here, so the serializer can call Grid.ToBytes without its own
        // check.
        Grid = grid ?? throw new ArgumentNullException(nameof(grid));
    }

    public static ArenaGridSnapshot FromNavigationGrid(int arenaId, int version, NavigationGridSnapshot grid)
        => new(arenaId, version, grid);
}

/// <summary>
/// Wire format for the per-arena grid snapshots delivered during the connect
/// handshake (OP_BIOME_SNAPSHOT inline tail, before the baked surface grid).
///
/// Layout (Little-Endian):
/// [Int32 count]
///   repeated count x:
///   [Int32 arenaId]
///   [Int32 version]
///   [Int32 sectionLength]
///   [NavigationGridSnapshot bytes — see NavigationGridSnapshot.ToBytes()]
///
/// The section length lets the reader skip a grid whose self-describing payload
/// doesn't match what the client expects, without desyncing the rest of the
/// stream.
/// </summary>
public static class ArenaGridSnapshotSerializer
{
    public static byte[] ToBytes(IReadOnlyList<ArenaGridSnapshot>? snapshots)
    {
        // Null and empty lists both produce a lone zero count, which FromBytes reads back as an
        // empty list.
        if (snapshots == null || snapshots.Count == 0)
        {
            byte[] empty = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(empty, 0);
            return empty;
        }

        // Pre-compute each section separately so the length prefix is exact.
        int total = 4;
        // Each grid is serialized once and reused, so the length prefix and the copied bytes
        // always match. For two grids of 100 and 60 bytes, the total is 4 + (12 + 100) + (12 + 60)
        // = 188.
        byte[][] sections = new byte[snapshots.Count][];
        for (int i = 0; i < snapshots.Count; i++)
        {
            byte[] section = snapshots[i].Grid.ToBytes();
            sections[i] = section;
            total += 4 + 4 + 4 + section.Length;
        }

        byte[] buf = new byte[total];
        Span<byte> span = buf.AsSpan();
        int offset = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), snapshots.Count);
        offset += 4;
        for (int i = 0; i < snapshots.Count; i++)
        {
            ArenaGridSnapshot snapshot = snapshots[i];
            byte[] section = sections[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), snapshot.ArenaId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), snapshot.Version);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), section.Length);
            offset += 4;
            section.AsSpan().CopyTo(span.Slice(offset, section.Length));
            offset += section.Length;
        }
        return buf;
    }

    public static IReadOnlyList<ArenaGridSnapshot> FromBytes(ReadOnlySpan<byte> data)
    {
        // Anything shorter than 4 bytes cannot hold the entry count.
        if (data.Length < 4)
            throw new ArgumentException("Arena-grid payload too short.");

        int offset = 0;
        int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;

        // A negative count would otherwise reach the List capacity argument and throw a less
        // specific exception.
        if (count < 0)
            throw new ArgumentException("Arena-grid payload has negative count.");

        var result = new List<ArenaGridSnapshot>(count);
        for (int i = 0; i < count; i++)
        {
            // Each entry starts with 12 header bytes: arena id, version, and section length.
            if (offset + 12 > data.Length)
                throw new ArgumentException($"Arena-grid payload ended early at entry {i}.");

            int arenaId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // The version is carried through unchanged; no comparison happens in this method.
            int version = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int sectionLength = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;

            // The section has to fit inside the remaining bytes.
            if (sectionLength < 0 || offset + sectionLength > data.Length)
                throw new ArgumentException($"Arena-grid payload has invalid section length at entry {i}.");

            // The slice is exactly sectionLength bytes, so the grid reader cannot consume the next
            // entry's header.
            NavigationGridSnapshot grid = NavigationGridSnapshot.FromBytes(data.Slice(offset, sectionLength));
            offset += sectionLength;

            result.Add(new ArenaGridSnapshot(arenaId, version, grid));
        }
        // Any bytes after the last counted entry are left unread.
        return result;
    }
}

/// <summary>
/// Immutable copy of a navigation grid as sent on the wire: transform, size and the cell states
/// run-length encoded as (count 1..255, CellState) byte pairs, x fastest, then z.
///
/// Layout (Little-Endian):
/// [Single cellSize][Single originX][Single originZ][Int32 width][Int32 height]
/// [Int32 encodedLength][encodedLength bytes of runs]
/// </summary>
public sealed class NavigationGridSnapshot
{
    private const int HeaderSize = 24;

    public NavigationGridSnapshot(int width, int height, float cellSize, float originX, float originZ, byte[] encodedCells)
    {
        Width = width;
        Height = height;
        CellSize = cellSize;
        OriginX = originX;
        OriginZ = originZ;
        EncodedCells = encodedCells ?? throw new ArgumentNullException(nameof(encodedCells));
    }

    public int Width { get; }
    public int Height { get; }
    public float CellSize { get; }
    public float OriginX { get; }
    public float OriginZ { get; }
    public byte[] EncodedCells { get; }

    /// <summary>Encodes a [x, z] cell array into runs.</summary>
    public static NavigationGridSnapshot FromCells(CellState[,] cells, float cellSize, float originX, float originZ)
    {
        ArgumentNullException.ThrowIfNull(cells);
        int width = cells.GetLength(0), height = cells.GetLength(1);
        var runs = new List<byte>();
        int run = 0;
        CellState current = default;
        for (int z = 0; z < height; z++)
        {
            for (int x = 0; x < width; x++)
            {
                CellState state = cells[x, z];
                if (run > 0 && (state != current || run == byte.MaxValue))
                {
                    runs.Add((byte)run);
                    runs.Add((byte)current);
                    run = 0;
                }
                current = state;
                run++;
            }
        }
        if (run > 0)
        {
            runs.Add((byte)run);
            runs.Add((byte)current);
        }
        return new NavigationGridSnapshot(width, height, cellSize, originX, originZ, runs.ToArray());
    }

    public CellState[,] DecodeCells()
    {
        var cells = new CellState[Width, Height];
        int index = 0, total = Width * Height;
        for (int i = 0; i + 1 < EncodedCells.Length; i += 2)
        {
            int count = EncodedCells[i];
            var state = (CellState)EncodedCells[i + 1];
            for (int c = 0; c < count && index < total; c++, index++)
                cells[index % Width, index / Width] = state;
        }
        return cells;
    }

    public byte[] ToBytes()
    {
        byte[] bytes = new byte[HeaderSize + EncodedCells.Length];
        Span<byte> span = bytes;
        BinaryPrimitives.WriteSingleLittleEndian(span, CellSize);
        BinaryPrimitives.WriteSingleLittleEndian(span[4..], OriginX);
        BinaryPrimitives.WriteSingleLittleEndian(span[8..], OriginZ);
        BinaryPrimitives.WriteInt32LittleEndian(span[12..], Width);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], Height);
        BinaryPrimitives.WriteInt32LittleEndian(span[20..], EncodedCells.Length);
        EncodedCells.CopyTo(span[HeaderSize..]);
        return bytes;
    }

    public static NavigationGridSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
            throw new ArgumentException("Navigation grid payload too short.");
        int width = BinaryPrimitives.ReadInt32LittleEndian(data[12..]);
        int height = BinaryPrimitives.ReadInt32LittleEndian(data[16..]);
        int length = BinaryPrimitives.ReadInt32LittleEndian(data[20..]);
        if (width < 0 || height < 0 || length < 0 || length > data.Length - HeaderSize)
            throw new ArgumentException("Navigation grid payload has invalid dimensions or length.");
        return new NavigationGridSnapshot(width, height,
            BinaryPrimitives.ReadSingleLittleEndian(data),
            BinaryPrimitives.ReadSingleLittleEndian(data[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(data[8..]),
            data.Slice(HeaderSize, length).ToArray());
    }

    public (int X, int Z) WorldToGrid(float worldX, float worldZ)
        => ((int)MathF.Floor((worldX - OriginX) / CellSize), (int)MathF.Floor((worldZ - OriginZ) / CellSize));

    /// <summary>Centre of the cell in world units.</summary>
    public (float X, float Z) GridToWorld(int gridX, int gridZ)
        => (OriginX + (gridX + 0.5f) * CellSize, OriginZ + (gridZ + 0.5f) * CellSize);

    /// <summary>In-grid cells that the box (grown by padding on every side) overlaps; touching an edge does not count.</summary>
    public IReadOnlyList<(int X, int Z)> GetCellsOverlappingBox(float centerX, float centerZ, float sizeX, float sizeZ, float padding = 0f)
    {
        float halfX = sizeX * 0.5f + padding, halfZ = sizeZ * 0.5f + padding;
        int minX = Math.Max(0, (int)MathF.Floor((centerX - halfX - OriginX) / CellSize));
        int minZ = Math.Max(0, (int)MathF.Floor((centerZ - halfZ - OriginZ) / CellSize));
        int maxX = Math.Min(Width - 1, (int)MathF.Ceiling((centerX + halfX - OriginX) / CellSize) - 1);
        int maxZ = Math.Min(Height - 1, (int)MathF.Ceiling((centerZ + halfZ - OriginZ) / CellSize) - 1);
        var cells = new List<(int X, int Z)>();
        for (int z = minZ; z <= maxZ; z++)
            for (int x = minX; x <= maxX; x++)
                cells.Add((x, z));
        return cells;
    }
}
