using System;

namespace BrileTec.Shared.Networking
{
    /// <summary>
    /// Sent ticks occupy bytes 0 to 7 and the optional RTT occupies bytes 8 to 11. BitConverter
    /// uses the machine's byte order, so both ends must share it.
    /// </summary>
    public static class HeartbeatPayload
    {
        public const int TimestampSize = 8;
        // Timestamp followed by the last measured round trip in milliseconds.
        public const int WithRttSize = 12;
        public const int UnknownRttMs = -1;

        public static byte[] Create(long sentTicks)
        {
            byte[] payload = new byte[TimestampSize];
            BitConverter.TryWriteBytes(payload, sentTicks);
            return payload;
        }

        /// <summary>
        /// Creates a heartbeat that also carries the last measured round trip.
        /// The 8 byte timestamp remains readable at the start of the payload.
        /// </summary>
        public static byte[] Create(long sentTicks, int lastMeasuredRttMs)
        {
            byte[] payload = new byte[WithRttSize];
            BitConverter.TryWriteBytes(payload.AsSpan(0, TimestampSize), sentTicks);
            // Any negative RTT is sent as UnknownRttMs, so -5 goes out as -1.
            BitConverter.TryWriteBytes(payload.AsSpan(TimestampSize), lastMeasuredRttMs < 0 ? UnknownRttMs : lastMeasuredRttMs);
            return payload;
        }

        public static bool TryReadSentTicks(ReadOnlySpan<byte> payload, out long sentTicks)
        {
            if (payload.Length < TimestampSize)
            {
                sentTicks = 0;
                return false;
            }

            // Bytes past the first eight are ignored, so 12-byte heartbeats also yield a
            // timestamp.
            sentTicks = BitConverter.ToInt64(payload);
            return true;
        }

        /// <summary>
        /// Reads the optional round trip time; timestamp-only heartbeats stay valid.
        /// Absent or negative values are reported as unavailable.
        /// </summary>
        public static bool TryReadServerRttMs(ReadOnlySpan<byte> payload, out int rttMs)
        {
            // An 8-byte heartbeat and an unknown RTT both return false with rttMs 0.
            if (payload.Length < WithRttSize)
            {
                rttMs = 0;
                return false;
            }

            int value = BitConverter.ToInt32(payload[TimestampSize..]);
            if (value < 0)
            {
                rttMs = 0;
                return false;
            }

            rttMs = value;
            return true;
        }
    }
}
