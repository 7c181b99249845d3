/*
 * Turns per-wave base numbers into live difficulty values. These are the starting enemy count for
 * the arena and player count, the health scaling for more players or later waves, and how many
 * defeated non-boss enemies return as reinforcements. ComputePlayerCountMultiplier is shared by
 * the count and health scaling. ComputeReinforcementOutcome chains the death penalty, the time
 * bonus and the effective ratio into a final count, and leaves the clamping to WaveMath.
 */
using System;

namespace BrileTec.Simulation.Spawning
{
    /// <summary>
    /// Holds the floored enemy total together with the rounded player-scaled count, which can be
    /// lower than the total.
    /// </summary>
    internal readonly struct WaveStartCountResult
    {
        public int TotalEnemies { get; }
        public int RawMultipliedCount { get; }

        public WaveStartCountResult(int totalEnemies, int rawMultipliedCount)
        {
            TotalEnemies = totalEnemies;
            RawMultipliedCount = rawMultipliedCount;
        }
    }

    internal readonly struct WaveReinforcementOutcome
    {
        public float EffectiveRatio { get; }
        public float DeathMultiplier { get; }
        public int ReinforcementCount { get; }

        public WaveReinforcementOutcome(float effectiveRatio, float deathMultiplier, int reinforcementCount)
        {
            EffectiveRatio = effectiveRatio;
            DeathMultiplier = deathMultiplier;
            ReinforcementCount = reinforcementCount;
        }
    }

    internal static class WaveDifficultyPolicy
    {
        public static float ComputePlayerCountMultiplier(int alivePlayerCount, float[] tiers, float linearFallbackPerExtra)
        {
            // A player count of zero or less is treated as one player.
            int n = Math.Max(1, alivePlayerCount);
            if (tiers != null && tiers.Length > 0)
            {
                // Tiers are indexed by player count minus one. Past the table, the last step is
                // extended: tiers {1, 1.5, 1.9} with 5 players give 1.9 + 0.4 × 2 = 2.7.
                if (n <= tiers.Length)
                    return tiers[n - 1];

                if (tiers.Length > 1)
                {
                    float last = tiers[^1];
                    float prev = tiers[^2];
                    float step = last - prev;
                    return last + step * (n - tiers.Length);
                }
            }

            // Reached with no tiers, or with a single tier when there are more players than tiers.
            // For example, a scale of 0.25 with 3 players gives 1.5.
            return 1f + linearFallbackPerExtra * (n - 1);
        }

        public static WaveStartCountResult ComputeTotalEnemies(
            int baseEnemyCount,
            float arenaCountMultiplier,
            int alivePlayerCount,
            float multiplayerCountScale,
            float[] countTiers = null)
        {
            // The arena-scaled count is at least one, and the total never drops below it, so the
            // player multiplier can only add enemies. Base 12 with arena 1.0, 3 players and scale
            // 0.5 gives 12, then 24. MathF.Round rounds halves to the even neighbour.
            int arenaScaledCount = Math.Max(1, (int)MathF.Round(baseEnemyCount * arenaCountMultiplier));
            float multiMult = ComputePlayerCountMultiplier(alivePlayerCount, countTiers, multiplayerCountScale);
            int rawMulti = (int)MathF.Round(arenaScaledCount * multiMult);
            int total = Math.Max(arenaScaledCount, rawMulti);
            return new WaveStartCountResult(total, rawMulti);
        }

        public static float ApplyMultiplayerHealthScaling(
            float baseHealth,
            int playerCountAtWaveStart,
            float multiplayerHealthScale,
            float[] healthTiers = null)
        {
            // Solo or empty sessions keep the base health without consulting the tiers.
            if (playerCountAtWaveStart <= 1)
                return baseHealth;

            float mult = ComputePlayerCountMultiplier(playerCountAtWaveStart, healthTiers, multiplayerHealthScale);
            return baseHealth * mult;
        }

        /// <summary>Multiply base stats by the current wave number (later waves use higher stats).</summary>
        public static float ApplyWaveProgressionScale(float value, int waveNumber, float perWaveStepMultiplier)
        {
            // Wave 1 and lower are unscaled. Value 100 at wave 4 with step 0.1 gives 130.
            int step = Math.Max(0, waveNumber - 1);
            return value * (1f + step * perWaveStepMultiplier);
        }

        public static float ComputeReinforcementDeathMultiplier(
            int playerDeathsThisWave,
            float deathPenaltyPerDeath,
            float minDeathMultiplier)
        {
            return WaveMath.ComputeReinforcementDeathMultiplier(playerDeathsThisWave, deathPenaltyPerDeath, minDeathMultiplier);
        }

        public static float ComputeReinforcementTimeBonusRatio(
            int waveStartTick,
            int currentTick,
            int ticksPerSecond,
            float waveReloadSeconds,
            float reinforcementTimeBonusPerCycle,
            float maxReinforcementTimeBonus)
        {
            // Elapsed time is clamped at zero, ticks per second at one and the reload period at
            // 0.1 s. For example, 900 ticks at 30 per second over a 10 s reload is 3 cycles, so a
            // 0.05 bonus per cycle gives 0.15 unless the cap is lower.
            int elapsedTicks = Math.Max(0, currentTick - waveStartTick);
            float elapsedSeconds = elapsedTicks / (float)Math.Max(1, ticksPerSecond);
            float cycles = elapsedSeconds / Math.Max(0.1f, waveReloadSeconds);
            return Math.Clamp(cycles * reinforcementTimeBonusPerCycle, 0f, maxReinforcementTimeBonus);
        }

        public static float ComputeEffectiveReinforcementRatio(
            float baseReinforcementRatio,
            float timeBonusRatio,
            float deathMultiplier,
            float minRatio,
            float maxRatio)
        {
            return WaveMath.ComputeEffectiveReinforcementRatio(baseReinforcementRatio, timeBonusRatio, deathMultiplier, minRatio, maxRatio);
        }

        public static WaveReinforcementOutcome ComputeReinforcementOutcome(
            int deadNonBossEnemies,
            int playerDeathsThisWave,
            int waveStartTick,
            int currentTick,
            int ticksPerSecond,
            float waveReloadSeconds,
            float baseReinforcementRatio,
            float deathPenaltyPerDeath,
            float minDeathMultiplier,
            float reinforcementTimeBonusPerCycle,
            float maxReinforcementTimeBonus,
            float minRatio,
            float maxRatio,
            int maxReinforcementsPerCycle)
        {
            // The death multiplier scales the sum of the base ratio and the time bonus. It is also
            // returned so callers can see it next to the final ratio.
            float deathMultiplier = ComputeReinforcementDeathMultiplier(
                playerDeathsThisWave,
                deathPenaltyPerDeath,
                minDeathMultiplier);

            float timeBonusRatio = ComputeReinforcementTimeBonusRatio(
                waveStartTick,
                currentTick,
                ticksPerSecond,
                waveReloadSeconds,
                reinforcementTimeBonusPerCycle,
                maxReinforcementTimeBonus);

            float effectiveRatio = ComputeEffectiveReinforcementRatio(
                baseReinforcementRatio,
                timeBonusRatio,
                deathMultiplier,
                minRatio,
                maxRatio);

            int reinforcementCount = WaveMath.ComputeReinforcementCount(
                deadNonBossEnemies,
                effectiveRatio,
                maxReinforcementsPerCycle);

            return new WaveReinforcementOutcome(effectiveRatio, deathMultiplier, reinforcementCount);
        }
    }
}
