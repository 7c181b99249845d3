/*
 * Immutable positional record of a principal's streak, last processed death, pending grant
 * duration and expiry times in milliseconds.
 */
namespace BrileTec.Simulation.Social
{
    public sealed record AngelicProtectionRecord(
        string Principal,
        int Streak,
        long LastEligibleDeathTimeMs,
        string LastProcessedDeathId,
        long PendingGrantDurationMs,
        long ActiveExpiryMs,
        long HighestObservedTimeMs);
}
