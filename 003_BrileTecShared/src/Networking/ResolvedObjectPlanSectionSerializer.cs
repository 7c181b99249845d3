/*
 * Encodes a list of resolved object placements and their collider components into a bounded
 * little-endian byte plan, and decodes it back. GetEncodedSize validates each placement, checks
 * identities and canonical hashes, and computes the exact byte size. Write uses that size and
 * writes placements sorted by arena then identity, with components sorted by ordinal identifier,
 * then confirms it ended exactly at the computed size. FromBytes reads the same layout through
 * PlanReader, bounds every count against the remaining data, revalidates each placement and its
 * hash, and finally checks the whole-plan hash. ArgumentException and OverflowException raised
 * while decoding are rewrapped as InvalidDataException.
 */
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Text;
using BrileTec.Shared.WorldObjects;

namespace BrileTec.Shared.Networking;

public static class ResolvedObjectPlanSectionSerializer
{
    public const int MaximumPlacements = 4_096;
    public const int MaximumTotalComponents = 65_536;
    public const int MaximumPayloadBytes = 16 * 1024 * 1024;
    private const int Version = 1;
    /// <summary>
    /// The header is the four-byte version, the four-byte placement count and the 32-byte plan
    /// hash.
    /// </summary>
    private const int HeaderSize = 40;
    private const int MaximumStringBytes = 1024;
    /// <summary>
    /// The encoding writes no byte-order mark and throws on invalid text, so malformed UTF-8 in a
    /// payload fails decoding instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Each placement costs 100 fixed bytes plus three length-prefixed strings, and each component
    /// costs 42 fixed bytes plus its identifier. For example, one placement with asset "crate",
    /// family "prop", no geometry hash and one component "box" gives 40 + (100 + 7 + 6 + 2) + (42 +
    /// 5) = 202 bytes.
    /// </summary>
    public static int GetEncodedSize(IReadOnlyList<ResolvedObjectPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(placements);
        if (placements.Count > MaximumPlacements) throw new InvalidDataException("Too many object placements.");
        int size = HeaderSize, components = 0;
        var identities = new HashSet<int>();
        foreach (var placement in placements)
        {
            ObjectColliderMath.Validate(placement);
            if (!identities.Add(placement.Id)) throw new InvalidDataException("Duplicate object placement identity.");
            if (placement.CanonicalHash != ObjectColliderMath.ComputeCanonicalHash(placement))
                throw new InvalidDataException("Stale or invalid object canonical hash.");
            // Checked arithmetic turns an int overflow into OverflowException instead of a wrapped
            // size.
            size = checked(size + 100 + TextSize(placement.AssetId)
                + TextSize(placement.AssetFamily) + TextSize(placement.GeometryHash ?? ""));
            components = checked(components + placement.Components.Length);
            if (components > MaximumTotalComponents)
                throw new InvalidDataException("Too many object components.");
            foreach (var component in placement.Components)
                size = checked(size + 42 + TextSize(component.Id));
            // The running size is tested after each placement, so an oversized list fails early.
            if (size > MaximumPayloadBytes) throw new InvalidDataException("Object plan payload exceeds its byte bound.");
        }
        return size;
    }

    public static byte[] ToBytes(IReadOnlyList<ResolvedObjectPlacement> placements, string? planHash = null)
    {
        var bytes = new byte[GetEncodedSize(placements)];
        Write(bytes, placements!, planHash);
        return bytes;
    }

    public static int Write(
        Span<byte> destination, IReadOnlyList<ResolvedObjectPlacement> placements,
        string? planHash = null)
    {
        // The destination may be longer than needed; only the first size bytes are written, and
        // that count is returned.
        int size = GetEncodedSize(placements);
        if (destination.Length < size) throw new InvalidDataException("Object plan destination is truncated.");
        string actualHash = ObjectColliderMath.ComputePlanHash(placements);
        // A supplied plan hash must match the one computed from the placements, while a null or
        // empty one skips the check; either way the computed hash is written.
        if (!string.IsNullOrEmpty(planHash) && planHash != actualHash)
            throw new InvalidDataException("Stale object scene hash.");
        var writer = new PlanWriter(destination[..size]);
        writer.Int(Version);
        writer.Int(placements.Count);
        writer.Hash(actualHash);
        // Sorting makes the output independent of input list order, so equal plans encode
        // identically.
        foreach (var placement in placements.OrderBy(item => item.ArenaIndex).ThenBy(item => item.Id))
        {
            writer.Int(placement.Id); writer.Int(placement.ArenaIndex);
            writer.Text(placement.AssetId); writer.Text(placement.AssetFamily);
            writer.Int(placement.AssetKind); writer.Int(placement.AssetVariant);
            writer.Text(placement.GeometryHash ?? "");
            // Render flags use bits 1, 2 and 4, and the decoder rejects any other bit.
            writer.Byte((byte)((placement.CastsShadow ? 1 : 0) | (placement.Inked ? 2 : 0) | (placement.Breakable ? 4 : 0)));
            writer.Int(placement.MaxHealth); writer.Int(placement.Health); writer.Byte((byte)placement.State);
            writer.Vector(placement.Position); writer.Rotation(placement.Rotation); writer.Vector(placement.Scale);
            writer.Hash(placement.CanonicalHash);
            writer.Short((ushort)placement.Components.Length);
            foreach (var component in placement.Components.OrderBy(item => item.Id, StringComparer.Ordinal))
            {
                writer.Text(component.Id); writer.Byte((byte)component.Shape);
                // Collider policy uses bits 1, 2, 4 and 8, mirrored by the reserved-bit check on
                // decode.
                writer.Byte((byte)((component.Solid ? 1 : 0) | (component.Jumpable ? 2 : 0)
                    | (component.BlocksProjectiles ? 4 : 0) | (component.BlocksLineOfSight ? 8 : 0)));
                writer.Vector(component.Position); writer.Rotation(component.Rotation); writer.Vector(component.Size);
            }
        }
        if (writer.Offset != size) throw new InvalidDataException("Object plan size estimator mismatch.");
        return size;
    }

    public static ResolvedObjectPlacement[] FromBytes(ReadOnlySpan<byte> data, out string planHash)
    {
        if (data.Length < HeaderSize || data.Length > MaximumPayloadBytes)
            throw new InvalidDataException("Object plan payload size is invalid.");
        try
        {
            var reader = new PlanReader(data);
            if (reader.Int() != Version) throw new InvalidDataException("Unsupported object plan version.");
            int count = reader.Int();
            // The count is bounded by the maximum and by the bytes left after the header, so a
            // forged count cannot force a large allocation.
            if (count < 0 || count > MaximumPlacements || count > (data.Length - HeaderSize) / 108)
                throw new InvalidDataException("Object placement count exceeds the payload bound.");
            planHash = reader.Hash();
            var placements = new ResolvedObjectPlacement[count];
            int components = 0;
            var identities = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                var id = reader.Int(); int area = reader.Int(); string asset = reader.Text(); string family = reader.Text();
                int kind = reader.Int(); int variant = reader.Int(); string geometry = reader.Text(); byte flags = reader.Byte();
                if ((flags & ~7) != 0) throw new InvalidDataException("Reserved object render flags.");
                int max = reader.Int(); int health = reader.Int(); var state = (ObjectIntactState)reader.Byte();
                var position = reader.Vector(); var rotation = reader.Rotation(); var scale = reader.Vector();
                string placementHash = reader.Hash(); int componentCount = reader.Short();
                // The running total uses checked addition, and an overflow is caught below and
                // rethrown as InvalidDataException.
                components = checked(components + componentCount);
                // Each placement may hold at most 512 components and the plan at most
                // MaximumTotalComponents, and the count must also fit the remaining bytes.
                if (componentCount > 512 || components > MaximumTotalComponents
                    || componentCount > reader.Remaining / 45)
                    throw new InvalidDataException("Object component count exceeds the payload bound.");
                var colliders = new ResolvedObjectCollider[componentCount];
                for (int j = 0; j < componentCount; j++)
                {
                    var componentId = reader.Text(); var shape = (ObjectColliderShape)reader.Byte(); byte policy = reader.Byte();
                    if ((policy & ~15) != 0) throw new InvalidDataException("Reserved component policy flags.");
                    // Object initializer assignments run in source order, so position, rotation
                    // and size are read after the policy byte, as they were written.
                    colliders[j] = new ResolvedObjectCollider
                    {
                        Id = componentId, Shape = shape, Position = reader.Vector(), Rotation = reader.Rotation(),
                        Size = reader.Vector(), Solid = (policy & 1) != 0, Jumpable = (policy & 2) != 0,
                        BlocksProjectiles = (policy & 4) != 0, BlocksLineOfSight = (policy & 8) != 0
                    };
                }
                var placement = new ResolvedObjectPlacement
                {
                    Id = id, ArenaIndex = area, AssetId = asset, AssetFamily = family, AssetKind = kind,
                    AssetVariant = variant, GeometryHash = geometry.Length == 0 ? null : geometry,
                    CastsShadow = (flags & 1) != 0, Inked = (flags & 2) != 0, Breakable = (flags & 4) != 0,
                    MaxHealth = max, Health = health, State = state, Position = position, Rotation = rotation,
                    Scale = scale, Components = colliders, CanonicalHash = placementHash
                };
                ObjectColliderMath.Validate(placement);
                if (!identities.Add(id)) throw new InvalidDataException("Duplicate object placement identity.");
                if (ObjectColliderMath.ComputeCanonicalHash(placement) != placementHash)
                    throw new InvalidDataException("Object canonical hash mismatch.");
                placements[i] = placement;
            }
            // Leftover bytes after the last placement are rejected, so each payload has only one
            // valid length.
            if (reader.Remaining != 0) throw new InvalidDataException("Trailing object plan payload bytes.");
            // The plan hash is computed over placements in stream order, which the writer fixed as
            // arena then identity.
            if (ObjectColliderMath.ComputePlanHash(placements) != planHash)
                throw new InvalidDataException("Object scene hash mismatch.");
            return placements;
        }
        catch (ArgumentException exception) { throw new InvalidDataException("Invalid object plan contract.", exception); }
        catch (OverflowException exception) { throw new InvalidDataException("Object plan count overflow.", exception); }
    }

    /// <summary>
    /// Returns the two-byte length prefix plus the UTF-8 byte count. Text over 1,024 bytes is
    /// rejected, which also keeps the length within a ushort.
    /// </summary>
    private static int TextSize(string value)
    {
        int bytes = Utf8.GetByteCount(value);
        if (bytes > MaximumStringBytes) throw new InvalidDataException("Object plan text exceeds its byte bound.");
        return 2 + bytes;
    }

    /// <summary>
    /// A forward-only writer over a span: Offset tracks the bytes written, and each method writes
    /// little-endian at that offset.
    /// </summary>
    private ref struct PlanWriter
    {
        private Span<byte> _data;
        public PlanWriter(Span<byte> data) => _data = data;
        public int Offset { readonly get; private set; }
        public void Int(int value) { BinaryPrimitives.WriteInt32LittleEndian(_data[Offset..], value); Offset += 4; }
        public void Short(ushort value) { BinaryPrimitives.WriteUInt16LittleEndian(_data[Offset..], value); Offset += 2; }
        public void Byte(byte value) => _data[Offset++] = value;
        public void Float(float value) { BinaryPrimitives.WriteSingleLittleEndian(_data[Offset..], value); Offset += 4; }
        public void Vector(Vector3 value) { Float(value.X); Float(value.Y); Float(value.Z); }
        public void Rotation(Quaternion value) { Float(value.X); Float(value.Y); Float(value.Z); Float(value.W); }
        public void Text(string value) { var b = Utf8.GetBytes(value); Short((ushort)b.Length); b.CopyTo(_data[Offset..]); Offset += b.Length; }
        /// <summary>
        /// The hash text is parsed as hexadecimal and takes 32 bytes on the wire.
        /// </summary>
        public void Hash(string value) { Convert.FromHexString(value).CopyTo(_data[Offset..]); Offset += 32; }
    }

    /// <summary>
    /// A forward-only reader in which every read goes through Take, which throws on truncation
    /// rather than reading past the span.
    /// </summary>
    private ref struct PlanReader(ReadOnlySpan<byte> data)
    {
        private ReadOnlySpan<byte> _data = data;
        private int _offset;
        public int Remaining => _data.Length - _offset;
        private ReadOnlySpan<byte> Take(int size)
        {
            if (size < 0 || size > Remaining) throw new InvalidDataException("Truncated object plan.");
            var value = _data.Slice(_offset, size); _offset += size;
            return value;
        }
        public int Int() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public int Short() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public byte Byte() => Take(1)[0];
        public float Float() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public Vector3 Vector() => new(Float(), Float(), Float());
        public Quaternion Rotation() => new(Float(), Float(), Float(), Float());
        public string Text() { int size = Short(); if (size > MaximumStringBytes) throw new InvalidDataException("Object plan text exceeds its byte bound."); return Utf8.GetString(Take(size)); }
        public string Hash() => Convert.ToHexString(Take(32)).ToLowerInvariant();
    }
}
