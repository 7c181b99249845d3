/*
 * Constant multipliers and fractions for god mode: movement, attack and cooldown speed, damage
 * reduction, health regeneration, regen suppression time, and attack area and range.
 */
namespace BrileTec.Simulation
{
    public static class GodModeTuning
    {
        public const float MoveSpeedMultiplier = 3f;
        public const float AttackSpeedMultiplier = 2.5f;
        public const float SkillCooldownSpeedMultiplier = 4f;
        public const float DamageReduction = 0.66f;
        public const float HealthRegenPerSecondFraction = 0.06f;
        public const float GodSourcedRegenSuppressionSeconds = 4f;
        public const float AttackAreaAndRangeMultiplier = 1.3f;
    }
}
