namespace BrileTec.Simulation.Skills;

public struct SkillRuntimeState
{
    public int Level;
    /// <summary>
    /// A tick number, not a duration.
    /// </summary>
    public int CooldownUntilTick;
    public bool IsToggled;
}
