/*
 * Immutable value record of one player finishing a wave in an arena at a given tick.
 */
namespace BrileTec.Shared.Events;

public readonly record struct PlayerWaveCompletedEvent(int PlayerId, int ArenaIndex, int WaveNumber, int Tick)
    : ISimulationEvent;
