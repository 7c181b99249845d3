using System.Text.Json.Serialization;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.WorldLab;

/// <summary>
/// Per-settlement state: position, warehouse stock, treasury, schedules and activity counters.
/// </summary>
public sealed class WorldLabCity
{
    public int Id { get; set; } public int ClanId { get; set; } public string Name { get; set; } = ""; public int ArenaIndex { get; set; } public float X { get; set; } public float Z { get; set; }
    /// <summary>
    /// Stock maps item id to count; Capacity bounds it.
    /// </summary>
    public SortedDictionary<int, int> Stock { get; set; } = []; public int Capacity { get; set; }
    public SortedDictionary<int, decimal> StockPurchaseCost { get; set; } = [];
    /// <summary>Imported market cost of work materials in the clan's initial inventory.</summary>
    public decimal WorkMaterialCost { get; set; }
    /// <summary>Consistent inventory cost carried by cargo delivered to this warehouse or a rival warehouse.</summary>
    public decimal ShipmentAcquisitionCost { get; set; }
    /// <summary>Exact gross listed-price proceeds from purchases of this warehouse's cargo.</summary>
    public long ShipmentRevenue { get; set; }
    /// <summary>Inventory cost of cargo destroyed before handoff in this warehouse's transit contracts.</summary>
    public decimal ShipmentLossCost { get; set; }
    /// <summary>The exact demand-feedback minutes consumed by Transport-Class residents of this clan.</summary>
    public long TransportResidentTicks { get; set; }
    /// <summary>
    /// Treasury receipts and expenses are tracked separately from the initial grant; TreasuryFlows
    /// breaks them down by ordinal-keyed category.
    /// </summary>
    public int InitialTreasuryGrant { get; set; }
    public long TreasuryReceipts { get; set; }
    public long TreasuryExpenses { get; set; }
    /// <summary>
    /// Guards the endowment so it is granted once per settlement, alongside the state-wide
    /// EndowmentsApplied flag.
    /// </summary>
    public bool EndowmentApplied { get; set; }
    public SortedDictionary<string, long> TreasuryFlows { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Authored nodes are claimed by stock depletion or a weather-clask timer without destroying their world object.</summary>
    public int[] ResourcePickupIds { get; set; } = [];
    /// <summary>
    /// Staggered first due ticks keep artisans, shipments and raids from all starting on the same
    /// tick.
    /// </summary>
    public long NextRaidTick { get; set; } = 6000; public long NextShipmentTick { get; set; } = 3000; public long NextArtisanTick { get; set; } = 1000;
    public long UsefulWork { get; set; } public long BlockedWork { get; set; } public long Deliveries { get; set; } public long ReceivedDeliveries { get; set; } public long MerchantDeliveries { get; set; } public long Losses { get; set; } public long Deaths { get; set; } public long Raids { get; set; } public long Crafts { get; set; } public long Sales { get; set; } public long Patrols { get; set; }
    public string LastArtisanOutcome { get; set; } = "Not yet dispatched";
    public string LastRepairOutcome { get; set; } = "Shelter intact";
    /// <summary>Persisted throttle timestamp for the settlement's repair planner.</summary>
    public long NextRepairTick { get; set; }
    /// <summary>A non-serialized placement must be observed gone before the repair smoke can account it.</summary>
    [JsonIgnore] public int PendingRepairTowerId { get; set; }
    /// <summary>
    /// Runtime-only repair tracking is not saved, so a reload drops any pending repair observation.
    /// </summary>
    [JsonIgnore] public float RepairPreviousHealth { get; set; }
    [JsonIgnore] public long RepairIssuedTick { get; set; }
}
/// <summary>
/// Sequence comes from NextEventSequence and orders events independently of Tick.
/// </summary>
public sealed record WorldLabEvent(long Sequence, int Tick, int CityId, int ActorId, string Outcome);
