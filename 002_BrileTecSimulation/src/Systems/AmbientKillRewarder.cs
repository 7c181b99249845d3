using System.Collections.Generic;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Spawning;

namespace BrileTec.Simulation.Systems
{
    /// <summary>
    /// Pays the normal creature kill reward for creature deaths that no other reward path
    /// handles. Wave-tracked enemies and gate members are skipped, and every rewarded id
    /// is remembered so a kill is granted at most once.
    /// Runs once per tick. While the death counter has not moved and no sweep is due, the
    /// whole body short-circuits. The periodic sweep drops remembered ids whose agent no
    /// longer exists.
    /// </summary>
    public sealed class AmbientKillRewarder
    {
        // Interval between sweeps of the remembered ids.
        private const int SweepCadenceTicks = 250;
        private int _nextSweepTick;
        private readonly HashSet<int> _grantedIds = new HashSet<int>();
        /// <summary>
        /// Starts at -1 so the first update after construction or Reset scans instead of matching a
        /// stored count.
        /// </summary>
        private long _lastDeathCount = -1;
        public void Reset()
        {
            _grantedIds.Clear();
            // Zero makes the next update sweep at once.
            _nextSweepTick = 0;
            _lastDeathCount = -1;
        }
        public void Update(SimulationContext context, WaveSystem waveSystem, ProgressionGateSystem gateSystem)
        {
            if (context == null || waveSystem == null)
            {
                return;
            }

            // No ambient rewards while a cart scene is active.
            if (context.LastCartScene != null)
            {
                return;
            }

            var currentTick = context.CurrentTick;
            var runSweep = currentTick >= _nextSweepTick;
            if (runSweep)
            {
                // Drops ids whose agent is gone, so the claimed set does not grow with removed
                // agents.
                _grantedIds.RemoveWhere(id => context.GetAgentIfExists(id) == null);
                _nextSweepTick = currentTick + SweepCadenceTicks;
            }

            long deathCount = context.AgentDeathCount;
            // A due sweep forces a full scan even when no new deaths were counted.
            if (deathCount == _lastDeathCount && !runSweep)
            {
                return;
            }

            _lastDeathCount = deathCount;

            foreach (var agent in context.GetAllAgents())
            {
                // Agents still flagged alive count only once their vitals report death.
                if (agent.IsAlive && !agent.Vitals.IsDead)
                {
                    continue;
                }

                // Companions never pay a reward; neither do non-creatures other than
                // managed bots on a team.
                if (agent.IsCompanion ||
                    agent.CreatureTemplateId <= 0 &&
                    !(agent.IsManagedBot && agent.TeamId != 0))
                {
                    continue;
                }

                // Claimed set: a kill grants at most once.
                if (!_grantedIds.Add(agent.EntityId))
                {
                    continue;
                }

                // The id is already claimed at this point, so a wave or gate death stays skipped
                // on every later scan.
                if (waveSystem.IsTrackedWaveEnemy(agent.EntityId))
                {
                    continue;
                }

                if (gateSystem != null && gateSystem.IsGateMember(agent.EntityId))
                {
                    continue;
                }

                var archetype = agent.ArchetypeId;
                // Archetypes 4 to 6 inclusive are paid as elite.
                bool elite = archetype >= 4 && archetype <= 6;

                // The reward goes to the last damage source.
                waveSystem.GrantCreatureKillRewards(agent.LastDamageSourceId, agent, false, elite, currentTick, -1);
            }
        }
    }
}
