/*
 * Each curve turns a rank into a multiplier through At, which clamps the rank and indexes a table.
 * Survival has no tables and gets 1 throughout, Sustain has only power and area, and Duration
 * reads the utility table alone.
 */
using System;

namespace CombatCore.Skills;

/// <summary>
/// The four-tier rank ladder: rank 1 is the authored baseline and rank 4 the cap, where an
/// offensive skill reaches 1.92x power, +30% area and an 88% cooldown. Ranks outside 1..4 are
/// clamped.
/// </summary>
public static class SkillLevelScaling
{
    /// <summary>
    /// At indexes these by rank minus 1, so each needs MaximumRank entries.
    /// </summary>
    private static readonly float[] OffensivePower = [1f, 1.22f, 1.45f, 1.92f];
    private static readonly float[] OffensiveArea = [1f, 1.05f, 1.14f, 1.30f];
    private static readonly float[] OffensiveCooldown = [1f, 0.97f, 0.93f, 0.88f];
    private static readonly float[] UtilityPower = [1f, 1.15f, 1.36f, 1.70f];
    private static readonly float[] UtilityArea = [1f, 1.00f, 1.06f, 1.14f];
    private static readonly float[] UtilityDuration = [1f, 1.10f, 1.24f, 1.45f];
    private static readonly float[] UtilityCooldown = [1f, 0.95f, 0.90f, 0.84f];
    private static readonly float[] SustainPower = [1f, 1.12f, 1.30f, 1.60f];
    private static readonly float[] SustainArea = [1f, 1.00f, 1.00f, 1.10f];

    /// <summary>
    /// Offensive and any value outside the named profiles take the offensive table.
    /// </summary>
    public static float Power(SkillLevelProfile profile, int rank) => profile switch
    {
        SkillLevelProfile.Utility => At(UtilityPower, rank),
        SkillLevelProfile.Sustain => At(SustainPower, rank),
        SkillLevelProfile.Survival => 1f,
        _ => At(OffensivePower, rank)
    };

    /// <summary>
    /// Survival, and any unnamed value, keeps the authored area.
    /// </summary>
    public static float Area(SkillLevelProfile profile, int rank) => profile switch
    {
        SkillLevelProfile.Offensive => At(OffensiveArea, rank),
        SkillLevelProfile.Utility => At(UtilityArea, rank),
        SkillLevelProfile.Sustain => At(SustainArea, rank),
        _ => 1f
    };

    public static float Duration(SkillLevelProfile profile, int rank) =>
        profile == SkillLevelProfile.Utility ? At(UtilityDuration, rank) : 1f;

    /// <summary>
    /// Sustain and Survival keep the authored cooldown; utility rank 3 reads index 2, giving 0.90.
    /// </summary>
    public static float Cooldown(SkillLevelProfile profile, int rank) => profile switch
    {
        SkillLevelProfile.Offensive => At(OffensiveCooldown, rank),
        SkillLevelProfile.Utility => At(UtilityCooldown, rank),
        _ => 1f
    };

    /// <summary>
    /// Rank 0 or below reads index 0 and rank 9 reads index 3; offensive power at rank 2 reads
    /// index 1, which is 1.22.
    /// </summary>
    private static float At(float[] values, int rank) => values[Math.Clamp(rank, 1, SkillProgressionCurve.MaximumRank) - 1];
}
