using BrileTec.Shared.Physics;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Named roles of the ranked creature archetypes (the ids 4-7 of <see cref="AgentArchetypes"/>)
/// that lead their own encounters and never join a hostile squad.
/// </summary>
public enum EnemyArchetype : byte
{
    Warden = AgentArchetypes.Elite,
    MageSummoner = AgentArchetypes.Veteran,
    BossChampion = AgentArchetypes.Boss,
    BossRitualist = AgentArchetypes.Overlord,
}
