namespace CombatCore.Skills;

/// <summary>
/// Which progression curves a skill's rank follows.
/// </summary>
public enum SkillLevelProfile : byte
{
    Offensive = 0,
    Utility = 1,
    Sustain = 2,
    Survival = 3,

    OffensiveT1T4 = Offensive,
}
