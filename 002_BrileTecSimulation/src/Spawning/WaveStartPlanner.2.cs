/*
 * Decides how many enemies a wave has and how often they spawn, from the wave number, a clamped
 * arena wave config, arena multipliers and player-count scaling. The count goes from the default
 * formula through the config multiplier to the difficulty policy, then gets a wave-13 boost. The
 * interval is scaled, clamped and converted to simulation ticks, and the plan also carries the
 * wave's modifier.
 */
using System;
using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning;

/// <summary>
/// A pure planner for wave-start enemy count/spawn cadence:
/// default formulas → arena config → difficulty → arena scaling → combined multipliers → modifiers.
/// </summary>
internal static class WaveStartPlanner
{
    public static WaveStartPlan Build(
        int waveNumber,
        ArenaWaveConfig config,
        float arenaCountMultiplier,
        float arenaSpawnIntervalMultiplier,
        int playerCount,
        float multiplayerCountScale,
        float[] countTiers,
        int ticksPerSecond)
    {
        config = ArenaWaveConfig.Clamp(config);

        int baseCount = WaveComponent.CalculateEnemyCount(waveNumber);
        // Rounding up with a floor of one means a small config multiplier never empties a wave;
        // base 10 with multiplier 0.25 gives ceil(2.5) = 3.
        int configuredCount = Math.Max(1, (int)MathF.Ceiling(baseCount * config.EnemyCountMultiplier));
        WaveStartCountResult countResult = WaveDifficultyPolicy.ComputeTotalEnemies(
            configuredCount,
            arenaCountMultiplier,
            playerCount,
            multiplayerCountScale,
            countTiers);
        int totalEnemies = countResult.TotalEnemies;

        // For example, 20 enemies become ceil(27.0) = 27.
        if (waveNumber == 13)
            totalEnemies = (int)MathF.Ceiling(totalEnemies * 1.35f);

        float spawnInterval = WaveComponent.CalculateSpawnInterval(waveNumber) * arenaSpawnIntervalMultiplier;
        // A higher spawn-rate multiplier shortens the interval, and the 0.01 floor avoids dividing
        // by zero. The clamp then keeps the result between 0.12 and 2.5 seconds whatever the
        // inputs.
        spawnInterval /= MathF.Max(0.01f, config.SpawnRateMultiplier);
        spawnInterval = Math.Clamp(spawnInterval, 0.12f, 2.5f);

        return new WaveStartPlan(
            waveNumber,
            config,
            baseCount,
            configuredCount,
            countResult,
            totalEnemies,
            spawnInterval,
            SecondsToTicks(spawnInterval, ticksPerSecond),
            WaveDesign.GetModifier(waveNumber));
    }

    private static int SecondsToTicks(float seconds, int ticksPerSecond)
    {
        if (seconds <= 0f)
            return 0;

        // Rounds to the nearest tick with at least one tick for any positive interval, treating a
        // tick rate below 1 as 1; 0.5 s at 20 ticks per second gives 10 ticks.
        return Math.Max(1, (int)MathF.Round(seconds * Math.Max(1, ticksPerSecond)));
    }
}
