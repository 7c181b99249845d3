/*
 * Collects settlement timing, cost, name, membership and size limits. Tick-based durations are
 * derived from SimulationTiming.TicksPerSecond, so they follow the tick rate, and the
 * missed-period thresholds are multiples of the grace count.
 */
using BrileTec.Shared.Simulation;

namespace BrileTec.Shared.Settlement;

public static class SettlementTuning
{
    /// <summary>
    /// At 50 ticks per second this is 180,000 ticks, one simulated hour per upkeep period.
    /// </summary>
    public const long UpkeepPeriodTicks = 60L * SimulationTiming.TicksPerSecond * 60L;
    /// <summary>
    /// 3,000 ticks, so upkeep is checked once per simulated minute, sixty times per period.
    /// </summary>
    public const int UpkeepCheckIntervalTicks = (int)(60L * SimulationTiming.TicksPerSecond);
    public const int UpkeepBaseCostGold = 60;
    public const int UpkeepCostPerStructureGold = 3;
    public const int GraceMissedPeriods = 24;
    /// <summary>
    /// 24 × 7 = 168 missed periods.
    /// </summary>
    public const int DebtCeilingMissedPeriods = GraceMissedPeriods * 7;
    /// <summary>
    /// 24 × 14 = 336 missed periods.
    /// </summary>
    public const int ReleaseAdditionalMissedPeriods = GraceMissedPeriods * 14;
    public const int FoundingCostGold = 250;
    public const float HomeConstructionRadius = 24f;
    /// <summary>
    /// Built once at type initialization. MaxGatesPerSettlement is a compile-time constant (1,024),
    /// so declaring it later does not affect the text.
    /// </summary>
    public static string GateLimitReachedMessage { get; } =
        $"Settlement gate limit reached (maximum {MaxGatesPerSettlement}).";

    /// <summary>
    /// 15 × 60 × 50 = 45,000 ticks, fifteen simulated minutes.
    /// </summary>
    public const int AggressionMemoryTicks = 15 * 60 * SimulationTiming.TicksPerSecond;
    public const int MinSettlementNameLength = 3;
    public const int MaxSettlementNameLength = 24;
    public const int MaxSettlerKeyLength = 64;
    public const int MaxMembers = 32;
    public const int MaxGatesPerSettlement = 16 * 64;
    public const int MaxTreasuryTransferLegs = 64;
    public const long MaxTreasuryBalance = 128L * 1024L * 1024L * 1024L - 64L;
    public const int MaxPendingInvitationsPerView = 16;
    public const int MaxProjectedActiveIncidentsPerView = 64;
    public const int MaxInvitationDisplayNameUtf8Bytes = 64;
    public const int MaxDisplayNameStateUtf8Bytes = 512 * 4;
    public const float MinOwnedPerimeterFraction = 0.6f;
}
