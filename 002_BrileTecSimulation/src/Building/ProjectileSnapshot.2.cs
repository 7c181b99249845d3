/*
 * Immutable view of a projectile: seven get-only properties set once in the constructor, with
 * FromState filling them from the matching properties of a ProjectileState.
 */
using System.Numerics;

namespace BrileTec.Simulation.Building;

/// <summary>
/// Read-only view of a projectile's identity, position and velocity.
/// </summary>
public readonly struct ProjectileSnapshot
{
    public int ProjectileId { get; }
    public int SourceEntityId { get; }
    public int TargetEntityId { get; }
    public Vector3 Position { get; }
    public Vector3 Velocity { get; }
    public ProjectileType Type { get; }
    public int TeamId { get; }

    public ProjectileSnapshot(
        int projectileId,
        int sourceEntityId,
        int targetEntityId,
        Vector3 position,
        Vector3 velocity,
        ProjectileType type,
        int teamId)
    {
        ProjectileId = projectileId;
        SourceEntityId = sourceEntityId;
        TargetEntityId = targetEntityId;
        Position = position;
        Velocity = velocity;
        Type = type;
        TeamId = teamId;
    }

    /// <summary>
    /// Arguments must follow the constructor's parameter order; swapping the two entity ids, or
    /// position and velocity, would still compile.
    /// </summary>
    public static ProjectileSnapshot FromState(ProjectileState state)
        => new(
            state.ProjectileId,
            state.SourceEntityId,
            state.TargetEntityId,
            state.Position,
            state.Velocity,
            state.Type,
            state.TeamId);
}
