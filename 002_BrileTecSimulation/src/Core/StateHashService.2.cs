using System.Collections.Generic;
using System.IO;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Snapshot;

namespace BrileTec.Simulation.Core
{
    /// <summary>
    /// Service wrapper around <see cref="AuthoritativeStateHasher"/> that folds world, settlement,
    /// tower, agent and system state into a single authoritative hash.
    /// </summary>
    public sealed class StateHashService
    {
        public StateHashService()
        {
            _hasher = new AuthoritativeStateHasher();
        }

        /// <summary>
        /// Authoritative tick hash: the snapshot+settlement+tower+agent fold plus the system state
        /// folds. Systems live on the simulation service, not the snapshot, so the service hash
        /// takes them as a parameter.
        /// </summary>
        public ulong Compute(
            WorldStateSnapshot snapshot,
            SimulationContext context,
            SimulationSystems systems)
        {
            // The three system writes below follow the base fold in a fixed order; reordering them
            // changes every hash even when state is identical.
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                // The base fold goes in first as eight bytes, so the system state extends it
                // rather than replacing it.
                writer.Write(_hasher.Compute(
                    snapshot,
                    context.Settlements.GetChartersOrdered(),
                    context.GetAllTowers(),
                    context.GetAllAgents()));
                systems.ChapterOne.WriteState(writer);
                systems.Skill.WriteAreaState(writer);
                systems.Damage.WriteSupportState(writer);
                // Flush before ToArray so buffered writer output is included in the bytes hashed.
                writer.Flush();

                // 64-bit FNV-1a over the serialized bytes: XOR each byte, then multiply by the FNV
                // prime, so every byte and its position affect the result.
                var hash = 14695981039346656037UL;
                foreach (var value in stream.ToArray())
                {
                    hash ^= value;
                    hash *= 1099511628211UL;
                }

                return hash;
            }
        }

        /// <summary>Snapshot+settlement fold, no tower provenance.</summary>
        public ulong Compute(WorldStateSnapshot snapshot, IReadOnlyList<SettlementCharter> settlementCharters)
        {
            // Two-argument calls bind here instead of the optional-parameter overload, since exact
            // matches win.
            return _hasher.Compute(snapshot, settlementCharters);
        }

        /// <summary>Settlement- and tower-provenance-aware overload for the full simulation fold.</summary>
        public ulong Compute(WorldStateSnapshot snapshot, IReadOnlyList<SettlementCharter> settlementCharters = null, IReadOnlyList<TowerState> towerProvenance = null)
        {
            return _hasher.Compute(snapshot, settlementCharters, towerProvenance);
        }

        /// <summary>Agent-provenance-aware overload for the full simulation fold.</summary>
        public ulong Compute(
            WorldStateSnapshot snapshot,
            IReadOnlyList<SettlementCharter> settlementCharters,
            IReadOnlyList<TowerState> towerProvenance,
            IReadOnlyList<AIAgentState> agents)
        {
            return _hasher.Compute(snapshot, settlementCharters, towerProvenance, agents);
        }

        private readonly AuthoritativeStateHasher _hasher;
    }
}
