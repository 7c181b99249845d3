/*
 * Holds the plain data shapes a world simulation keeps: a per-day report for each city, plus
 * mutable state for residents, work jobs, shipments and per-item ledgers. These types carry no
 * behavior, so any rule tying their fields together has to be kept by the code that updates them.
 */
using System.Text.Json.Serialization;
using GameAgent.Abstractions;
using BrileTec.Shared.Domain;
using BrileTec.Shared.GameData.Scenario;

namespace BrileTec.Simulation.WorldLab;

/// <summary>
/// The last three values default to zero, so a report can be built without naming them. Cover is
/// nullable, so a day can have no cover figure at all.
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

/// <summary>
/// Every string and list member starts non-null, so a new resident can be read without null checks.
/// Ids, indices and tick fields start at zero, and WasAlive starts true.
/// </summary>
public sealed class WorldLabResident
{
    public int ActorId { get; set; }
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public WorldResidentRole Role { get; set; }
    public int CityId { get; set; }
    public string ClassId { get; set; } = "Warrior";
    public ResidentState Brain { get; set; } = new();
    public WorldLabDuty Duty { get; set; }
    public int TargetCityId { get; set; }
    public long NextDecisionTick { get; set; }
    public string Reason { get; set; } = "Starting ordinary life";
    public bool WasAlive { get; set; } = true;
    public float? TargetX { get; set; }
    public float? TargetZ { get; set; }
    public int TargetArenaIndex { get; set; }
    public int TargetPickupId { get; set; }
    public int BaselineCarried { get; set; }
    public long WorkDeadlineTick { get; set; }
    public bool TargetIsCrossing { get; set; }
    /// <summary>
    /// ReturnRouteIndex is stored apart from this list, so code that replaces the route must reset
    /// the index itself.
    /// </summary>
    public List<WorldLabWaypoint> ReturnRoute { get; set; } = [];
    public int ReturnRouteIndex { get; set; }
    public int RaidTargetId { get; set; }
    public long RaidUntilTick { get; set; }
    public long DisengageUntilTick { get; set; }
    public int BlockedPickupId { get; set; }
    public long PickupRetryTick { get; set; }
    public long FightUntilTick { get; set; }
    public int TargetContainerId { get; set; }
    public long NextLootAttemptTick { get; set; }
    public long NextRecoveryTick { get; set; }
    public int RecoveryItemId { get; set; }
    public int RecoveryQuantityBefore { get; set; }
    public long LastCommandFailureTick { get; set; }
    public string LastCommandFailure { get; set; } = "";
}

/// <summary>
/// Route and RouteIndex are separate here as well, and nothing in this type keeps the index within
/// the route's bounds.
/// </summary>
public sealed class WorldLabJob
{
    public int ActorId { get; set; }
    public int NpcId { get; set; }
    public int RecipeId { get; set; }
    public int ItemId { get; set; }
    public int Quantity { get; set; }
    public WorldLabDuty Duty { get; set; }
    public List<WorldLabWaypoint> Route { get; set; } = [];
    public bool Returning { get; set; }
    public int RouteIndex { get; set; }
    public long LastProgressTick { get; set; }
    public string Outcome { get; set; } = "Work issued";
}

/// <summary>
/// SalePrice is an int, while both cost fields are decimal.
/// </summary>
public sealed class WorldLabShipment
{
    public long Id { get; set; }
    public int SourceCityId { get; set; }
    public int DestinationCityId { get; set; }
    public int DestinationNpcId { get; set; }
    public int CourierId { get; set; }
    public int EscortId { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public int ArenaIndex { get; set; }
    public WorldLabShipmentStatus Status { get; set; }
    public long StartedTick { get; set; }
    public int SalePrice { get; set; }
    public decimal AcquisitionCost { get; set; }
    public decimal ExpectedLossCost { get; set; }
    public int RouteIndex { get; set; }
    public long LastProgressTick { get; set; }
    public bool DeliveryApplied { get; set; }
    /// <summary>
    /// Because this is a SortedDictionary, enumerating the cargo visits its keys in ascending
    /// order, whatever order they were added in.
    /// </summary>
    public SortedDictionary<int, int> Cargo { get; set; } = [];
    public List<WorldLabWaypoint> Route { get; set; } = [];
    public string Outcome { get; set; } = "Loaded";
}

public sealed class WorldLabItemAccount
{
    public long Opening { get; set; }
    public long Production { get; set; }
    public long Consumption { get; set; }
    public long Destruction { get; set; }
    /// <summary>
    /// The ordinal comparer makes flow keys case-sensitive and culture-independent, and they are
    /// kept sorted by their character codes.
    /// </summary>
    public SortedDictionary<string, long> Flows { get; set; } = new(StringComparer.Ordinal);
}
