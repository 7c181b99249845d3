using System.Collections.Generic;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Spawning;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Credits kill rewards, once per victim, for dead creatures and hostile managed bots that neither
/// the wave system nor the progression gates track. A pass runs only when the context's death count
/// changes or on a periodic sweep, which also drops ledger entries for entities that no longer exist.
/// </summary>
public sealed class AmbientKillRewarder
{
    private const int SweepCadenceTicks = 250;

    private readonly HashSet<int> _grantedIds = new();
    private int _nextSweepTick;
    /// <summary>
    /// Starts at -1 so the first Update always runs a pass, since a real death count is never
    /// negative.
    /// </summary>
    private long _lastDeathCount = -1;

    public void Reset()
    {
        _grantedIds.Clear();
        _nextSweepTick = 0;
        _lastDeathCount = -1;
    }

    public void Update(SimulationContext context, WaveSystem waveSystem, ProgressionGateSystem? gateSystem)
    {
        if (context == null || waveSystem == null) return;

        var tick = context.CurrentTick;
        var sweepDue = tick >= _nextSweepTick;
        if (sweepDue)
        {
            // Ledger entries for entities that no longer exist are dropped, which keeps the set
            // bounded; a removed id could be reused later and credited again.
            _grantedIds.RemoveWhere(id => context.GetAgentIfExists(id) == null);
            _nextSweepTick = tick + SweepCadenceTicks;
        }

        // Sweep ticks force a pass even when the death count has not changed.
        var deathCount = context.AgentDeathCount;
        if (deathCount == _lastDeathCount && !sweepDue) return;
        _lastDeathCount = deathCount;

        foreach (var agent in context.GetAllAgents())
        {
            // Counts a victim as dead when either flag says so, so an agent marked dead in vitals
            // but not yet cleared still gets credited.
            if (agent.IsAlive && !agent.Vitals.IsDead) continue;
            if (agent.IsCompanion) continue;

            var isTotemBearer = agent.CreatureTemplateId > 0;
            var isAdventurerFoe = agent.IsManagedBot && agent.TeamId != 0;
            if (!isTotemBearer && !isAdventurerFoe) continue;
            // The id is recorded before the wave and gate checks, so tracked victims are also
            // marked and are never looked at again until swept.
            if (!_grantedIds.Add(agent.EntityId)) continue;            // already credited
            if (waveSystem.IsTrackedWaveEnemy(agent.EntityId)) continue; // wave kills credit there
            if (gateSystem != null && gateSystem.IsGateMember(agent.EntityId)) continue; // gate kills credit there

            // Archetypes 4 to 6 inclusive pay the bounty variant.
            var bounty = agent.ArchetypeId is >= 4 and <= 6;
            waveSystem.GrantCreatureKillRewards(
                agent.LastDamageSourceId,
                agent,
                bounty: bounty,
                countForSettlementQuest: false,
                tick,
                clearedWaveNumber: -1);
        }
    }
}
