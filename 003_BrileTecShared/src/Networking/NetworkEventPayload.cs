/*
 * Defines two read-only value types for network payloads. One pairs a server simulation tick with
 * an event payload and only formats it as text. The other carries a clock-sync message with a
 * fixed 16-byte little-endian wire form: Create writes it, ToBytes routes through Create, and
 * FromBytes reads it back. All three must keep the same offsets and change together.
 */
using System.Buffers.Binary;

namespace BrileTec.Shared.Networking
{
    // ============================================================
    // TimedSimulationEvent / TimeSyncPayload 是 TimeSync 探针的强类型包装
    // ============================================================

    /// <summary>
    /// TimeSync 探针广播用的强类型包装：服务器在某个具体的 ServerTick 上听到一个事件。
    /// 和 <see cref="Networking.TimeSyncPayload"/> 不是一回事
    /// （后者是时钟同步包）。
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

        public override string ToString()
        {
            return $"tick={ServerTick} {EventPayload}";
        }
    }

    /// <summary>
    /// 服务端推送给客户端的时钟同步包。免去客户端猜测服务器 Tick 与 DateTime.UtcNow
    /// 的确切映射。
    /// </summary>
    public readonly struct TimeSyncPayload
    {
        /// <summary>
        /// Layout: bytes 0-7 hold ServerTimeTicks as Int64, bytes 8-11 hold CurrentSimTick and
        /// bytes 12-15 hold TickRate, all little-endian, so 8 + 4 + 4 = 16.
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
            byte[] bytes = new byte[SizeBytes];
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(0, 8), serverTimeTicks);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8, 4), currentSimTick);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(12, 4), tickRate);
            return bytes;
        }

        public byte[] ToBytes()
        {
            return Create(ServerTimeTicks, CurrentSimTick, TickRate);
        }

        /// <summary>
        /// Only the first 16 bytes are read, so a longer span is accepted and the rest is ignored.
        /// A shorter span throws ArgumentException before any read.
        /// </summary>
        public static TimeSyncPayload FromBytes(ReadOnlySpan<byte> data)
        {
            if (data.Length < SizeBytes)
            {
                throw new ArgumentException($"Data must be at least {SizeBytes} bytes", nameof(data));
            }

            long serverTimeTicks = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(0, 8));
            int currentSimTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8, 4));
            int tickRate = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(12, 4));

            return new TimeSyncPayload(serverTimeTicks, currentSimTick, tickRate);
        }

        /// <summary>
        /// Treats ServerTimeTicks as DateTime ticks of 100 ns marked UTC. A value outside
        /// DateTime's range makes the constructor throw, and because ToString reads this property,
        /// formatting such a packet throws too.
        /// </summary>
        public DateTime ServerTime => new DateTime(ServerTimeTicks, DateTimeKind.Utc);

        public override string ToString()
        {
            return $"TimeSync tick={CurrentSimTick} rate={TickRate} time={ServerTime:HH:mm:ss.fff}";
        }
    }
}
