/*
 * Moves agents by wandering. Unless the control override handles the tick, each agent walks toward
 * its own target and idles once it arrives. It picks a new target when its countdown runs out or
 * when it arrives. Targets and countdowns live in two dictionaries keyed by entity id, and
 * ClearAgentData empties both for one agent. Picks come from a random stream scoped by tick, arena
 * and truncated position; when a navigation grid exists, only walkable points are kept.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI.Behaviors
{
    public sealed class NeutralBehavior : IAIBehavior
    {
        private readonly Dictionary<int, Vector3> _wanderTargets = new();
        private readonly Dictionary<int, int> _wanderCooldowns = new();
        /// <summary>
        /// Counted in Update calls, not ticks: each Update that the override does not handle takes
        /// one off.
        /// </summary>
        private const int WanderInterval = 150;
        private const uint NeutralWanderStreamId = 2926641153u;

        public void ClearAgentData(int agentId)
        {
            _wanderTargets.Remove(agentId);
            _wanderCooldowns.Remove(agentId);
        }

        public void Update(AIAgentState agent, AIBehaviorContext context, int currentTick)
        {
            if (context.ApplyControlOverride(agent, currentTick, false, out _)
                == ControlDirective.Handled)
            {
                return;
            }
            var pos = agent.Position;

            // An agent with no entry gets 0, which forces a new pick just below.
            if (_wanderCooldowns.TryGetValue(agent.EntityId, out int cooldown))
            {
                cooldown--;
                _wanderCooldowns[agent.EntityId] = cooldown;
            }
            else
            {
                cooldown = 0;
            }

            // For example, a stored 1 drops to 0 here, so a new target is chosen and the countdown
            // resets to 150.
            if (cooldown <= 0 || !_wanderTargets.TryGetValue(agent.EntityId, out var target))
            {
                target = PickRandomWanderTarget(pos, agent.ArenaIndex, context);
                _wanderTargets[agent.EntityId] = target;
                _wanderCooldowns[agent.EntityId] = WanderInterval;

                // Clear cached path when target changes
                context.CachedPaths.Remove(agent.EntityId);
            }

            var dist = Vector3.Distance(pos, target);
            // Arriving within 1 m zeroes the countdown, so the next Update picks a new target.
            if (dist < 1f)
            {
                _wanderCooldowns[agent.EntityId] = 0;
                context.ClearMovement(agent);
                if (agent.State.CurrentState != AIState.Idle)
                    context.TransitionState(agent, AIState.Idle, currentTick);
            }
            else
            {
                if (agent.State.CurrentState != AIState.Wander)
                    context.TransitionState(agent, AIState.Wander, currentTick);
                context.MoveAlongPath(agent, target, currentTick, speedScale: 1.0f);
            }
        }

        private Vector3 PickRandomWanderTarget(Vector3 currentPosition, int arenaIndex, AIBehaviorContext context)
        {
            // The position is scaled by 1000 and truncated to ints to key the stream. For example,
            // X 2.3456 gives 2345.
            int discrete = (int)(currentPosition.X * 1000f), discreteZ = (int)(currentPosition.Z * 1000f);
            var stream = context.Simulation.AuthoritativeRng.CreateScopedStream(
                NeutralWanderStreamId, context.Simulation.CurrentTick,
                arenaIndex, discrete, discreteZ);
            var nav = context.ResolveNavigationGrid(
                currentPosition.X, currentPosition.Z, arenaIndex);

            // Without a grid, no walkability check is made: the point lies 3 to 8 m away and keeps
            // the current Y.
            if (nav == null)
            {
                var a = stream.NextFloat() * MathF.PI * 2f;
                var d = 3f + stream.NextFloat() * 5f;
                return currentPosition + new Vector3(
                    MathF.Cos(a) * d, 0, MathF.Sin(a) * d);
            }

            // Sample candidates within a radius, keep only walkable ones
            const int attempts = 10;
            var maxRadius = 8f;
            // Each try lands 3 to 11 m away. If all ten are unwalkable, the current position comes
            // back, and it counts as arrived within the same Update.
            for (int i = 0; i < attempts; i++)
            {
                var a = stream.NextFloat() * MathF.PI * 2f;
                var d = 3f + stream.NextFloat() * maxRadius;
                var cx = currentPosition.X + MathF.Cos(a) * d;
                var cz = currentPosition.Z + MathF.Sin(a) * d;
                if (nav.IsWalkable(cx, cz))
                    return new Vector3(cx, 0, cz);
            }

            // All attempts blocked — stay put
            return currentPosition;
        }
    }
}
