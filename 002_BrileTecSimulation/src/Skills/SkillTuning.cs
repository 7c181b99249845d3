/*
 * Mutable static tuning values for skills: staff cooldown speed multiplier and dash impulse speed.
 */
namespace BrileTec.Simulation.Skills;

internal static class SkillTuning
{
    // 法杖冷却速度倍率。
    public static float StaffCooldownSpeedMultiplier = 3f;
    public static float DashImpulseSpeed = 18f;
}
