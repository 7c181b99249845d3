namespace BrileTec.Simulation.Diplomacy;

/// <summary>
/// Tunable settings for diplomacy services.
/// </summary>
public static class DiplomacyTuning
{
    /// <summary>
    /// How close, in ticks, a provocation must land after a pending Peace request to count as a
    /// "declare right after negotiating" signal. Default is 400 ticks.
    /// </summary>
    public static int ProvocationWindowTicks { get; private set; } = 400;

    /// <summary>
    /// Stores the value as given, with no range check; only code inside this assembly can change
    /// it.
    /// </summary>
    internal static void SetProvocationWindowTicks(int value)
    {
        ProvocationWindowTicks = value;
    }
}
