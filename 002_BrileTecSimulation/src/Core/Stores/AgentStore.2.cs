/*
 * Keeps AI agents in an id-keyed dictionary guarded by one lock. Ids count up from 20000. Spawn
 * and relocation coordinates are moved to a nearby valid navigation cell when needed. Each
 * successful add, move or removal invalidates the context's dynamic spatial grids. When the
 * context has a multi-arena set, the grid is chosen by position on spawn and by arena index on
 * relocation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Logging;
using CombatCore.Animation;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Core.Stores;

/// <summary>
/// Owns AI agent lifecycle. All mutation goes through SimulationContext public methods
/// which delegate here; this class owns its own lock object.
/// </summary>
internal sealed class AgentStore
{
	internal readonly object Lock = new();
	internal readonly Dictionary<int, AIAgentState> Entities = new();

	private const int AgentIdStart = 20000;
	/// <summary>
	/// Ids only ever increase, so an id is never handed out twice, even after a reset.
	/// </summary>
	private int _nextAgentId = AgentIdStart;
	private readonly SimulationContext _context;

	internal AgentStore(SimulationContext context)
	{
		_context = context;
	}

	internal AIAgentState CreateAgent(
		Vector3 position,
		AIAgentComponent agentConfig,
		string displayName,
		int arenaIndex,
		int creatureTemplateId,
		int level,
		float? initialHealth)
	{
		lock (Lock)
		{
			var adjustedX = position.X;
			var adjustedZ = position.Z;

			NavigationGrid grid;
			if (_context.MultiArena != null)
			{
				grid = _context.GetGridForPosition(adjustedX, adjustedZ);
			}
			else
			{
				grid = _context.NavigationGrid;
			}

			// The nearest-cell search is limited to 20. If it finds nothing, the agent still
			// spawns at the requested position and only a warning is logged.
			if (grid != null && !grid.IsValidSpawnPosition(adjustedX, adjustedZ))
			{
				var validPosition = grid.FindNearestValidCell(adjustedX, adjustedZ, 20);
				if (validPosition.HasValue)
				{
					adjustedX = validPosition.Value.X;
					adjustedZ = validPosition.Value.Z;
				}
				else
				{
					SimLogger.Warn($"Could not find valid spawn for agent at ({position.X:F1}, {position.Z:F1})");
				}
			}

			var id = _nextAgentId++;
			var attackTempo = CombatTempoTuning.ApplyAttackWindupBias(0.35f, 0.15f);
			// Level is raised to at least 1, so a requested level of 0 becomes 1. The attack cycle
			// starts from a cooldown of at least 3 ticks before scaling, so a cooldown of 1 is
			// treated as 3.
			var state = new AIAgentState(id)
			{
				X = adjustedX,
				Z = adjustedZ,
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
					attackTempo.WindupFraction,
					attackTempo.ActiveFraction)
			};

			// Without an initial health value, Vitals keeps whatever default AIAgentState gives
			// it.
			if (initialHealth.HasValue)
			{
				state.Vitals = VitalsComponent.Create(initialHealth.Value);
			}

			Entities[id] = state;
			_context.InvalidateDynamicSpatialGrids();
			return state;
		}
	}

	internal AIAgentState? GetAgentIfExists(int agentId)
	{
		lock (Lock)
		{
			return Entities.TryGetValue(agentId, out var state) ? state : null;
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

	internal bool RelocateAgent(int agentId, int arenaIndex, float x, float z)
	{
		lock (Lock)
		{
			if (!Entities.TryGetValue(agentId, out var state))
			{
				return false;
			}

			var adjustedX = x;
			var adjustedZ = z;
			var grid = _context.MultiArena != null
				? _context.GetGridForArena(arenaIndex)
				: _context.NavigationGrid;

			// Unlike spawning, a failed search here is silent, and the agent keeps the requested
			// coordinates.
			if (grid != null && !grid.IsValidSpawnPosition(adjustedX, adjustedZ))
			{
				var validPosition = grid.FindNearestValidCell(adjustedX, adjustedZ, 20);
				if (validPosition.HasValue)
				{
					adjustedX = validPosition.Value.X;
					adjustedZ = validPosition.Value.Z;
				}
			}

			state.X = adjustedX;
			state.Z = adjustedZ;
			state.ArenaIndex = arenaIndex;
			_context.InvalidateDynamicSpatialGrids();
			return true;
		}
	}

	internal IReadOnlyList<AIAgentState> GetAllAgents()
	{
		lock (Lock)
		{
			// Returns a new array, so callers can iterate it outside the lock.
			return Entities.Values.ToArray();
		}
	}

	internal void ReadAgents(List<AIAgentState> buffer)
	{
		// The caller's buffer is cleared before the lock is taken, so it ends up holding only the
		// agents present at read time.
		buffer.Clear();
		lock (Lock)
		{
			foreach (var agent in Entities.Values)
				buffer.Add(agent);
		}
	}

	/// <summary>
	/// Neither the id counter nor the spatial grids are reset here.
	/// </summary>
	internal void Reset()
	{
		lock (Lock)
		{
			Entities.Clear();
		}
	}
}
