/*
 * Packs a player's id, name, event kind and tick into a compact little-endian byte message and
 * reads it back. ToBytes and FromBytes must stay mirror images, writing and reading the same
 * fields in the same order with the same widths.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace BrileTec.Shared.Networking;

public readonly struct PlayerLifecycleEvent
{
    public int PlayerId { get; }
    public string Username { get; }
    public PlayerLifecycleEventType EventType { get; }
    public int Tick { get; }

    /// <summary>
    /// A null username becomes an empty string, so ToBytes never has to encode null.
    /// </summary>
    public PlayerLifecycleEvent(int playerId, string username, PlayerLifecycleEventType eventType, int tick)
    {
        PlayerId = playerId;
        Username = username ?? "";
        EventType = eventType;
        Tick = tick;
    }

    public static byte[] ToBytes(PlayerLifecycleEvent evt)
    {
        byte[] nameBytes = Encoding.UTF8.GetBytes(evt.Username);
        if (nameBytes.Length > 255)
            throw new ArgumentException($"Username too long (max {255} UTF-8 bytes)", nameof(evt.Username));
        // Layout is a 4-byte id, a 1-byte name length, the name bytes, a 1-byte event type and a
        // 4-byte tick, so the name "Ann" gives 4+1+3+1+4 = 13 bytes.
        int len = 4 + 1 + nameBytes.Length + 1 + 4;
        var data = new byte[len];
        var span = data.AsSpan();
        int o = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span[o..(o + 4)], evt.PlayerId);
        o += 4;
        span[o] = (byte)nameBytes.Length;
        o += 1;
        nameBytes.AsSpan().CopyTo(span[o..(o + nameBytes.Length)]);
        o += nameBytes.Length;
        span[o] = (byte)evt.EventType;
        o += 1;
        BinaryPrimitives.WriteInt32LittleEndian(span[o..(o + 4)], evt.Tick);
        return data;
    }

    public static PlayerLifecycleEvent FromBytes(ReadOnlySpan<byte> data)
    {
        // Ten bytes is the size with an empty name, enough to read the id and the length byte
        // before the real name length is known.
        if (data.Length < 10)
            throw new ArgumentException("Data too short for PlayerLifecycleEvent", nameof(data));
        int o = 0;
        int playerId = BinaryPrimitives.ReadInt32LittleEndian(data[o..(o + 4)]);
        o += 4;
        int nameLen = data[o];
        o += 1;
        // Bytes past the tick are accepted and ignored.
        if (data.Length < o + nameLen + 1 + 4)
            throw new ArgumentException("Data truncated", nameof(data));
        string username = Encoding.UTF8.GetString(data.Slice(o, nameLen));
        o += nameLen;
        var eventType = (PlayerLifecycleEventType)data[o];
        o += 1;
        int tick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4));
        return new PlayerLifecycleEvent(playerId, username, eventType, tick);
    }
}
