namespace BrileTec.Shared;

/// <summary>
/// Runtime state of a tracked entity
/// </summary>
public enum EntityState {
    /// <summary> Entity is active and visible </summary>
    Active,
    /// <summary> Entity has been queued for despawn (awaiting cleanup delay) </summary>
    Despawning,
    /// <summary> Entity has been fully removed and should not be considered valid </summary>
    Removed
}

/// <summary>
/// Represents a dual-keyed record for tracking entities or world objects.
/// </summary>
/// <typeparam name="TPrimaryKey">Type of the primary identifier (e.g., string entity ID)</typeparam>
/// <typeparam name="TSecondaryKey">Type of the secondary identifier (e.g., network Guid)</typeparam>
/// <typeparam name="TEntity">Type of the underlying entity/object being tracked</typeparam>
public class EntityRecord<TPrimaryKey, TSecondaryKey, TEntity> where TEntity : class {
    public TPrimaryKey PrimaryKey { get; }
    public TSecondaryKey SecondaryKey { get; }
    public TEntity Entity { get; }
    /// <summary>
    /// This is changed by EntityManager under its lock. MarkForDespawn moves Active to Despawning
    /// and RemoveEntity sets Removed.
    /// </summary>
    public EntityState State { get; set; }
    public int SpawnTick { get; }
    /// <summary>
    /// This is null until MarkForDespawn. It holds the tick the despawn was requested, not the tick
    /// of removal.
    /// </summary>
    public int? DespawnTick { get; set; }
    public Dictionary<string, object> CustomData { get; } = [];

    public EntityRecord(TPrimaryKey primaryKey, TSecondaryKey secondaryKey, TEntity entity, int spawnTick) {
        PrimaryKey = primaryKey;
        SecondaryKey = secondaryKey;
        Entity = entity;
        SpawnTick = spawnTick;
        State = EntityState.Active;
    }
}

/// <summary>
/// Thread-safe manager that tracks and queues entity lifecycle events.
/// </summary>
/// <typeparam name="TPrimaryKey">Type of the primary identifier (e.g., string entity ID)</typeparam>
/// <typeparam name="TSecondaryKey">Type of the secondary identifier (e.g., network Guid)</typeparam>
/// <typeparam name="TEntity">Type of the underlying entity/object being tracked</typeparam>
public class EntityManager<TPrimaryKey, TSecondaryKey, TEntity> where TEntity : class {
    private readonly object _lock = new();
    private readonly Dictionary<TPrimaryKey, EntityRecord<TPrimaryKey, TSecondaryKey, TEntity>> _byPrimaryKey = [];
    private readonly Dictionary<TSecondaryKey, EntityRecord<TPrimaryKey, TSecondaryKey, TEntity>> _bySecondaryKey = [];
    /// <summary>
    /// This index is keyed on the entity object using TEntity's own equality. A class without an
    /// Equals override is matched by reference.
    /// </summary>
    private readonly Dictionary<TEntity, EntityRecord<TPrimaryKey, TSecondaryKey, TEntity>> _byEntity = [];

    /// <summary>
    /// All three events are raised while _lock is held. Handlers on the same thread can call back
    /// into the manager, since the lock is reentrant, but other threads wait until the handler
    /// returns.
    /// </summary>
    public event Action<EntityRecord<TPrimaryKey, TSecondaryKey, TEntity>> EntitySpawned;
    public event Action<EntityRecord<TPrimaryKey, TSecondaryKey, TEntity>> EntityDespawned;
    public event Action<EntityRecord<TPrimaryKey, TSecondaryKey, TEntity>, EntityRecord<TPrimaryKey, TSecondaryKey, TEntity>> EntityReplaced;

    /// <summary>
    /// Adds a new entity to the tracking manager
    /// </summary>
    public void AddEntity(TPrimaryKey primaryKey, TSecondaryKey secondaryKey, TEntity entity, int currentTick) {
        lock (_lock) {
            // Both keys are checked before anything is written, so a rejected add leaves all three
            // maps unchanged. An entity already tracked under other keys is not rejected; its
            // _byEntity entry is pointed at the new record.
            if (_byPrimaryKey.ContainsKey(primaryKey))
                throw new InvalidOperationException($"Primary key {primaryKey} already exists");
            if (_bySecondaryKey.ContainsKey(secondaryKey))
                throw new InvalidOperationException($"Secondary key {secondaryKey} already exists");

            var record = new EntityRecord<TPrimaryKey, TSecondaryKey, TEntity>(primaryKey, secondaryKey, entity, currentTick);
            _byPrimaryKey[primaryKey] = record;
            _bySecondaryKey[secondaryKey] = record;
            _byEntity[entity] = record;

            EntitySpawned?.Invoke(record);
        }
    }

    /// <summary>
    /// Replaces an existing entity record
    /// </summary>
    public void ReplaceEntity(TPrimaryKey oldPrimaryKey, TPrimaryKey newPrimaryKey, TSecondaryKey secondaryKey, TEntity newEntity, int currentTick) {
        lock (_lock) {
            // The new record starts Active with SpawnTick = currentTick, so a pending despawn on
            // the old record is not carried over. The old record's State is left as it was.
            if (!_byPrimaryKey.TryGetValue(oldPrimaryKey, out var oldRecord))
                throw new InvalidOperationException($"Old primary key {oldPrimaryKey} not found");

            // Remove old
            _byPrimaryKey.Remove(oldPrimaryKey);
            // Removal must come before the adds below. When the new keys or entity equal the old
            // ones, removing afterwards would delete the new record.
            _bySecondaryKey.Remove(oldRecord.SecondaryKey);
            _byEntity.Remove(oldRecord.Entity);

            // Add new
            var newRecord = new EntityRecord<TPrimaryKey, TSecondaryKey, TEntity>(newPrimaryKey, secondaryKey, newEntity, currentTick);
            // New keys are written by indexer with no uniqueness check. A record already stored
            // under newPrimaryKey or secondaryKey is overwritten in that map only.
            _byPrimaryKey[newPrimaryKey] = newRecord;
            _bySecondaryKey[secondaryKey] = newRecord;
            _byEntity[newEntity] = newRecord;

            EntityReplaced?.Invoke(oldRecord, newRecord);
        }
    }

    /// <summary>
    /// Marks an entity for despawn. It will be removed after the despawn delay.
    /// </summary>
    public void MarkForDespawn(TPrimaryKey primaryKey, int currentTick) {
        lock (_lock) {
            // Unknown keys are ignored. Only Active records are marked, so repeated calls keep the
            // first DespawnTick and do not restart the delay.
            if (_byPrimaryKey.TryGetValue(primaryKey, out var record)) {
                if (record.State == EntityState.Active) {
                    record.State = EntityState.Despawning;
                    record.DespawnTick = currentTick;
                }
            }
        }
    }

    /// <summary>
    /// Processes despawn queue, removing entities that have exceeded their delay.
    /// </summary>
    public void ProcessDespawnQueue(int currentTick, int despawnDelayTicks = 10) {
        lock (_lock) {
            // Keys are collected first because removing from _byPrimaryKey while enumerating its
            // Values would throw.
            var toRemove = new List<TPrimaryKey>();

            foreach (var record in _byPrimaryKey.Values) {
                if (record.State == EntityState.Despawning && record.DespawnTick.HasValue) {
                    // Example: a record marked at tick 100 with the default delay of 10 is removed
                    // on the first call with currentTick >= 110. Near int.MaxValue the sum wraps
                    // negative in unchecked arithmetic, so removal happens on the next call.
                    if (currentTick >= record.DespawnTick.Value + despawnDelayTicks) {
                        toRemove.Add(record.PrimaryKey);
                    }
                }
            }

            foreach (var key in toRemove) {
                // RemoveEntity takes _lock again, which works because the lock is reentrant on the
                // same thread. It raises EntityDespawned once per removed record.
                RemoveEntity(key);
            }
        }
    }

    /// <summary>
    /// Immediately removes an entity from tracking
    /// </summary>
    public void RemoveEntity(TPrimaryKey primaryKey) {
        lock (_lock) {
            if (_byPrimaryKey.TryGetValue(primaryKey, out var record)) {
                _byPrimaryKey.Remove(primaryKey);
                _bySecondaryKey.Remove(record.SecondaryKey);
                _byEntity.Remove(record.Entity);
                // The record is marked Removed so code still holding it, including EntityDespawned
                // handlers, can tell it is no longer tracked. Unknown keys do nothing and raise no
                // event.
                record.State = EntityState.Removed;

                EntityDespawned?.Invoke(record);
            }
        }
    }

    /// <summary>
    /// Gets an entity record by its primary key
    /// </summary>
    public bool TryGetByPrimaryKey(TPrimaryKey key, out EntityRecord<TPrimaryKey, TSecondaryKey, TEntity> record) {
        lock (_lock) {
            return _byPrimaryKey.TryGetValue(key, out record);
        }
    }

    /// <summary>
    /// Gets an entity record by its primary key
    /// </summary>
    public EntityRecord<TPrimaryKey, TSecondaryKey, TEntity> GetByPrimaryKey(TPrimaryKey key) {
        lock (_lock) {
            // This throws KeyNotFoundException when the key is absent; use TryGetByPrimaryKey when
            // absence is expected.
            return _byPrimaryKey[key];
        }
    }

    /// <summary>
    /// Gets an entity record by its secondary key
    /// </summary>
    public bool TryGetBySecondaryKey(TSecondaryKey key, out EntityRecord<TPrimaryKey, TSecondaryKey, TEntity> record) {
        lock (_lock) {
            return _bySecondaryKey.TryGetValue(key, out record);
        }
    }

    /// <summary>
    /// Gets an entity record by the entity itself
    /// </summary>
    public bool TryGetByEntity(TEntity entity, out EntityRecord<TPrimaryKey, TSecondaryKey, TEntity> record) {
        lock (_lock) {
            return _byEntity.TryGetValue(entity, out record);
        }
    }

    /// <summary>
    /// Gets all tracked entity records
    /// </summary>
    public IReadOnlyList<EntityRecord<TPrimaryKey, TSecondaryKey, TEntity>> GetAllRecords() {
        lock (_lock) {
            // This returns a new list, so callers can enumerate it outside the lock. The records
            // in it are the same live objects.
            return [.. _byPrimaryKey.Values];
        }
    }

    /// <summary>
    /// Gets all active (non-despawning) entity records
    /// </summary>
    public IReadOnlyList<EntityRecord<TPrimaryKey, TSecondaryKey, TEntity>> GetActiveRecords() {
        lock (_lock) {
            // Despawning records are still tracked and counted by Count but are left out here.
            return [.. _byPrimaryKey.Values.Where(r => r.State == EntityState.Active)];
        }
    }

    /// <summary>
    /// Gets the total count of tracked entities
    /// </summary>
    public int Count {
        get { lock (_lock) return _byPrimaryKey.Count; }
    }

    /// <summary>
    /// Clears all tracked entities
    /// </summary>
    public void Clear() {
        lock (_lock) {
            // This raises no EntityDespawned events and leaves each record's State as it was.
            _byPrimaryKey.Clear();
            _bySecondaryKey.Clear();
            _byEntity.Clear();
        }
    }
}
