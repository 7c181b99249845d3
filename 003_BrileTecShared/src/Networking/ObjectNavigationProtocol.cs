/*
 * Encodes and decodes one navigation generation: a fixed header with the base receipt, state
 * reference and tick, then exactly one arena record holding a run-length navigation grid. ToBytes
 * sizes its buffer through GetEncodedSize. That method runs the same identity, arena and grid
 * checks that FromBytes runs through ValidatePayload, so encoding and decoding enforce the same
 * bounds. CreateReceipt hashes the encoded bytes, which ties a receipt to one exact wire image.
 * All integers and floats are little-endian.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.World;
using BrileTec.Shared.WorldObjects;
namespace BrileTec.Shared.Networking;

/// <summary>References the resolved object plan state by revision and hash.</summary>
public sealed record ObjectPlanStateReference(long Revision, string ResolvedPlanHash);

/// <summary>Bounded full-generation codec; callers validate complete packet length.</summary>
public static class ObjectNavigationProtocol
{
    public const int MaximumPayloadBytes = 16 * 1024 * 1024;
    public const int MaximumDecodedCells = 1024 * 1024;
    /// <summary>
    /// Eight bytes of magic and version, 52 of base receipt, 44 of state reference, and 8 of tick
    /// and arena count; ValidatePayload slices the same widths.
    /// </summary>
    public const int HeaderSize = 112;
    /// <summary>
    /// Three floats (cell size, origin X, origin Z), then width, height and run byte count as ints.
    /// </summary>
    private const int GridHeaderSize = 24;
    /// <summary>
    /// Arena id, version, and the byte length of the grid section that follows.
    /// </summary>
    private const int ArenaHeaderSize = 12;
    private const int Magic = 0x4F4E5631; // ONV1

    /// <summary>Returns the exact encoded byte count; throws when a bound fails.</summary>
    public static int GetEncodedSize(ObjectNavigationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ValidateIdentity(snapshot.BaseReceipt, snapshot.StateReference, snapshot.Tick);
        if (snapshot.Grids is null || snapshot.Grids.Length != 1 || snapshot.Grids[0] is null)
            throw new InvalidDataException("Navigation generation must contain exactly one arena UPSERT.");
        ArenaGridSnapshot ug = snapshot.Grids[0];
        ValidateArena(ug.ArenaId, ug.Version);
        ValidateGrid(ug.Grid);
        // Computed as a long before the limit check; for example, 10 run bytes give 112 + 12 + 24
        // + 10 = 158.
        long size = HeaderSize + ArenaHeaderSize + GridHeaderSize + ug.Grid.EncodedCells.Length;
        if (size > MaximumPayloadBytes) throw new InvalidDataException("Navigation generation exceeds its byte limit.");
        return (int)size;
    }

    public static byte[] ToBytes(ObjectNavigationSnapshot snapshot)
    {
        int size = GetEncodedSize(snapshot);
        byte[] result = new byte[size];
        BinaryPrimitives.WriteInt32LittleEndian(result, Magic);
        // Format version; ValidatePayload rejects any other value.
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(4), 1);
        int offset = 8;
        offset += ObjectPlanReceiptSerializer.Write(result.AsSpan(offset), snapshot.BaseReceipt);
        offset += ObjectPlanStateReferenceSerializer.Write(result.AsSpan(offset), snapshot.StateReference);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(offset), snapshot.Tick);
        // Arena count, always 1 because GetEncodedSize rejects any other grid count.
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(offset + 4), 1);
        offset += 8;
        ArenaGridSnapshot ug = snapshot.Grids[0];
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(offset), ug.ArenaId);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(offset + 4), ug.Version);
        // The section length covers the grid header plus runs, and ValidatePayload requires it to
        // reach exactly to the end of the buffer.
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(offset + 8),
            GridHeaderSize + ug.Grid.EncodedCells.Length);
        offset += ArenaHeaderSize;
        NavigationGridSnapshot g = ug.Grid;
        BinaryPrimitives.WriteSingleLittleEndian(result.AsSpan(offset), g.CellSize);
        BinaryPrimitives.WriteSingleLittleEndian(result.AsSpan(offset + 4), g.OriginX);
        BinaryPrimitives.WriteSingleLittleEndian(result.AsSpan(offset + 8), g.OriginZ);
        // offset + ArenaHeaderSize is byte 12 of the grid header, the width slot.
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(offset + ArenaHeaderSize), g.Width);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(offset + 16), g.Height);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(offset + 20), g.EncodedCells.Length);
        g.EncodedCells.CopyTo(result.AsSpan(offset + GridHeaderSize));
        return result;
    }

    public static ObjectNavigationSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        ValidatePayload(data, out ObjectPlanReceipt baseReceipt, out ObjectPlanStateReference state,
            out int tick, out int arenaId, out int version);
        // Grid bytes begin at offset 124, after the fixed header and arena header, and are decoded
        // only after ValidatePayload has checked them.
        NavigationGridSnapshot grid = NavigationGridSnapshot.FromBytes(data[(HeaderSize + ArenaHeaderSize)..]);
        return new ObjectNavigationSnapshot(baseReceipt, state, tick,
            [new ArenaGridSnapshot(arenaId, version, grid)]);
    }

    /// <summary>Deterministic guard receipt; arena -1 is the only plan base.</summary>
    public static ObjectPlanReceipt CreateReceipt(ReadOnlySpan<byte> encoded, long navigationGeneration)
    {
        ValidatePayload(encoded, out _, out _, out _, out _, out _);
        if (navigationGeneration <= 0) throw new InvalidDataException("Navigation generation must be positive.");
        // Lowercase hex SHA-256 of the complete encoded generation, so any differing byte yields a
        // different receipt.
        string hash = Convert.ToHexString(SHA256.HashData(encoded)).ToLowerInvariant();
        return new ObjectPlanReceipt(-1, navigationGeneration, hash);
    }

    /// <summary>Wire-equivalent receipt helper; callers still decode via FromBytes.</summary>
    public static ObjectPlanReceipt CreateReceipt(ObjectNavigationSnapshot snapshot, long navigationGeneration) =>
        CreateReceipt(ToBytes(snapshot), navigationGeneration);

    public static void ValidateGrid(NavigationGridSnapshot grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        if (grid.EncodedCells is null) throw new InvalidDataException("Missing navigation run data.");
        ValidateGridValues(grid.CellSize, grid.OriginX, grid.OriginZ,
            grid.Width, grid.Height, grid.EncodedCells);
    }

    public static void ValidateGridPayload(ReadOnlySpan<byte> data)
    {
        // The length field at offset 20 must equal the bytes left after the grid header, which
        // also rejects trailing data.
        if (data.Length < GridHeaderSize || BinaryPrimitives.ReadInt32LittleEndian(data[20..]) != data.Length - GridHeaderSize)
            throw new InvalidDataException("Invalid navigation grid byte length.");
        ValidateGridValues(BinaryPrimitives.ReadSingleLittleEndian(data), BinaryPrimitives.ReadSingleLittleEndian(data[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(data[8..]), BinaryPrimitives.ReadInt32LittleEndian(data[12..]),
            BinaryPrimitives.ReadInt32LittleEndian(data[16..]), data[GridHeaderSize..]);
    }

    private static void ValidatePayload(ReadOnlySpan<byte> data, out ObjectPlanReceipt baseReceipt,
        out ObjectPlanStateReference stateReference, out int tick, out int arenaId, out int version)
    {
        // The smallest length accepted here is 148 bytes, one header of each kind with no runs;
        // the run check later rejects that case because a grid has at least one cell.
        if (data.Length is < HeaderSize + ArenaHeaderSize + GridHeaderSize or > MaximumPayloadBytes || BinaryPrimitives.ReadInt32LittleEndian(data) != Magic ||
            BinaryPrimitives.ReadInt32LittleEndian(data[4..]) != 1)
            throw new InvalidDataException("Invalid navigation generation header or byte limit.");
        int offset = 8;
        baseReceipt = ObjectPlanReceiptSerializer.FromBytes(data.Slice(offset, 52));
        offset += 52;
        stateReference = ObjectPlanStateReferenceSerializer.FromBytes(data.Slice(offset, 44));
        offset += 44;
        tick = BinaryPrimitives.ReadInt32LittleEndian(data[offset..]);
        ValidateIdentity(baseReceipt, stateReference, tick);
        // The arena count sits right after the tick, at offset 108.
        if (BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 4)..]) != 1)
            throw new InvalidDataException("Navigation generation must contain exactly one arena UPSERT.");
        offset += 8; // tick + arena count
        arenaId = BinaryPrimitives.ReadInt32LittleEndian(data[offset..]);
        version = BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 4)..]);
        ValidateArena(arenaId, version);
        int length = BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 8)..]);
        offset += ArenaHeaderSize;
        // The declared section length must reach exactly to the end of the data, so both
        // truncation and trailing bytes fail.
        if (length != data.Length - offset) throw new InvalidDataException("Invalid navigation UPSERT length or trailing bytes.");
        ValidateGridPayload(data[offset..]);
    }

    private static void ValidateIdentity(ObjectPlanReceipt receipt, ObjectPlanStateReference reference, int tick)
    {
        ObjectPlanReceiptSerializer.Validate(receipt);
        ObjectPlanStateReferenceSerializer.Validate(reference);
        // Navigation bases are global, marked by arena index -1, which is what CreateReceipt
        // emits.
        if (receipt.ArenaIndex != -1 || tick < 0)
            throw new InvalidDataException("Navigation identity must use a global base and nonnegative tick.");
    }

    private static void ValidateArena(int arenaId, int version)
    {
        if (!WorldArenaIndices.IsValid(arenaId) || version < 0)
            throw new InvalidDataException("Navigation UPSERT has an invalid arena or version.");
    }

    private static void ValidateGridValues(float cell, float x, float z, int width, int height,
        ReadOnlySpan<byte> encoded)
    {
        // Multiplied as a long so that a large width and height cannot overflow before the cell
        // limit check.
        long cells = (long)width * height;
        // !(cell > 0f) also rejects NaN. Each run is a count byte and a state byte, and every run
        // covers at least one cell, so run bytes can't exceed twice the cell count.
        if (!(cell > 0f) || !float.IsFinite(cell) || !float.IsFinite(x) || !float.IsFinite(z)
            || width <= 0 || height <= 0 || cells > MaximumDecodedCells
            || (encoded.Length & 1) != 0 || encoded.Length > cells * 2)
            throw new InvalidDataException("Navigation grid exceeds its dimension, transform or encoded bounds.");
        long decoded = 0;
        for (int i = 0; i < encoded.Length; i += 2)
        {
            // A zero count would add no cells, and the state byte must name a defined CellState.
            if (encoded[i] == 0 || !Enum.IsDefined(typeof(CellState), (CellState)encoded[i + 1]))
                throw new InvalidDataException("Invalid navigation run.");
            decoded += encoded[i]; if (decoded > cells) throw new InvalidDataException("Navigation runs exceed the grid.");
        }
        // Example: width 3 and height 2 give 6 cells; runs (4, s)(2, s) pass, (4, s) alone fails
        // here, and (4, s)(3, s) fails inside the loop.
        if (decoded != cells) throw new InvalidDataException("Navigation runs do not cover exactly the grid.");
    }
}
