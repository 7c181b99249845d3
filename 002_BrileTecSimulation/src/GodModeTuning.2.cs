/*
 * Constant multipliers and fractions for god mode: speed and cooldown scaling, damage reduction,
 * health regen per second and a regen suppression time in seconds.
 */
namespace BrileTec.Simulation;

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
