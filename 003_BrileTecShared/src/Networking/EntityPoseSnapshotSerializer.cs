/*
 * Packs a list of entity poses into a fixed little-endian layout and unpacks it again. The layout
 * is a 4-byte signed count, then one record per entity: the type as one byte, the id as an int and
 * the yaw as a float. ToBytes and FromBytes walk the fields in the same order, so a change to one
 * needs the same change in the other.
 */
using System.Buffers.Binary;

namespace BrileTec.Shared.Networking;

/// <summary>
/// A minimal snapshot for one visible entity: its type, id and yaw.
/// </summary>
public readonly struct EntityPoseSnapshot
{
    public EntityPoseType EntityType { get; }
    public int EntityId { get; }
    public float YawRadians { get; }

    public EntityPoseSnapshot(EntityPoseType entityType, int entityId, float yawRadians)
    {
        EntityType = entityType;
        EntityId = entityId;
        YawRadians = yawRadians;
    }
}

/// <summary>
/// Fixed little-endian layout, no protobuf. 9 bytes per entity.
/// </summary>
public static class EntityPoseSnapshotSerializer
{
    /// <summary>
    /// One byte for the type, four for the id and four for the yaw, so two poses need 4 + 2 * 9 =
    /// 22 bytes.
    /// </summary>
    private const int PoseSize = 1 + 4 + 4;

    public static byte[] ToBytes(IReadOnlyList<EntityPoseSnapshot> poses)
    {
        if (poses == null || poses.Count == 0)
        {
            // A null or empty list still produces a 4-byte count of zero, which FromBytes reads
            // back as an empty list.
            return BitConverter.GetBytes(0);
        }

        var count = poses.Count;
        var size = 4 + count * PoseSize;
        var bytes = new byte[size];
        var span = bytes.AsSpan();
        var offset = 0;

        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), count);
        offset += 4;
        for (var i = 0; i < count; i++)
        {
            var pose = poses[i];
            span[offset] = (byte)pose.EntityType;
            offset += 1;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), pose.EntityId);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), pose.YawRadians);
            offset += 4;
        }

        return bytes;
    }

    public static IReadOnlyList<EntityPoseSnapshot> FromBytes(ReadOnlySpan<byte> data)
    {
        // Input too short to hold the count is treated as an empty snapshot rather than as an
        // error.
        if (data.Length < 4)
        {
            return Array.Empty<EntityPoseSnapshot>();
        }

        var offset = 0;
        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        if (count <= 0)
        {
            return Array.Empty<EntityPoseSnapshot>();
        }

        // Dividing the remaining length keeps count * PoseSize from overflowing. With 22 bytes, 18
        // remain, so at most 2 records fit. Bytes after the last record are ignored.
        if (count > (data.Length - offset) / PoseSize)
        {
            throw new ArgumentException("EntityPose payload truncated.", nameof(data));
        }

        var poses = new EntityPoseSnapshot[count];
        for (var i = 0; i < count; i++)
        {
            var type = (EntityPoseType)data[offset];
            offset += 1;
            var entityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var yaw = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            poses[i] = new EntityPoseSnapshot(type, entityId, yaw);
        }

        return poses;
    }
}
