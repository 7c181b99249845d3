/*
 * Makes neutral creatures wander aimlessly after any control override. Each agent gets a random
 * walkable point 3 to 11 units from where it stands, renewed every 150 ticks or on arrival, and
 * walks there at full speed. Waypoints and countdowns are kept per entity id in two instance
 * dictionaries, and ClearAgentData drops both.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;

namespace BrileTec.Simulation.AI.Behaviors;

public sealed class NeutralBehavior : IAIBehavior
{
    private const int WanderInterval = 150;
    /// <summary>
    /// Passed first to CreateScopedStream when drawing wander targets.
    /// </summary>
    private const uint WanderDomainTag = 2926641153u;

    private readonly Dictionary<int, Vector3> _wanderTargets = new();
    private readonly Dictionary<int, int> _wanderCooldowns = new();

    public void ClearAgentData(int agentId)
    {
        _wanderTargets.Remove(agentId);
        _wanderCooldowns.Remove(agentId);
    }

    public void Update(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        // Autonomy is not limited to hostiles, and only a Handled result stops the tick. Other
        // directives are ignored here.
        if (context.ApplyControlOverride(
                agent,
                currentTick,
                hostileOnlyAutonomy: false,
                out _) == ControlDirective.Handled)
        {
            return;
        }

        var currentPos = agent.Position;
        int cooldown;

        // A missing entry reads as 0, which forces a new target on the first tick.
        if (_wanderCooldowns.TryGetValue(agent.EntityId, out cooldown))
        {
            cooldown--;
            _wanderCooldowns[agent.EntityId] = cooldown;
        }
        else
        {
            cooldown = 0;
        }

        Vector3 target;
        if (cooldown <= 0 || !_wanderTargets.TryGetValue(agent.EntityId, out target))
        {
            target = PickRandomWanderTarget(currentPos, agent.ArenaIndex, context);
            _wanderTargets[agent.EntityId] = target;
            _wanderCooldowns[agent.EntityId] = WanderInterval;
            // The cached path is dropped so the old target's path is not followed.
            context.CachedPaths.Remove(agent.EntityId);
        }

        // Unlike the XZ test in the roamer, this distance includes height.
        var distToTarget = Vector3.Distance(currentPos, target);

        if (distToTarget < 1.0f)
        {
            // On arrival the countdown is zeroed, so the next tick decrements it below zero and
            // picks again.
            _wanderCooldowns[agent.EntityId] = 0;
            context.ClearMovement(agent);
            if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Idle)
            {
                context.TransitionState(agent, BrileTec.Shared.AI.AIState.Idle, currentTick);
            }

            return;
        }

        if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Wander)
        {
            context.TransitionState(agent, BrileTec.Shared.AI.AIState.Wander, currentTick);
        }

        context.MoveAlongPath(agent, target, currentTick, 1f);
    }

    private Vector3 PickRandomWanderTarget(Vector3 currentPosition, int arenaIndex, AIBehaviorContext context)
    {
        // Position scaled by 1000 and truncated, so X 12.3456 gives 12345. The stream is keyed by
        // tick, arena and position rather than entity id.
        var seedX = (int)(currentPosition.X * 1000);
        var seedZ = (int)(currentPosition.Z * 1000);
        var stream = context.Simulation.AuthoritativeRng.CreateScopedStream(
            WanderDomainTag,
            context.Simulation.CurrentTick,
            arenaIndex,
            seedX,
            seedZ);

        var grid = context.ResolveNavigationGrid(currentPosition.X, currentPosition.Z, arenaIndex);
        switch (grid)
        {
            // Without a grid, an unchecked point 3 to 8 units away is used, keeping the current
            // height.
            case null:
            {
                var angle = stream.NextFloat() * MathF.PI * 2;
                var distance = 3f + stream.NextFloat() * 5f;
                return currentPosition + new Vector3(MathF.Cos(angle) * distance, 0, MathF.Sin(angle) * distance);
            }
        }

        // With a grid, the distance range widens to 3 to 11 units, and up to 10 candidates are
        // tried.
        var halfArea = 8f;
        for (var attempt = 0; attempt < 10; attempt++)
        {
            var angle = stream.NextFloat() * MathF.PI * 2;
            var distance = 3f + stream.NextFloat() * halfArea;
            var x = currentPosition.X + MathF.Cos(angle) * distance;
            var z = currentPosition.Z + MathF.Sin(angle) * distance;
            if (grid.IsWalkable(x, z))
            {
                return new Vector3(x, 0, z);
            }
        }

        // Falling back to the current position counts as arrival on this same tick, so the agent
        // idles and picks again next tick.
        return currentPosition;
    }
}
