namespace BrileTec.Simulation.Skills;

/// <summary>Тюнинговые константы навыка рывка и посоха.</summary>
internal static class SkillTuning
{
    /// <summary>Скорость импульса рывка.</summary>
    public static float DashImpulseSpeed = 18f;

    /// <summary>Множитель скорости охлаждения посоха.</summary>
    public static float StaffCooldownSpeedMultiplier = 3f;
}
