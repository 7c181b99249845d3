/*
 * Immutable value record of a tower firing a projectile at a target, with spawn position,
 * direction and speed as System.Numerics values.
 */
using System.Numerics;

namespace BrileTec.Shared.Events;

public readonly record struct TowerFiredEvent(
    int TowerEntityId,
    int TargetEntityId,
    Vector3 SpawnPosition,
    Vector3 Direction,
    float ProjectileSpeed,
    int ProjectileId,
    int Tick
) : ISimulationEvent;
