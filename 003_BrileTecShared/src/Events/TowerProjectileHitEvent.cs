/*
 * Immutable value record of a tower's projectile hitting a target entity, with hit position,
 * damage and tick.
 */
using System.Numerics;

namespace BrileTec.Shared.Events;

public readonly record struct TowerProjectileHitEvent(int TowerEntityId, int ProjectileId, int TargetEntityId, Vector3 HitPosition, float Damage, int Tick) : ISimulationEvent;
