/*
 * Finds a free arrival point in arena 0 by testing square rings of candidates outward from a fixed
 * anchor. TryResolveArrival clamps each candidate to the arena's playable area and checks it on
 * the navigation grid. It then asks IsOccupied whether a spawned player or live agent is too
 * close, and the first candidate that passes wins.
 */
using System;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Spawning
{
    public static class StarterArrivalCatalog
    {
        public const int ArenaIndex = 0;
        public const float AnchorX = -152f;
        public const float AnchorZ = 177f;
        public static Vector3 Anchor => new Vector3(AnchorX, 0f, AnchorZ);

        private const float RingSpacing = 1.8f;
        private const int MaxRings = 6;
        private const float ArrivalClearance = 1.2f;

        /// <summary>
        /// x and z are always set: to the anchor on failure, otherwise to the first accepted
        /// candidate.
        /// </summary>
        public static bool TryResolveArrival(SimulationContext context, out float x, out float z)
        {
            ArgumentNullException.ThrowIfNull(context);
            x = AnchorX;
            z = AnchorZ;
            MultiArenaLayout layout = context.MultiArena;
            if (layout == null) return false;
            // Falls back to the context's default grid when arena 0 has none of its own.
            NavigationGrid grid = context.GetGridForArena(ArenaIndex) ?? context.NavigationGrid;
            if (grid == null) return false;

            for (int ring = 0; ring <= MaxRings; ring++)
            {
                // Ring 0 tests only the anchor; rings 1 to 6 test 8 compass points each, 49
                // candidates in all.
                int steps = ring == 0 ? 1 : 8;
                for (int step = 0; step < steps; step++)
                {
                    // Steps run counter-clockwise from +X: step 1 is (+X,+Z), step 4 is -X, step 6
                    // is -Z. Diagonals move ring*1.8 on both axes, so ring 2 step 3 gives (-155.6,
                    // 180.6).
                    float xSign = step switch { 0 or 1 or 7 => 1f, 3 or 4 or 5 => -1f, _ => 0f };
                    float zSign = step switch { 1 or 2 or 3 => 1f, 5 or 6 or 7 => -1f, _ => 0f };
                    float candidateX = AnchorX + xSign * ring * RingSpacing;
                    float candidateZ = AnchorZ + zSign * ring * RingSpacing;
                    var (clampedX, clampedZ) = layout.ClampToPlayableArea(candidateX, candidateZ,
                        ArenaIndex);
                    if (!grid.IsValidSpawnPosition(clampedX, clampedZ)) continue;
                    if (IsOccupied(context, clampedX, clampedZ)) continue;
                    x = clampedX;
                    z = clampedZ;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Squared distances avoid a square root; a point exactly at clearance plus radius counts
        /// as free.
        /// </summary>
        private static bool IsOccupied(SimulationContext context, float x, float z)
        {
            float DistanceSquared(float otherX, float otherZ)
            {
                float dx = otherX - x;
                float dz = otherZ - z;
                return dx * dx + dz * dz;
            }
            static float Square(float value) => value * value;
            foreach (PlayerState player in context.GetAllPlayers())
            {
                if (!player.IsSpawned || player.ArenaIndex != ArenaIndex) continue;
                if (DistanceSquared(player.X, player.Y) < Square(ArrivalClearance + player.Radius)) return true;
            }
            foreach (AIAgentState agent in context.GetAllAgents())
            {
                if (!agent.IsAlive || agent.ArenaIndex != ArenaIndex) continue;
                if (DistanceSquared(agent.X, agent.Z) < Square(ArrivalClearance + agent.Radius)) return true;
            }
            return false;
        }
    }
}
