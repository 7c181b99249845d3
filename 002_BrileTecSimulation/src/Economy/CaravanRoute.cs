/*
 * Immutable value pairing two region ids with a route's travel ticks.
 */
namespace BrileTec.Simulation.Economy;

public readonly record struct CaravanRoute(int RouteId, int SourceRegionId, int DestinationRegionId, int TravelTicks);
