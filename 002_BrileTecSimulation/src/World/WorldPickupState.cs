/*
 * Holds one pickup lying in the world. Its item, amount, place and timing are fixed at
 * construction. A lifecycle value decides who may collect it and when, and an optional
 * presentation overrides that decision. ToSnapshot projects it into the shared snapshot type.
 */
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Snapshot;
using System.Numerics;

namespace BrileTec.Simulation.World;

/// <summary>
/// One pickup in the world.
/// </summary>
public sealed class WorldPickupState
{
    /// <summary>
    /// Durability sentinel used when the caller supplies none.
    /// </summary>
    public const int UnspecifiedDurability = -1;

    /// <summary>
    /// The public constructor always creates a pickup that is not a health orb; only the internal
    /// one can set that flag.
    /// </summary>
    public WorldPickupState(
        int pickupId,
        int itemTemplateId,
        int quantity,
        Vector3 position,
        int spawnTick,
        float collectionRadius,
        bool announceOnSpawn = false,
        int durability = UnspecifiedDurability,
        WorldDropLifecycle lifecycle = default)
        : this(pickupId, itemTemplateId, quantity, position, spawnTick, collectionRadius, announceOnSpawn,
            durability, lifecycle, false)
    {
    }

    internal WorldPickupState(
        int pickupId,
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
        PickupId = pickupId;
        ItemTemplateId = itemTemplateId;
        Quantity = quantity;
        Position = position;
        SpawnTick = spawnTick;
        CollectionRadius = collectionRadius;
        AnnounceOnSpawn = announceOnSpawn;
        Durability = durability;
        Lifecycle = lifecycle;
        IsHealthOrb = isHealthOrb;
    }

    public int PickupId { get; }
    public int ItemTemplateId { get; }
    public int Quantity { get; }
    public bool IsHealthOrb { get; }
    public Vector3 Position { get; }
    public int SpawnTick { get; }
    public float CollectionRadius { get; }
    public int Durability { get; }
    public DropPresentationSnapshot? Presentation { get; set; }
    /// <summary>
    /// When a presentation is attached, its answer replaces the lifecycle check entirely, whatever
    /// the lifecycle would say.
    /// </summary>
    public bool CanCollect(int playerId, int tick)
        => Presentation?.CanCollect(playerId, tick) ?? Lifecycle.CanBeCollectedBy(playerId, tick);

    /// <summary>Server-owned retrieval and expiry semantics.</summary>
    public WorldDropLifecycle Lifecycle { get; private set; }

    public DropOrigin Origin => Lifecycle.Origin;
    public int OwnerPlayerId => Lifecycle.OwnerPlayerId;
    public int ProtectedUntilTick => Lifecycle.ProtectedUntilTick;
    public int ExpireTick => Lifecycle.ExpireTick;
    public int SpawnDefinitionId => Lifecycle.SpawnDefinitionId;
    public bool AnnounceOnSpawn { get; }

    /// <summary>
    /// Acts only on material auto-credit drops, turning their origin into creature loot. The
    /// lifecycle is read into a local, changed, and written back through the private setter. The
    /// snapshot flag is true for both origins, so ToSnapshot output stays the same.
    /// </summary>
    internal void ReleaseMaterialAutoCredit()
    {
        if (Origin != DropOrigin.MaterialAutoCredit)
            return;
        var lifecycle = Lifecycle;
        lifecycle.Origin = DropOrigin.CreatureLoot;
        Lifecycle = lifecycle;
    }

    /// <summary>Projects the pickup; the last flag marks creature loot and material auto-credit drops.</summary>
    public WorldPickupSnapshot ToSnapshot()
        => new WorldPickupSnapshot(PickupId, ItemTemplateId, Quantity, Position, SpawnTick, CollectionRadius, AnnounceOnSpawn, Origin is DropOrigin.CreatureLoot or DropOrigin.MaterialAutoCredit) { Presentation = Presentation, IsHealthOrb = IsHealthOrb };
}
