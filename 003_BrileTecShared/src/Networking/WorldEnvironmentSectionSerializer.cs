/*
 * Packs a WorldEnvironmentView into a fixed 31-byte little-endian array at hard-coded offsets and
 * rebuilds a view from such bytes. The decoder normalises the override fields rather than
 * rejecting them, so an unknown weather kind or an empty time window comes back as a neutral value
 * instead of an error.
 */
using System.Buffers.Binary;
using BrileTec.Shared.WorldEnvironment;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Versioned binary codec for <see cref="WorldEnvironmentView"/>. Fixed-size:
///   u8 version, i64 worldAgeBaseTicks, i32 dayLengthTicks,
///   u8 active, u8 weatherKind, i64 startTicks, i64 endTicks   = 31 bytes
/// </summary>
public static class WorldEnvironmentSectionSerializer
{
  public const byte Version = 1;
  /// <summary>
  /// 1 + 8 + 4 + 1 + 1 + 8 + 8 = 31 bytes. The offsets used below (1, 9, 13, 14, 15, 23) follow
  /// this field order.
  /// </summary>
  public const int PayloadLength = 1 + 8 + 4 + 1 + 1 + 8 + 8;

  public static byte[] ToBytes(WorldEnvironmentView view)
  {
    ArgumentNullException.ThrowIfNull(view);
    var span = new byte[PayloadLength];
    span[0] = Version;
    BinaryPrimitives.WriteInt64LittleEndian(span.AsSpan(1, 8), view.WorldAgeBaseTicks);
    BinaryPrimitives.WriteInt32LittleEndian(span.AsSpan(9, 4), view.DayLengthTicks);
    span[13] = (byte)(view.Override.IsActive ? 1 : 0);
    span[14] = (byte)view.Override.Weather;
    BinaryPrimitives.WriteInt64LittleEndian(span.AsSpan(15, 8), view.Override.StartWorldAgeTicks);
    BinaryPrimitives.WriteInt64LittleEndian(span.AsSpan(23, 8), view.Override.EndWorldAgeTicks);
    return span;
  }

  public static WorldEnvironmentView FromBytes(ReadOnlySpan<byte> data)
  {
    ProtocolBinaryIO.EnsureRemaining(data, 0, PayloadLength, "world environment");
    // Only a zero version byte is rejected; any other value is parsed with this same layout.
    if (data[0] == 0)
      throw new InvalidDataException("WorldEnvironment payload has version 0.");
    var worldAgeBaseTicks = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(1, 8));
    var dayLengthTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(9, 4));
    var active = data[13] != 0;
    var kind = data[14];
    // Kinds above 3 fall back to 0; for example, a byte of 7 decodes as WeatherKind 0.
    var weather = (byte)(kind > 3 ? 0 : kind);
    var start = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(15, 8));
    var end = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(23, 8));
    // The override is kept only when it is flagged active and its window is non-empty. Start 100
    // with end 100 yields WeatherOverride.None. The view constructor then clamps a negative base
    // to 0 and normalises the day length.
    var weatherOverride = active && end > start
      ? new WeatherOverride(true, (WeatherKind)weather, start, end)
      : WeatherOverride.None;
    return new WorldEnvironmentView(worldAgeBaseTicks, dayLengthTicks, weatherOverride);
  }
}
