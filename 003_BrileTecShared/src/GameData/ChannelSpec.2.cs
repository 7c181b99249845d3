/*
 * Tuning values for the channelled beam, kept as settable data with defaults; the rank-indexed
 * arrays each hold four entries by default.
 */
namespace BrileTec.Shared.GameData;

// Channel Beam is deliberately data.
public sealed class ChannelSpec
{
    public float MinimumSeconds { get; set; } = 2f;
    public float EnergyPerSecond { get; set; } = 8f;
    public float TickSeconds { get; set; } = 0.1f;
    public float TurnRateDegreesPerSecond { get; set; } = 200f;
    public int HeartbeatTimeoutTicks { get; set; } = 10;
    public float[] BeamWidthByRank { get; set; } = { 0.9f, 1.0f, 1.1f, 1.3f };
    /// <summary>
    /// All four default reflection counts are zero.
    /// </summary>
    public int[] MaxReflectionsByRank { get; set; } = new int[4];
    public float[] RangeMultiplierByRank { get; set; } = { 1f, 1f, 1f, 1f };
}
