/*
 * Converts a snapshot of per-player resource values to a fixed-size little-endian byte array and
 * back. Every record takes the same number of bytes, so the leading count alone fixes the payload
 * length. ToBytes sizes the buffer once and fills it at an advancing offset. FromBytes checks the
 * length, the sign of the count and the exact size before reading any record, and throws
 * InvalidDataException on any mismatch.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Binary codec for the optional per-player resource payload section.
///
/// Layout (little-endian):
/// int32 count;
/// repeated count times:
///   int32 playerId;
///   float energy, maxEnergy, stamina, maxStamina;
/// </summary>
public static class PlayerResourceStateSectionSerializer
{
    private const int HeaderSize = 4;
    /// <summary>
    /// Each record is 20 bytes: a 4-byte id followed by four 4-byte floats.
    /// </summary>
    private const int PlayerSize = 4 + (sizeof(float) * 4);

    public static byte[] ToBytes(PlayerResourceStateSnapshot? snapshot)
    {
        // A null snapshot is written as zero players, which gives a 4-byte payload holding only
        // the count.
        var players = snapshot?.Players ?? System.Array.Empty<PlayerResourceStatePlayerSnapshot>();
        // The buffer is sized exactly up front, so the writes below never run past it; for
        // example, 3 players give 4 + 3 * 20 = 64 bytes.
        var bytes = new byte[HeaderSize + players.Count * PlayerSize];
        var span = bytes.AsSpan();
        var offset = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), players.Count);
        offset += sizeof(int);

        // Fields are written in the same order FromBytes reads them, so reordering either side
        // breaks the other.
        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, sizeof(int)), player.PlayerId);
            offset += sizeof(int);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, sizeof(float)), player.Energy);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, sizeof(float)), player.MaxEnergy);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, sizeof(float)), player.Stamina);
            offset += sizeof(float);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, sizeof(float)), player.MaxStamina);
            offset += sizeof(float);
        }

        return bytes;
    }

    public static PlayerResourceStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException("PlayerResourceState payload too short.");

        var offset = 0;
        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        if (count < 0)
            throw new InvalidDataException("PlayerResourceState payload has negative player count.");

        // This divides the remaining bytes instead of multiplying count, which avoids int overflow
        // for huge counts; for example, 43 bytes allow (43 - 4) / 20 = 1 player, so a count of 2
        // is rejected.
        if (count > (data.Length - HeaderSize) / PlayerSize)
            throw new InvalidDataException("PlayerResourceState payload truncated.");

        // This cannot overflow because count is already bounded by the data length, and together
        // with the check above it means the payload must be exactly this long.
        var expected = HeaderSize + count * PlayerSize;
        if (data.Length > expected)
            throw new InvalidDataException("PlayerResourceState payload has trailing bytes.");

        // Zero players return the shared Empty snapshot instead of allocating a new one.
        if (count == 0)
            return PlayerResourceStateSnapshot.Empty;

        var players = new PlayerResourceStatePlayerSnapshot[count];
        for (var i = 0; i < count; i++)
        {
            var playerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            var energy = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            var maxEnergy = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            var stamina = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);
            var maxStamina = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
            offset += sizeof(float);

            players[i] = new PlayerResourceStatePlayerSnapshot(
                playerId,
                energy,
                maxEnergy,
                stamina,
                maxStamina
            );
        }

        return new PlayerResourceStateSnapshot(players);
    }
}
