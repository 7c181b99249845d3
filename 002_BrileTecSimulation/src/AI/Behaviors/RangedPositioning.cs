using System;
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI.Behaviors
{
    // Keeps a ranged creature in an open band around its firing range instead of letting it
    // walk into point-blank range. Ranged ones that get crowded step back to a spot on a ring
    // around the target and fire again from there.
    internal static class RangedPositioning
    {
        // Ring points around the target tried per recheck.
        public const int CandidateCount = 6;

        // A resolved spot is kept for this long, as long as the target stays within 2 m of
        // where it was observed and the agent has not reached the spot yet.
        public const int RecheckIntervalTicks = 25;

        // 1 m, squared.
        public const float ArriveDistanceSq = 1f;

        // Step back only when genuinely too close, and stop once the band has clearly been
        // exited rather than creeping back each time the target drifts.
        public const float BandHysteresis = 1.1f;

        // Small deterministic spread of the standoff distance:
        //   radius = rangedRange * 0.8 * StandoffRadiusFactor(entityId)
        //   factor = 1 + (Hash01(entityId, RadiusSalt) * 2 - 1) * 0.18 in [0.82, 1.18]
        //   hash   = ((entityId * -1640531535) ^ salt), xor-shifted right 15, low 16 bits scaled to [0,1]
        private const float StandoffRadiusJitter = 0.18f;
        /// <summary>
        /// Separate salts give each entity unrelated values for its radius jitter and its ring
        /// rotation.
        /// </summary>
        private const uint RadiusSalt = 2654435769u;
        private const uint CandidateSalt = 3237998097u;

        /// <summary>
        /// Search budget handed to FiringReachability.CanReach for each of the two finalists.
        /// </summary>
        private const int ReachabilitySearchLimit = 256;

        /// <summary>
        /// Stateless and deterministic: the same id and salt always give the same value. The result
        /// is in [0, 1] inclusive, since 0xFFFF / 65535 is 1. The uint multiply wraps.
        /// </summary>
        public static float Hash01(int entityId, uint salt)
        {
            var h = ((uint)entityId * 2654435761u) ^ salt;
            h ^= h >> 15;
            return (h & 0xFFFFu) / 65535f;
        }

        public static float StandoffRadiusFactor(int entityId)
        {
            // Hash 0 gives 0.82, hash 0.5 gives 1, hash 1 gives 1.18.
            return 1f + (Hash01(entityId, RadiusSalt) * 2f - 1f) * StandoffRadiusJitter;
        }

        /// <summary>
        /// Range 10 m with factor 1 gives 8 m; across all entities it spans 6.56 to 9.44 m.
        /// </summary>
        public static float StandoffDistance(float rangedRange, int entityId) =>
            rangedRange * 0.8f * StandoffRadiusFactor(entityId);

        // Too close to the target: inside 40% of its attack range, well under the 80% band
        // centre.
        public static bool IsCrowded(float distance, float rangedRange)
        {
            // Range 10 m: crowded below 4 m.
            return distance < rangedRange * 0.4f;
        }

        // The target has walked out past the band.
        public static bool IsBeyondBand(float distance, float standoff)
        {
            // Standoff 8 m: beyond the band past 8.8 m.
            return distance > standoff * BandHysteresis;
        }

        // Straight away from the target, bent towards the guard post when the agent owns a
        // leash and is more than 1 m from it. The combined direction is renormalised because
        // the sum changes its length.
        public static Vector3 BackpedalGoal(AIAgentState agent, Vector3 targetPosition, float standoff)
        {
            var away = agent.Position - targetPosition;
            away.Y = 0f;
            // An agent on top of the target has no away direction; +Z keeps Normalize from
            // dividing by zero.
            away = away.LengthSquared() < 0.0001f ? Vector3.UnitZ : Vector3.Normalize(away);

            if (agent.Agent.LeashRange > 0f)
            {
                var home = agent.State.GuardPosition - agent.Position;
                home.Y = 0f;
                if (home.LengthSquared() > 1f)
                {
                    // A unit vector plus half a unit vector is at least 0.5 long, so this
                    // Normalize cannot hit zero.
                    away = Vector3.Normalize(away + Vector3.Normalize(home) * 0.5f);
                }
            }

            return targetPosition + away * standoff;
        }

        public static bool HasArrived(AIAgentState agent)
        {
            // Horizontal check only; height differences are ignored.
            var dx = agent.FiringSpotX - agent.Position.X;
            var dz = agent.FiringSpotZ - agent.Position.Z;
            return dx * dx + dz * dz <= ArriveDistanceSq;
        }

        // True while there is a live step-back spot for `targetId` this agent has not reached.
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

        // Drops the spot and its recheck window, so the next resolve starts afresh.
        public static void ClearFiringSpot(AIAgentState agent)
        {
            agent.FiringSpotValid = false;
            agent.FiringSpotTargetId = 0;
            // -1 fails the RecheckTick >= 0 test, so the next TryResolveFiringSpot always
            // searches.
            agent.FiringSpotRecheckTick = -1;
        }

        // Picks a spot on the ring around the target:
        //  - not where the agent already stands;
        //  - walkable, and within the leash of the guard post when the agent owns one;
        //  - with an open line of sight to the target;
        //  - within the anchor radius of the agent's tactical order, if it has one;
        //  - scoring clearly better than the agent's current position.
        // The two best candidates must also have a clear arrow path and be reachable; the
        // first that passes becomes the firing spot, the next the alternate.
        public static bool TryResolveFiringSpot(
            AIAgentState agent,
            AIBehaviorContext context,
            int targetId,
            Vector3 targetPosition,
            float standoff,
            int currentTick,
            out Vector3 spot)
        {
            // A failed search is cached too (valid false), so an agent with no spot does not
            // search every tick. Only a valid spot already reached forces an early search.
            bool cadenceSaysKeep =
                agent.FiringSpotTargetId == targetId &&
                Vector3.DistanceSquared(agent.FiringSpotObservedTarget, targetPosition) <= 4f &&
                agent.FiringSpotRecheckTick >= 0 &&
                currentTick < agent.FiringSpotRecheckTick &&
                (!agent.FiringSpotValid || !HasArrived(agent));
            if (cadenceSaysKeep)
            {
                spot = new Vector3(agent.FiringSpotX, agent.Position.Y, agent.FiringSpotZ);
                // When the cached result is a failure, spot holds the old coordinates but false is
                // returned.
                return agent.FiringSpotValid;
            }

            agent.FiringSpotTargetId = targetId;
            agent.FiringSpotObservedTarget = targetPosition;
            // Stamped before searching, so the window also covers a search that finds nothing.
            agent.FiringSpotRecheckTick = currentTick + RecheckIntervalTicks;
            agent.FiringSpotValid = false;
            // The alternate is only set in the same pass as a primary and is never carried over.
            agent.AlternateFiringSpotValid = false;

            spot = default;
            var navigationGrid = context.ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
            var arenaLayout = context.ResolveArenaLayout(agent.X, agent.Z, agent.ArenaIndex);
            var leashRange = agent.Agent.LeashRange;
            // 0 disables the leash test below.
            var leashSq = leashRange > 0f ? leashRange * leashRange : 0f;
            var guardPosition = agent.State.GuardPosition;

            var awayAngle = MathF.Atan2(agent.Position.Z - targetPosition.Z,
                                         agent.Position.X - targetPosition.X);
            const float maxDeviation = MathF.PI / 3f;
            // Rotates the whole ring by up to ±30° (±π/6), fixed per entity.
            var deviation = (Hash01(agent.EntityId, CandidateSalt) - 0.5f) * maxDeviation;

            var observations = context.TacticalObservations.Observe(agent, context, currentTick);
            const float ObservationRankWeight = 0.1f;
            const float ReachabilityRankWeight = 12f;
            const float DistanceRankWeight = 0.4f;
            var currentCell = TacticalObservation.SafetyAt(observations,
                new Vector2(agent.X, agent.Z));
            var shootHomeBonus = CreatureRangedAttack.HasClearArrowPath(
                agent, context, targetPosition, null)
                ? ReachabilityRankWeight
                : -ReachabilityRankWeight;
            // Candidates get a flat 12 and have their arrow path checked later, while the current
            // spot earns +12 or -12. With equal safety and a current shot, a candidate 5 m away
            // needs safety more than (2 + 0.4·5) / 0.1 = 40 higher.
            var currentSafety = currentCell * ObservationRankWeight + shootHomeBonus;

            // The two best survivors, best first.
            System.Span<Vector3> bestSpots = stackalloc Vector3[2];
            System.Span<float> bestScores = stackalloc float[2];
            // Negative infinity marks an empty slot; the second loop skips it by IsFinite.
            bestScores.Fill(float.NegativeInfinity);
            for (int i = 0; i < CandidateCount; i++)
            {
                // With step π/3 the offsets are 0, ±60°, ±120° and 180°.
                var angle = awayAngle + deviation + CandidateStep(i, maxDeviation);
                var cx = targetPosition.X + MathF.Cos(angle) * standoff;
                var cz = targetPosition.Z + MathF.Sin(angle) * standoff;

                var dx = cx - agent.Position.X;
                var dz = cz - agent.Position.Z;

                // already here - nothing to move to
                if (dx * dx + dz * dz <= ArriveDistanceSq) continue;

                // No grid: walkability is not checked here, and neither is reachability below.
                if (navigationGrid != null && !navigationGrid.IsWalkable(cx, cz))
                    continue;

                if (leashSq > 0f)
                {
                    var hx = cx - guardPosition.X;
                    var hz = cz - guardPosition.Z;
                    if (hx * hx + hz * hz > leashSq) continue;
                }

                // No layout: line of sight is not checked here.
                if (arenaLayout != null &&
                    !WallCollisionHelper.HasLineOfSight(arenaLayout, cx, cz, targetPosition.X, targetPosition.Z))
                    continue;

                // A tactical order is a hard requirement: the spot must stay near its anchor.
                var tacticalOrder = agent.TacticalOrder;
                if (tacticalOrder != null)
                {
                    // Hold keeps within 1 m of the anchor, Protect within 6 m; other kinds
                    // add no limit.
                    var tacticalRadius = tacticalOrder.Order.Kind switch
                    {
                        TacticalOrderKind.Hold => 1f,
                        TacticalOrderKind.Protect => 6f,
                        _ => float.PositiveInfinity,
                    };
                    if (Vector2.DistanceSquared(new Vector2(cx, cz), tacticalOrder.Anchor)
                        > tacticalRadius * tacticalRadius)
                        continue;
                }

                var score = 12f + TacticalObservation.SafetyAt(observations, new Vector2(cx, cz)) * ObservationRankWeight
                    - MathF.Sqrt(dx * dx + dz * dz) * DistanceRankWeight;

                // Only a spot clearly better than the current position is worth moving to.
                if (score <= currentSafety + 2f) continue;

                var candidate = new Vector3(cx, agent.Position.Y, cz);
                // Strict comparison: on an equal score the earlier candidate stays ahead.
                if (score > bestScores[0])
                {
                    bestScores[1] = bestScores[0];
                    bestSpots[1] = bestSpots[0];
                    bestScores[0] = score;
                    bestSpots[0] = candidate;
                }
                else if (score > bestScores[1])
                {
                    bestScores[1] = score;
                    bestSpots[1] = candidate;
                }
            }

            // Best first, so the primary is the best finalist that passes both checks. If the best
            // fails, the second becomes primary and no alternate is set.
            for (int i = 0; i < bestSpots.Length; i++)
            {
                if (!float.IsFinite(bestScores[i])) continue;

                var candidate = bestSpots[i];
                if (!CreatureRangedAttack.HasClearArrowPath(agent, context, targetPosition, candidate))
                    continue;
                if (navigationGrid != null &&
                    !context.FiringReachability.CanReach(navigationGrid, agent.Position, candidate, ReachabilitySearchLimit))
                    continue;

                if (!agent.FiringSpotValid)
                {
                    agent.FiringSpotX = candidate.X;
                    agent.FiringSpotZ = candidate.Z;
                    agent.FiringSpotValid = true;
                    spot = candidate;
                }
                else
                {
                    agent.AlternateFiringSpotX = candidate.X;
                    agent.AlternateFiringSpotZ = candidate.Z;
                    agent.AlternateFiringSpotValid = true;
                }
            }

            return agent.FiringSpotValid;
        }

        // Ring offsets around the away direction: straight back, ±step, ±2·step, then the
        // far side of the target.
        private static float CandidateStep(int index, float step)
        {
            // Any index from 5 up maps to π, so raising CandidateCount past 6 repeats the far-side
            // point.
            return index switch
            {
                0 => 0f,
                1 => step,
                2 => -step,
                3 => 2f * step,
                4 => -2f * step,
                _ => MathF.PI,
            };
        }
    }
}
