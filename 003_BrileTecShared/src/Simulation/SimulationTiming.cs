/*
 * Fixes the simulation at 50 ticks per second and converts finite, non-negative second durations
 * into whole ticks by rounding.
 */
namespace BrileTec.Shared.Simulation;

public static class SimulationTiming
{
    public const int TicksPerSecond = 50;
    public const float TickSeconds = 1f / TicksPerSecond;

    public static int SecondsToTicks(float seconds)
    {
        if (!float.IsFinite(seconds) || seconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(seconds), "Seconds must be finite and non-negative.");
        }

        // Rounds to the nearest tick, so 1.3 s gives 65 ticks; the Max keeps the result from going
        // below zero.
        return Math.Max(0, (int)MathF.Round(seconds * TicksPerSecond));
    }
}
