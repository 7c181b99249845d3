/*
 * Converts a BuildEnvironmentSnapshot to and from a flat little-endian byte payload. ToBytes sizes
 * its buffer with GetEncodedSize and then writes a magic number followed by count-prefixed record
 * lists in a fixed order: structures, static walls, enclosed-area occlusions and sun shadow
 * blockers, then built wall segments, enclosed-area removals and roof regions only when needed.
 * The magic tells FromBytes which of those trailing lists are present, and each later version
 * includes every earlier optional list. FromBytes checks every count and length before reading,
 * and it rejects unknown magics and trailing bytes. The write order, the size formula and the read
 * order must stay in step, so a field added to one must be added to all three.
 */
using BrileTec.Simulation.Building;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;

namespace BrileTec.Simulation.Snapshot;

/// <summary>
/// Holds no state; the layout lives in the constants below and in the matching write, size and read
/// sequences.
/// </summary>
public static class BuildEnvironmentSnapshotSectionSerializer
{
    /// <summary>
    /// One magic per layout version. The writer picks V4 to V7 by which optional lists it needs,
    /// and the reader accepts exactly these four values.
    /// </summary>
    private const int BuildEnvironmentSectionV7Magic = 0x42455637;
    private const int BuildEnvironmentSectionV4Magic = 0x42455634;
    private const int BuildEnvironmentSectionV5Magic = 0x42455635;
    private const int BuildEnvironmentSectionV6Magic = 0x42455636;
    /// <summary>
    /// Structure record: 4-byte tower id, kind byte, gate byte, 4-byte height scale and LOS-mode
    /// byte, which is 11 bytes. A static wall adds a 4-byte index, giving 15.
    /// </summary>
    private const int BuildStructureEnvironmentDataSize = 11;
    private const int StaticWallEnvironmentDataSize = 15;
    /// <summary>
    /// Occlusion and sun shadow blocker records hold two ints, two Vector2 of 8 bytes each and a
    /// float: 4+4+8+8+4 = 28.
    /// </summary>
    private const int BuildEnclosedAreaOcclusionDataSize = 28;
    private const int BuildSunShadowBlockerDataSize = 28;
    /// <summary>
    /// Built wall record: two ints, two Vector2, a style byte and a float, which is 29 bytes. The
    /// same 29 also serves as the minimum size of a roof-region entry, whose 21-byte header plus
    /// two 4-byte counts also totals 29.
    /// </summary>
    private const int BuiltWallSegmentDataSize = 29;
    /// <summary>
    /// Removal record: arena index then area id, two ints.
    /// </summary>
    private const int BuildEnclosedAreaRemovalDataSize = 8;

    /// <summary>
    /// A null snapshot is written like Empty, giving the 20-byte V4 form: magic plus four zero
    /// counts. Example: one structure and nothing else gives V4 and 4 + (4+11) + 4 + 4 + 4 = 31
    /// bytes.
    /// </summary>
    public static byte[] ToBytes(BuildEnvironmentSnapshot? snapshot)
    {
        snapshot ??= BuildEnvironmentSnapshot.Empty;
        int structureCount = snapshot.Structures.Count;
        int wallCount = snapshot.StaticWalls.Count;
        int occlusionCount = snapshot.EnclosedAreaOcclusions.Count;
        int sunShadowBlockerCount = snapshot.SunShadowBlockers.Count;
        int builtWallCount = snapshot.BuiltWallSegments.Count;
        int removalCount = snapshot.RemovedEnclosedAreas.Count;
        bool hasRoofRegions = snapshot.RoofRegions.Count > 0;
        // Optional lists nest. Roof regions force the removal list to be written, even with count
        // 0, and the removal list forces the built wall list, because the reader finds each list
        // only by its position.
        bool hasRoofRemovalSection = removalCount > 0 || hasRoofRegions;
        bool hasBuiltWallSection = builtWallCount > 0 || hasRoofRemovalSection;
        // The buffer is exactly the encoded size, so the writes below must add up to that count; a
        // write past the end makes Slice throw ArgumentOutOfRangeException.
        int size = GetEncodedSize(snapshot);
        var data = new byte[size];
        var span = data.AsSpan();
        int offset = 0;
        // Picks the lowest version able to hold the data: V7 when roof regions exist, else V6 for
        // removals, else V5 for built walls, else V4. Example: a snapshot with only one removal
        // gives V6, with an empty built wall list written ahead of the removal.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), hasRoofRegions ? BuildEnvironmentSectionV7Magic : hasRoofRemovalSection ? BuildEnvironmentSectionV6Magic : hasBuiltWallSection ? BuildEnvironmentSectionV5Magic : BuildEnvironmentSectionV4Magic);
        offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), structureCount);
        offset += 4;
        // Each structure takes 11 bytes. Enums and the gate flag are stored as single bytes, and a
        // cast to byte keeps only the low eight bits.
        for (int i = 0; i < structureCount; i++)
        {
            var structure = snapshot.Structures[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), structure.TowerId);
            offset += 4;
            span[offset++] = (byte)structure.Kind;
            span[offset++] = structure.IsGate ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), structure.HeightScale);
            offset += 4;
            span[offset++] = (byte)structure.LosMode;
        }
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), wallCount);
        offset += 4;
        // Static walls use the structure layout, with the arena index and wall index taking the
        // place of the tower id.
        for (int i = 0; i < wallCount; i++)
        {
            var wall = snapshot.StaticWalls[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), wall.ArenaIndex);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), wall.WallIndex);
            offset += 4;
            span[offset++] = (byte)wall.Kind;
            span[offset++] = wall.IsGate ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), wall.HeightScale);
            offset += 4;
            span[offset++] = (byte)wall.LosMode;
        }
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), occlusionCount);
        offset += 4;
        // Occlusions and sun shadow blockers share one 28-byte layout in the same field order, and
        // the reader relies on that order.
        for (int i = 0; i < occlusionCount; i++)
        {
            var occlusion = snapshot.EnclosedAreaOcclusions[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), occlusion.AreaId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), occlusion.ArenaIndex);
            offset += 4;
            WriteVector2(span, ref offset, occlusion.Center);
            WriteVector2(span, ref offset, occlusion.Size);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), occlusion.Strength);
            offset += 4;
        }
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), sunShadowBlockerCount);
        offset += 4;
        for (int i = 0; i < sunShadowBlockerCount; i++)
        {
            var blocker = snapshot.SunShadowBlockers[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), blocker.AreaId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), blocker.ArenaIndex);
            offset += 4;
            WriteVector2(span, ref offset, blocker.Center);
            WriteVector2(span, ref offset, blocker.Size);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), blocker.Strength);
            offset += 4;
        }
        // Written whenever removals or roof regions exist, even if there are no built walls, so
        // that a reader seeing V6 or V7 finds a count here.
        if (hasBuiltWallSection)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), builtWallCount);
            offset += 4;
            for (int i = 0; i < builtWallCount; i++)
            {
                var builtWall = snapshot.BuiltWallSegments[i];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), builtWall.ArenaIndex);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), builtWall.SegmentId);
                offset += 4;
                WriteVector2(span, ref offset, builtWall.Center);
                WriteVector2(span, ref offset, builtWall.Size);
                // The style tier is already a byte and is written as is, between the size vector
                // and the height scale.
                span[offset++] = builtWall.StyleTier;
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), builtWall.HeightScale);
                offset += 4;
            }
        }
        if (hasRoofRemovalSection)
        {
            // Arena index comes before area id here, the reverse of the order in the occlusion
            // records.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), removalCount);
            offset += 4;
            for (int i = 0; i < removalCount; i++)
            {
                var removal = snapshot.RemovedEnclosedAreas[i];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), removal.ArenaIndex);
                offset += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), removal.AreaId);
                offset += 4;
            }
        }
        // Each region is variable length. It has a 21-byte header (id, arena index, origin, cell
        // size, underground flag), then a cell count with 8 bytes per cell, then a support count
        // with 17 bytes per support. Example: 3 cells and 2 supports take 29 + 24 + 34 = 87 bytes.
        if (hasRoofRegions)
        {
            WriteInt(span, ref offset, snapshot.RoofRegions.Count);
            foreach (BuildRoofRegion region in snapshot.RoofRegions)
            {
                WriteInt(span, ref offset, region.RegionId);
                WriteInt(span, ref offset, region.ArenaIndex);
                WriteVector2(span, ref offset, region.Origin);
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), region.CellSize);
                offset += 4;
                span[offset++] = region.Underground ? (byte)1 : (byte)0;
                WriteInt(span, ref offset, region.Cells.Count);
                // Each cell is X then Z as two ints; FromBytes reads them in that order.
                foreach (RoofCell cell in region.Cells)
                {
                    WriteInt(span, ref offset, cell.X);
                    WriteInt(span, ref offset, cell.Z);
                }
                WriteInt(span, ref offset, region.Supports.Count);
                foreach (RoofSupport support in region.Supports)
                {
                    // Support layout: kind byte, id, center, top height, which is 1 + 4 + 8 + 4 =
                    // 17 bytes.
                    span[offset++] = (byte)support.Kind;
                    WriteInt(span, ref offset, support.Id);
                    WriteVector2(span, ref offset, support.Center);
                    BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), support.TopY);
                    offset += 4;
                }
            }
        }
        return data;
    }

    /// <summary>
    /// Mirrors ToBytes field by field. The checked arithmetic throws OverflowException instead of
    /// wrapping when the lists push the total past int.MaxValue.
    /// </summary>
    public static int GetEncodedSize(BuildEnvironmentSnapshot? snapshot)
    {
        snapshot ??= BuildEnvironmentSnapshot.Empty;
        bool hasRoofRegions = snapshot.RoofRegions.Count > 0;
        bool hasRoofRemovalSection = snapshot.RemovedEnclosedAreas.Count > 0 || hasRoofRegions;
        bool hasBuiltWallSection = snapshot.BuiltWallSegments.Count > 0 || hasRoofRemovalSection;
        // Covers the magic and the four count prefixes that are always present, plus their
        // records. Each optional list adds its 4-byte count only when its flag is set, using the
        // same nesting as ToBytes.
        int size = checked(4
            + 4 + snapshot.Structures.Count * BuildStructureEnvironmentDataSize
            + 4 + snapshot.StaticWalls.Count * StaticWallEnvironmentDataSize
            + 4 + snapshot.EnclosedAreaOcclusions.Count * BuildEnclosedAreaOcclusionDataSize
            + 4 + snapshot.SunShadowBlockers.Count * BuildSunShadowBlockerDataSize
            + (hasBuiltWallSection ? 4 + snapshot.BuiltWallSegments.Count * BuiltWallSegmentDataSize : 0)
            + (hasRoofRemovalSection ? 4 + snapshot.RemovedEnclosedAreas.Count * BuildEnclosedAreaRemovalDataSize : 0));
        if (hasRoofRegions)
        {
            size = checked(size + 4);
            foreach (BuildRoofRegion region in snapshot.RoofRegions)
                size = checked(size + BuiltWallSegmentDataSize + region.Cells.Count * 8 + region.Supports.Count * 17);
        }
        return size;
    }

    /// <summary>
    /// Reads in the same order that ToBytes writes. Each list passes ReadCount and EnsureRecords
    /// before its array is allocated, so a bogus count fails with InvalidDataException instead of
    /// causing a huge allocation or an out-of-range slice.
    /// </summary>
    public static BuildEnvironmentSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        // 20 bytes is the smallest valid payload: a V4 magic and four zero counts.
        EnsureRemaining(data, offset, 4 + 4 + 4 + 4 + 4, "build environment header");
        int magic = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        if (magic != BuildEnvironmentSectionV4Magic
            && magic != BuildEnvironmentSectionV5Magic
            && magic != BuildEnvironmentSectionV6Magic
            && magic != BuildEnvironmentSectionV7Magic)
            throw new InvalidDataException($"Unexpected build environment section magic 0x{magic:X8}.");
        // Versions nest: V7 has built walls, removals and roof regions; V6 has built walls and
        // removals; V5 has built walls only; V4 has none.
        bool isRoofVersion = magic == BuildEnvironmentSectionV7Magic;
        bool hasRoofRemovalSection = magic == BuildEnvironmentSectionV6Magic || isRoofVersion;
        bool hasBuiltWallSection = magic == BuildEnvironmentSectionV5Magic || hasRoofRemovalSection;
        int structureCount = ReadCount(data, ref offset, "build environment structure");
        // One bulk check covers the whole list, so the per-field reads in the loop need no checks
        // of their own.
        EnsureRecords(data, offset, structureCount, BuildStructureEnvironmentDataSize, "build environment structures");
        var structures = new BuildStructureEnvironmentSnapshot[structureCount];
        for (int i = 0; i < structureCount; i++)
        {
            int towerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            BuildStructureEnvironmentKind kind = (BuildStructureEnvironmentKind)data[offset++];
            // Any nonzero byte reads as true, although the writer only emits 0 or 1.
            bool isGate = data[offset++] != 0;
            float heightScale = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            BuildEnvironmentLosMode losMode = (BuildEnvironmentLosMode)data[offset++];
            structures[i] = new BuildStructureEnvironmentSnapshot(towerId, kind, isGate, heightScale, losMode);
        }

        int wallCount = ReadCount(data, ref offset, "static wall environment");
        EnsureRecords(data, offset, wallCount, StaticWallEnvironmentDataSize, "static wall environment records");
        var staticWalls = new StaticWallEnvironmentSnapshot[wallCount];
        for (int i = 0; i < wallCount; i++)
        {
            int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int wallIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            BuildStructureEnvironmentKind kind = (BuildStructureEnvironmentKind)data[offset++];
            bool isGate = data[offset++] != 0;
            float heightScale = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            BuildEnvironmentLosMode losMode = (BuildEnvironmentLosMode)data[offset++];
            staticWalls[i] = new StaticWallEnvironmentSnapshot(arenaIndex, wallIndex, kind, isGate, heightScale, losMode);
        }

        int occlusionCount = ReadCount(data, ref offset, "build environment occlusion");
        EnsureRecords(data, offset, occlusionCount, BuildEnclosedAreaOcclusionDataSize, "build environment occlusions");
        var occlusions = new BuildEnclosedAreaOcclusionSnapshot[occlusionCount];
        for (int i = 0; i < occlusionCount; i++)
        {
            int areaId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            Vector2 center = ReadVector2(data, ref offset);
            Vector2 size = ReadVector2(data, ref offset);
            float strength = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            occlusions[i] = new BuildEnclosedAreaOcclusionSnapshot(areaId, arenaIndex, center, size, strength);
        }

        int sunShadowBlockerCount = ReadCount(data, ref offset, "build environment sun shadow blocker");
        EnsureRecords(data, offset, sunShadowBlockerCount, BuildSunShadowBlockerDataSize, "build environment sun shadow blockers");
        var sunShadowBlockers = new BuildSunShadowBlockerSnapshot[sunShadowBlockerCount];
        for (int i = 0; i < sunShadowBlockerCount; i++)
        {
            int areaId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            Vector2 center = ReadVector2(data, ref offset);
            Vector2 size = ReadVector2(data, ref offset);
            float strength = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            sunShadowBlockers[i] = new BuildSunShadowBlockerSnapshot(areaId, arenaIndex, center, size, strength);
        }

        // Payloads without this list decode it as an empty array rather than null; the removal and
        // roof lists below do the same.
        BuiltWallSegmentSnapshot[] builtWalls = [];
        if (hasBuiltWallSection)
        {
            int builtWallCount = ReadCount(data, ref offset, "built wall segment");
            EnsureRecords(data, offset, builtWallCount, BuiltWallSegmentDataSize, "built wall segments");
            builtWalls = new BuiltWallSegmentSnapshot[builtWallCount];
            for (int i = 0; i < builtWallCount; i++)
            {
                int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int segmentId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                Vector2 center = ReadVector2(data, ref offset);
                Vector2 size = ReadVector2(data, ref offset);
                byte styleTier = data[offset++];
                float heightScale = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                offset += 4;
                builtWalls[i] = new BuiltWallSegmentSnapshot(arenaIndex, segmentId, center, size, styleTier, heightScale);
            }
        }

        BuildEnclosedAreaRemovalSnapshot[] removedEnclosedAreas = [];
        if (hasRoofRemovalSection)
        {
            int removalCount = ReadCount(data, ref offset, "enclosed area removal");
            EnsureRecords(data, offset, removalCount, BuildEnclosedAreaRemovalDataSize, "enclosed area removals");
            removedEnclosedAreas = new BuildEnclosedAreaRemovalSnapshot[removalCount];
            for (int i = 0; i < removalCount; i++)
            {
                int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                int areaId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
                offset += 4;
                removedEnclosedAreas[i] = new BuildEnclosedAreaRemovalSnapshot(arenaIndex, areaId);
            }
        }
        BuildRoofRegion[] roofRegions = [];
        if (isRoofVersion)
        {
            int regionCount = ReadCount(data, ref offset, "roof region");
            // 29 bytes is the least a region can take (a header plus two empty counts). This check
            // rejects region counts the remaining data cannot hold before the array is allocated;
            // each region's full length is checked as it is read.
            EnsureRecords(data, offset, regionCount, BuiltWallSegmentDataSize, "roof region headers");
            roofRegions = new BuildRoofRegion[regionCount];
            for (int regionIndex = 0; regionIndex < regionCount; regionIndex++)
            {
                // Covers the 21-byte header plus the cell count that follows it.
                EnsureRemaining(data, offset, 25, "roof header");
                int regionId = ReadInt(data, ref offset);
                int arenaId = ReadInt(data, ref offset);
                Vector2 origin = ReadVector2(data, ref offset);
                float cell = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
                offset += 4;
                bool underground = data[offset++] != 0;
                // Cell size must be finite and positive, and the origin must be finite. NaN fails
                // float.IsFinite, so it is rejected even though NaN <= 0 is false.
                if (!float.IsFinite(cell) || cell <= 0 || !float.IsFinite(origin.X) || !float.IsFinite(origin.Y))
                    throw new InvalidDataException("Invalid roof lattice.");
                int cellCount = ReadCount(data, ref offset, "roof cell");
                EnsureRecords(data, offset, cellCount, 8, "roof cells");
                var cells = new RoofCell[cellCount];
                // C# evaluates arguments left to right, so X is read before Z, matching the write
                // order.
                for (int i = 0; i < cellCount; i++) cells[i] = new RoofCell(ReadInt(data, ref offset), ReadInt(data, ref offset));
                int supportCount = ReadCount(data, ref offset, "roof support");
                // The bulk check uses 17 bytes per support, matching the kind, id, center and
                // height read below.
                EnsureRecords(data, offset, supportCount, 17, "roof supports");
                var supports = new RoofSupport[supportCount];
                for (int i = 0; i < supportCount; i++)
                {
                    var kind = (RoofSupportKind)data[offset++]; int id = ReadInt(data, ref offset); var center = ReadVector2(data, ref offset);
                    float y = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4)); offset += 4;
                    // Checked after all 17 bytes are consumed. A support kind above 2, or a
                    // non-finite center or height, fails the whole payload.
                    if ((byte)kind > 2 || !float.IsFinite(y) || !float.IsFinite(center.X) || !float.IsFinite(center.Y)) throw new InvalidDataException("Invalid roof support.");
                    supports[i] = new RoofSupport(kind, id, center, y);
                }
                roofRegions[regionIndex] = new BuildRoofRegion(regionId, arenaId, origin, cell, underground, cells, supports);
            }
        }
        // The payload must be consumed exactly; any bytes after the last expected list are an
        // error.
        if (offset != data.Length)
            throw new InvalidDataException("BuildEnvironment payload has trailing bytes.");
        // An all-empty payload of any version yields the shared Empty instance, matching how
        // ToBytes treats null.
        return structureCount == 0 && wallCount == 0 && occlusionCount == 0 && sunShadowBlockerCount == 0
            && builtWalls.Length == 0 && removedEnclosedAreas.Length == 0
            && roofRegions.Length == 0
            ? BuildEnvironmentSnapshot.Empty
            : new BuildEnvironmentSnapshot(structures, staticWalls, occlusions, sunShadowBlockers, builtWalls, removedEnclosedAreas, roofRegions);
    }

    /// <summary>
    /// Writes one little-endian int and advances the offset by 4; the roof-region code uses these
    /// helpers.
    /// </summary>
    private static void WriteInt(Span<byte> data, ref int offset, int value) { BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), value); offset += 4; }
    /// <summary>
    /// Does no bounds check of its own and depends on an earlier EnsureRemaining or EnsureRecords.
    /// </summary>
    private static int ReadInt(ReadOnlySpan<byte> data, ref int offset) { var value = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)); offset += 4; return value; }
    /// <summary>
    /// Checks and reads a 4-byte count. Negative values are rejected; zero is allowed and means an
    /// empty list.
    /// </summary>
    private static int ReadCount(ReadOnlySpan<byte> data, ref int offset, string name)
    {
        EnsureRemaining(data, offset, 4, name + " count");
        int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        if (count < 0)
            throw new InvalidDataException($"Invalid {name} count: {count}.");
        return count;
    }

    private static void EnsureRecords(ReadOnlySpan<byte> data, int offset, int count, int recordSize, string name)
    {
        // The product is formed as a long so that, for example, 100,000,000 records of 29 bytes
        // (2.9 billion) cannot wrap to a small or negative int and pass the check.
        long required = (long)count * recordSize;
        if (required > int.MaxValue || offset + required > data.Length)
            throw new InvalidDataException($"BuildEnvironment payload truncated ({name}).");
    }

    private static void EnsureRemaining(ReadOnlySpan<byte> data, int offset, int requiredBytes, string name)
    {
        // Compares against data.Length - offset instead of adding, so offset + requiredBytes
        // cannot overflow. Testing offset > data.Length first keeps that subtraction from going
        // negative.
        if (offset < 0 || requiredBytes < 0 || offset > data.Length || requiredBytes > data.Length - offset)
            throw new InvalidDataException($"BuildEnvironment payload truncated ({name}).");
    }

    /// <summary>
    /// A Vector2 is stored as X then Y, two little-endian floats, 8 bytes in all.
    /// </summary>
    private static void WriteVector2(Span<byte> data, ref int offset, Vector2 value)
    {
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, 4), value.X);
        offset += 4;
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, 4), value.Y);
        offset += 4;
    }

    /// <summary>
    /// Does no bounds check of its own. Callers verify the 8 bytes beforehand; otherwise Slice
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private static Vector2 ReadVector2(ReadOnlySpan<byte> data, ref int offset)
    {
        var item = new Vector2(
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4, 4)));
        offset += 8;
        return item;
    }
}
