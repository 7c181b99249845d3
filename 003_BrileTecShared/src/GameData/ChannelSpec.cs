namespace BrileTec.Shared.GameData;

/// <summary>A channel ability: while held the caster stays in the activity, drains the
/// moment's resource every tick, and turns toward where the aim now points. Ranks widen
/// the width and grow reflections through JSON.</summary>
public sealed class ChannelSpec
{
    public float MinimumSeconds { get; set; } = 2f;
    public float EnergyPerSecond { get; set; } = 8f;
    /// <summary>
    /// With the defaults, each 0.1 s tick drains 8 × 0.1 = 0.8 energy.
    /// </summary>
    public float TickSeconds { get; set; } = 0.1f;
    public float TurnRateDegreesPerSecond { get; set; } = 200f;
    /// <summary>Release datagrams arrive once per sim tick, so the server ends a
    /// channel whose heartbeat is older than the release path tolerates; a lost
    /// datagram must not leave a caster de-syncing.</summary>
    public int HeartbeatTimeoutTicks { get; set; } = 10;
    public float[] BeamWidthByRank { get; set; } = { 0.9f, 1.0f, 1.1f, 1.3f };
    /// <summary>
    /// This defaults to zero reflections at every rank. Each ByRank array holds four entries, one
    /// per rank, but JSON can replace them with arrays of another length.
    /// </summary>
    public int[] MaxReflectionsByRank { get; set; } = new int[4];
    public float[] RangeMultiplierByRank { get; set; } = { 1f, 1f, 1f, 1f };
}
