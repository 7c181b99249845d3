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
