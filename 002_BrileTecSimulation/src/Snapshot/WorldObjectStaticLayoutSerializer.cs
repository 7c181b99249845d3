/*
 * Wraps a static world layout snapshot in a 20-byte header: the magic, format version 1, body
 * length, main grid length and arena grid count. After the header come the snapshot body, an
 * optional main navigation grid and per-arena grids in ascending arena order. Serialize sizes the
 * buffer up front with GetEncodedSize and fails if the snapshot codec or grid writing disagrees
 * with that estimate. Decode first walks the raw bytes with the Cursor reader and PreflightBody,
 * validating without building objects. It then deserializes, re-serializes the result and accepts
 * the input only if it matches byte for byte, so any alternative encoding is rejected.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Networking;
using BrileTec.Shared.UI;
using BrileTec.Shared.WorldObjects;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Skills;
using BrileTec.Shared.World;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Snapshot;

public static class WorldObjectStaticLayoutSerializer
{
    /// <summary>
    /// Read back first in Decode, ahead of the version field.
    /// </summary>
    private const int Magic = 0x57534C31; // "WSL1"

    /// <summary>
    /// Predicts the exact snapshot body length so Serialize can allocate once and cross-check the
    /// codec; the size limit is enforced on the long value before the checked narrowing to int.
    /// </summary>
    private static int GetBodySize(ArenaLayout arena, MultiArenaLayout? multiArena)
    {
        ArgumentNullException.ThrowIfNull(arena);
        bool hasSupports = false;
        foreach (var prop in arena.CoverProps)
        {
            // Any low-jumpable or rounded-footprint cover prop switches the estimate to include
            // the supports data.
            hasSupports |= prop.IsLowJumpable || prop.IsRoundedFootprint;
        }

        const int frames = 5;
        // One flag byte, five 4-byte frame fields and the 96-byte trailer (52-byte receipt plus
        // 44-byte reference, as PreflightBody reads them), i.e. 117 bytes before any arena
        // content.
        const int fixedBody = 1 + frames * 4 + 96;
        long size = fixedBody + ObjectWorldLayoutAdmission.GetLegacyArenaEncodedSize(new(
            arena.Walls.Count, arena.SpawnPoints.Count, arena.CoverProps.Count, arena.DecorativeWalls.Count,
            arena.Pillars.Count, arena.Doors.Count, arena.HasWallRoles, hasSupports));
        if (multiArena is not null)
        {
            // Multi-arena metadata is sized for the full arena index count, not for how many
            // arenas are populated.
            size += ObjectWorldLayoutAdmission.GetMultiArenaMetadataEncodedSize(
                WorldArenaIndices.Count, multiArena.TeleportPads.Count);
        }
        ObjectWorldLayoutAdmission.RequireSerializedLayoutBytes(size);
        return checked((int)size);
    }

    public static int GetEncodedSize(
        ArenaLayout arena,
        MultiArenaLayout? multiArena,
        NavigationGridSnapshot? grid = null,
        IReadOnlyList<ArenaGridSnapshot>? arenaGrids = null)
    {
        // Each grid adds a 24-byte grid header plus its cells, and arena grids add 12 more bytes
        // for id, version and length; e.g. one arena grid with 100 cell bytes adds 36 + 100 = 136.
        long size = 20 + GetBodySize(arena, multiArena);
        if (grid is not null) { ValidateGrid(grid); size += 24 + grid.EncodedCells.Length; }
        if (arenaGrids is not null)
        {
            if (arenaGrids.Count > WorldArenaIndices.Count) throw new InvalidDataException("Too many static arena grids.");
            Span<bool> seen = stackalloc bool[WorldArenaIndices.Count];
            foreach (var item in arenaGrids)
            {
                // IsValid is checked before the id indexes seen, so an out-of-range id throws the
                // data exception instead of an index error; seen rejects a second grid for the
                // same arena.
                if (!WorldArenaIndices.IsValid(item.ArenaId) || seen[item.ArenaId] || item.Version < 0)
                    throw new InvalidDataException("Invalid or duplicate static arena grid identity.");
                seen[item.ArenaId] = true; ValidateGrid(item.Grid);
                size += 36 + item.Grid.EncodedCells.Length;
            }
        }
        ObjectWorldLayoutAdmission.RequireSerializedLayoutBytes(size);
        return checked((int)size);
    }

    public static byte[] Serialize(
        ArenaLayout arena,
        MultiArenaLayout? multiArena,
        ObjectPlanReceipt baseReceipt,
        NavigationGridSnapshot? grid = null,
        IReadOnlyList<ArenaGridSnapshot>? arenaGrids = null)
    {
        // The receipt is validated before anything is encoded, because the body embeds it and its
        // revision and hash.
        WorldLayoutReceiptSerializer.Validate(baseReceipt);
        int total = GetEncodedSize(arena, multiArena, grid, arenaGrids);
        var state = WorldStateSnapshot.CreateStaticLayout(arena, multiArena);
        byte[] body = WorldStateSnapshotSerializer.ToBytes(state, ObjectPlanTransportMode.ReceiptOnly,
            baseReceipt, new ObjectPlanStateReference(baseReceipt.Revision, baseReceipt.PlanHash));
        // The output buffer was sized from the estimate, so a body of any other length would
        // misplace every grid after it.
        if (body.Length != GetBodySize(arena, multiArena))
            throw new InvalidDataException("Static layout size estimator disagrees with the wire codec.");
        // Running the decoder's checks on our own output means Serialize never emits a body that
        // Decode would refuse.
        PreflightBody(body);
        var bytes = new byte[total];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), body.Length);
        // The recorded main grid length includes the 24-byte grid header written by WriteGrid, so
        // Decode can skip it in one Take.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(12), grid is null ? 0 : 24 + grid.EncodedCells.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), arenaGrids?.Count ?? 0);
        body.CopyTo(bytes, 20);
        int offset = 20 + body.Length;
        if (grid is not null) WriteGrid(bytes, ref offset, grid);
        // Looping over arena indices writes grids in ascending id order whatever order the caller
        // supplied, which Decode's strictly increasing id check requires.
        for (int i = 0; i < WorldArenaIndices.Count; i++)
        {
            if (arenaGrids is null) continue;
            foreach (var item in arenaGrids)
            {
                if (item.ArenaId != i) continue;
                BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset), item.ArenaId);
                BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset + 4), item.Version);
                BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset + 8), 24 + item.Grid.EncodedCells.Length);
                offset += 12; WriteGrid(bytes, ref offset, item.Grid);
            }
        }
        // Guards against the grid size estimate and WriteGrid drifting apart.
        if (offset != bytes.Length) throw new InvalidDataException("Static navigation size estimator disagrees with codec.");
        return bytes;
    }

    public static WorldStateSnapshot Decode(ReadOnlySpan<byte> bytes)
        => Decode(bytes, out _);

    public static WorldStateSnapshot Decode(ReadOnlySpan<byte> bytes, out ObjectPlanReceipt baseReceipt)
    {
        // The whole payload is limit-checked before any field is read.
        ObjectWorldLayoutAdmission.RequireSerializedLayoutBytes(bytes.Length);
        var cursor = new Cursor(bytes);
        if (cursor.Int() != Magic || cursor.Int() != 1) throw new InvalidDataException("Invalid static layout wrapper.");
        int bodyLength = cursor.Int();
        int gridLength = cursor.Int();
        int gridCount = cursor.Int();
        // Negative lengths or more grids than arenas are rejected before any Take uses them.
        if (gridLength < 0 || gridCount is < 0 or > WorldArenaIndices.Count) throw new InvalidDataException("Invalid static navigation counts.");
        var body = cursor.Take(bodyLength);
        PreflightBody(body);
        // Cursor is a value type, so this copy validates the grid section with its own position
        // while cursor stays just past the body for the second pass that builds the grids.
        var gridCursor = cursor;
        if (gridLength > 0) ValidateGridBytes(gridCursor.Take(gridLength));
        int previous = -1;
        for (int i = 0; i < gridCount; i++)
        {
            int id = gridCursor.Int(), version = gridCursor.Int(), length = gridCursor.Int();
            // Ids must be valid and strictly increasing, which rejects duplicates and any order
            // Serialize would not produce.
            if (!WorldArenaIndices.IsValid(id) || id <= previous || version < 0)
                throw new InvalidDataException("Noncanonical static navigation identity.");
            previous = id;
            ValidateGridBytes(gridCursor.Take(length));
        }
        // Checked on the validating copy, so trailing bytes fail before the body is deserialized.
        if (gridCursor.Remaining != 0) throw new InvalidDataException("Extra static layout wrapper bytes.");
        var decoded = WorldStateSnapshotSerializer.FromBytes(body, out var baseline,
            out var baselineReference, out var delta);
        // A static bootstrap must carry an arena layout, a baseline receipt and its reference, and
        // no delta.
        if (decoded.ArenaLayout is null || baseline is null || baselineReference is null || delta is not null)
            throw new InvalidDataException("Static bootstrap is missing its arena or base binding.");
        var grid = gridLength > 0 ? NavigationGridSnapshot.FromBytes(cursor.Take(gridLength)) : null;
        var grids = new ArenaGridSnapshot[gridCount];
        for (int i = 0; i < gridCount; i++)
        {
            int id = cursor.Int(), version = cursor.Int(), length = cursor.Int();
            grids[i] = new ArenaGridSnapshot(id, version, NavigationGridSnapshot.FromBytes(cursor.Take(length)));
        }
        // Re-encoding from the decoded values and comparing bytes catches any payload that parses
        // but differs from the canonical form, such as an unexpected grid length field.
        byte[] canonical = Serialize(decoded.ArenaLayout, decoded.MultiArena, baseline, grid, grids);
        if (!bytes.SequenceEqual(canonical))
            throw new InvalidDataException("Noncanonical static bootstrap payload.");
        baseReceipt = baseline;
        // The decoded grids are attached to the client view along with the unchanged wave,
        // messages, multi-arena and approval data.
        return decoded.WithClientView(decoded.ArenaLayout, grid, decoded.Wave, decoded.GameMessages,
            decoded.MultiArena, grids, decoded.ArenaConfigApproval);
    }

    /// <summary>
    /// Structurally walks a snapshot body in the order the codec writes it, checking the flag byte,
    /// five zero fields, section counts against remaining bytes, geometry floats, optional tagged
    /// sections, an optional multi-arena section and the receipt binding in the trailer.
    /// </summary>
    private static void PreflightBody(ReadOnlySpan<byte> bytes)
    {
        ObjectWorldLayoutAdmission.RequireSerializedLayoutBytes(bytes.Length);
        // The minimum is the flag byte, 15 four-byte fields and the trailer: five zero fields,
        // wall count, four floats, spawn count, cover count, one float and two more counts.
        if (bytes.Length < 1 + 15 * 4 + 96 || bytes[0] != 0x09) throw new InvalidDataException("Invalid static bootstrap flags or size.");
        var cursor = new Cursor(bytes[1..]);
        for (int i = 0; i < 5; i++) if (cursor.Int() != 0) throw new InvalidDataException("Static bootstrap contains a tick or actors.");
        // A wall record is a 24-byte box, and the four following floats must be non-negative.
        int walls = cursor.Rows(24); cursor.Boxes(walls); cursor.Floats(4, true);
        // A spawn is 12 bytes of three floats of any sign.
        int spawns = cursor.Rows(12); cursor.Floats(spawns * 3, false);
        int cover = cursor.Rows(24); cursor.Boxes(cover); cursor.Floats(1, true);
        cursor.Boxes(cursor.Rows(24));
        cursor.Boxes(cursor.Rows(24));
        // Optional sections are recognized by a leading 4-byte tag and may only appear in this
        // order; Peek returns 0 with fewer than four bytes left, so no tag matches at the end.
        if (cursor.Peek() == 0x41575231)
        {
            cursor.Int();
            // One role byte per wall, each a defined ArenaWallRole value.
            int roles = cursor.Rows(1);
            if (roles != walls) throw new InvalidDataException("Static wall role count mismatch.");
            for (int i = 0; i < roles; i++) if (!Enum.IsDefined((ArenaWallRole)cursor.Byte())) throw new InvalidDataException("Unknown static wall role.");
        }
        if (cursor.Peek() == 0x41445231)
        {
            cursor.Int();
            // A door is a 24-byte box plus one flag byte that must be 0 or 1, giving the 25-byte
            // stride.
            int doors = cursor.Rows(25);
            for (int i = 0; i < doors; i++) { cursor.Boxes(1); if (cursor.Byte() > 1) throw new InvalidDataException("Invalid static door flag."); }
        }
        if (cursor.Peek() == 0x41435031)
        {
            cursor.Int();
            int encoded = cursor.Rows(1);
            if (encoded != cover) throw new InvalidDataException("Static cover policy count mismatch.");
            // Only the low two bits may be set: 0x03 passes and 0x04 is rejected.
            for (int i = 0; i < encoded; i++) if ((cursor.Byte() & ~0x03) != 0) throw new InvalidDataException("Reserved static cover policy.");
        }
        // Anything beyond the trailer must be the multi-arena section. Its declared length must
        // exactly cover the rest before the trailer and be at least 8 header bytes, plus 17 per
        // arena (four floats and a theme byte), plus 20 (four floats and the pad count).
        if (cursor.Remaining > 96)
        {
            int candidate = cursor.Int();
            if (candidate != cursor.Remaining - 96 || candidate < 8 + WorldArenaIndices.Count * 17 + 20)
                throw new InvalidDataException("Unexpected static bootstrap section.");
            if (cursor.Int() != 2 || cursor.Int() != WorldArenaIndices.Count) throw new InvalidDataException("Invalid static multi-arena header.");
            for (int i = 0; i < WorldArenaIndices.Count; i++) { cursor.Floats(3, false); cursor.Floats(1, true); if (!Enum.IsDefined((ArenaTheme)cursor.Byte())) throw new InvalidDataException("Unknown static arena theme."); }
            cursor.Floats(4, true);
            int pads = cursor.Rows(24);
            // Teleport pads are 24 bytes each (three floats, an arena index, a non-negative float
            // and an int that is not range-checked) and must end exactly at the trailer.
            if (pads * 24L != cursor.Remaining - 96) throw new InvalidDataException("Invalid static teleport count.");
            for (int i = 0; i < pads; i++) { cursor.Floats(3, false); if (!WorldArenaIndices.IsValid(cursor.Int())) throw new InvalidDataException("Unknown teleport arena."); cursor.Floats(1, true); cursor.Int(); }
        }
        if (cursor.Remaining != 96) throw new InvalidDataException("Static bootstrap has extra or missing sections.");
        // The trailer is a 52-byte receipt followed by a 44-byte state reference, and the
        // reference must carry the receipt's revision and plan hash.
        var planReceipt = ObjectPlanReceiptSerializer.FromBytes(cursor.Take(52));
        WorldLayoutReceiptSerializer.Validate(planReceipt);
        var reference = ObjectPlanStateReferenceSerializer.FromBytes(cursor.Take(44));
        if (reference.Revision != planReceipt.Revision || reference.ResolvedPlanHash != planReceipt.PlanHash)
            throw new InvalidDataException("Static bootstrap is not bound to its immutable baseline.");
    }

    /// <summary>
    /// Writes a 24-byte grid header (cell size, origin X and Z, width, height, cell byte count)
    /// followed by the cells, and advances offset past both.
    /// </summary>
    private static void WriteGrid(byte[] bytes, ref int offset, NavigationGridSnapshot grid)
    {
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(offset), grid.CellSize);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(offset + 4), grid.OriginX);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(offset + 8), grid.OriginZ);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset + 12), grid.Width);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset + 16), grid.Height);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset + 20), grid.EncodedCells.Length);
        grid.EncodedCells.CopyTo(bytes, offset + 24);
        offset += 24 + grid.EncodedCells.Length;
    }
    private static void ValidateGrid(NavigationGridSnapshot grid) => ObjectNavigationProtocol.ValidateGrid(grid);
    private static void ValidateGridBytes(ReadOnlySpan<byte> bytes) => ObjectNavigationProtocol.ValidateGridPayload(bytes);

    /// <summary>
    /// A forward-only little-endian reader; copying it yields an independent position. Every read
    /// goes through Take, so any read past the end throws instead of reading beyond the span.
    /// </summary>
    private ref struct Cursor(ReadOnlySpan<byte> bytes)
    {
        private ReadOnlySpan<byte> _remaining = bytes;
        public readonly int Remaining => _remaining.Length;
        /// <summary>
        /// Reads the next int without consuming it.
        /// </summary>
        public readonly int Peek() => Remaining < 4 ? 0 : BinaryPrimitives.ReadInt32LittleEndian(_remaining);
        public ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > Remaining) throw new InvalidDataException("Truncated static bootstrap.");
            var result = _remaining[..count];
            _remaining = _remaining[count..];
            return result;
        }
        public int Int() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public byte Byte() => Take(1)[0];
        public int Rows(int stride)
        {
            int count = Int();
            // Dividing the remaining bytes instead of multiplying the count avoids overflow; e.g.
            // 100 bytes at stride 24 allow at most 4 rows.
            if (count < 0 || count > Remaining / stride) throw new InvalidDataException("Static bootstrap count exceeds remaining bytes.");
            return count;
        }
        public void Floats(int count, bool nonnegative)
        {
            for (int i = 0; i < count; i++)
            {
                float value = BinaryPrimitives.ReadSingleLittleEndian(Take(4));
                // Rejects NaN, infinities and magnitudes above 10,000,000, and negatives when the
                // field must be non-negative.
                if (!float.IsFinite(value) || MathF.Abs(value) > 10_000_000f || nonnegative && value < 0)
                    throw new InvalidDataException("Invalid static geometry value.");
            }
        }
        /// <summary>
        /// A box is three floats of any sign followed by three non-negative floats.
        /// </summary>
        public void Boxes(int count) { for (int i = 0; i < count; i++) { Floats(3, false); Floats(3, true); } }
    }
}
