/*
 * Public constants shared by four skill ids: knockback speed bounds, a projectile speed cap and a
 * release presentation time in seconds.
 */
namespace BrileTec.Simulation.Skills;

public static class SupershockTuning
{
    public const int SkillId = 2025;
    public const int GrayBangSkillId = 2026;
    public const int RadiatPowerSkillId = 2027;
    public const int WamperSkillId = 2028;
    public const float MinimumKnockbackSpeed = 5.00f;
    public const float MaximumKnockbackSpeed = 12.50f;
    public const float MaximumProjectileSpeed = 25.00f;
    public const float ReleasePresentationSeconds = 0.35f;
}
