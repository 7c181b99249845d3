/*
 * Skill ids and tuning constants. Knockback speed has a minimum of 5 and a maximum of 12.5,
 * projectile speed a maximum of 25, and release presentation lasts 0.35 seconds.
 */
namespace BrileTec.Simulation.Skills
{
    public static class SupershockTuning
    {
        public const int SkillId = 2025;
        public const int GrayBangSkillId = 2026;
        public const int RadiatPowerSkillId = 2027;
        public const int WamperSkillId = 2028;
        public const float MinimumKnockbackSpeed = 5f;
        public const float MaximumKnockbackSpeed = 12.5f;
        public const float MaximumProjectileSpeed = 25f;
        public const float ReleasePresentationSeconds = 0.35f;
    }
}
