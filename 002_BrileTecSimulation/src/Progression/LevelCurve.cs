/*
 * Gives the experience each level needs to reach the next one, starting at 100 and growing 18% per
 * level, so level 2 needs round(100 × 1.18) = 118. It also sums those steps into the total needed
 * to reach a level. Level 25 is the cap and needs none.
 */
namespace BrileTec.Simulation.Progression;
using System;

/// <summary>Authoritative player experience curve from level 1 through the capped level.</summary>
public static class LevelCurve
{
    public const int MaxPrototypeLevel = 25;
    private const int BaseExperience = 100;
    private const float GrowthFactor = 1.18f;

    public static int GetExperienceForNextLevel(int level)
    {
        level = Math.Max(1, level);
        if (level >= MaxPrototypeLevel)
            return 0;
        return (int)MathF.Round(BaseExperience * MathF.Pow(GrowthFactor, level - 1));
    }

    public static int GetTotalExperienceForLevel(int level)
    {
        level = Math.Max(1, level);
        var total = 0;
        for (var current = 1; current < level; current++)
            total += GetExperienceForNextLevel(current);
        return total;
    }
}
