/*
 * Converts object plan receipts to and from a fixed 52-byte little-endian record. The record holds
 * a magic value, version 1, the arena index, the revision and the 32 raw bytes of the SHA-256 plan
 * hash. Both directions run Validate, so outgoing receipts and decoded bytes must pass the same
 * checks.
 */
using System.Buffers.Binary;
using BrileTec.Shared.World;

namespace BrileTec.Shared.Networking;

public static class ObjectPlanReceiptSerializer
{
    /// <summary>
    /// 4 magic + 4 version + 4 arena + 8 revision + 32 hash bytes = 52.
    /// </summary>
    public const int EncodedSize = 52;
    public const int Magic = 0x4F505231;

    public static void Validate(ObjectPlanReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // An arena index of -1 is accepted, as is any index WorldArenaIndices accepts. Because &&
        // binds before ||, a revision of zero or less fails whatever the arena is.
        if (receipt.ArenaIndex != -1 &&
            !WorldArenaIndices.IsValid(receipt.ArenaIndex) ||
            receipt.Revision <= 0)
            throw new InvalidDataException("Invalid object plan receipt arena or revision.");
        ValidateHash(receipt.PlanHash);
    }

    internal static void ValidateHash(string hash)
    {
        // The hash must be exactly 64 hex characters, the text form of 32 hash bytes, and a null
        // hash fails this pattern too.
        if (hash is not { Length: 64 })
            throw new InvalidDataException("Object plan hash must be SHA-256.");
        foreach (var ch in hash)
        {
            if (!char.IsAsciiHexDigit(ch)) throw new InvalidDataException("Object plan hash must be SHA-256.");
            // Uppercase is rejected so each hash has a single spelling, matching the lowercase
            // form FromBytes produces.
            if (ch is >= 'A' and <= 'F')
                throw new InvalidDataException("Object plan hash must use canonical lowercase hexadecimal.");
        }
    }

    public static byte[] ToBytes(ObjectPlanReceipt receipt)
    {
        var result = new byte[EncodedSize];
        Write(result, receipt);
        return result;
    }

    public static int Write(Span<byte> destination, ObjectPlanReceipt receipt)
    {
        // Validation runs before the size check, so a bad receipt throws InvalidDataException even
        // when the buffer is too short.
        Validate(receipt);
        if (destination.Length < EncodedSize)
            throw new ArgumentException("Object receipt destination is too small.");
        BinaryPrimitives.WriteInt32LittleEndian(destination, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(destination[4..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(destination[8..], receipt.ArenaIndex);
        BinaryPrimitives.WriteInt64LittleEndian(destination[12..], receipt.Revision);
        Convert.FromHexString(receipt.PlanHash).CopyTo(destination[20..52]);
        return EncodedSize;
    }

    public static ObjectPlanReceipt FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length != EncodedSize || BinaryPrimitives.ReadInt32LittleEndian(data) != Magic ||
            BinaryPrimitives.ReadInt32LittleEndian(data[4..]) != 1)
            throw new InvalidDataException("Invalid object plan receipt size, magic or version.");
        var result = new ObjectPlanReceipt(
            BinaryPrimitives.ReadInt32LittleEndian(data[8..]),
            BinaryPrimitives.ReadInt64LittleEndian(data[12..]),
            Convert.ToHexString(data[20..52]).ToLowerInvariant());
        Validate(result);
        return result;
    }
}
