/*
 * Tracks level and experience for each gathering profession, separately from the player level;
 * ProfessionType.None is ignored everywhere. A profession with no entry reads as level 1 with zero
 * experience. SetProgress overwrites an entry with clamped values. AddExperience carries overflow
 * through as many level-ups as the linear curve allows.
 */
namespace BrileTec.Simulation.Progression;

using System;
using System.Collections.Generic;
using BrileTec.Shared.GameData;

/// <summary>Authoritative gathering-profession progress, kept independently of the player level.</summary>
public sealed class ProfessionProgressComponent
{
    private readonly Dictionary<ProfessionType, ProfessionRuntimeState> _states = new();

    public IReadOnlyDictionary<ProfessionType, ProfessionRuntimeState> States => _states;

    public int GetLevel(ProfessionType profession)
    {
        if (profession == ProfessionType.None)
            return 0;
        // A stored level of zero or less still reads as 1.
        return _states.TryGetValue(profession, out var state) && state.Level > 0 ? state.Level : 1;
    }

    public int GetExperience(ProfessionType profession)
        => _states.TryGetValue(profession, out var state) ? state.Experience : 0;

    public void SetProgress(ProfessionType profession, int level, int experience)
    {
        if (profession == ProfessionType.None)
            return;
        _states[profession] = new ProfessionRuntimeState
        {
            Level = level <= 0 ? 1 : level,
            Experience = Math.Max(0, experience),
        };
    }

    public bool AddExperience(ProfessionType profession, int amount)
    {
        if (profession == ProfessionType.None || amount <= 0)
            return false;
        var state = _states.TryGetValue(profession, out var current) ? current : new ProfessionRuntimeState { Level = 1 };
        state.Experience += amount;
        var leveled = false;
        // At level 1 with 0 XP, adding 260 first passes 100 (level 2, 160 left), then 150 (level
        // 3, 10 left), and the call returns true.
        while (state.Experience >= GetExperienceForNextLevel(state.Level))
        {
            state.Experience -= GetExperienceForNextLevel(state.Level);
            state.Level++;
            leveled = true;
        }
        _states[profession] = state;
        return leveled;
    }

    /// <summary>
    /// Linear curve: 100 at level 1, plus 50 for each level after that. Levels below 1 count as 1.
    /// </summary>
    public static int GetExperienceForNextLevel(int level)
        => 100 + (Math.Max(1, level) - 1) * 50;
}
