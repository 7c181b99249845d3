/*
 * An immutable value describing one projectile impact: the projectile id, source and target entity
 * ids, hit position, direction vector, whether it sticks, and the tick. The constructor only
 * copies its arguments into get-only properties.
 */
using System.Numerics;

namespace BrileTec.Shared.Networking;

public readonly struct ProjectileImpactSnapshot
{
    public ProjectileImpactSnapshot(
        int projectileId,
        int sourceEntityId,
        int targetEntityId,
        Vector3 hitPosition,
        Vector3 direction,
        bool sticks,
        int tick)
    {
        ProjectileId = projectileId;
        SourceEntityId = sourceEntityId;
        TargetEntityId = targetEntityId;
        HitPosition = hitPosition;
        Direction = direction;
        Sticks = sticks;
        Tick = tick;
    }

    public int ProjectileId { get; }
    public int SourceEntityId { get; }
    public int TargetEntityId { get; }
    public Vector3 HitPosition { get; }
    public Vector3 Direction { get; }
    public bool Sticks { get; }
    public int Tick { get; }
}
