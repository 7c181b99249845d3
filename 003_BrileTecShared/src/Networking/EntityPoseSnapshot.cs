/*
 * Packs a list of entity poses into a compact little-endian byte array and decodes it back. The
 * layout is a 4-byte count followed by one fixed 9-byte record per pose: type byte, int32 id,
 * float32 yaw in radians. The immutable EntityPoseSnapshot struct is the unit on both sides, and
 * the decoder reads the fields of each record in exactly the order the encoder writes them.
 */
using System.Buffers.Binary;

namespace BrileTec.Shared.Networking;

public readonly struct EntityPoseSnapshot
{
    public EntityPoseSnapshot(EntityPoseType entityType, int entityId, float yawRadians)
    {
        EntityType = entityType;
        EntityId = entityId;
        YawRadians = yawRadians;
    }

    public EntityPoseType EntityType { get; }
    public int EntityId { get; }
    public float YawRadians { get; }
}

public static class EntityPoseSnapshotSerializer
{
    /// <summary>
    /// One record is 1 type byte, 4 id bytes and 4 yaw bytes, 9 in total, so two poses serialize to
    /// 4 + 2*9 = 22 bytes.
    /// </summary>
    private const int PoseSize = 1 + 4 + 4;

    public static byte[] ToBytes(IReadOnlyList<EntityPoseSnapshot> poses)
    {
        // A null or empty list yields only a zero count, 4 bytes, which FromBytes decodes as an
        // empty list.
        if (poses is null || poses.Count == 0)
        {
            return BitConverter.GetBytes(0);
        }

        var count = poses.Count;
        var totalLength = sizeof(int) + (count * PoseSize);
        var payload = new byte[totalLength];
        var span = payload.AsSpan();
        var offset = 0;

        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), count);
        offset += sizeof(int);

        for (var i = 0; i < count; i++)
        {
            var pose = poses[i];
            // The type is cast to a single byte, so only its low 8 bits reach the wire.
            span[offset] = (byte)pose.EntityType;
            offset += 1;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), pose.EntityId);
            offset += sizeof(int);

            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, sizeof(float)), pose.YawRadians);
            offset += sizeof(float);
        }

        return payload;
    }

    public static IReadOnlyList<EntityPoseSnapshot> FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < sizeof(int))
        {
            return Array.Empty<EntityPoseSnapshot>();
        }

        var offset = 0;
        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        if (count <= 0)
        {
            return Array.Empty<EntityPoseSnapshot>();
        }

        // Dividing the remaining length by 9, rather than multiplying count by 9, keeps a huge
        // count from overflowing. With 21 bytes, (21-4)/9 = 1, which is less than 2, so a count of
        // 2 throws; extra trailing bytes beyond the last record are ignored.
        if (count > (data.Length - offset) / PoseSize)
        {
            throw new ArgumentException("EntityPose payload truncated.", nameof(data));
        }

        var poses = new EntityPoseSnapshot[count];
        for (var i = 0; i < count; i++)
        {
            var type = (EntityPoseType)data[offset];
            offset += 1;

            var entityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);

            var yaw = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);

            poses[i] = new EntityPoseSnapshot(type, entityId, yaw);
        }

        return poses;
    }
}
