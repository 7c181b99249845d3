/*
 * Holds the mutable state of one projectile in flight: identity, kinematics, damage and on-hit
 * status settings, homing parameters, and attribution to its source. The constructor supplies
 * homing defaults. The three factory methods then override these to build straight shots with zero
 * homing strength. The age helpers measure lifetime against SpawnTick, which
 * ProjectileSnapshot.FromState copies out as ReleaseTick.
 */
using System;
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.Combat;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Building;

public class ProjectileState
{
    internal BasicDevicePayload? BasicDevice { get; set; }
    public int ProjectileId { get; }
    public int SourceEntityId { get; set; }
    public int TargetEntityId { get; set; }
    public Vector3 Position { get; set; }
    public Vector3 Velocity { get; set; }
    public float Speed { get; set; }
    public float Gravity { get; set; }
    public Vector2 PredictedImpact { get; set; }
    public int PredictedImpactTick { get; set; }
    public float Damage { get; set; }
    public DamageType DamageType { get; set; }
    public int SourceSkillId { get; set; }
    public int SourceCastId { get; set; }
    public int StormLinkInstanceId { get; set; }
    public byte StormLinkShotIndex { get; set; }
    /// <summary>
    /// These three start as no scaling, a multiplier of 1 and an attack sequence of -1 unless a
    /// caller assigns other values.
    /// </summary>
    public DamageScalingMode DamageScalingMode { get; set; } = DamageScalingMode.None;
    public float SourceOutputMultiplier { get; set; } = 1f;
    public int SourceAttackSequence { get; set; } = -1;
    public int SpawnTick { get; set; }
    public BowReleaseFrame? BowFrame { get; set; }
    internal bool WorldSpaceLaunch { get; set; }
    public int MaxLifetimeTicks { get; set; }
    public ProjectileType Type { get; set; }
    public bool IsActive { get; set; }
    public float CollisionRadius { get; set; }
    public float AOERadius { get; set; }
    public int PierceCount { get; set; }
    public int MaxPierceCount { get; set; }
    public int TeamId { get; set; }
    internal DamageSourceKind SourceKind { get; set; }
    internal PlayerState? ResponsiblePlayerSession { get; set; }
    internal AIAgentState? SourceMinionAtLaunch { get; set; }
    internal bool RequiresPlayerSession { get; set; }
    internal int DeclaredTargetEntityId { get; set; }
    internal long PendingHostileIncidentToken { get; set; }
    internal int PropertyDefenseSettlementId { get; set; }
    public StatusEffectType HitStatusEffect { get; set; }
    public float HitStatusMagnitude { get; set; }
    public int HitStatusDurationTicks { get; set; }
    public StatusEffectStackMode HitStatusStackMode { get; set; }
    public int HitStatusTier { get; set; }
    public int HitStatusMaxStacks { get; set; } = 1;
    public int HitStatusPeriodicPulseCount { get; set; } = -1;

    public float HomingStrength { get; set; }
    public float StickBias { get; set; } = 0.5f;

    public float? CruiseHeightY { get; set; }
    public int MuzzleSettleEndTick { get; set; }
    public bool StructureRejectionEmitted { get; set; }

    /// <summary>
    /// Each factory below runs this constructor first. Its initializer then replaces Type and
    /// HomingStrength but keeps the 0.3 collision radius and the 250-tick lifetime.
    /// </summary>
    public ProjectileState(int projectileId)
    {
        ProjectileId = projectileId;
        IsActive = true;
        CollisionRadius = 0.3f;
        MaxLifetimeTicks = 250;
        Type = ProjectileType.Homing;
        DamageType = default;
        HomingStrength = 5.0f;
    }

    /// <summary>
    /// Velocity is the unit direction scaled by speed, so direction (3, 0, 4) with speed 10 gives
    /// (6, 0, 8). Direction must be nonzero, because normalizing a zero vector yields NaN
    /// components. Only this factory sets SourceKind to Tower; the other two leave it at its
    /// default.
    /// </summary>
    public static ProjectileState CreateTowerProjectile(
        int projectileId,
        int sourceTowerId,
        int targetEntityId,
        Vector3 spawnPosition,
        Vector3 direction,
        float speed,
        float damage,
        int teamId,
        int currentTick)
    {
        return new ProjectileState(projectileId)
        {
            SourceEntityId = sourceTowerId,
            TargetEntityId = targetEntityId,
            Position = spawnPosition,
            Velocity = Vector3.Normalize(direction) * speed,
            Speed = speed,
            Damage = damage,
            TeamId = teamId,
            SourceKind = DamageSourceKind.Tower,
            SpawnTick = currentTick,
            Type = ProjectileType.Straight,
            HomingStrength = 0
        };
    }

    /// <summary>
    /// Uses the same straight-line setup as the tower factory, but with TargetEntityId 0 and
    /// SourceKind unset. The magnitude of direction is discarded, so only speed decides how fast
    /// the projectile moves.
    /// </summary>
    public static ProjectileState CreateStraightProjectileFromDirection(
        int projectileId,
        int sourceEntityId,
        Vector3 spawnPosition,
        Vector3 direction,
        float speed,
        float damage,
        int teamId,
        int currentTick)
    {
        return new ProjectileState(projectileId)
        {
            SourceEntityId = sourceEntityId,
            TargetEntityId = 0,
            Position = spawnPosition,
            Velocity = Vector3.Normalize(direction) * speed,
            Speed = speed,
            Damage = damage,
            TeamId = teamId,
            SpawnTick = currentTick,
            Type = ProjectileType.Straight,
            HomingStrength = 0
        };
    }

    /// <summary>
    /// Takes the velocity as given and derives Speed from its length, so velocity (0, 3, 4) yields
    /// Speed 5. A zero velocity is accepted and gives Speed 0.
    /// </summary>
    public static ProjectileState CreateStraightProjectileFromVelocity(
        int projectileId,
        int sourceEntityId,
        Vector3 spawnPosition,
        Vector3 velocity,
        float damage,
        int teamId,
        int currentTick)
    {
        return new ProjectileState(projectileId)
        {
            SourceEntityId = sourceEntityId,
            TargetEntityId = 0,
            Position = spawnPosition,
            Velocity = velocity,
            Speed = velocity.Length(),
            Damage = damage,
            TeamId = teamId,
            SpawnTick = currentTick,
            Type = ProjectileType.Straight,
            HomingStrength = 0
        };
    }

    /// <summary>
    /// Returns the age in ticks since SpawnTick, which is negative if currentTick comes before the
    /// spawn.
    /// </summary>
    public int GetAge(int currentTick)
    {
        return currentTick - SpawnTick;
    }

    /// <summary>
    /// Expiry is inclusive: with SpawnTick 100 and the default 250-tick lifetime, tick 349 (age
    /// 249) is live and tick 350 (age 250) is expired.
    /// </summary>
    public bool IsExpired(int currentTick)
    {
        return GetAge(currentTick) >= MaxLifetimeTicks;
    }

    /// <summary>
    /// Clamped at zero, so a projectile past its lifetime reports 0 rather than a negative count:
    /// at tick 400 with SpawnTick 100, 250 - 300 = -50 becomes 0.
    /// </summary>
    public int GetRemainingTicks(int currentTick)
    {
        return Math.Max(0, MaxLifetimeTicks - GetAge(currentTick));
    }
}
