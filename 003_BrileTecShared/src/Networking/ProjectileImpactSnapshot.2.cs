/*
 * Immutable value describing one projectile impact or end decided by the server, carrying entity
 * ids, hit geometry, a stick flag and the simulation tick of that decision. The constructor stores
 * each argument unchanged into get-only properties, with no validation or derived values.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace BrileTec.Shared.Networking;

/// <summary>サーバーが権威確定した飛翔体の実際の命中あるいは終端。Tickは判定に用いたシミュレーション時刻。</summary>
public readonly struct ProjectileImpactSnapshot
{
    /// <summary>値オブジェクトの生成。</summary>
    public ProjectileImpactSnapshot(int projectileId, int sourceEntityId, int targetEntityId,
        Vector3 hitPosition, Vector3 direction, bool sticks, int tick)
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
