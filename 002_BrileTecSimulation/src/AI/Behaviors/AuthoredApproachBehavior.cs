/*
 * Moves an agent toward a preset target, returning true only on ticks when it is still driving
 * movement. Every exit clears the target, the cached path and the movement, so the approach does
 * not resume later. Players' Y field is used as their planar Z throughout.
 */
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>
/// Walks an agent along an authored approach route until it sees its assigned hostile player,
/// loses health, or arrives at the route's target.
/// </summary>
internal static class AuthoredApproachBehavior
{
    internal static bool TryUpdate(AIAgentState agent, AIBehaviorContext context, int tick)
    {
        // With no target set the agent is not approaching, and no state is changed.
        if (agent.AuthoredApproachTarget is not { } target) return false;
        var hostile = context.Simulation.GetPlayerIfExists(agent.AuthoredApproachPlayerId);
        var visionRadiusSquared = agent.Agent.VisionRange * agent.Agent.VisionRange;
        // The hostile only counts as spotted when it is damageable, within vision range and in line of sight.
        var spotted = hostile is { IsAlive: true, IsSpawned: true }
            && hostile.ArenaIndex == agent.ArenaIndex
            && DiplomacyResolver.CanAgentDamagePlayer(context.Simulation, agent, hostile)
            && Vector2.DistanceSquared(new Vector2(agent.X, agent.Z), new Vector2(hostile.X, hostile.Y))
                <= visionRadiusSquared
            && context.Simulation.ArenaLayout is { } spottedLayout
            && WallCollisionHelper.HasLineOfSight(
                spottedLayout, agent.X, agent.Z, hostile.X, hostile.Y);

        // Health dropping below the stored threshold, or coming within 1 unit of the target
        // (squared distance ≤ 1), also ends the approach.
        if (spotted
            || agent.Vitals.Health < agent.AuthoredApproachHealth
            || Vector2.DistanceSquared(new Vector2(agent.X, agent.Z), new Vector2(target.X, target.Z)) <= 1f)
        {
            agent.AuthoredApproachTarget = null;
            context.CachedPaths.Remove(agent.EntityId);
            context.ClearMovement(agent);
            if (spotted)
            {
                // The state is read into a local, changed and then assigned back, so the new
                // target takes effect through that assignment.
                var state = agent.State;
                state.TargetEntityId = hostile!.PlayerId;
                agent.State = state;
                var toSeen = new Vector2(hostile.X - agent.X, hostile.Y - agent.Z);
                // Facing is only turned when the hostile is not standing on the agent's own spot.
                if (toSeen.LengthSquared() > 1e-6f)
                    context.UpdateFacingDirection(agent, new Vector3(hostile.X, 0f, hostile.Y));
            }
            return false;
        }

        // The route is checked again when no path is cached and also every 50 ticks (0, 50, 100,
        // …).
        if (!context.CachedPaths.ContainsKey(agent.EntityId) || tick % 50 == 0)
        {
            var grid = context.ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
            if (grid is not null)
            {
                var path = grid.FindPath(agent.Position, target, maxExpansions: 2500);
                // An empty path, or one ending more than 1 unit from the target within 2500
                // expansions, means the target is unreachable and the approach is dropped. With no
                // grid the check is skipped and the agent still moves.
                if (path.Count == 0 || Vector3.DistanceSquared(path[^1], target) > 1f)
                {
                    agent.AuthoredApproachTarget = null;
                    context.CachedPaths.Remove(agent.EntityId);
                    context.ClearMovement(agent);
                    return false;
                }
            }
        }

        context.MoveAlongPath(agent, target, tick, 0.8f);
        return true;
    }
}
