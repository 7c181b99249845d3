// ---------------------------
// Housing maintenance state — per-property upkeep + decay tracking
// ---------------------------
namespace BrileTec.Simulation.Housing;

/// <summary>
/// Per-property upkeep record; ticks are simulation ticks, so they are only meaningful on the same
/// tick clock as the simulation.
/// </summary>
public sealed class HousingMaintenanceState
{
    /// <summary>Lot id (simulation <c>HouseEntryData.InstanceId</c>, ownership record key, building door target).</summary>
    public int PropertyId { get; set; }

    public int LastPaidTick { get; set; }

    /// <summary>Tick until which the property's upkeep grace period lasts.</summary>
    public int GraceUntilTick { get; set; }

    /// <summary>
    /// Decay progress, kept as a 0..1 fraction as the name suffix indicates; nothing in this type
    /// clamps it.
    /// </summary>
    public float DecayProgress01 { get; set; }
}
