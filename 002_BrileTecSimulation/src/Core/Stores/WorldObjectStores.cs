/*
 * Keeps the simulation's world pickups, gold drops and loot containers in three dictionaries keyed
 * by ids from per-kind counters, each guarded by its own lock, plus a shared short log of
 * removals. Create methods take the next id under the kind's lock. Remove and commit methods log
 * the removal with the object's X/Z position, while Rollback and Clear methods drop entries
 * without logging. Read and snapshot methods copy entries out sorted by id, so callers see a
 * stable order. Removal logging takes the log lock while a kind lock is held, which makes the log
 * lock the inner one throughout this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Core.Stores;

internal sealed class WorldObjectStores
{
    /// <summary>
    /// This is a hard cap on logged removals. Once the log still holds this many entries after tick
    /// pruning, the oldest entry is dropped.
    /// </summary>
    private const int MaxRetainedWorldObjectRemovals = 256;
    private readonly SimulationContext _context;

    private readonly object _worldPickupsLock = new();
    private readonly Dictionary<int, WorldPickupState> _worldPickups = new();
    /// <summary>
    /// Ids start at 1 and only increase. Neither rollback nor clearing rewinds a counter, so this
    /// instance never reissues an id.
    /// </summary>
    private int _nextWorldPickupId = 1;

    private readonly object _goldDropsLock = new();
    private readonly Dictionary<int, WorldGoldDropState> _goldDrops = new();
    private int _nextGoldDropId = 1;

    private readonly object _lootContainersLock = new();
    private readonly Dictionary<int, WorldLootContainerState> _lootContainers = new();
    private int _nextLootContainerId = 1;

    private readonly object _worldObjectRemovalsLock = new();
    /// <summary>
    /// Entries are appended in call order and tagged with the tick they were recorded at. Pruning
    /// relies on this order to drop entries only from the front.
    /// </summary>
    private readonly List<(int Tick, WorldObjectRemovalSnapshot Removal)> _recentWorldObjectRemovals = new();

    internal WorldObjectStores(SimulationContext context)
    {
        _context = context;
    }

    internal WorldPickupState CreateWorldPickup(
        int itemTemplateId,
        int quantity,
        Vector3 position,
        int spawnTick,
        float collectionRadius,
        bool announceOnSpawn,
        int durability,
        WorldDropLifecycle lifecycle,
        bool isHealthOrb)
    {
        lock (_worldPickupsLock)
        {
            // The post-increment hands out the current value, so the first pickup gets id 1.
            var pickupId = _nextWorldPickupId++;
            var pickup = new WorldPickupState(
                pickupId,
                itemTemplateId,
                quantity,
                position,
                spawnTick,
                collectionRadius,
                announceOnSpawn,
                durability,
                lifecycle,
                isHealthOrb);
            _worldPickups[pickupId] = pickup;
            return pickup;
        }
    }

    internal bool TryCreateWorldItemDrop(
        in ItemInstance item,
        Vector3 position,
        int spawnTick,
        float collectionRadius,
        WorldDropLifecycle lifecycle,
        out WorldPickupState? pickup)
    {
        pickup = null;
        // Turns an item into an announced, non-health-orb pickup that carries its template,
        // quantity and durability; the item's owner id is not carried. The method returns false
        // with a null pickup when the item is empty or the collection radius is not positive.
        if (item.IsEmpty || item.Quantity <= 0 || collectionRadius <= 0f)
        {
            return false;
        }

        pickup = CreateWorldPickup(
            item.TemplateId,
            item.Quantity,
            position,
            spawnTick,
            collectionRadius,
            announceOnSpawn: true,
            item.Durability,
            lifecycle,
            isHealthOrb: false);
        return true;
    }

    /// <summary>
    /// Removes a pickup without adding to the removal log, and returns false if the id is unknown.
    /// </summary>
    internal bool RollbackWorldPickupCreation(int pickupId)
    {
        lock (_worldPickupsLock)
        {
            return _worldPickups.Remove(pickupId);
        }
    }

    /// <summary>
    /// Hands the pickup to <paramref name="grant"/> under the pickup lock and removes it (logged as
    /// collected by the player) only when the grant accepts, so two claims can never both take it.
    /// </summary>
    internal bool TryCommitWorldPickup(int pickupId, int playerId, Func<WorldPickupState, bool> grant)
    {
        lock (_worldPickupsLock)
        {
            // The grant callback runs while the pickup lock is held, so other pickup operations
            // wait for it. A false result leaves the pickup in place and logs nothing.
            if (!_worldPickups.TryGetValue(pickupId, out var pickup) || !grant(pickup))
            {
                return false;
            }

            _worldPickups.Remove(pickupId);
            RecordWorldObjectRemoval(
                WorldRemovableObjectKind.WorldPickup,
                pickupId,
                WorldObjectRemovalReason.Collected,
                playerId,
                pickup.Position.X,
                pickup.Position.Z);
            return true;
        }
    }

    internal bool RemoveWorldPickup(int pickupId, WorldObjectRemovalReason reason, int contextEntityId)
    {
        lock (_worldPickupsLock)
        {
            // When the id is already gone this returns false and logs nothing, so a second removal
            // of the same pickup does nothing.
            if (!_worldPickups.Remove(pickupId, out var removed))
            {
                return false;
            }

            RecordWorldObjectRemoval(
                WorldRemovableObjectKind.WorldPickup,
                pickupId,
                reason,
                contextEntityId,
                removed.Position.X,
                removed.Position.Z);
            return true;
        }
    }

    internal IReadOnlyList<WorldPickupState> GetAllWorldPickups()
    {
        lock (_worldPickupsLock)
        {
            // Copies into a new id-ordered array inside the lock, so callers can iterate without
            // holding it.
            return _worldPickups.Values.OrderBy(p => p.PickupId).ToArray();
        }
    }

    internal void ReadWorldPickups(List<WorldPickupState> buffer)
    {
        // Reuses the caller's list instead of returning a new array. The list is cleared even
        // before the lock is taken.
        ArgumentNullException.ThrowIfNull(buffer);

        buffer.Clear();
        lock (_worldPickupsLock)
        {
            buffer.AddRange(_worldPickups.Values);
        }

        // Sorting happens after the lock is released, which keeps the locked section down to the
        // copy.
        buffer.Sort(static (left, right) => left.PickupId.CompareTo(right.PickupId));
    }

    internal void ClearWorldPickups()
    {
        lock (_worldPickupsLock)
        {
            _worldPickups.Clear();
        }
    }

    internal IReadOnlyList<WorldPickupSnapshot> GetWorldPickupSnapshots()
    {
        lock (_worldPickupsLock)
        {
            // ToSnapshot runs for each entry while the lock is still held.
            return _worldPickups.Values
                .OrderBy(p => p.PickupId)
                .Select(p => p.ToSnapshot())
                .ToArray();
        }
    }

    internal WorldGoldDropState CreateGoldDrop(
        Vector3 position,
        int amount,
        int spawnTick,
        int ownerPlayerId,
        int protectedUntilTick,
        int expireTick,
        DropOrigin origin,
        int spawnDefinitionId,
        int collectibleAfterTick,
        CombatCore.Damage.DamageImpactProfile impactProfile,
        float impactDirectionX,
        float impactDirectionZ,
        bool sourceIsHumanoid,
        byte goldPurseTier = 0)
    {
        // Uses the same id scheme as pickups, but with its own counter and lock. goldPurseTier is
        // 0 when the caller omits it.
        lock (_goldDropsLock)
        {
            var goldDropId = _nextGoldDropId++;
            var goldDrop = new WorldGoldDropState(
                goldDropId,
                position,
                amount,
                spawnTick,
                ownerPlayerId,
                protectedUntilTick,
                expireTick,
                origin,
                spawnDefinitionId,
                collectibleAfterTick,
                impactProfile,
                impactDirectionX,
                impactDirectionZ,
                sourceIsHumanoid,
                goldPurseTier);
            _goldDrops[goldDropId] = goldDrop;
            return goldDrop;
        }
    }

    internal WorldGoldDropState? GetGoldDropIfExists(int goldDropId)
    {
        lock (_goldDropsLock)
        {
            // Unknown ids return null rather than throwing.
            return _goldDrops.TryGetValue(goldDropId, out var drop) ? drop : null;
        }
    }

    internal bool RemoveGoldDrop(int goldDropId, WorldObjectRemovalReason reason, int contextEntityId)
    {
        lock (_goldDropsLock)
        {
            if (!_goldDrops.Remove(goldDropId, out var removed))
            {
                return false;
            }

            RecordWorldObjectRemoval(
                WorldRemovableObjectKind.GoldDrop,
                goldDropId,
                reason,
                contextEntityId,
                removed.Position.X,
                removed.Position.Z);
            return true;
        }
    }

    internal IReadOnlyList<WorldGoldDropState> GetAllGoldDrops()
    {
        lock (_goldDropsLock)
        {
            return _goldDrops.Values.OrderBy(d => d.GoldDropId).ToArray();
        }
    }

    internal void ReadGoldDrops(List<WorldGoldDropState> buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        buffer.Clear();
        lock (_goldDropsLock)
        {
            buffer.AddRange(_goldDrops.Values);
        }

        // Sorted outside the lock, the same way as ReadWorldPickups.
        buffer.Sort(static (left, right) => left.GoldDropId.CompareTo(right.GoldDropId));
    }

    internal void ClearGoldDrops()
    {
        lock (_goldDropsLock)
        {
            _goldDrops.Clear();
        }
    }

    internal IReadOnlyList<GoldDropSnapshot> GetGoldDropSnapshots()
    {
        lock (_goldDropsLock)
        {
            return _goldDrops.Values
                .OrderBy(d => d.GoldDropId)
                .Select(d => d.ToSnapshot())
                .ToArray();
        }
    }

    internal WorldLootContainerState CreateLootContainer(
        Vector3 position,
        int spawnTick,
        int expireTick,
        int ownerPlayerId,
        int protectedUntilTick,
        IEnumerable<LootStack> items)
    {
        lock (_lootContainersLock)
        {
            // Container ids come from their own counter, so a container and a pickup can share a
            // numeric id.
            var containerId = _nextLootContainerId++;
            var container = new WorldLootContainerState(
                containerId,
                position,
                spawnTick,
                expireTick,
                ownerPlayerId,
                protectedUntilTick,
                items);
            _lootContainers[containerId] = container;
            return container;
        }
    }

    internal WorldLootContainerState? GetLootContainerIfExists(int containerId)
    {
        lock (_lootContainersLock)
        {
            return _lootContainers.TryGetValue(containerId, out var container) ? container : null;
        }
    }

    /// <summary>
    /// Like the pickup rollback, this removes the container without logging a removal.
    /// </summary>
    internal bool RollbackLootContainerCreation(int containerId)
    {
        lock (_lootContainersLock)
        {
            return _lootContainers.Remove(containerId);
        }
    }

    internal bool RemoveLootContainer(int containerId, WorldObjectRemovalReason reason, int contextEntityId)
    {
        lock (_lootContainersLock)
        {
            if (!_lootContainers.Remove(containerId, out var removed))
            {
                return false;
            }

            RecordWorldObjectRemoval(
                WorldRemovableObjectKind.LootContainer,
                containerId,
                reason,
                contextEntityId,
                removed.Position.X,
                removed.Position.Z);
            return true;
        }
    }

    internal IReadOnlyList<WorldLootContainerState> GetAllLootContainers()
    {
        lock (_lootContainersLock)
        {
            return _lootContainers.Values.OrderBy(c => c.ContainerId).ToArray();
        }
    }

    internal void ClearLootContainers()
    {
        lock (_lootContainersLock)
        {
            _lootContainers.Clear();
        }
    }

    internal IReadOnlyList<LootContainerSnapshot> GetLootContainerSnapshots()
    {
        lock (_lootContainersLock)
        {
            return _lootContainers.Values
                .OrderBy(c => c.ContainerId)
                .Select(c => c.ToSnapshot())
                .ToArray();
        }
    }

    private void RecordWorldObjectRemoval(
        WorldRemovableObjectKind kind,
        int objectId,
        WorldObjectRemovalReason reason,
        int contextEntityId,
        float x,
        float z)
    {
        // Called while the object kind's lock is held. It prunes by the context's current tick
        // first, then evicts the single oldest entry if the cap is still reached, so the log never
        // grows past 256 entries.
        lock (_worldObjectRemovalsLock)
        {
            PruneWorldObjectRemovalsLocked(_context.CurrentTick);
            if (_recentWorldObjectRemovals.Count >= MaxRetainedWorldObjectRemovals)
            {
                _recentWorldObjectRemovals.RemoveAt(0);
            }

            _recentWorldObjectRemovals.Add((
                _context.CurrentTick,
                new WorldObjectRemovalSnapshot(kind, objectId, reason, contextEntityId, x, z)));
        }
    }

    internal IReadOnlyList<WorldObjectRemovalSnapshot> GetRecentWorldObjectRemovals(int currentTick)
    {
        lock (_worldObjectRemovalsLock)
        {
            // Prunes against the tick the caller passes in rather than the context's tick. It then
            // copies only the removal records and drops their ticks; an empty log yields the
            // shared empty array.
            PruneWorldObjectRemovalsLocked(currentTick);
            if (_recentWorldObjectRemovals.Count == 0)
            {
                return Array.Empty<WorldObjectRemovalSnapshot>();
            }

            var removals = new WorldObjectRemovalSnapshot[_recentWorldObjectRemovals.Count];
            for (var i = 0; i < _recentWorldObjectRemovals.Count; i++)
            {
                removals[i] = _recentWorldObjectRemovals[i].Removal;
            }

            return removals;
        }
    }

    internal void ClearWorldObjectRemovals()
    {
        lock (_worldObjectRemovalsLock)
        {
            _recentWorldObjectRemovals.Clear();
        }
    }

    private void PruneWorldObjectRemovalsLocked(int currentTick)
    {
        // Drops entries older than 30 ticks before currentTick, scanning from the front and
        // stopping at the first newer entry. At tick 100 the threshold is 70, so an entry from
        // tick 69 is removed and one from tick 70 stays. Entries after the first kept one are not
        // examined.
        var minTick = currentTick - 30;
        var removeCount = 0;
        while (removeCount < _recentWorldObjectRemovals.Count && _recentWorldObjectRemovals[removeCount].Tick < minTick)
        {
            removeCount++;
        }

        if (removeCount > 0)
        {
            // Removes the whole expired prefix in one range call instead of one entry at a time.
            _recentWorldObjectRemovals.RemoveRange(0, removeCount);
        }
    }
}
