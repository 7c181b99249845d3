/*
 * Plans wave spawn placement on the ground plane. It picks a spawn point by cycling through the
 * available positions according to how many enemies have already spawned, adds a jitter offset,
 * and pushes the result away from positions already taken. A record struct bundles the inputs used
 * to derive a spawned creature's stats.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning;

internal static class WaveSpawnPlanner
{
    public static int ResolveSpawnIndex(int totalEnemies, int enemiesToSpawn, int spawnPositionCount)
    {
        if (spawnPositionCount <= 0)
        {
            return 0;
        }

        // Remaining enemies are subtracted from the total, clamped at zero; e.g. total 10,
        // remaining 3, 4 positions gives 7 spawned and index 3.
        var spawnedSoFar = Math.Max(0, totalEnemies - enemiesToSpawn);
        return spawnedSoFar % spawnPositionCount;
    }

    /// <summary>
    /// Only X and Z change, so the base height is kept.
    /// </summary>
    public static Vector3 ApplyJitter(Vector3 basePosition, float offsetX, float offsetZ) => basePosition + new Vector3(offsetX, 0f, offsetZ);

    public static Vector3 ResolveNonOverlappingPosition(Vector3 desiredPosition, IReadOnlyList<Vector3> existingPositions, float minimumDistance)
    {
        if (existingPositions.Count == 0 || minimumDistance <= 0f)
        {
            return desiredPosition;
        }

        var minimumDistanceSquared = minimumDistance * minimumDistance;
        var resolved = desiredPosition;

        // A single pass in list order, so a push away from a later position is not rechecked
        // against earlier ones.
        for (var index = 0; index < existingPositions.Count; index++)
        {
            var other = existingPositions[index];
            var deltaX = resolved.X - other.X;
            var deltaZ = resolved.Z - other.Z;
            var distanceSquared = (deltaX * deltaX) + (deltaZ * deltaZ);
            if (distanceSquared >= minimumDistanceSquared)
            {
                continue;
            }

            var distance = MathF.Sqrt(distanceSquared);
            // When two points nearly coincide the direction is undefined, so the point shifts
            // along +X by the full minimum distance.
            if (distance < 0.01f)
            {
                resolved.X += minimumDistance;
                continue;
            }

            // Scales the offset so the new gap equals minimumDistance: distance 1 and minimum 3
            // give push 2, so delta (1,0) becomes (3,0).
            var push = (minimumDistance - distance) / distance;
            resolved.X += deltaX * push;
            resolved.Z += deltaZ * push;
        }

        return resolved;
    }
}

internal readonly record struct WaveSpawnStatInputs(
	int WaveNumber,
	int PlayerCountAtWaveStart,
	int CreatureTemplateId,
	string CreatureName,
	string ArchetypePrefix,
	bool ArchetypeIsBoss,
	bool ForceMiniBoss,
	WaveModifier Modifier,
	float BaseHealth,
	float BaseDamage,
	float BaseSpeed,
	float ArenaHealthMultiplier,
	float ArenaDamageMultiplier,
	float ArenaSpeedMultiplier,
	float ArchetypeHealthMultiplier,
	float ArchetypeDamageMultiplier,
	float ArchetypeSpeedMultiplier,
	ArenaWaveConfig ApprovedConfig,
	float ApprovedDifficultyMultiplier,
	float MultiplayerHealthScale,
	float[] HealthTiers);
