namespace BrileTec.Simulation.World;

/// <summary>
/// Server-owned retrieval and expiry rules of a ground drop: who may take it until when, from
/// which tick anyone may, and when it disappears. Ticks of 0 mean "no such limit"; the default
/// value is an ambient drop that anyone may take at once and that never expires.
/// </summary>
public struct WorldDropLifecycle
{
    public DropOrigin Origin { get; set; }
    public int OwnerPlayerId { get; set; }
    public int ProtectedUntilTick { get; set; }
    public int ExpireTick { get; set; }
    public int CollectibleAfterTick { get; set; }
    public int SpawnDefinitionId { get; set; }

    public static WorldDropLifecycle Ambient(int spawnDefinitionId)
        => new() { Origin = DropOrigin.Ambient, SpawnDefinitionId = spawnDefinitionId };

    public static WorldDropLifecycle CreatureLoot(int ownerPlayerId, int protectedUntilTick, int expireTick, int collectibleAfterTick)
        => new()
        {
            Origin = DropOrigin.CreatureLoot,
            OwnerPlayerId = ownerPlayerId,
            ProtectedUntilTick = protectedUntilTick,
            ExpireTick = expireTick,
            CollectibleAfterTick = collectibleAfterTick,
        };

    public static WorldDropLifecycle PlayerDrop(int ownerPlayerId, int protectedUntilTick, int expireTick = 0, int collectibleAfterTick = 0)
        => new()
        {
            Origin = DropOrigin.PlayerDrop,
            OwnerPlayerId = ownerPlayerId,
            ProtectedUntilTick = protectedUntilTick,
            ExpireTick = expireTick,
            CollectibleAfterTick = collectibleAfterTick,
        };

    /// <summary>
    /// Nobody takes the drop before it settles; after that the owner always may, and others once
    /// the protection tick is reached (or at once when the drop has no owner).
    /// </summary>
    public readonly bool CanBeCollectedBy(int playerId, int tick)
        => tick >= CollectibleAfterTick
            && (OwnerPlayerId <= 0 || playerId == OwnerPlayerId || tick >= ProtectedUntilTick);

    /// <summary>The expiry tick itself already counts as expired.</summary>
    public readonly bool IsExpired(int tick) => ExpireTick > 0 && tick >= ExpireTick;
}
