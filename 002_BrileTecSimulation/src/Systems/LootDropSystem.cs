/*
 * Settles loose loot each update. It reads gold drops, players and world pickups into reused
 * buffers, credits gold and owner-bound material pickups automatically, and then removes loot
 * containers that are empty or past expiry. For each gold drop, the owner is tried first when in
 * range and in the drop's arena. Otherwise the eligible player in range with the best priority,
 * then the shortest distance, then the lowest ID claims it. An unclaimed drop is removed once it
 * is past its ExpireTick. Gold is credited only through GoldDropCollector.TryCollect, which
 * removes the drop before crediting.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.Items;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Processes automatic pickup of loose gold drops and expiration of container
/// drops.
///
/// Tick alignment (50 Hz):
///
///   spawn tick T:
///     - protection window: T..T+deathGraceTicks-1
///     - no owner can authoritatively collect while currentTick is inside
///       the window. This is enforced both here (auto-pickup skips) and in
///       GoldDropCollector.TryCollect (manual C2SCollectGoldDrop is rejected).
///   spawn tick T + deathGraceTicks:
///     - first allowed collect tick for the named owner
///   spawn tick T + goldDropLifeTicks:
///     - drop expires
///
///   For an ownerless drop the window is the same short
///   'deathGraceTicks' and is then collectible by any other player. Ownership
///   is fixed at spawn and never transferred by amount, location, or proximity.
/// </summary>
public sealed class LootDropSystem
{
    /// <summary>
    /// Required. The constructor throws when it is null.
    /// </summary>
    private readonly IWalletService _walletService;
    private readonly InventorySystem _inventorySystem;
    /// <summary>
    /// These buffers are refilled by the context's Read calls on every update, so the lists are
    /// reused rather than reallocated.
    /// </summary>
    private readonly List<WorldGoldDropState> _goldDropBuffer = new();
    private readonly List<WorldPickupState> _worldPickupBuffer = new();
    private readonly List<PlayerState> _playerBuffer = new();

    public LootDropSystem(IWalletService walletService, InventorySystem? inventorySystem = null)
    {
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _inventorySystem = inventorySystem ?? new InventorySystem();
    }

    public void Update(SimulationContext context)
    {
        if (context == null)
            return;

        int currentTick = context.CurrentTick;

        context.ReadGoldDrops(_goldDropBuffer);
        if (_goldDropBuffer.Count > 0)
        {
            // Players are read only when drops exist. The player buffer is used only by
            // ProcessGoldDrops.
            context.ReadPlayers(_playerBuffer);
            ProcessGoldDrops(context, currentTick, _walletService);
        }

        context.ReadWorldPickups(_worldPickupBuffer);
        ProcessMaterialAutoCredits(context, currentTick);

        // Containers are expired after gold and material crediting have run in the same tick.
        ExpireContainers(context, currentTick);
    }

    private void ProcessMaterialAutoCredits(SimulationContext context, int currentTick)
    {
        for (int i = 0; i < _worldPickupBuffer.Count; i++)
        {
            var pickup = _worldPickupBuffer[i];
            // Only material auto-credit pickups bound to a real owner are credited here.
            if (pickup.Origin != DropOrigin.MaterialAutoCredit || pickup.OwnerPlayerId <= 0)
                continue;
            // Nothing is credited before the lifecycle's collectible tick.
            if (currentTick < pickup.Lifecycle.CollectibleAfterTick)
                continue;

            var owner = context.GetPlayerIfExists(pickup.OwnerPlayerId);
            if (owner == null || !owner.IsSpawned || !owner.IsAlive)
                continue;
            if (!IsOwnerInPickupArena(context, pickup, owner))
                continue;
            if (!IsWithinPickupProximity(owner, pickup))
                continue;

            var inventory = owner.InventoryState;
            // Capacity is probed against the loot slots 0..19 with the pickup's durability,
            // matching where loot items are inserted.
            if (!_inventorySystem.CanFitLootItem(in inventory, pickup.ItemTemplateId, pickup.Quantity, pickup.Durability))
            {
                // A full inventory releases the claim while the original expiry
                // clock continues.
                pickup.ReleaseMaterialAutoCredit();
                continue;
            }

            MaterialPickupSystem.TryCollectPickup(context, _inventorySystem, owner, pickup, currentTick);
        }
    }

    private void ProcessGoldDrops(SimulationContext context, int currentTick, IWalletService walletService)
    {
        for (int i = 0; i < _goldDropBuffer.Count; i++)
        {
            var drop = _goldDropBuffer[i];

            // Protected owner drop gets first crack at itself in radius.
            if (TryAutoCollectForOwner(context, drop, currentTick, walletService))
                continue;

            // Pick the nearest eligible player; a protecting owner takes precedence.
            PlayerState? best = null;
            // The starting values make the first eligible player win the comparison.
            float bestDistSq = float.MaxValue;
            int bestPriority = int.MaxValue;

            for (int p = 0; p < _playerBuffer.Count; p++)
            {
                var player = _playerBuffer[p];
                if (!player.IsSpawned || !player.IsAlive) continue;

                // The drop's lifecycle decides protection and grace timing for each player.
                if (!drop.Lifecycle.CanBeCollectedBy(player.PlayerId, currentTick))
                    continue;
                // The overflow guard mirrors the one in TryCollect. A player whose balance would
                // overflow is passed over, so another player can claim the drop instead.
                if ((long)player.Money + drop.Amount > int.MaxValue)
                    continue;

                float distSq = GoldProximityDistanceSq(player, drop, out float collectRadius);
                if (distSq > collectRadius * collectRadius)
                    continue;

                // Priority 0 goes only to the named owner while the protection window is active.
                // Everyone else, including the owner after it ends, gets 1.
                int priority = drop.OwnerPlayerId > 0 &&
                               currentTick < drop.ProtectedUntilTick &&
                               drop.OwnerPlayerId == player.PlayerId
                    ? 0
                    : 1;
                // Ties on distance go to the lower PlayerId, so the result does not depend on
                // player order. For example, two players at squared distance 4 with IDs 7 and 3
                // give the drop to 3.
                if (best == null ||
                    priority < bestPriority ||
                    (priority == bestPriority && distSq < bestDistSq) ||
                    (priority == bestPriority && distSq == bestDistSq && player.PlayerId < best.PlayerId))
                {
                    best = player;
                    bestDistSq = distSq;
                    bestPriority = priority;
                }
            }

            if (best != null)
            {
                // The claim result is ignored. A drop that is not removed is reconsidered on the
                // next update.
                GoldDropCollector.TryCollect(context, best, drop, currentTick, walletService);
            }
            else if (drop.ExpireTick > 0 && currentTick >= drop.ExpireTick)
            {
                // Expiry here applies only when no one claimed the drop. A non-positive ExpireTick
                // never expires on this path.
                context.RemoveGoldDrop(drop.GoldDropId, WorldObjectRemovalReason.Expired);
            }
        }
    }

    private static bool TryAutoCollectForOwner(SimulationContext context, WorldGoldDropState drop, int currentTick, IWalletService walletService)
    {
        // Ownerless drops, and drops before their collectible tick, skip the owner fast path.
        if (drop.OwnerPlayerId <= 0 || currentTick < drop.Lifecycle.CollectibleAfterTick)
            return false;

        var owner = context.GetPlayerIfExists(drop.OwnerPlayerId);
        if (owner == null || !owner.IsSpawned || !owner.IsAlive)
            return false;

        if (!IsOwnerInDropArena(context, drop, owner))
            return false;

        if (!IsWithinGoldProximity(owner, drop))
            return false;

        // Checked before claiming, so an owner whose balance would overflow falls through to the
        // general search.
        if ((long)owner.Money + drop.Amount > int.MaxValue)
            return false;
        // Reports success only when some gold was actually credited.
        return GoldDropCollector.TryCollect(context, owner, drop, currentTick, walletService) > 0;
    }

    private static float GoldProximityDistanceSq(PlayerState player, WorldGoldDropState drop, out float collectRadius)
    {
        float dx = player.X - drop.Position.X;
        float dz = player.Y - drop.Position.Z;
        // The pickup radius is 2.6 plus the player's radius, with the player's radius counted as
        // at least 0.2. For example, a player radius of 0.5 gives 3.1, compared as 9.61 squared.
        collectRadius = 2.6f + Math.Max(0.2f, player.Radius);
        return dx * dx + dz * dz;
    }

    internal static bool IsWithinGoldProximity(PlayerState player, WorldGoldDropState drop)
    {
        float distSq = GoldProximityDistanceSq(player, drop, out float collectRadius);
        return distSq <= collectRadius * collectRadius;
    }

    private static bool IsOwnerInDropArena(SimulationContext context, WorldGoldDropState drop, PlayerState owner)
    {
        var grid = context.MultiArena;
        if (grid == null)
            return true;
        int dropArena = grid.GetArenaIndex(drop.Position.X, drop.Position.Z);
        // A position outside every arena (a negative index) counts as matching any owner, and so
        // does having no arena grid at all.
        return dropArena < 0 || dropArena == owner.ArenaIndex;
    }

    private static bool IsWithinPickupProximity(PlayerState player, WorldPickupState pickup)
    {
        float dx = player.X - pickup.Position.X;
        float dz = player.Y - pickup.Position.Z;
        // Material pickups use their own collection radius instead of the fixed gold radius.
        float collectRadius = pickup.CollectionRadius + Math.Max(0.2f, player.Radius);
        return dx * dx + dz * dz <= collectRadius * collectRadius;
    }

    private static bool IsOwnerInPickupArena(SimulationContext context, WorldPickupState pickup, PlayerState owner)
    {
        var grid = context.MultiArena;
        if (grid == null)
            return true;
        int pickupArena = grid.GetArenaIndex(pickup.Position.X, pickup.Position.Z);
        return pickupArena < 0 || pickupArena == owner.ArenaIndex;
    }

    private static void ExpireContainers(SimulationContext context, int currentTick)
    {
        var containers = context.GetAllLootContainers();
        for (int i = 0; i < containers.Count; i++)
        {
            var container = containers[i];
            // Empty containers are removed at once, whatever their expiry tick.
            if (container.Items.Count == 0 || currentTick >= container.ExpireTick)
            {
                context.RemoveLootContainer(container.ContainerId, WorldObjectRemovalReason.Expired);
            }
        }
    }
}
