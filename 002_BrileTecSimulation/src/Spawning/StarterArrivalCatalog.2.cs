/*
 * Picks a spawn point for a newly arriving player in arena 0 by searching outward from the anchor
 * in square rings. It stops at the first candidate that the arena's navigation grid accepts and
 * that no spawned player or living agent in that arena is standing on. TryResolveArrival walks the
 * candidates, using GetRingSlotOffset for each direction and IsOccupied for the crowd check. All
 * three share the arena index, anchor and spacing constants.
 */
using System;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Spawning
{
    /// <summary>Resolves a free arrival point in arena 0 around a fixed anchor.</summary>
    public static class StarterArrivalCatalog
    {
        public const int ArenaIndex = 0;
        public const float AnchorX = -152f;
        public const float AnchorZ = 177f;
        private const float RingSpacing = 1.8f;
        private const int MaxRings = 6;
        private const float ArrivalClearance = 1.2f;

        public static bool TryResolveArrival(SimulationContext context, out float x, out float z)
        {
            ArgumentNullException.ThrowIfNull(context);

            // The outputs are set to the anchor before any early return, so a caller that ignores
            // a false result still gets the anchor point.
            x = AnchorX;
            z = AnchorZ;

            MultiArenaLayout layout = context.MultiArena;
            if (layout == null)
                return false;

            // The arena's own grid is preferred; the context's general navigation grid is used
            // only when none is found for arena 0.
            NavigationGrid grid = context.GetGridForArena(ArenaIndex) ?? context.NavigationGrid;
            if (grid == null)
                return false;

            // Rings 0 through 6 inclusive give at most 1 + 6 × 8 = 49 candidates. Ring 0 is the
            // anchor itself because its offset is multiplied by zero.
            for (int ring = 0; ring <= MaxRings; ring++)
            {
                int slotCount = ring == 0 ? 1 : 8;
                for (int slot = 0; slot < slotCount; slot++)
                {
                    GetRingSlotOffset(slot, out float slotX, out float slotZ);
                    // Diagonal slots land farther out than straight ones, so each ring is a
                    // square. For example, ring 2, slot 1 gives (-152 + 3.6, 177 + 3.6) = (-148.4,
                    // 180.6), before clamping into the playable area.
                    float candidateX = AnchorX + slotX * ring * RingSpacing;
                    float candidateZ = AnchorZ + slotZ * ring * RingSpacing;
                    (candidateX, candidateZ) = layout.ClampToPlayableArea(candidateX, candidateZ, ArenaIndex);

                    if (!grid.IsValidSpawnPosition(candidateX, candidateZ))
                        continue;
                    if (IsOccupied(context, candidateX, candidateZ))
                        continue;

                    x = candidateX;
                    z = candidateZ;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A position counts as taken when it lies strictly closer than 1.2 plus the other body's
        /// radius. Squared distances are compared, so no square root is needed. Only spawned
        /// players and living agents in arena 0 are checked.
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
                if (!player.IsSpawned || player.ArenaIndex != ArenaIndex)
                    continue;

                if (DistanceSquared(player.X, player.Y) < Square(ArrivalClearance + player.Radius))
                    return true;
            }

            foreach (AIAgentState agent in context.GetAllAgents())
            {
                if (!agent.IsAlive || agent.ArenaIndex != ArenaIndex)
                    continue;

                if (DistanceSquared(agent.X, agent.Z) < Square(ArrivalClearance + agent.Radius))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Slots 0 to 6 step around the compass directions in order, starting at +X and turning
        /// toward +Z. Slot 7, and any higher value, takes the default (+1, -1) direction.
        /// </summary>
        private static void GetRingSlotOffset(int slot, out float offsetX, out float offsetZ)
        {
            switch (slot)
            {
                case 0:
                    offsetX = 1f;
                    offsetZ = 0f;
                    break;
                case 1:
                    offsetX = 1f;
                    offsetZ = 1f;
                    break;
                case 2:
                    offsetX = 0f;
                    offsetZ = 1f;
                    break;
                case 3:
                    offsetX = -1f;
                    offsetZ = 1f;
                    break;
                case 4:
                    offsetX = -1f;
                    offsetZ = 0f;
                    break;
                case 5:
                    offsetX = -1f;
                    offsetZ = -1f;
                    break;
                case 6:
                    offsetX = 0f;
                    offsetZ = -1f;
                    break;
                default:
                    offsetX = 1f;
                    offsetZ = -1f;
                    break;
            }
        }

        /// <summary>
        /// The anchor as a world vector, with its height fixed at zero.
        /// </summary>
        public static Vector3 Anchor => new Vector3(AnchorX, 0f, AnchorZ);
    }
}
