/*
 * Writes a map of player id to packed character appearance as a versioned table of fixed 12-byte
 * rows and reads it back, validating each row on both sides. Rows are sorted by player id when
 * written, and the reader relies on that order to reject duplicates.
 */
using System.Buffers.Binary;
using BrileTec.Shared.Identity;

namespace BrileTec.Shared.Networking;

public static class PlayerAppearanceSectionSerializer
{
    public static byte[] ToBytes(IReadOnlyDictionary<int, CharacterAppearance> players)
    {
        if (players.Count > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(players));
        }

        // The layout is one version byte and a two-byte count, then an int32 id and an int64
        // packed appearance per player, so three players give 3 + 36 = 39 bytes.
        var bytes = new byte[3 + (players.Count * 12)];
        bytes[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(1), (ushort)players.Count);
        var cursor = 3;
        foreach (var row in players.OrderBy(row => row.Key))
        {
            // Ids must be positive and each packed value must unpack again, so the writer never
            // emits a row the reader would refuse.
            if (row.Key <= 0 || !CharacterAppearancePolicy.TryUnpack(row.Value.Pack(), out _))
            {
                throw new InvalidDataException("Invalid appearance row.");
            }
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(cursor), row.Key);
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(cursor + 4), row.Value.Pack());
            cursor += 12;
        }
        return bytes;
    }

    public static IReadOnlyDictionary<int, CharacterAppearance> FromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 3 || bytes[0] != 1)
        {
            throw new InvalidDataException("Invalid appearance section.");
        }

        var count = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(1));
        if (bytes.Length != 3 + (count * 12))
        {
            throw new InvalidDataException("Invalid appearance section length.");
        }

        var players = new Dictionary<int, CharacterAppearance>(count);
        // Starting at 0 and requiring each id to exceed the previous one rejects non-positive ids
        // and duplicates, so Add below cannot hit an existing key.
        var previousPlayerId = 0;
        for (var offset = 3; offset < bytes.Length; offset += 12)
        {
            var playerId = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset));
            if (playerId <= previousPlayerId ||
                !CharacterAppearancePolicy.TryUnpack(BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(offset + 4)), out var appearance))
            {
                throw new InvalidDataException("Invalid appearance row.");
            }
            players.Add(playerId, appearance);
            previousPlayerId = playerId;
        }
        return players;
    }
}
