/*
 * Records one tower shot, with the data needed to spawn its projectile.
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
    int Tick) : ISimulationEvent;
