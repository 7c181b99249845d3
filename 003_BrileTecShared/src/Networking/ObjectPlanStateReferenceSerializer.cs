/*
 * Encodes an object plan state reference as a fixed 44-byte little-endian record: a magic value,
 * the revision, then the 32 raw bytes of the resolved plan hash. Unlike the receipt format, it has
 * no version field. The hash check is shared with ObjectPlanReceiptSerializer.ValidateHash, and
 * both Write and FromBytes validate.
 */
using System.Buffers.Binary;

namespace BrileTec.Shared.Networking;

public static class ObjectPlanStateReferenceSerializer
{
    /// <summary>
    /// 4 magic + 8 revision + 32 hash bytes = 44.
    /// </summary>
    public const int EncodedSize = 44;
    public const int Magic = 0x4F485331;

    public static void Validate(ObjectPlanStateReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (reference.Revision <= 0)
            throw new InvalidDataException("Object state revision must be positive.");
        ObjectPlanReceiptSerializer.ValidateHash(reference.ResolvedPlanHash);
    }

    public static int Write(Span<byte> destination, ObjectPlanStateReference reference)
    {
        Validate(reference);
        if (destination.Length < EncodedSize)
            throw new ArgumentException("Object state reference destination is too small.");
        BinaryPrimitives.WriteInt32LittleEndian(destination, Magic);
        BinaryPrimitives.WriteInt64LittleEndian(destination[4..], reference.Revision);
        Convert.FromHexString(reference.ResolvedPlanHash).CopyTo(destination[12..44]);
        return EncodedSize;
    }

    public static ObjectPlanStateReference FromBytes(ReadOnlySpan<byte> data)
    {
        // Only the exact length and the magic are checked here. The revision and hash are checked
        // by Validate after decoding, once the hex has been lowered to meet the lowercase rule.
        if (data.Length != EncodedSize || BinaryPrimitives.ReadInt32LittleEndian(data) != Magic)
            throw new InvalidDataException("Invalid object state reference size or magic.");
        var result = new ObjectPlanStateReference(
            BinaryPrimitives.ReadInt64LittleEndian(data[4..]),
            Convert.ToHexString(data[12..44]).ToLowerInvariant());
        Validate(result);
        return result;
    }
}
