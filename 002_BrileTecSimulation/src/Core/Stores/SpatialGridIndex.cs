using System.Numerics;
using BrileTec.Shared.Diagnostics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Physics;

namespace BrileTec.Simulation.Core.Stores;

internal static class SpatialGridFlags
{
    // Kill switch: set ALDETO_SPATIAL_REBUILD_GATE=0 in the environment to restore the legacy
    // behavior where every player/agent move also invalidates the tower grid (so the tower grid
    // rebuilds on movement). Any value other than "0" keeps the decoupled behavior.
    public static readonly bool SplitRebuildGate =
        !string.Equals(Environment.GetEnvironmentVariable("ALDETO_SPATIAL_REBUILD_GATE"), "0", StringComparison.OrdinalIgnoreCase);
}

// Owns the lazily-rebuilt spatial hash grids for dynamic entities (players, agents) and the static towers grid.
// Grids are built on the first query after the relevant dirty flag is set so push/pull sync queries stay O(nearby).
internal sealed class SpatialGridIndex
{
    private readonly PlayerStore _players;
    private readonly AgentStore _agents;
    private readonly TowerStore _towers;

    private long _dynamicRebuilds;
    private long _towerRebuilds;

    // Total rebuild counts across all grids, exposed for tests asserting the movement/towers split.
    internal long TotalDynamicRebuilds => Volatile.Read(ref _dynamicRebuilds);
    internal long TotalTowerRebuilds => Volatile.Read(ref _towerRebuilds);

    private readonly SpatialHashGrid<int> _playerGrid = new(3f);
    private readonly SpatialHashGrid<int> _agentGrid = new(3f);
    private readonly SpatialHashGrid<int> _towerGrid = new(4f);

    // Starts dirty so the first query builds the grids. Only mutations (spawn/removal/explicit
    // invalidate) should set these - per-tick motion must not, or the grids rebuild every tick.
    private bool _dynamicGridsDirty = true;
    private bool _towerGridDirty = true;

    internal SpatialGridIndex(PlayerStore players, AgentStore agents, TowerStore towers)
    {
        _players = players;
        _agents = agents;
        _towers = towers;
    }

    internal void InvalidateSpatialGrids()
    {
        // Explicit cross-cutting invalidation (spawn/reset/removal): rebuild everything next query.
        _dynamicGridsDirty = true;
        _towerGridDirty = true;
    }

    internal void InvalidateDynamicSpatialGrids()
    {
        // Player/agent movement or spawn/removal: only the dynamic grid is stale, so the tower grid
        // keeps its cached contents and the per-move path does not rebuild it.
        _dynamicGridsDirty = true;
        if (!SpatialGridFlags.SplitRebuildGate)
        {
            // Legacy linkage (flag=0 restores the coupled behavior).
            _towerGridDirty = true;
        }
    }

    internal void RebuildSpatialGrids()
    {
        // Dirty flags are copied first so each grid is rebuilt only when its own flag was set;
        // each flag is cleared as its grid starts rebuilding, so an invalidation made meanwhile
        // is kept for the next query.
        var dynamicDirty = _dynamicGridsDirty;
        var towerDirty = _towerGridDirty;
        if (!dynamicDirty && !towerDirty)
        {
            return;
        }

        using var measure = PerformanceSpikeRecorder.Measure("physics.gridRebuild", 1f);

        if (dynamicDirty)
        {
            _dynamicGridsDirty = false;
            _playerGrid.Clear();
            _agentGrid.Clear();

            lock (_players.Lock)
            {
                foreach (var player in _players.Entities.Values)
                {
                    // Only spawned, living entities enter the grids, so despawned or dead ones
                    // never appear in query results until a rebuild after they return.
                    if (player.IsSpawned && player.IsAlive)
                    {
                        _playerGrid.Insert(player.PlayerId, player.X, player.Y, player.Radius);
                    }
                }
            }

            lock (_agents.Lock)
            {
                foreach (var agent in _agents.Entities.Values)
                {
                    if (agent.IsSpawned && agent.IsAlive)
                    {
                        // Agents are placed by X and Z, while players use X and Y as their planar
                        // pair.
                        _agentGrid.Insert(agent.EntityId, agent.X, agent.Z, agent.Radius);
                    }
                }
            }

            _dynamicRebuilds++;
        }

        if (towerDirty)
        {
            _towerGridDirty = false;
            _towerGrid.Clear();
            lock (_towers.Lock)
            {
                foreach (var tower in _towers.Entities.Values)
                {
                    if (tower.IsSpawned && tower.IsAlive)
                    {
                        // Towers are inserted with the larger of Radius and BroadphaseRadius so
                        // radius queries reach towers whose broadphase extent exceeds their body
                        // radius.
                        _towerGrid.Insert(tower.TowerId, tower.Position.X, tower.Position.Z, MathF.Max(tower.Radius, tower.BroadphaseRadius));
                    }
                }
            }
            _towerRebuilds++;
        }
    }

    // Radius queries filter out excludePlayerId while querying when one is provided: sparse
    // spatial questions then pay O(local dynamics) instead of O(all players).
    internal void QueryPlayersInRadius(Vector3 position, float radius, List<(int EntityId, float DistSq)> results, int excludePlayerId)
    {
        RebuildSpatialGrids();
        // A negative exclude id means no exclusion is wanted; 0 is then passed as the grid's
        // exclude argument.
        if (excludePlayerId >= 0)
        {
            _playerGrid.QueryRadius(position, radius, results, excludePlayerId);
        }
        else
        {
            _playerGrid.QueryRadius(position, radius, results, 0);
        }
    }

    internal void QueryAgentsInRadius(Vector3 position, float radius, List<(int EntityId, float DistSq)> results, int excludeAgentId)
    {
        RebuildSpatialGrids();
        if (excludeAgentId >= 0)
        {
            _agentGrid.QueryRadius(position, radius, results, excludeAgentId);
        }
        else
        {
            _agentGrid.QueryRadius(position, radius, results, 0);
        }
    }

    internal void QueryTowersInRadius(Vector3 position, float radius, List<(int EntityId, float DistSq)> results)
    {
        RebuildSpatialGrids();
        _towerGrid.QueryRadius(position, radius, results, 0);
    }

    internal (int EntityId, float DistSq) FindNearestPlayer(Vector3 position, float maxRange, int excludePlayerId)
    {
        RebuildSpatialGrids();
        (int Id, float Dist) result;
        if (excludePlayerId >= 0)
        {
            result = _playerGrid.FindNearest(position, maxRange, excludePlayerId);
        }
        else
        {
            result = _playerGrid.FindNearest(position, maxRange, 0);
        }

        // The negated comparison also rejects NaN and any result at or beyond maxRange, so callers
        // get (-1, float.MaxValue) whenever nothing qualifies.
        if (!(result.Dist < maxRange))
        {
            return (-1, float.MaxValue);
        }
        return (result.Id, result.Dist);
    }

    internal (int EntityId, float DistSq) FindNearestAgent(Vector3 position, float maxRange, int excludeAgentId)
    {
        RebuildSpatialGrids();
        (int Id, float Dist) result;
        if (excludeAgentId >= 0)
        {
            result = _agentGrid.FindNearest(position, maxRange, excludeAgentId);
        }
        else
        {
            result = _agentGrid.FindNearest(position, maxRange, 0);
        }

        if (!(result.Dist < maxRange))
        {
            return (-1, float.MaxValue);
        }
        return (result.Id, result.Dist);
    }

    internal (int Players, int Agents, int Towers) GetSpatialGridStats()
    {
        return (_playerGrid.EntityCount, _agentGrid.EntityCount, _towerGrid.EntityCount);
    }
}
