/*
 * Immutable value record of a started wave, carrying its number, total enemies and tick.
 */
namespace BrileTec.Shared.Events;

public readonly record struct WaveStartedEvent(int WaveNumber, int TotalEnemies, int Tick) : ISimulationEvent;
