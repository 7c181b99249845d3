/*
 * Builds and reads heartbeat payloads: an 8-byte sent timestamp, optionally followed by a 4-byte
 * round-trip time in milliseconds, where -1 marks an unknown value. Unlike the other messages, it
 * uses BitConverter, so bytes follow the machine's native byte order rather than explicit
 * little-endian.
 */
namespace BrileTec.Shared.Networking;

public static class HeartbeatPayload
{
    public const int TimestampSize = sizeof(long);
    public const int WithRttSize = TimestampSize + sizeof(int);
    public const int UnknownRttMs = -1;

    public static byte[] Create(long sentTicks)
    {
        var payload = new byte[TimestampSize];
        BitConverter.TryWriteBytes(payload, sentTicks);
        return payload;
    }

    public static byte[] Create(long sentTicks, int lastMeasuredRttMs)
    {
        var payload = new byte[WithRttSize];
        BitConverter.TryWriteBytes(payload.AsSpan(0, TimestampSize), sentTicks);
        // Any negative RTT is normalized to -1, so readers only need to test for a negative value.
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

        sentTicks = BitConverter.ToInt64(payload);
        return true;
    }

    public static bool TryReadServerRttMs(ReadOnlySpan<byte> payload, out int rttMs)
    {
        // An 8-byte timestamp-only payload fails here, and so does a stored -1 further down; both
        // cases leave rttMs at 0.
        if (payload.Length < WithRttSize)
        {
            rttMs = 0;
            return false;
        }

        var value = BitConverter.ToInt32(payload[TimestampSize..]);
        if (value < 0)
        {
            rttMs = 0;
            return false;
        }

        rttMs = value;
        return true;
    }
}
