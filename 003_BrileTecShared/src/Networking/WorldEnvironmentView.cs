using BrileTec.Shared.WorldEnvironment;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Projection of the monotonic world age and the admin weather override into
/// a fixed-size section payload. The payload is encoded once and then reused.
/// </summary>
public sealed class WorldEnvironmentView
{
  private byte[]? _payload;

  public WorldEnvironmentView(long worldAgeBaseTicks, int dayLengthTicks, WeatherOverride weatherOverride)
  {
    // A negative epoch is clamped to 0.
    WorldAgeBaseTicks = Math.Max(0L, worldAgeBaseTicks);
    // The day length is normalized on construction, so a decoded view goes through the same rules
    // as a local one.
    DayLengthTicks = WorldEnvironmentClock.NormalizeDayLength(dayLengthTicks);
    Override = weatherOverride;
  }

  /// <summary>Epoch in world-age ticks; never negative.</summary>
  public long WorldAgeBaseTicks { get; }

  public int DayLengthTicks { get; }

  public WeatherOverride Override { get; }

  /// <summary>
  /// The payload is encoded lazily on first access and then shared; callers must not change the
  /// returned array.
  /// </summary>
  public byte[] Payload => _payload ??= WorldEnvironmentSectionSerializer.ToBytes(this);

  /// <summary>World age at a server tick, in the f64 the local clock extrapolates.</summary>
  public double WorldAgeAt(double serverTick) => WorldAgeBaseTicks + Math.Max(0d, serverTick);

  public static WorldEnvironmentView Default { get; } =
    new(0L, 72000, WeatherOverride.None);
}
