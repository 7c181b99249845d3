/*
 * Fixes the simulation at 50 ticks per second, with TickSeconds as its reciprocal. SecondsToTicks
 * rounds seconds to a tick count and throws on negative or non-finite input.
 */
namespace BrileTec.Shared.Simulation;

public static class SimulationTiming
{
    public const int TicksPerSecond = 50;
    public const float TickSeconds = 0.02f;

    public static int SecondsToTicks(float seconds)
    {
        if (!float.IsFinite(seconds) || seconds < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(seconds), "Seconds must be finite and non-negative.");
        }

        return Math.Max(0, (int)MathF.Round(seconds * TicksPerSecond));
    }
}
