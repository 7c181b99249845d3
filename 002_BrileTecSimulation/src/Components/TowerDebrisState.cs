using System;
using System.Numerics;
using BrileTec.Simulation.Building;

namespace BrileTec.Simulation.Components;

/// <summary>
/// Immutable snapshot of a single debris gameobject at a specific tick.
/// Sent to ALL connected peers (server-wide within the same dungeon instance).
/// </summary>
public readonly struct TowerDebrisSnapshot
{
    /// <summary>
    /// These are get-only properties set once in the constructor, so a snapshot stays fixed after
    /// it is taken even while the state object keeps changing.
    /// </summary>
    public int DebrisId { get; }
    public int SourceTowerId { get; }
    public int ArenaIndex { get; }
    public TowerDebrisPartKind PartKind { get; }
    public Vector3 Position { get; }
    public Quaternion Orientation { get; }
    public Vector3 LinearVelocity { get; }
    public Vector3 AngularVelocity { get; }
    public Vector3 Scale { get; }
    public int SpawnTick { get; }
    public int ExpireTick { get; }

    public TowerDebrisSnapshot(
        int debrisId, int sourceTowerId, int arenaIndex, TowerDebrisPartKind partKind,
        Vector3 position, Quaternion orientation, Vector3 linearVelocity, Vector3 angularVelocity,
        Vector3 scale, int spawnTick, int expireTick)
    {
        DebrisId = debrisId;
        SourceTowerId = sourceTowerId;
        ArenaIndex = arenaIndex;
        PartKind = partKind;
        Position = position;
        Orientation = orientation;
        LinearVelocity = linearVelocity;
        AngularVelocity = angularVelocity;
        Scale = scale;
        SpawnTick = spawnTick;
        ExpireTick = expireTick;
    }
}

/// <summary>
/// Mutable, server-authoritative physics twin of one visible debris part.
/// Owned exclusively by WaveDungeonTowerDebrisController. Snapshots are produced via ToSnapshot()
/// and submitted for broadcast.
/// </summary>
public sealed class TowerDebrisState
{
    public int DebrisId { get; init; }
    public int SourceTowerId { get; init; }
    public int ArenaIndex { get; init; }
    public TowerDebrisPartKind PartKind { get; init; }
    public Vector3 Position { get; set; }
    /// <summary>
    /// Defaults to identity rather than the all-zero quaternion, which is not a valid rotation.
    /// </summary>
    public Quaternion Orientation { get; set; } = Quaternion.Identity;
    public Vector3 LinearVelocity { get; set; }
    public Vector3 AngularVelocity { get; set; }
    public Vector3 Scale { get; init; }
    public int SpawnTick { get; init; }
    public int ExpireTick { get; init; }

    /// <summary>
    /// Expiry is inclusive: debris counts as expired on ExpireTick itself.
    /// </summary>
    public bool IsExpired(int currentTick) => currentTick >= ExpireTick;

    /// <summary>
    /// A squared length at or below 0.0001 (length 0.01) is too close to zero to give a stable
    /// direction, so identity is sent instead. Only the orientation is adjusted, and other fields
    /// are copied as stored.
    /// </summary>
    public TowerDebrisSnapshot ToSnapshot()
    {
        // Normalize quaternion only at the snapshot boundary; keep integration cheap.
        var normalized = Orientation.LengthSquared() > 0.0001f
            ? System.Numerics.Quaternion.Normalize(Orientation)
            : System.Numerics.Quaternion.Identity;

        return new TowerDebrisSnapshot(
            DebrisId, SourceTowerId, ArenaIndex, PartKind,
            Position, normalized, LinearVelocity, AngularVelocity,
            Scale, SpawnTick, ExpireTick);
    }
}
