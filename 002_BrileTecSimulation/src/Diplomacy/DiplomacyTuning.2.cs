namespace BrileTec.Simulation.Diplomacy;

/// <summary>
/// Tunable pacing for diplomatic consequences. The override setter stays internal to the
/// simulation assembly.
/// </summary>
public static class DiplomacyTuning
{
    /// <summary>How long (in ticks) a provocation keeps counting.</summary>
    public static int ProvocationWindowTicks { get; private set; } = 400;

    /// <summary>
    /// No range check. A value of 0 keeps only provocations from the current tick or later.
    /// </summary>
    internal static void SetProvocationWindowTicks(int value) => ProvocationWindowTicks = value;
}
