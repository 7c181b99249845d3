/*
 * Carries per-player energy and stamina values as an immutable snapshot and converts it to and
 * from a flat binary payload. ToBytes writes a 4-byte player count followed by one fixed 20-byte
 * record per player. FromBytes checks the count against the payload length before reading any
 * record, so the byte length must match the count exactly. A null snapshot or null player list
 * serializes as a count of zero, and a zero count decodes to the shared Empty instance.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace BrileTec.Shared.Networking;

public sealed class PlayerResourceStateSnapshot
{
    public static PlayerResourceStateSnapshot Empty { get; } = new(Array.Empty<PlayerResourceStatePlayerSnapshot>());

    public PlayerResourceStateSnapshot(IReadOnlyList<PlayerResourceStatePlayerSnapshot> players)
    {
        // A null list is replaced with an empty one, and a non-null list is stored as passed,
        // without copying.
        Players = players ?? Array.Empty<PlayerResourceStatePlayerSnapshot>();
    }

    public IReadOnlyList<PlayerResourceStatePlayerSnapshot> Players { get; }
}

public readonly struct PlayerResourceStatePlayerSnapshot
{
    public PlayerResourceStatePlayerSnapshot(int playerId, float energy, float maxEnergy, float stamina, float maxStamina)
    {
        PlayerId = playerId;
        Energy = energy;
        MaxEnergy = maxEnergy;
        Stamina = stamina;
        MaxStamina = maxStamina;
    }

    public int PlayerId { get; }
    public float Energy { get; }
    public float MaxEnergy { get; }
    public float Stamina { get; }
    public float MaxStamina { get; }
}

public static class PlayerResourceStateSectionSerializer
{
    private const int HeaderSize = 4;
    /// <summary>
    /// One record holds the player id as an int32, then energy, max energy, stamina and max stamina
    /// as little-endian floats, 20 bytes in total.
    /// </summary>
    private const int PlayerSize = 4 + 4 + 4 + 4 + 4;

    public static byte[] ToBytes(PlayerResourceStateSnapshot snapshot)
    {
        IReadOnlyList<PlayerResourceStatePlayerSnapshot> players = snapshot?.Players ?? Array.Empty<PlayerResourceStatePlayerSnapshot>();
        // The size is fixed by the count, so 3 players give 4 + 3*20 = 64 bytes and the loop fills
        // the array exactly.
        byte[] payload = new byte[HeaderSize + players.Count * PlayerSize];
        Span<byte> span = payload.AsSpan();
        int o = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span[o..(o + 4)], players.Count);
        o += 4;
        for (int i = 0; i < players.Count; i++)
        {
            PlayerResourceStatePlayerSnapshot player = players[i];
            BinaryPrimitives.WriteInt32LittleEndian(span[o..(o + 4)], player.PlayerId);
            o += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span[o..(o + 4)], player.Energy);
            o += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span[o..(o + 4)], player.MaxEnergy);
            o += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span[o..(o + 4)], player.Stamina);
            o += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span[o..(o + 4)], player.MaxStamina);
            o += 4;
        }

        return payload;
    }

    public static PlayerResourceStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException("PlayerResourceState payload too short.");

        int o = 0;
        int count = BinaryPrimitives.ReadInt32LittleEndian(data[o..(o + 4)]);
        o += 4;
        if (count < 0)
            throw new InvalidDataException("PlayerResourceState payload has negative player count.");
        // Dividing the remaining length instead of multiplying the count avoids int overflow on a
        // huge count; with 44 bytes, (44-4)/20 = 2, so a count of 3 is rejected.
        if (count > (data.Length - HeaderSize) / PlayerSize)
            throw new InvalidDataException("PlayerResourceState payload truncated.");

        int expected = HeaderSize + count * PlayerSize;
        // The check above only guards against too few bytes, and this one rejects surplus bytes,
        // so a payload must be exactly header plus records.
        if (data.Length > expected)
            throw new InvalidDataException("PlayerResourceState payload has trailing bytes.");

        // Zero players return the shared Empty instance rather than a new allocation.
        if (count == 0)
            return PlayerResourceStateSnapshot.Empty;

        var players = new PlayerResourceStatePlayerSnapshot[count];
        for (int i = 0; i < count; i++)
        {
            int playerId = BinaryPrimitives.ReadInt32LittleEndian(data[o..(o + 4)]);
            o += 4;
            float energy = BinaryPrimitives.ReadSingleLittleEndian(data[o..(o + 4)]);
            o += 4;
            float maxEnergy = BinaryPrimitives.ReadSingleLittleEndian(data[o..(o + 4)]);
            o += 4;
            float stamina = BinaryPrimitives.ReadSingleLittleEndian(data[o..(o + 4)]);
            o += 4;
            float maxStamina = BinaryPrimitives.ReadSingleLittleEndian(data[o..(o + 4)]);
            o += 4;
            players[i] = new PlayerResourceStatePlayerSnapshot(playerId, energy, maxEnergy, stamina, maxStamina);
        }

        return new PlayerResourceStateSnapshot(players);
    }
}
