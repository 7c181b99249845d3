/*
 * Wraps ObjectPlanReceiptSerializer for the static world layout receipt. It accepts only receipts
 * whose ArenaIndex is -1. Encoding replaces the first four bytes written by the inner serializer
 * with Magic, and decoding puts another constant back into those bytes before the inner serializer
 * parses them.
 */
using System.Buffers.Binary;

namespace BrileTec.Shared.Networking;

public static class WorldLayoutReceiptSerializer
{
  public const int EncodedSize = 52;
  public const int Magic = 1330401841;

  public static void Validate(ObjectPlanReceipt receipt)
  {
    ObjectPlanReceiptSerializer.Validate(receipt);
    if (receipt.ArenaIndex != -1)
      throw new InvalidDataException("Static world layout receipt must identify the global world.");
  }

  public static int Write(Span<byte> destination, ObjectPlanReceipt receipt)
  {
    Validate(receipt);
    ObjectPlanReceiptSerializer.Write(destination, receipt);
    // Overwrites the leading Int32 that the inner serializer wrote; the method returns EncodedSize
    // whatever the inner Write produced.
    BinaryPrimitives.WriteInt32LittleEndian(destination, Magic);
    return EncodedSize;
  }

  public static byte[] ToBytes(ObjectPlanReceipt receipt)
  {
    var bytes = new byte[EncodedSize];
    Write(bytes, receipt);
    return bytes;
  }

  public static ObjectPlanReceipt FromBytes(ReadOnlySpan<byte> data)
  {
    if (data.Length != EncodedSize ||
      BinaryPrimitives.ReadInt32LittleEndian(data) != Magic)
    {
      throw new InvalidDataException("Invalid static layout receipt size or magic.");
    }

    // Decoding works on a 52-byte stack copy, so the caller's span is left unchanged. The copy's
    // leading Int32 becomes 1330663985 before the inner FromBytes parses it, and the arena index
    // is checked again afterwards.
    Span<byte> softBodyFormat = stackalloc byte[EncodedSize];
    data.CopyTo(softBodyFormat);
    BinaryPrimitives.WriteInt32LittleEndian(softBodyFormat, 1330663985);
    var receipt = ObjectPlanReceiptSerializer.FromBytes(softBodyFormat);
    Validate(receipt);
    return receipt;
  }
}
