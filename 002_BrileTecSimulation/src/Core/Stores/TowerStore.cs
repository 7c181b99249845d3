/*
 * Owns towers keyed by ids that start at 10000, and tower debris keyed by ids that start at 1,
 * each under its own lock. New and restored towers both go through CreateTowerCore. It allocates
 * the next id, stores the tower, invalidates every spatial grid and marks the build environment
 * dirty, all while the towers lock is held. Removing a tower repeats those two follow-up steps.
 * Debris has separate id allocation and storage, and readers get copies ordered by debris id.
 */
using System.Numerics;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Npcs;

namespace BrileTec.Simulation.Core.Stores;

internal sealed class TowerStore
{
    /// <summary>
    /// Tower ids grow by one per tower, so the first three towers get 10000, 10001 and 10002.
    /// Removal and ResetTowers never lower the counter, so ids are not reused.
    /// </summary>
    private const int TowerIdStart = 10000;

    private readonly SimulationContext _context;

    internal readonly object Lock = new();
    internal readonly Dictionary<int, TowerState> Entities = new();

    private int _nextTowerId = TowerIdStart;

    /// <summary>
    /// Debris has its own lock, so debris work never waits on the towers lock.
    /// </summary>
    private readonly object _towerDebrisLock = new();
    private readonly Dictionary<int, TowerDebrisState> _towerDebris = new();
    private int _nextTowerDebrisId = 1;

    internal TowerStore(SimulationContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The caller must already hold Lock, because the post-increment is not atomic. Without the
    /// lock, two threads could receive the same id.
    /// </summary>
    internal int AllocateTowerIdAssumesLockHeld()
    {
        return _nextTowerId++;
    }

    internal TowerState CreateTower(int ownerPlayerId, Vector3 position, int gridX, int gridZ, long structureId, string? ownerSettlerKey, int settlementId)
    {
        return CreateTowerCore(ownerPlayerId, position, gridX, gridZ, structureId, ownerSettlerKey, settlementId);
    }

    /// <summary>
    /// Takes the same path as CreateTower with a non-null settler key. A restored tower still draws
    /// a fresh id from the counter.
    /// </summary>
    internal TowerState RestoreTower(int ownerPlayerId, Vector3 position, int gridX, int gridZ, long structureId, string ownerSettlerKey, int settlementId)
    {
        return CreateTowerCore(ownerPlayerId, position, gridX, gridZ, structureId, ownerSettlerKey, settlementId);
    }

    private TowerState CreateTowerCore(int ownerPlayerId, Vector3 position, int gridX, int gridZ, long structureId, string? ownerSettlerKey, int settlementId)
    {
        lock (Lock)
        {
            var towerId = _nextTowerId++;
            var tower = new TowerState(towerId, ownerPlayerId, position)
            {
                GridX = gridX,
                GridZ = gridZ,
                StructureId = structureId,
                OwnerSettlerKey = ownerSettlerKey,
                SettlementId = settlementId
            };
            Entities[towerId] = tower;
            // Both calls run inside the lock, which MarkDirtyAssumesTowersLockHeld requires by its
            // name.
            _context.InvalidateSpatialGrids();
            _context.BuildEnvironment.MarkDirtyAssumesTowersLockHeld("createTower");
            return tower;
        }
    }

    internal TowerState? GetTowerIfExists(int towerId)
    {
        lock (Lock)
        {
            return Entities.TryGetValue(towerId, out var tower) ? tower : null;
        }
    }

    internal bool RemoveTower(int towerId)
    {
        lock (Lock)
        {
            var removed = Entities.Remove(towerId);
            // The grids and the build environment are marked only when a tower was actually
            // removed, so an unknown id returns false with no side effects.
            if (removed)
            {
                _context.InvalidateSpatialGrids();
                _context.BuildEnvironment.MarkDirtyAssumesTowersLockHeld("removeTower");
            }
            return removed;
        }
    }

    internal IReadOnlyList<TowerState> GetAllTowers()
    {
        lock (Lock)
        {
            return Entities.Values.ToArray();
        }
    }

    internal void ReadTowers(List<TowerState> buffer)
    {
        buffer.Clear();
        lock (Lock)
        {
            foreach (var tower in Entities.Values)
            {
                buffer.Add(tower);
            }
        }
    }

    /// <summary>
    /// Clears towers but keeps _nextTowerId. It neither invalidates the grids nor marks the build
    /// environment.
    /// </summary>
    internal void ResetTowers()
    {
        lock (Lock)
        {
            Entities.Clear();
        }
    }

    internal void ResetDebris()
    {
        lock (_towerDebrisLock)
        {
            _towerDebris.Clear();
        }
    }

    internal int AllocateTowerDebrisId()
    {
        lock (_towerDebrisLock)
        {
            return _nextTowerDebrisId++;
        }
    }

    /// <summary>
    /// A null debris entry is ignored, and an existing DebrisId is overwritten.
    /// </summary>
    internal void UpsertTowerDebris(TowerDebrisState? debris)
    {
        if (debris == null)
        {
            return;
        }

        lock (_towerDebrisLock)
        {
            _towerDebris[debris.DebrisId] = debris;
        }
    }

    internal bool RemoveTowerDebris(int debrisId)
    {
        lock (_towerDebrisLock)
        {
            return _towerDebris.Remove(debrisId);
        }
    }

    internal IReadOnlyList<TowerDebrisState> GetAllTowerDebrisStates()
    {
        lock (_towerDebrisLock)
        {
            return _towerDebris.Values.OrderBy(d => d.DebrisId).ToArray();
        }
    }

    internal IReadOnlyList<TowerDebrisSnapshot> GetTowerDebrisSnapshots()
    {
        lock (_towerDebrisLock)
        {
            // Ordering by DebrisId turns stored ids 3, 1, 2 into 1, 2, 3. ToSnapshot runs while
            // the debris lock is held.
            return _towerDebris.Values.OrderBy(d => d.DebrisId)
                .Select(d => d.ToSnapshot())
                .ToArray();
        }
    }
}
