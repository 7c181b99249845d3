using System.Globalization;

namespace Galtarex.Match;

/// <summary>The words a Master reads when a verb is refused.</summary>
public static class RejectionText
{
    /// <summary><paramref name="slotIndex"/> is zero-based; the Master presses keys from 1.</summary>
    public static string NoSuchSlot(int slotIndex) =>
        $"There is no creator slot {slotIndex + 1} in this scenario.";

    public static string Describe(TriggerRejection rejection) => rejection switch
    {
        TriggerRejection.None => string.Empty,
        TriggerRejection.NoSuchTrigger => "Nothing in this scenario answers that trigger.",
        TriggerRejection.LiveBudgetExhausted => "Not enough live budget left for this wave.",
        TriggerRejection.TrapLimitReached => "As many traps as allowed are already live.",
        TriggerRejection.MatchFinished => "The match is over.",
        _ => rejection.ToString(),
    };

    /// <summary><paramref name="cooldownTicks"/> is read at the match tick rate (50 Hz).</summary>
    public static string Describe(PossessionRejection rejection, int cooldownTicks) => rejection switch
    {
        PossessionRejection.None => string.Empty,
        PossessionRejection.NoSuchUnit => "That is not one of your living units.",
        PossessionRejection.OnCooldown => string.Format(CultureInfo.InvariantCulture,
            "Possession is ready again in {0:0.0}s.", cooldownTicks / (float)MatchSimulation.DefaultTickRate),
        _ => rejection.ToString(),
    };
}
