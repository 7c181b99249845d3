/*
 * Declares int-backed enums for WorldLab agents: twelve duties, six priorities and five shipment
 * statuses. Each one defaults to its first member: Gather, Commerce and InTransit.
 */
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diagnostics;
using BrileTec.Simulation.Economy;

namespace BrileTec.Simulation.WorldLab;

public enum WorldLabDuty
{
    Gather,
    Deposit,
    Craft,
    Supply,
    Deliver,
    Patrol,
    Escort,
    Recover,
    Rest,
    Sell,
    Raid,
    Loot
}

public enum WorldLabPriority
{
    Commerce,
    ImportSupplies,
    EarnTreasury,
    StrengthenEscorts,
    PostponeRaid,
    ConsiderRaid
}

public enum WorldLabShipmentStatus
{
    InTransit,
    Returning,
    Delivered,
    Lost,
    Returned
}
