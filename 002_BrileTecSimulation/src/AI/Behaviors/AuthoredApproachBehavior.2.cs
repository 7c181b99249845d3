/*
 * Moves an agent toward an authored approach point, one step per call. The approach ends when the
 * agent spots a hostile player, its health drops below a stored threshold, or it comes within one
 * unit of the point. True means the agent moved this tick; false means no approach is active or it
 * has just ended.
 */
using System.Numerics;

namespace BrileTec.Simulation.AI.Behaviors;

internal static class AuthoredApproachBehavior
{
    internal static bool TryUpdate(AIAgentState agent, AIBehaviorContext context, int tick)
    {
        if (agent.AuthoredApproachTarget is not { } target)
        {
            return false;
        }

        var player = context.Simulation.GetPlayerIfExists(agent.AuthoredApproachPlayerId);
        // Players use X and Y where the agent uses X and Z. The player must be alive, spawned, in
        // the agent's arena, damageable by it, and within vision range, with both sides of that
        // range test squared.
        var hostilityStillValid = player is not null
            && player.IsAlive
            && player.IsSpawned
            && player.ArenaIndex == agent.ArenaIndex
            && Diplomacy.DiplomacyResolver.CanAgentDamagePlayer(context.Simulation, agent, player)
            && Vector2.DistanceSquared(
                new Vector2(agent.X, agent.Z),
                new Vector2(player.X, player.Y)) <= agent.Agent.VisionRange * agent.Agent.VisionRange;
        // Sight stays false whenever the hostility test fails or no arena layout is loaded.
        var hasSight = hostilityStillValid
                       && context.Simulation.ArenaLayout is { } layout
                       && World.WallCollisionHelper.HasLineOfSight(
                           layout,
                           agent.X,
                           agent.Z,
                           player!.X,
                           player.Y);
        if (hasSight || agent.Vitals.Health < agent.AuthoredApproachHealth
            || Vector2.DistanceSquared(new Vector2(agent.X, agent.Z), new Vector2(target.X, target.Z)) <= 1f)
        {
            // Clearing the target makes every later call return false at the first check.
            agent.AuthoredApproachTarget = null;
            if (hasSight)
            {
                var state = agent.State;
                state.TargetEntityId = player!.PlayerId;
                agent.State = state;

                var toPlayer = new Vector2(player.X - agent.X, player.Y - agent.Z);
                // Skips turning when the player stands within 0.001 units of the agent.
                if (toPlayer.LengthSquared() > 0.000001f)
                {
                    context.UpdateFacingDirection(agent, new Vector3(player.X, 0f, player.Y));
                }
            }

            return false;
        }

        context.MoveAlongPath(agent, target, tick, 0.8f);
        return true;
    }
}
