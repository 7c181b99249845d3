/*
 * Captures a read-only copy of one projectile's identity, position, velocity, team, source
 * attribution, release tick, gravity and bow frame. FromState builds it from a live
 * ProjectileState, passing SpawnTick as ReleaseTick. It sets BowFrame through its init accessor
 * after the constructor has run.
 */
using System;
using System.Numerics;
using BrileTec.Simulation.Combat;
using BrileTec.Shared.Combat;

namespace BrileTec.Simulation.Building;

public readonly struct ProjectileSnapshot
{
    public int ProjectileId { get; }
    public int SourceEntityId { get; }
    public int TargetEntityId { get; }
    public Vector3 Position { get; }
    public Vector3 Velocity { get; }
    public ProjectileType Type { get; }
    public int TeamId { get; }
    public DamageSourceKind SourceKind { get; }
    public int SourceSkillId { get; }
    public int ReleaseTick { get; }
    public float Gravity { get; }
    public BowReleaseFrame? BowFrame { get; init; }

    public ProjectileSnapshot(
        int projectileId,
        int sourceEntityId,
        int targetEntityId,
        Vector3 position,
        Vector3 velocity,
        ProjectileType type,
        int teamId,
        DamageSourceKind sourceKind = DamageSourceKind.Unspecified,
        int sourceSkillId = 0,
        int releaseTick = 0,
        float gravity = 0f)
    {
        // BowFrame is not a constructor parameter, so it starts null here and is filled only by an
        // object initializer, as FromState does.
        BowFrame = default;
        ProjectileId = projectileId;
        SourceEntityId = sourceEntityId;
        TargetEntityId = targetEntityId;
        Position = position;
        Velocity = velocity;
        Type = type;
        TeamId = teamId;
        SourceKind = sourceKind;
        SourceSkillId = sourceSkillId;
        ReleaseTick = releaseTick;
        Gravity = gravity;
    }

    /// <summary>
    /// A null state throws at the first property read; later changes to the state do not alter a
    /// snapshot that has already been built.
    /// </summary>
    public static ProjectileSnapshot FromState(ProjectileState state)
    {
        return new ProjectileSnapshot(
            state.ProjectileId,
            state.SourceEntityId,
            state.TargetEntityId,
            state.Position,
            state.Velocity,
            state.Type,
            state.TeamId,
            state.SourceKind,
            state.SourceSkillId,
            state.SpawnTick,
            state.Gravity)
            { BowFrame = state.BowFrame };
    }
}
