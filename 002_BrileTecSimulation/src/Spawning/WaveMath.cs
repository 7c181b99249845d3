/*
 * Pure formulas for vote thresholds and reinforcement sizing, each clamping negative or
 * out-of-range inputs before combining them.
 */
using System;

namespace BrileTec.Simulation.Spawning
{
    public static class WaveMath
    {
        public static int ComputeRequiredVotes(int eligiblePlayerCount, float requiredRatio)
        {
            if (eligiblePlayerCount <= 0)
                return 0;

            // Whenever anyone is eligible, at least one vote is required. For example, 3 players
            // at 0.5 need ceil(1.5) = 2 votes.
            float ratio = Math.Clamp(requiredRatio, 0f, 1f);
            return Math.Max(1, (int)MathF.Ceiling(eligiblePlayerCount * ratio));
        }

        public static float ComputeReinforcementDeathMultiplier(int playerDeathsThisWave, float deathPenaltyPerDeath, float minMultiplier)
        {
            // Each death subtracts the penalty, with the result floored at the clamped minimum: 2
            // deaths at 0.2 give 0.6.
            float raw = 1f - (Math.Max(0, playerDeathsThisWave) * Math.Max(0f, deathPenaltyPerDeath));
            return Math.Clamp(raw, Math.Clamp(minMultiplier, 0f, 1f), 1f);
        }

        public static float ComputeEffectiveReinforcementRatio(
            float baseReinforcementRatio,
            float timeBonusRatio,
            float deathMultiplier,
            float minRatio,
            float maxRatio)
        {
            float mult = Math.Clamp(deathMultiplier, 0f, 1f);
            float baseRatio = Math.Max(0f, baseReinforcementRatio);
            float bonusRatio = Math.Max(0f, timeBonusRatio);
            float raw = (baseRatio + bonusRatio) * mult;
            return Math.Clamp(raw, Math.Max(0f, minRatio), Math.Max(minRatio, maxRatio));
        }

        public static int ComputeReinforcementCount(int defeatedNonBossEnemies, float reinforcementRatio, int maxReinforcements)
        {
            if (defeatedNonBossEnemies <= 0 || maxReinforcements <= 0)
                return 0;

            // Fractions are floored before the cap is applied: 7 defeated at ratio 0.5 give 3.
            int rawCount = (int)MathF.Floor(defeatedNonBossEnemies * Math.Max(0f, reinforcementRatio));
            return Math.Clamp(rawCount, 0, maxReinforcements);
        }
    }
}
