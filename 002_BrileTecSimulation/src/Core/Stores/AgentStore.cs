/*
 * Keeps every AI agent in a dictionary keyed by id, with one lock object that each member except
 * the constructor takes. New agents get sequential ids from 20,000, and their spawn point moves to
 * the nearest valid navigation cell when needed. Their attack timing is derived from the
 * configured cooldown. Creation, removal and successful relocation invalidate the context's
 * dynamic spatial grids, so later spatial lookups see the change. Readers get a copied array, or a
 * caller-supplied list filled under the lock, instead of the live dictionary.
 */
using CombatCore.Animation;
using System.Numerics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Core.Stores;

internal sealed class AgentStore
{
    /// <summary>
    /// Each allocation adds one to the counter. Reset clears the agents but leaves the counter as
    /// it is, so ids are not handed out again after a reset.
    /// </summary>
    private const int AgentIdStart = 20_000;
    private readonly SimulationContext _context;

    /// <summary>
    /// Lock and Entities are internal, so other code that touches Entities directly must hold Lock
    /// to stay consistent with these methods.
    /// </summary>
    internal readonly object Lock = new();
    internal readonly Dictionary<int, AIAgentState> Entities = new();
    private int _nextAgentId = AgentIdStart;

    internal AgentStore(SimulationContext context) => _context = context;

    /// <summary>
    /// C# locks are reentrant, which is why CreateAgent can call this method while it already holds
    /// Lock.
    /// </summary>
    internal int AllocateIdentity()
    {
        lock (Lock)
        {
            return _nextAgentId++;
        }
    }

    internal AIAgentState CreateAgent(Vector3 position, AIAgentComponent agentConfig, string displayName, int arenaIndex, int creatureTemplateId,
        int level, float? initialHealth)
    {
        lock (Lock)
        {
            var x = position.X;
            var z = position.Z;
            // With multiple arenas, the grid comes from the spawn position; otherwise the single
            // navigation grid is used. If the position is invalid and no valid cell exists, a
            // warning is logged and the agent spawns at the original coordinates. Y is dropped
            // either way.
            var grid = _context.MultiArena != null
                ? _context.GetGridForPosition(x, z)
                : _context.NavigationGrid;
            if (grid != null && !grid.IsValidSpawnPosition(x, z))
            {
                var validPos = grid.FindNearestValidCell(x, z);
                if (validPos != null)
                {
                    x = validPos.Value.X;
                    z = validPos.Value.Z;
                }
                else
                {
                    SimLogger.Warn($"Could not find valid spawn for agent at ({position.X:F1}, {position.Z:F1})");
                }
            }

            var id = AllocateIdentity();
            // The attack cycle uses a cooldown of at least 3 ticks before scaling, so a configured
            // cooldown of 1 is treated as 3. A level of 0 or below becomes 1.
            var attackWindup = CombatTempoTuning.ApplyAttackWindupBias(0.35f, 0.15f);
            var agent = new AIAgentState(id)
            {
                X = x,
                Z = z,
                DisplayName = displayName,
                Agent = agentConfig,
                TeamId = agentConfig.TeamId,
                IsSpawned = true,
                IsAlive = true,
                ArenaIndex = arenaIndex,
                CreatureTemplateId = creatureTemplateId,
                Level = Math.Max(1, level),
                SpawnTick = _context.CurrentTick,
                AttackPhase = AttackStateComponent.CreateFromCycleTicks(
                    CombatTempoTuning.ScaleAttackCycleTicks(Math.Max(3, agentConfig.AttackCooldownTicks)),
                    attackWindup.WindupRatio,
                    attackWindup.StrikeRatio),
            };

            // Without initialHealth, Vitals keeps whatever default AIAgentState gives it.
            if (initialHealth.HasValue)
            {
                agent.Vitals = VitalsComponent.Create(initialHealth.Value);
            }

            Entities[id] = agent;
            _context.InvalidateDynamicSpatialGrids();
            return agent;
        }
    }

    internal AIAgentState? GetAgentIfExists(int agentId)
    {
        lock (Lock)
        {
            return Entities.TryGetValue(agentId, out var agent) ? agent : null;
        }
    }

    internal bool RemoveAgent(int agentId)
    {
        lock (Lock)
        {
            var removed = Entities.Remove(agentId);
            if (removed)
            {
                _context.InvalidateDynamicSpatialGrids();
            }

            return removed;
        }
    }

    /// <summary>
    /// Relocation picks the grid by the target arena index, not by position. Unlike creation, it
    /// keeps the requested coordinates without a warning when no valid cell is found. An unknown id
    /// returns false and changes nothing.
    /// </summary>
    internal bool RelocateAgent(int agentId, int arenaIndex, float x, float z)
    {
        lock (Lock)
        {
            if (!Entities.TryGetValue(agentId, out var agent))
            {
                return false;
            }

            var safeX = x;
            var safeZ = z;
            var grid = _context.MultiArena != null
                ? _context.GetGridForArena(arenaIndex)
                : _context.NavigationGrid;
            if (grid != null && !grid.IsValidSpawnPosition(safeX, safeZ))
            {
                var validPosition = grid.FindNearestValidCell(safeX, safeZ);
                if (validPosition != null)
                {
                    safeX = validPosition.Value.X;
                    safeZ = validPosition.Value.Z;
                }
            }

            agent.X = safeX;
            agent.Z = safeZ;
            agent.ArenaIndex = arenaIndex;
            _context.InvalidateDynamicSpatialGrids();
            return true;
        }
    }

    internal IReadOnlyList<AIAgentState> GetAllAgents()
    {
        lock (Lock)
        {
            // Returns a copied array, so later adds and removes do not affect the caller's list;
            // the agent objects themselves are still shared.
            return Entities.Values.ToArray();
        }
    }

    internal void ReadAgents(List<AIAgentState> buffer)
    {
        // The buffer is cleared outside the lock, then filled with references to the live agents.
        // This lets a caller reuse one list across ticks.
        buffer.Clear();
        lock (Lock)
        {
            foreach (var agent in Entities.Values)
            {
                buffer.Add(agent);
            }
        }
    }

    internal void Reset()
    {
        lock (Lock)
        {
            Entities.Clear();
        }
    }
}
