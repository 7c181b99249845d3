using System;

namespace CombatCore.Skills;

/// <summary>
/// Mastery runs from 0 to 100 and each of the four ranks takes a quarter of it.
/// </summary>
public static class SkillProgressionCurve
{
    public const int MaximumMastery = 100;
    public const int MaximumRank = 4;

    /// <summary>
    /// The mastery at which a rank is reached: rank 1 at 25, rank 4 at 100. Ranks are clamped to
    /// 0..4, so rank 0 gives 0.
    /// </summary>
    public static int GetMasteryThreshold(int rank) =>
        Math.Clamp(rank, 0, MaximumRank) * MaximumMastery / MaximumRank;
}
