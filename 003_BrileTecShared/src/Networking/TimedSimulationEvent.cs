/*
 * Two small value types for tick-timed networking: one pairs a simulation event payload with its
 * server tick, the other carries the server clock, current simulation tick and tick rate.
 * TimeSyncPayload converts to and from a fixed 16-byte little-endian block, and Create, ToBytes
 * and FromBytes share the offsets 0, 8 and 12, so those offsets must change together.
 */
using System;
using System.Buffers.Binary;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Simulation event timed to the exact server tick at which it occurred.
/// </summary>
public readonly struct TimedSimulationEvent
{
    public int ServerTick { get; }
    public SimulationEventPayload EventPayload { get; }

    public TimedSimulationEvent(int serverTick, SimulationEventPayload eventPayload)
    {
        ServerTick = serverTick;
        EventPayload = eventPayload;
    }

    public override string ToString() => $"tick={ServerTick} {EventPayload}";
}

/// <summary>
/// Server time, current simulation tick and tick rate sent to a client for clock synchronization.
/// </summary>
public readonly struct TimeSyncPayload
{
    /// <summary>
    /// Server time takes 8 bytes at offset 0, followed by the simulation tick at 8 and the tick
    /// rate at 12, all little-endian.
    /// </summary>
    public const int SizeBytes = 16;

    public long ServerTimeTicks { get; }
    public int CurrentSimTick { get; }
    public int TickRate { get; }

    public TimeSyncPayload(long serverTimeTicks, int currentSimTick, int tickRate)
    {
        ServerTimeTicks = serverTimeTicks;
        CurrentSimTick = currentSimTick;
        TickRate = tickRate;
    }

    public static byte[] Create(long serverTimeTicks, int currentSimTick, int tickRate)
    {
        var data = new byte[SizeBytes];
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(0, 8), serverTimeTicks);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8, 4), currentSimTick);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(12, 4), tickRate);
        return data;
    }

    public byte[] ToBytes() => Create(ServerTimeTicks, CurrentSimTick, TickRate);

    public static TimeSyncPayload FromBytes(ReadOnlySpan<byte> data)
    {
        // Longer input is accepted, and bytes past the 16th are ignored.
        if (data.Length < SizeBytes)
            throw new ArgumentException($"Data must be at least {SizeBytes} bytes", nameof(data));

        var serverTimeTicks = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(0, 8));
        var currentSimTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8, 4));
        var tickRate = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(12, 4));
        return new TimeSyncPayload(serverTimeTicks, currentSimTick, tickRate);
    }

    /// <summary>
    /// Treats ServerTimeTicks as DateTime ticks (100 ns units) in UTC; a value outside DateTime's
    /// range makes this property throw ArgumentOutOfRangeException.
    /// </summary>
    public DateTime ServerTime => new(ServerTimeTicks, DateTimeKind.Utc);
    public override string ToString() => $"TimeSync tick={CurrentSimTick} rate={TickRate} time={ServerTime:HH:mm:ss.fff}";
}
