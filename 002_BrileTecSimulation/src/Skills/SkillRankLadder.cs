using CombatCore.Skills;

namespace BrileTec.Simulation.Skills;

/// <summary>
/// The four-tier rank ladder. Rank 1 is the authored baseline and rank 4 is the cap. Each profile
/// defines how a rank tier scales its progression axes; at the cap an offensive skill reaches
/// 1.92x power, +30% area, and an 88% cooldown multiplier.
/// </summary>
public static class SkillRankLadder
{
    /// <summary>
    /// Ranks outside 1..4 are clamped before indexing the curves.
    /// </summary>
    public const int MinimumRank = 1;
    public const int MaximumRank = 4;

    // Source-tunable per-profile curves, indexed by tier - 1. Rank 4 pins the cap.
    public static float[] OffensivePower { get; set; } = [1f, 1.22f, 1.45f, 1.92f];
    public static float[] OffensiveArea { get; set; } = [1f, 1.05f, 1.14f, 1.30f];
    public static float[] OffensiveCooldown { get; set; } = [1f, 0.97f, 0.93f, 0.88f];
    public static float[] UtilityPower { get; set; } = [1f, 1.15f, 1.36f, 1.70f];
    public static float[] UtilityArea { get; set; } = [1f, 1.00f, 1.06f, 1.14f];
    public static float[] UtilityDuration { get; set; } = [1f, 1.10f, 1.24f, 1.45f];
    public static float[] UtilityCooldown { get; set; } = [1f, 0.95f, 0.90f, 0.84f];
    public static float[] SustainPower { get; set; } = [1f, 1.12f, 1.30f, 1.60f];
    public static float[] SustainArea { get; set; } = [1f, 1.00f, 1.00f, 1.10f];

    public static int Clamp(int rank) => Math.Clamp(rank, MinimumRank, MaximumRank);

    /// <summary>
    /// Survival skills never gain power, and unknown profiles use the offensive curve.
    /// </summary>
    public static float Power(SkillLevelProfile profile, int rank) => profile switch
    {
        SkillLevelProfile.Utility => At(UtilityPower, rank),
        SkillLevelProfile.Sustain => At(SustainPower, rank),
        SkillLevelProfile.Survival => 1f,
        _ => At(OffensivePower, rank)
    };

    public static float Area(SkillLevelProfile profile, int rank) => profile switch
    {
        SkillLevelProfile.Offensive => At(OffensiveArea, rank),
        SkillLevelProfile.Utility => At(UtilityArea, rank),
        SkillLevelProfile.Sustain => At(SustainArea, rank),
        _ => 1f
    };

    public static float Duration(SkillLevelProfile profile, int rank) =>
        profile == SkillLevelProfile.Utility ? At(UtilityDuration, rank) : 1f;

    public static float Cooldown(SkillLevelProfile profile, int rank) => profile switch
    {
        SkillLevelProfile.Offensive => At(OffensiveCooldown, rank),
        SkillLevelProfile.Utility => At(UtilityCooldown, rank),
        _ => 1f
    };

    /// <summary>
    /// E.g. an offensive skill at rank 3 reads index 2, giving 1.45 power.
    /// </summary>
    private static float At(float[] values, int rank) => values[Clamp(rank) - 1];
}
