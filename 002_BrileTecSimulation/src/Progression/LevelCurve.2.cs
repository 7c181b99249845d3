/*
 * A player experience curve with a level ceiling. Each level costs 100 scaled by 1.18 for every
 * level above 1 and then rounded. The total needed to reach a level sums those costs, and at the
 * ceiling the cost is 0.
 */
namespace BrileTec.Simulation.Progression
{
    public static class LevelCurve
    {
        public const int MaxPrototypeLevel = 25;
        private const int BaseExperience = 100;
        private const float GrowthFactor = 1.18f;

        public static int GetExperienceForNextLevel(int level)
        {
            level = System.Math.Max(1, level);
            if (level >= MaxPrototypeLevel)
                return 0;

            // Level 1 costs 100, level 2 costs 118, and level 3 costs round(139.24) = 139.
            // Reaching level 3 therefore takes 218 in total.
            return (int)System.MathF.Round(BaseExperience * System.MathF.Pow(GrowthFactor, level - 1));
        }

        public static int GetTotalExperienceForLevel(int level)
        {
            level = System.Math.Max(1, level);
            int total = 0;
            for (int current = 1; current < level; current++)
                total += GetExperienceForNextLevel(current);

            return total;
        }
    }
}
