/*
 * Picks and caches a firing position for a ranged agent around its target. A per-entity hash
 * jitters the standoff radius and the starting angle of the search, so agents that share a target
 * spread out in the same way on every run. TryResolveFiringSpot tries points on a circle at the
 * standoff distance. It keeps the first point that is walkable, inside the leash and in line of
 * sight, and stores it on the agent with a recheck tick. HasPendingFiringSpot and HasArrived read
 * that stored state, and ClearFiringSpot resets it so the next resolve searches again.
 */
using System;
using System.Numerics;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI.Behaviors;

internal static class RangedPositioning
{
    /// <summary>
    /// Matches the six offsets CandidateStep returns, which together cover the circle in 60-degree
    /// steps.
    /// </summary>
    public const int CandidateCount = 6;
    /// <summary>
    /// A resolved spot, or a failed search, is reused until this many ticks pass; a search at tick
    /// 100 is next redone at tick 125.
    /// </summary>
    public const int RecheckIntervalTicks = 25;
    public const float ArriveDistanceSq = 1f;
    /// <summary>
    /// An agent counts as too far only beyond 110% of its standoff; with a standoff of 8 that is
    /// past 8.8.
    /// </summary>
    public const float BandHysteresis = 1.1f;

    private const float StandoffRadiusJitter = 0.18f;
    private const uint RadiusSalt = 0x9E3779B9u;
    private const uint CandidateSalt = 0xC0FFEE11u;

    public static float Hash01(int entityId, uint salt)
    {
        uint h = unchecked((uint)entityId * 0x9E3779B1u) ^ salt;
        h ^= h >> 15;
        return (h & 0xFFFFu) / 65535f;
    }

    public static float StandoffRadiusFactor(int entityId)
    {
        // Maps the hash to the range 0.82 to 1.18, so each entity's standoff moves by up to 18%
        // either way.
        return 1f + ((Hash01(entityId, RadiusSalt) * 2f) - 1f) * StandoffRadiusJitter;
    }

    public static float StandoffDistance(float rangedRange, int entityId)
    {
        // Example: range 10 gives 8 times the factor, so a standoff between 6.56 and 9.44.
        return rangedRange * 0.8f * StandoffRadiusFactor(entityId);
    }

    public static bool IsCrowded(float distance, float rangedRange)
    {
        return distance < rangedRange * 0.4f;
    }

    public static bool IsBeyondBand(float distance, float standoff)
    {
        return distance > standoff * BandHysteresis;
    }

    public static Vector3 BackpedalGoal(AIAgentState agent, Vector3 targetPosition, float standoff)
    {
        Vector3 away = agent.Position - targetPosition;
        away.Y = 0f;
        // A near-zero offset means the agent stands on the target, so a fixed direction is used
        // instead of normalizing a zero vector.
        away = away.LengthSquared() < 1e-4f ? Vector3.UnitZ : Vector3.Normalize(away);

        if (agent.Agent.LeashRange > 0f)
        {
            Vector3 toGuard = agent.State.GuardPosition - agent.Position;
            toGuard.Y = 0f;
            if (toGuard.LengthSquared() > 1f)
            {
                // When the agent is leashed and more than 1 unit from its guard point, the retreat
                // bends toward that point at half weight; the sum cannot cancel to zero because
                // the added part is only half as long.
                away = Vector3.Normalize(away + Vector3.Normalize(toGuard) * 0.5f);
            }
        }

        return targetPosition + away * standoff;
    }

    public static bool HasArrived(AIAgentState agent)
    {
        float dx = agent.FiringSpotX - agent.Position.X;
        float dz = agent.FiringSpotZ - agent.Position.Z;
        return (dx * dx) + (dz * dz) <= ArriveDistanceSq;
    }

    public static bool HasPendingFiringSpot(AIAgentState agent, int targetId, out Vector3 spot)
    {
        spot = default;
        if (!agent.FiringSpotValid || agent.FiringSpotTargetId != targetId || HasArrived(agent))
        {
            return false;
        }

        spot = new Vector3(agent.FiringSpotX, agent.Position.Y, agent.FiringSpotZ);
        return true;
    }

    public static void ClearFiringSpot(AIAgentState agent)
    {
        agent.FiringSpotValid = false;
        agent.FiringSpotTargetId = 0;
        agent.FiringSpotRecheckTick = -1;
    }

    public static bool TryResolveFiringSpot(
        AIAgentState agent,
        AIBehaviorContext context,
        int targetId,
        Vector3 targetPosition,
        float standoff,
        int currentTick,
        out Vector3 spot)
    {
        // Reuses the cached result for the same target until the recheck tick, and that includes a
        // failed search; reaching a valid spot forces a new search early.
        bool sameSpot = agent.FiringSpotTargetId == targetId
            && agent.FiringSpotRecheckTick >= 0
            && currentTick < agent.FiringSpotRecheckTick
            && (!agent.FiringSpotValid || !HasArrived(agent));
        if (sameSpot)
        {
            spot = new Vector3(agent.FiringSpotX, agent.Position.Y, agent.FiringSpotZ);
            return agent.FiringSpotValid;
        }

        agent.FiringSpotTargetId = targetId;
        agent.FiringSpotRecheckTick = currentTick + RecheckIntervalTicks;
        agent.FiringSpotValid = false;
        spot = default;

        NavigationGrid? grid = context.ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
        ArenaLayout? layout = context.ResolveArenaLayout(agent.X, agent.Z, agent.ArenaIndex);

        float leash2 = agent.Agent.LeashRange > 0f
            ? agent.Agent.LeashRange * agent.Agent.LeashRange
            : 0f;
        Vector3 guardPosition = agent.State.GuardPosition;

        float baseAngle = MathF.Atan2(
            agent.Position.Z - targetPosition.Z,
            agent.Position.X - targetPosition.X);
        float step = MathF.PI / 3f;
        // Per-entity offset of up to plus or minus 30 degrees, so agents sharing a target start
        // from different angles.
        float phase = (Hash01(agent.EntityId, CandidateSalt) - 0.5f) * step;

        for (int candidateIndex = 0; candidateIndex < CandidateCount; candidateIndex++)
        {
            // Candidates fan out from the agent's current bearing to the target: 0, +60, -60, +120
            // and -120 degrees, then the opposite side.
            float angle = baseAngle + phase + CandidateStep(candidateIndex, step);
            float cx = targetPosition.X + MathF.Cos(angle) * standoff;
            float cz = targetPosition.Z + MathF.Sin(angle) * standoff;

            float dsx = cx - agent.Position.X;
            float dsz = cz - agent.Position.Z;
            // Skips a point the agent already stands on, since HasArrived would report it as
            // reached at once.
            if ((dsx * dsx) + (dsz * dsz) <= ArriveDistanceSq)
            {
                continue;
            }

            // A missing grid or layout skips that check instead of rejecting the candidate.
            if (grid is not null && !grid.IsWalkable(cx, cz))
            {
                continue;
            }

            if (leash2 > 0f)
            {
                float gx = cx - guardPosition.X;
                float gz = cz - guardPosition.Z;
                if ((gx * gx) + (gz * gz) > leash2)
                {
                    continue;
                }
            }

            if (layout is not null
                && !WallCollisionHelper.HasLineOfSight(layout, cx, cz, targetPosition.X, targetPosition.Z))
            {
                continue;
            }

            agent.FiringSpotX = cx;
            agent.FiringSpotZ = cz;
            agent.FiringSpotValid = true;
            spot = new Vector3(cx, agent.Position.Y, cz);
            return true;
        }

        return false;
    }

    private static float CandidateStep(int index, float step)
    {
        return index switch
        {
            0 => 0f,
            1 => step,
            2 => -step,
            3 => 2f * step,
            4 => -2f * step,
            _ => MathF.PI
        };
    }
}
