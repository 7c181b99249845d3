/*
 * Immutable value record of a destroyed tower entity, giving its grid cell and tick.
 */
namespace BrileTec.Shared.Events;

public readonly record struct TowerDestroyedEvent(int TowerEntityId, int GridX, int GridZ, int Tick) : ISimulationEvent;
