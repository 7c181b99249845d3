/*
 * Immutable value record of a finished wave, carrying its number, total kills and tick.
 */
namespace BrileTec.Shared.Events;

public readonly record struct WaveCompletedEvent(int WaveNumber, int TotalKills, int Tick) : ISimulationEvent;
