/*
 * Packs a map of player identities to character appearances into a fixed-layout little-endian byte
 * section and reads it back. The section is a one-byte version and a two-byte row count, followed
 * by rows of a four-byte identity and the eight-byte packed appearance.
 */
using System.Buffers.Binary;
using System.IO;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Identity;

namespace BrileTec.Shared.Networking;

public static class PlayerAppearanceSectionSerializer
{
    public static byte[] ToBytes(IReadOnlyDictionary<int, CharacterAppearance> players)
    {
        if (players.Count > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(players));
        // Three header bytes plus twelve per row, so two players give 3 + 24 = 27 bytes.
        var bytes = new byte[3 + players.Count * 12];
        bytes[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(1), (ushort)players.Count);
        int offset = 3;
        // Rows are written in ascending identity order, which FromBytes requires.
        foreach (var row in players.OrderBy(row => row.Key))
        {
            if (row.Key <= 0 || !CharacterAppearancePolicy.TryUnpack(row.Value.Pack(), out _))
                throw new InvalidDataException("Invalid appearance row.");
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset), row.Key);
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(offset + 4), row.Value.Pack());
            offset += 12;
        }
        return bytes;
    }

    public static IReadOnlyDictionary<int, CharacterAppearance> FromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 3 || bytes[0] != 1) throw new InvalidDataException("Invalid appearance section.");
        int count = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(1));
        // The exact length check rejects both truncated and trailing data before any row is read.
        if (bytes.Length != 3 + count * 12) throw new InvalidDataException("Invalid appearance section length.");
        var rows = new Dictionary<int, CharacterAppearance>(count);
        int previous = 0;
        for (int offset = 3; offset < bytes.Length; offset += 12)
        {
            int identity = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset));
            // Because previous starts at zero, this single test rejects zero or negative
            // identities, duplicates and out-of-order rows.
            if (identity <= previous || !CharacterAppearancePolicy.TryUnpack(
                    BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(offset + 4)),
                    out var appearance))
                throw new InvalidDataException("Invalid appearance row.");
            rows.Add(identity, appearance);
            previous = identity;
        }
        return rows;
    }
}
