/*
 * Plain data shapes for world lab accounting: immutable records for recovery receipts, events and
 * daily city reports, and a mutable per-item ledger.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.WorldLab;

public sealed record WorldLabRecoveryReceipt(
    int Tick,
    int SceneEpoch,
    int ArenaIndex,
    int ItemId,
    int Slot,
    int SlotQuantity,
    int TotalQuantity,
    float Health,
    float AttainableHealth);

public sealed record WorldLabEvent(
    long Sequence,
    int Tick,
    int CityId,
    int ActorId,
    string Outcome)
{
    /// <summary>
    /// Kind is set only through an object initializer, not the positional constructor, yet it still
    /// takes part in record equality.
    /// </summary>
    public WorldLabTransitionKind Kind { get; init; }
}

/// <summary>
/// The last three parameters default to zero, so callers may leave them out.
/// </summary>
public sealed record WorldLabDayReport(
    int Tick,
    int CityId,
    long UsefulWork,
    long BlockedWork,
    long Deliveries,
    long Losses,
    long Deaths,
    long Raids,
    long Treasury,
    double? Cover,
    int Stock,
    int Shortages,
    long ProductiveWork,
    long ReceivedDeliveries = 0,
    long MerchantDeliveries = 0,
    int UnpaidUpkeepPeriods = 0);

public sealed class WorldLabItemAccount
{
    public long Opening { get; set; }
    public long Production { get; set; }
    public long Consumption { get; set; }
    public long Destruction { get; set; }
    /// <summary>
    /// Ordinal comparison keeps keys case-sensitive and sorts them by character code, whatever the
    /// culture.
    /// </summary>
    public SortedDictionary<string, long> Flows { get; set; } =
        new(StringComparer.Ordinal);
}
