/*
 * Converts a BuildEnvironmentSnapshot to and from a little-endian byte section. ToBytes sizes one
 * array up front from the record counts, picks the lowest magic whose layout can hold the data,
 * and writes the sections in a fixed order. FromBytes reads that same order and uses the magic to
 * decide whether the optional wall-segment and enclosed-area-removal sections follow. Each decoded
 * count is checked as non-negative and checked against the remaining bytes before its records are
 * read, and leftover bytes after the last section are rejected. The record-size constants serve
 * both directions, so a layout change must update the constant, the writer and the reader
 * together.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using BrileTec.Simulation.Building;

namespace BrileTec.Simulation.Snapshot;

/// <summary>
/// 格式（little-endian binary）：
///   [0]  i32 Magic        = 'B','E','V','4' / 'B','E','V','5' / 'B','E','V','6'（含建筑遮挡：站内/墙体/围合区 LoS 遮挡）
///   [1]  i32 TowerCount
///        各塔：i32 TowerId
///              u8  Kind
///              u8  IsGate (0/1)
///              f32 HeightScale
///              u8  LosMode
///   [2]  i32 StaticWallCount
///        各 Wall：i32 ArenaIndex
///                 i32 WallIndex
///                 u8  Kind
///                 u8  IsGate (0/1)
///                 f32 HeightScale
///                 u8  LosMode
///   [3]  i32 OcclusionCount
///        各遮挡块：i32 AreaId
///                  i32 ArenaIndex
///                  f32 CenterX, f32 CenterY
///                  f32 SizeX,   f32 SizeY
///                  f32 Strength
///   [4]  i32 SunShadowBlockerCount（只影响 Ra 日晷）
///        各遮挡块：i32 AreaId
///                  i32 ArenaIndex
///                  f32 CenterX, f32 CenterY
///                  f32 SizeX,   f32 SizeY
///                  f32 Strength
///   [5]  i32 BuiltWallSegmentCount（'BEV5' 起追加；有墙段或有 [6] 时写入）
///        各墙段：i32 ArenaIndex
///                i32 SegmentId
///                f32 CenterX, f32 CenterY
///                f32 SizeX,   f32 SizeY
///                u8  StyleTier
///                f32 HeightScale
///   [6]  i32 RemovedEnclosedAreaCount（'BEV6' 追加；有移除记录时写入）
///        各记录：i32 ArenaIndex
///                i32 AreaId
/// 旧载荷（Magic='BEV5'）仍可读取，缺少围合区移除记录视为空。
/// 旧载荷（Magic='BEV4'）仍可读取，缺少墙段记录与围合区移除记录视为空。
/// </summary>
public static class BuildEnvironmentSnapshotSectionSerializer
{
    // magic = 'B','E','V','4'（不含墙段与围合区移除记录）。
    private const int BuildEnvironmentSectionV4Magic = 0x42455634;

    // magic = 'B','E','V','5'（含建筑墙段记录）。
    private const int BuildEnvironmentSectionV5Magic = 0x42455635;

    // magic = 'B','E','V','6'（含建筑墙段与围合区移除记录）。
    private const int BuildEnvironmentSectionV6Magic = 0x42455636;

    /// <summary>
    /// Fixed byte widths of one record per section; a Vector2 takes 8 bytes (two f32). They must
    /// match the field-by-field writes exactly, because ToBytes allocates from them and FromBytes
    /// bounds-checks with them.
    /// </summary>
    private const int BuildStructureEnvironmentDataSize = 4 + 1 + 1 + 4 + 1; // 11
    private const int StaticWallEnvironmentDataSize = 4 + 4 + 1 + 1 + 4 + 1; // 15
    private const int BuildEnclosedAreaOcclusionDataSize = 4 + 4 + 8 + 8 + 4; // 28
    private const int BuildSunShadowBlockerDataSize = 4 + 4 + 8 + 8 + 4; // 28
    private const int BuiltWallSegmentDataSize = 4 + 4 + 8 + 8 + 1 + 4; // 29
    private const int BuildEnclosedAreaRemovalDataSize = 4 + 4; // 8

    // -------------------- encode --------------------

    public static byte[] ToBytes(BuildEnvironmentSnapshot? snapshot)
    {
        // A null snapshot encodes the same as Empty: a V4 section of 20 bytes holding the magic
        // and four zero counts.
        if (snapshot == null)
            snapshot = BuildEnvironmentSnapshot.Empty;

        // The counts are read once and reused both for sizing and for the write loops below.
        int towerCount = snapshot.Structures.Count;
        int wallCount = snapshot.StaticWalls.Count;
        int occCount = snapshot.EnclosedAreaOcclusions.Count;
        int sunCount = snapshot.SunShadowBlockers.Count;
        int wallSegCount = snapshot.BuiltWallSegments.Count;
        int removedCount = snapshot.RemovedEnclosedAreas.Count;
        // Segments are also written when only removals exist, because the V6 layout places section
        // [6] after section [5] and a V6 reader always expects a segment count first. Example: 0
        // segments and 2 removals give V6 with a zero segment count, adding 4 + (4 + 2*8) = 24
        // bytes.
        bool writeRemovedRecords = removedCount > 0;
        bool writeWallSegmentRecords = wallSegCount > 0 || writeRemovedRecords;
        // The five fixed 4-byte fields are the magic and the four always-present counts. Example:
        // 1 tower and 1 occlusion give 20 + 11 + 28 = 59 bytes.
        int totalSize = 4 + 4 + 4 + 4 + 4
                      + towerCount * BuildStructureEnvironmentDataSize
                      + wallCount * StaticWallEnvironmentDataSize
                      + occCount * BuildEnclosedAreaOcclusionDataSize
                      + sunCount * BuildSunShadowBlockerDataSize
                      + (writeWallSegmentRecords ? 4 + wallSegCount * BuiltWallSegmentDataSize : 0)
                      + (writeRemovedRecords ? 4 + removedCount * BuildEnclosedAreaRemovalDataSize : 0);
        // The array is exactly totalSize; every write below advances off by the same widths the
        // constants describe, so off ends at data.Length when they agree.
        byte[] data = new byte[totalSize];
        Span<byte> span = data.AsSpan();

        int off = 0;
        // Picks the lowest version whose layout fits: V6 when removals exist, V5 when only
        // segments exist, V4 otherwise, so payloads without the newer records keep the V4 layout.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), writeRemovedRecords
            ? BuildEnvironmentSectionV6Magic
            : writeWallSegmentRecords
                ? BuildEnvironmentSectionV5Magic
                : BuildEnvironmentSectionV4Magic); off += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), towerCount); off += 4;
        for (int i = 0; i < towerCount; i++)
        {
            BuildStructureEnvironmentSnapshot structure = snapshot.Structures[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), structure.TowerId); off += 4;
            // Kind and LosMode are narrowed to one byte each and cast back from that byte on read,
            // so only values 0 to 255 round-trip.
            span[off++] = (byte)structure.Kind;
            // IsGate is stored as 1 or 0; the reader treats any non-zero byte as true.
            span[off++] = structure.IsGate ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(off, 4), structure.HeightScale); off += 4;
            span[off++] = (byte)structure.LosMode;
        }

        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), wallCount); off += 4;
        for (int i = 0; i < wallCount; i++)
        {
            StaticWallEnvironmentSnapshot wall = snapshot.StaticWalls[i];
            // Static walls are keyed by ArenaIndex then WallIndex and carry no TowerId, which is
            // why their record is 15 bytes rather than 11.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), wall.ArenaIndex); off += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), wall.WallIndex); off += 4;
            span[off++] = (byte)wall.Kind;
            span[off++] = wall.IsGate ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(off, 4), wall.HeightScale); off += 4;
            span[off++] = (byte)wall.LosMode;
        }

        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), occCount); off += 4;
        for (int i = 0; i < occCount; i++)
        {
            BuildEnclosedAreaOcclusionSnapshot o = snapshot.EnclosedAreaOcclusions[i];
            // Occlusions write AreaId before ArenaIndex, the reverse of the removal records at the
            // end; the reader depends on this exact order.
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), o.AreaId); off += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), o.ArenaIndex); off += 4;
            WriteVector2(span, ref off, o.Center);
            WriteVector2(span, ref off, o.Size);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(off, 4), o.Strength); off += 4;
        }

        // Sun shadow blockers share the occlusion field layout and 28-byte size but form a
        // separate section with their own count.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), sunCount); off += 4;
        for (int i = 0; i < sunCount; i++)
        {
            BuildSunShadowBlockerSnapshot s = snapshot.SunShadowBlockers[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), s.AreaId); off += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), s.ArenaIndex); off += 4;
            WriteVector2(span, ref off, s.Center);
            WriteVector2(span, ref off, s.Size);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(off, 4), s.Strength); off += 4;
        }

        if (writeWallSegmentRecords)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), wallSegCount); off += 4;
            for (int i = 0; i < wallSegCount; i++)
            {
                BuiltWallSegmentSnapshot s = snapshot.BuiltWallSegments[i];
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), s.ArenaIndex); off += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), s.SegmentId); off += 4;
                WriteVector2(span, ref off, s.Center);
                WriteVector2(span, ref off, s.Size);
                // StyleTier is already a byte and is written as is, making the segment record 29
                // bytes.
                span[off++] = s.StyleTier;
                BinaryPrimitives.WriteSingleLittleEndian(span.Slice(off, 4), s.HeightScale); off += 4;
            }
        }

        if (writeRemovedRecords)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), removedCount); off += 4;
            for (int i = 0; i < removedCount; i++)
            {
                BuildEnclosedAreaRemovalSnapshot removed = snapshot.RemovedEnclosedAreas[i];
                // Removal records put ArenaIndex first, then AreaId.
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), removed.ArenaIndex); off += 4;
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(off, 4), removed.AreaId); off += 4;
            }
        }

        return data;
    }

    // -------------------- decode --------------------

    public static BuildEnvironmentSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        int off = 0;
        // 20 bytes is the smallest valid payload (an empty V4 section), and this guarantees the
        // magic can be read. Each later count is still checked by ReadCount, because records sit
        // between the counts.
        EnsureRemaining(data, off, 20, "build environment header");
        int magic = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
        // Any magic other than the three versions is rejected before any record is read.
        if (magic != BuildEnvironmentSectionV4Magic
            && magic != BuildEnvironmentSectionV5Magic
            && magic != BuildEnvironmentSectionV6Magic)
            throw new InvalidDataException($"Unexpected build environment section magic 0x{magic:X8}.");
        // V5 and V6 both carry the segment section; only V6 carries removals. Older payloads leave
        // those arrays empty.
        bool hasWallSegmentRecords = magic is BuildEnvironmentSectionV5Magic or BuildEnvironmentSectionV6Magic;
        bool hasRemovedRecords = magic == BuildEnvironmentSectionV6Magic;

        int towerCount = ReadCount(data, ref off, "build environment structure");
        // Verifies the whole section fits before allocating, so a corrupt large count fails with
        // InvalidDataException instead of allocating a huge array or reading past the span.
        EnsureRecords(data, off, towerCount, BuildStructureEnvironmentDataSize, "build environment structures");
        BuildStructureEnvironmentSnapshot[] structures = new BuildStructureEnvironmentSnapshot[towerCount];
        for (int i = 0; i < towerCount; i++)
        {
            int towerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
            // The byte is cast straight to the enum; no range check is made here.
            var kind = (BuildStructureEnvironmentKind)data[off++];
            bool isGate = data[off++] != 0;
            float heightScale = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(off, 4)); off += 4;
            var losMode = (BuildEnvironmentLosMode)data[off++];
            structures[i] = new BuildStructureEnvironmentSnapshot(
                towerId,
                kind,
                isGate,
                heightScale,
                losMode);
        }

        int wallCount = ReadCount(data, ref off, "static wall environment");
        EnsureRecords(data, off, wallCount, StaticWallEnvironmentDataSize, "static wall environment records");
        StaticWallEnvironmentSnapshot[] walls = new StaticWallEnvironmentSnapshot[wallCount];
        for (int i = 0; i < wallCount; i++)
        {
            int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
            int wallIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
            var kind = (BuildStructureEnvironmentKind)data[off++];
            bool isGate = data[off++] != 0;
            float heightScale = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(off, 4)); off += 4;
            var losMode = (BuildEnvironmentLosMode)data[off++];
            walls[i] = new StaticWallEnvironmentSnapshot(
                arenaIndex,
                wallIndex,
                kind,
                isGate,
                heightScale,
                losMode);
        }

        int occCount = ReadCount(data, ref off, "build environment occlusion");
        EnsureRecords(data, off, occCount, BuildEnclosedAreaOcclusionDataSize, "build environment occlusions");
        BuildEnclosedAreaOcclusionSnapshot[] occlusions = new BuildEnclosedAreaOcclusionSnapshot[occCount];
        for (int i = 0; i < occCount; i++)
        {
            int areaId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
            int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
            Vector2 center = ReadVector2(data, ref off);
            Vector2 size = ReadVector2(data, ref off);
            float strength = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(off, 4)); off += 4;
            occlusions[i] = new BuildEnclosedAreaOcclusionSnapshot(areaId, arenaIndex, center, size, strength);
        }

        int sunCount = ReadCount(data, ref off, "build environment sun shadow blocker");
        EnsureRecords(data, off, sunCount, BuildSunShadowBlockerDataSize, "build environment sun shadow blockers");
        BuildSunShadowBlockerSnapshot[] sunBlockers = new BuildSunShadowBlockerSnapshot[sunCount];
        for (int i = 0; i < sunCount; i++)
        {
            int areaId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
            int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
            Vector2 center = ReadVector2(data, ref off);
            Vector2 size = ReadVector2(data, ref off);
            float strength = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(off, 4)); off += 4;
            sunBlockers[i] = new BuildSunShadowBlockerSnapshot(areaId, arenaIndex, center, size, strength);
        }

        // Starts as an empty array so a V4 payload yields no segments without a branch later.
        BuiltWallSegmentSnapshot[] wallSegments = Array.Empty<BuiltWallSegmentSnapshot>();
        if (hasWallSegmentRecords)
        {
            int wallSegCount = ReadCount(data, ref off, "built wall segment");
            EnsureRecords(data, off, wallSegCount, BuiltWallSegmentDataSize, "built wall segments");
            // The array is allocated only after EnsureRecords has confirmed wallSegCount * 29
            // bytes remain.
            wallSegments = new BuiltWallSegmentSnapshot[wallSegCount];
            for (int i = 0; i < wallSegCount; i++)
            {
                int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
                int segmentId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
                Vector2 center = ReadVector2(data, ref off);
                Vector2 size = ReadVector2(data, ref off);
                // Single raw byte, matching the unconverted write in ToBytes.
                byte styleTier = data[off++];
                float heightScale = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(off, 4)); off += 4;
                wallSegments[i] = new BuiltWallSegmentSnapshot(
                    arenaIndex,
                    segmentId,
                    center,
                    size,
                    styleTier,
                    heightScale);
            }
        }

        // Stays empty for V4 and V5 payloads, which is how missing removal records are treated as
        // none.
        BuildEnclosedAreaRemovalSnapshot[] removedEnclosedAreas = Array.Empty<BuildEnclosedAreaRemovalSnapshot>();
        if (hasRemovedRecords)
        {
            int removedCount = ReadCount(data, ref off, "enclosed area removal");
            EnsureRecords(data, off, removedCount, BuildEnclosedAreaRemovalDataSize, "enclosed area removals");
            removedEnclosedAreas = new BuildEnclosedAreaRemovalSnapshot[removedCount];
            for (int i = 0; i < removedCount; i++)
            {
                int arenaIndex = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
                int areaId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(off, 4)); off += 4;
                removedEnclosedAreas[i] = new BuildEnclosedAreaRemovalSnapshot(arenaIndex, areaId);
            }
        }

        // Rejects bytes after the last expected section, for example removal data appended to a V5
        // payload whose magic says none should follow.
        if (off != data.Length)
            throw new InvalidDataException("BuildEnvironment payload has trailing bytes.");

        // When every section is empty the shared Empty instance is returned instead of a new
        // snapshot, so an encoded Empty or null decodes back to Empty.
        return structures.Length == 0 && walls.Length == 0 && occlusions.Length == 0
            && sunBlockers.Length == 0 && wallSegments.Length == 0 && removedEnclosedAreas.Length == 0
            ? BuildEnvironmentSnapshot.Empty
            : new BuildEnvironmentSnapshot(
                structures,
                walls,
                occlusions,
                sunBlockers,
                wallSegments,
                removedEnclosedAreas);
    }

    /// <summary>
    /// Reads a 4-byte count at offset, advances offset past it, and rejects negative values so
    /// later size arithmetic and array allocation never see a negative length.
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
        // The product is computed in long so that, for example, 100,000,000 records of 29 bytes
        // (2.9 billion) is caught instead of wrapping around in int arithmetic.
        long totalSize = (long)count * recordSize;
        if (totalSize > int.MaxValue || offset + totalSize > data.Length)
            throw new InvalidDataException($"BuildEnvironment payload truncated ({name}).");
    }

    private static void EnsureRemaining(ReadOnlySpan<byte> data, int offset, int requiredBytes, string name)
    {
        // Compares requiredBytes with data.Length - offset rather than offset + requiredBytes so
        // the sum cannot overflow; offset > data.Length is tested first so that subtraction stays
        // non-negative.
        if (offset < 0 || requiredBytes < 0 || offset > data.Length || requiredBytes > data.Length - offset)
            throw new InvalidDataException($"BuildEnvironment payload truncated ({name}).");
    }

    /// <summary>
    /// Writes X then Y as little-endian f32, 8 bytes in total, and advances offset; Slice throws if
    /// fewer than 8 bytes remain.
    /// </summary>
    private static void WriteVector2(Span<byte> data, ref int offset, Vector2 value)
    {
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, 4), value.X);
        offset += 4;
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, 4), value.Y);
        offset += 4;
    }

    /// <summary>
    /// Mirror of WriteVector2, reading X then Y; callers have already checked through EnsureRecords
    /// that the whole record fits, so no separate check is made here.
    /// </summary>
    private static Vector2 ReadVector2(ReadOnlySpan<byte> data, ref int offset)
    {
        float x = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
        offset += 4;
        float y = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
        offset += 4;
        return new Vector2(x, y);
    }
}
