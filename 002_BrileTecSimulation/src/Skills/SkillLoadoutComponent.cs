using BrileTec.Shared.UI;

namespace BrileTec.Simulation.Skills;

/// <summary>
/// A player's learned skills and what sits in the active hotbar and the passive slots. Slot
/// entries are skill ids, 0 for an empty slot.
/// </summary>
public sealed class SkillLoadoutComponent
{
    private readonly Dictionary<int, SkillRuntimeState> _skillStates = new();

    public int[] Slots { get; } = new int[PlayerUIData.SkillSlotCount];
    public int[] PassiveSlots { get; } = new int[PlayerUIData.PassiveSkillSlotCount];

    /// <summary>Learned skills by id.</summary>
    public Dictionary<int, SkillRuntimeState> SkillStates => _skillStates;

    /// <summary>The stored state, or a fresh one (mastery 0) that is stored first.</summary>
    public SkillRuntimeState GetOrCreateState(int skillId)
    {
        if (!_skillStates.TryGetValue(skillId, out var state))
        {
            state = default;
            _skillStates[skillId] = state;
        }
        return state;
    }

    /// <summary>States are values, so a changed copy is written back here.</summary>
    public void SetState(int skillId, SkillRuntimeState state) => _skillStates[skillId] = state;

    /// <summary>The learned rank, 0 for a skill not learned.</summary>
    public int GetSkillLevel(int skillId) => _skillStates.TryGetValue(skillId, out var state) ? state.Level : 0;
}
