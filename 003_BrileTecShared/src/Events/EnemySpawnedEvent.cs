/*
 * Immutable value record of an enemy entity's spawn position, wave number and tick.
 */
using System.Numerics;

namespace BrileTec.Shared.Events;

public readonly record struct EnemySpawnedEvent(int EnemyEntityId, Vector3 Position, int WaveNumber, int Tick) : ISimulationEvent;
