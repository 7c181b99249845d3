namespace BrileTec.Simulation.Skills;

/// Live per-agent skill selection, pending cast and cooldown state.
public sealed class EnemySkillState
{
    public int SelectionOrdinal { get; set; }
    public EnemySkillCast? Pending { get; set; }
    /// <summary>
    /// Maps a skill id to the tick at which that skill can be used again.
    /// </summary>
    public Dictionary<int, int> CooldownUntilTicks { get; } = new();
}
