/*
 * Helpers for placing wave spawns. They pick an anchor round-robin, offset it on the ground plane
 * and nudge it away from enemies already present, using System.Numerics vectors and changing only
 * X and Z.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace BrileTec.Simulation.Spawning
{
    internal static class WaveSpawnPlanner
    {
        /// <summary>
        /// Deterministic anchor index for this enemy within the wave (0..spawnPositionCount-1).
        /// </summary>
        public static int ResolveSpawnIndex(int totalEnemies, int enemiesToSpawn, int spawnPositionCount)
        {
            if (spawnPositionCount <= 0)
                return 0;

            // The number of enemies already spawned serves as this enemy's index, so anchors
            // cycle. For example, 9 total with 4 still to spawn gives index 5, and 5 mod 3 = 2.
            int enemyIndex = Math.Max(0, totalEnemies - enemiesToSpawn);
            return enemyIndex % spawnPositionCount;
        }

        /// <summary>World-space XZ jitter (meters). Y is left unchanged.</summary>
        public static Vector3 ApplyJitter(Vector3 basePosition, float offsetX, float offsetZ)
        {
            return basePosition + new Vector3(offsetX, 0f, offsetZ);
        }

        /// <summary>
        /// Push a desired XZ position away from nearby enemies so spawns/traversal do not stack.
        /// </summary>
        public static Vector3 ResolveNonOverlappingPosition(
            Vector3 desiredPosition,
            IReadOnlyList<Vector3> existingPositions,
            float minimumDistance)
        {
            if (existingPositions.Count == 0 || minimumDistance <= 0f)
                return desiredPosition;

            float minimumDistanceSquared = minimumDistance * minimumDistance;
            Vector3 resolved = desiredPosition;

            // This is a single pass in list order. Each push starts from the already moved
            // position, so a later push can move it back inside an earlier neighbour.
            for (int i = 0; i < existingPositions.Count; i++)
            {
                Vector3 existingPosition = existingPositions[i];
                float dx = resolved.X - existingPosition.X;
                float dz = resolved.Z - existingPosition.Z;
                float distanceSquared = dx * dx + dz * dz;

                if (distanceSquared >= minimumDistanceSquared)
                    continue;

                float distance = MathF.Sqrt(distanceSquared);
                // Nearly coincident points give no usable direction, so the position moves a full
                // minimum distance along +X.
                if (distance < 0.01f)
                {
                    resolved.X += minimumDistance;
                    continue;
                }

                // Stretches the offset so the distance becomes exactly the minimum. For example,
                // distance 0.5 with a 1.5 minimum gives push 2, which turns offset (0.3, 0.4) into
                // (0.9, 1.2).
                float push = (minimumDistance - distance) / distance;
                resolved.X += dx * push;
                resolved.Z += dz * push;
            }

            return resolved;
        }
    }
}
