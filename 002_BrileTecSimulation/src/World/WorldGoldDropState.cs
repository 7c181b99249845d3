/*
 * Keeps one gold pile's fixed data: where it is, how much, when it spawned, the impact that
 * scattered it and its purse tier. The constructor packs the retrieval arguments into a
 * WorldDropLifecycle, whose CanBeCollectedBy and IsExpired rules then decide who may take the pile
 * and when it is gone. ToSnapshot copies the presentation fields, plus the owner and protection
 * tick, into a GoldDropSnapshot.
 */
using BrileTec.Simulation.Snapshot;
using CombatCore.Damage;
using System.Numerics;

namespace BrileTec.Simulation.World;

/// <summary>
/// One pile of gold on the ground, with the impact that knocked it loose (for the client's
/// scatter animation) and its retrieval rules.
/// </summary>
public sealed class WorldGoldDropState
{
    public WorldGoldDropState(
        int goldDropId,
        Vector3 position,
        int amount,
        int spawnTick,
        int ownerPlayerId,
        int protectedUntilTick,
        int expireTick,
        DropOrigin origin,
        int spawnDefinitionId,
        int collectibleAfterTick,
        DamageImpactProfile impactProfile,
        float impactDirectionX,
        float impactDirectionZ,
        bool sourceIsHumanoid,
        byte goldPurseTier = 0)
    {
        GoldDropId = goldDropId;
        Position = position;
        Amount = amount;
        SpawnTick = spawnTick;
        ImpactProfile = impactProfile;
        ImpactDirectionX = impactDirectionX;
        ImpactDirectionZ = impactDirectionZ;
        SourceIsHumanoid = sourceIsHumanoid;
        GoldPurseTier = goldPurseTier;
        // Built with an initializer rather than CreatureLoot or PlayerDrop, so the origin and
        // spawn definition the caller passes are both kept, and zero ticks keep their no-limit
        // meaning.
        Lifecycle = new WorldDropLifecycle
        {
            Origin = origin,
            OwnerPlayerId = ownerPlayerId,
            ProtectedUntilTick = protectedUntilTick,
            ExpireTick = expireTick,
            CollectibleAfterTick = collectibleAfterTick,
            SpawnDefinitionId = spawnDefinitionId,
        };
    }

    public int GoldDropId { get; }
    public Vector3 Position { get; }
    public int Amount { get; }
    public int SpawnTick { get; }
    public DamageImpactProfile ImpactProfile { get; }
    public float ImpactDirectionX { get; }
    public float ImpactDirectionZ { get; }
    public bool SourceIsHumanoid { get; }
    public byte GoldPurseTier { get; }

    public WorldDropLifecycle Lifecycle { get; }
    public int OwnerPlayerId => Lifecycle.OwnerPlayerId;
    public int ProtectedUntilTick => Lifecycle.ProtectedUntilTick;
    public int ExpireTick => Lifecycle.ExpireTick;

    /// <summary>
    /// Expiry, origin, spawn definition and collectible-after tick are left out of the snapshot, so
    /// changes to them never reach it.
    /// </summary>
    public GoldDropSnapshot ToSnapshot()
        => new(GoldDropId, Position, Amount, SpawnTick, OwnerPlayerId, ProtectedUntilTick,
            ImpactProfile, ImpactDirectionX, ImpactDirectionZ, SourceIsHumanoid, GoldPurseTier);
}
