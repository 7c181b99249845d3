using CombatCore.Skills;

namespace BrileTec.Simulation.Skills;

public struct SkillRuntimeState
{
    /// <summary>
    /// Training progress, 0 to 100. The rank follows from it: each quarter is one rank.
    /// </summary>
    public int MasteryPoints;

    public readonly int Level => Math.Clamp(MasteryPoints, 0, SkillProgressionCurve.MaximumMastery)
        * SkillProgressionCurve.MaximumRank / SkillProgressionCurve.MaximumMastery;
    /// <summary>
    /// A tick number, not a duration.
    /// </summary>
    public int CooldownUntilTick;
    public bool IsToggled;
}
