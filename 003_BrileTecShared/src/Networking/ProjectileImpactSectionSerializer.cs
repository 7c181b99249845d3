/*
 * Converts a list of projectile impact snapshots to and from a flat little-endian byte layout. The
 * layout is a 4-byte impact count followed by fixed 41-byte entries. ToBytes sizes the whole array
 * up front and writes each field at a running offset. FromBytes checks the count against the
 * payload length before allocating, then reads the fields back in the same order. The two methods
 * must keep the field order identical, since entries carry no tags or lengths.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;

namespace BrileTec.Shared.Networking;

public static class ProjectileImpactSectionSerializer
{
    private const int HeaderSize = sizeof(int);
    /// <summary>
    /// Four ints (projectile, source and target ids, and tick), six floats (hit position and
    /// direction) and one flag byte: 16 + 24 + 1 = 41 bytes per impact.
    /// </summary>
    private const int EntrySize = (sizeof(int) * 4) + (sizeof(float) * 6) + sizeof(byte);

    public static byte[] ToBytes(IReadOnlyList<ProjectileImpactSnapshot>? impacts)
    {
        // A null list is written as a bare count of zero, giving a 4-byte payload.
        IReadOnlyList<ProjectileImpactSnapshot> source = impacts ?? Array.Empty<ProjectileImpactSnapshot>();
        // The size is exact, so every write below lands inside the array; for example, 3 impacts
        // take 4 + 3 × 41 = 127 bytes.
        byte[] data = new byte[HeaderSize + (source.Count * EntrySize)];
        Span<byte> span = data.AsSpan();
        int offset = 0;

        BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], source.Count);
        offset += sizeof(int);

        for (int index = 0; index < source.Count; index++)
        {
            ProjectileImpactSnapshot impact = source[index];
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], impact.ProjectileId);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], impact.SourceEntityId);
            offset += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], impact.TargetEntityId);
            offset += sizeof(int);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], impact.HitPosition.X);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], impact.HitPosition.Y);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], impact.HitPosition.Z);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], impact.Direction.X);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], impact.Direction.Y);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..(offset + sizeof(float))], impact.Direction.Z);
            offset += sizeof(float);
            // The stick flag sits between the direction and the tick, not at the end of the entry,
            // and FromBytes expects it at that same position.
            span[offset] = impact.Sticks ? (byte)1 : (byte)0;
            offset += sizeof(byte);
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..(offset + sizeof(int))], impact.Tick);
            offset += sizeof(int);
        }

        return data;
    }

    public static ProjectileImpactSnapshot[] FromBytes(ReadOnlySpan<byte> data)
    {
        // A payload shorter than the count header cannot be read at all.
        if (data.Length < HeaderSize)
        {
            throw new InvalidDataException("ProjectileImpact payload too short.");
        }

        int offset = 0;
        int count = BinaryPrimitives.ReadInt32LittleEndian(data[offset..(offset + sizeof(int))]);
        offset += sizeof(int);
        if (count < 0)
        {
            throw new InvalidDataException("ProjectileImpact payload has negative impact count.");
        }

        // Dividing the bytes after the header by the entry size avoids forming count × EntrySize
        // for a huge count. For example, a 90-byte payload holds at most (90 − 4) / 41 = 2
        // entries, so a count of 3 is rejected as truncated.
        if (count > (data.Length - HeaderSize) / EntrySize)
        {
            throw new InvalidDataException("ProjectileImpact payload truncated.");
        }

        // Once the count is bounded, the length must match exactly. A 90-byte payload with count 2
        // expects 4 + 82 = 86 bytes and fails on the 4 extra.
        int expectedSize = HeaderSize + (count * EntrySize);
        if (data.Length != expectedSize)
        {
            throw new InvalidDataException("ProjectileImpact payload has trailing bytes.");
        }

        // A zero count returns the shared empty array instead of allocating one.
        if (count == 0)
        {
            return Array.Empty<ProjectileImpactSnapshot>();
        }

        ProjectileImpactSnapshot[] impacts = new ProjectileImpactSnapshot[count];
        for (int index = 0; index < count; index++)
        {
            int projectileId = BinaryPrimitives.ReadInt32LittleEndian(data[offset..(offset + sizeof(int))]);
            offset += sizeof(int);
            int sourceEntityId = BinaryPrimitives.ReadInt32LittleEndian(data[offset..(offset + sizeof(int))]);
            offset += sizeof(int);
            int targetEntityId = BinaryPrimitives.ReadInt32LittleEndian(data[offset..(offset + sizeof(int))]);
            offset += sizeof(int);
            float hitX = BinaryPrimitives.ReadSingleLittleEndian(data[offset..(offset + sizeof(float))]);
            offset += sizeof(float);
            float hitY = BinaryPrimitives.ReadSingleLittleEndian(data[offset..(offset + sizeof(float))]);
            offset += sizeof(float);
            float hitZ = BinaryPrimitives.ReadSingleLittleEndian(data[offset..(offset + sizeof(float))]);
            offset += sizeof(float);
            float directionX = BinaryPrimitives.ReadSingleLittleEndian(data[offset..(offset + sizeof(float))]);
            offset += sizeof(float);
            float directionY = BinaryPrimitives.ReadSingleLittleEndian(data[offset..(offset + sizeof(float))]);
            offset += sizeof(float);
            float directionZ = BinaryPrimitives.ReadSingleLittleEndian(data[offset..(offset + sizeof(float))]);
            offset += sizeof(float);
            // Any nonzero flag byte reads as true, not just the 1 that ToBytes writes.
            bool sticks = data[offset] != 0;
            offset += sizeof(byte);
            int tick = BinaryPrimitives.ReadInt32LittleEndian(data[offset..(offset + sizeof(int))]);
            offset += sizeof(int);

            impacts[index] = new ProjectileImpactSnapshot(
                projectileId,
                sourceEntityId,
                targetEntityId,
                new Vector3(hitX, hitY, hitZ),
                new Vector3(directionX, directionY, directionZ),
                sticks,
                tick);
        }

        return impacts;
    }
}
