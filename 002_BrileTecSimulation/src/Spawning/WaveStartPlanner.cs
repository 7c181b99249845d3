/*
 * Fixes a wave's enemy count, spawn pacing and modifier when it starts. The count comes from the
 * wave number, scaled by the clamped arena config and then by arena and player-count rules, and
 * the interval is converted from seconds to simulation ticks.
 */
using System;
using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning;

internal readonly record struct WaveStartPlan(
    int WaveNumber,
    ArenaWaveConfig Config,
    int BaseEnemyCount,
    int ConfiguredEnemyCount,
    WaveStartCountResult CountResult,
    int TotalEnemies,
    float SpawnIntervalSeconds,
    int SpawnIntervalTicks,
    WaveModifier Modifier);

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

        int baseEnemyCount = WaveComponent.CalculateEnemyCount(waveNumber);
        // Rounded up with a floor of one: base 10 × 1.25 gives 12.5, which becomes 13.
        int configuredEnemyCount = Math.Max(1, (int)MathF.Ceiling(baseEnemyCount * config.EnemyCountMultiplier));
        WaveStartCountResult countResult = WaveDifficultyPolicy.ComputeTotalEnemies(
            configuredEnemyCount,
            arenaCountMultiplier,
            playerCount,
            multiplayerCountScale,
            countTiers);
        int totalEnemies = countResult.TotalEnemies;
        // Wave 13 gets 35% more enemies on top of the computed total, so 20 becomes 27, while
        // CountResult still holds the unboosted figure.
        if (waveNumber == 13)
        {
            totalEnemies = (int)MathF.Ceiling(totalEnemies * 1.35f);
        }

        float spawnInterval = WaveComponent.CalculateSpawnInterval(waveNumber) * arenaSpawnIntervalMultiplier;
        spawnInterval /= MathF.Max(0.01f, config.SpawnRateMultiplier);
        // A higher SpawnRateMultiplier shortens the interval: 1.0 s at rate 2 gives 0.5 s, then
        // bounded to 0.12–2.5 s.
        spawnInterval = Math.Clamp(spawnInterval, 0.12f, 2.5f);
        int spawnIntervalTicks = SecondsToTicks(spawnInterval, ticksPerSecond);
        return new WaveStartPlan(
            waveNumber,
            config,
            baseEnemyCount,
            configuredEnemyCount,
            countResult,
            totalEnemies,
            spawnInterval,
            spawnIntervalTicks,
            WaveDesign.GetModifier(waveNumber));
    }

    private static int SecondsToTicks(float seconds, int ticksPerSecond)
    {
        if (seconds <= 0.0f)
        {
            return 0;
        }

        // A tick rate below 1 counts as 1, and any positive interval yields at least one tick;
        // 0.12 s at 20 ticks per second gives 2.4, rounded to 2.
        return Math.Max(1, (int)MathF.Round(seconds * Math.Max(1, ticksPerSecond)));
    }
}
