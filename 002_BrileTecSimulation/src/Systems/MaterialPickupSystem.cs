/*
 * Spawns ambient material pickups into the simulation world and awards pickups to the players
 * touching them. Each update seeds per-city resource pickups when a regional world exists, or
 * wave-filtered ambient pickups otherwise, and then scans every world pickup and gives each one to
 * at most one eligible player in range. Spawn positions come from TryResolveSpawnPosition, which
 * tries weighted cluster anchors, then a seeded ring walk over the navigation grid, then a circle
 * search when there is no grid. Every choice is derived from definition id, ordinal, ring and
 * attempt, so the same world state yields the same positions. Respawn throttling is kept in
 * _nextSpawnTickByDefinition for ambient mode and in the world state's ResourceDeadlines for
 * regional mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;
using BrileTec.Simulation.WorldLab;
using StrideVector3 = Stride.Core.Mathematics.Vector3;

namespace BrileTec.Simulation.Systems;

public sealed class MaterialPickupSystem
{
    private readonly GameDataCatalog _data;
    private readonly IItemTemplateProvider _itemDb;
    private readonly InventorySystem _inventorySystem;
    /// <summary>
    /// Earliest tick at which EnsureSeeded may try each definition id again; a missing entry means
    /// the definition is eligible now. This lives on the instance, not in world state, and is
    /// written only after a blocked spawn or a successful spawn with positive RespawnTicks.
    /// </summary>
    private readonly Dictionary<int, long> _nextSpawnTickByDefinition = new();

    public MaterialPickupSystem(GameDataCatalog data, IItemTemplateProvider itemDb, InventorySystem inventorySystem)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _itemDb = itemDb ?? throw new ArgumentNullException(nameof(itemDb));
        _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
    }

    /// <summary>
    /// Ambient seeding is always enabled here; it still runs only when no regional world is
    /// present.
    /// </summary>
    public void Update(SimulationGameTime gameTime, SimulationContext context, int currentWave = 1)
    {
        Update(gameTime, context, currentWave, seedAmbient: true);
    }

    /// <summary>
    /// Passing seedAmbient false skips only the ambient branch; regional seeding and collection
    /// still run.
    /// </summary>
    internal void Update(
        SimulationGameTime gameTime,
        SimulationContext context,
        int currentWave,
        bool seedAmbient)
    {
        if (context is null)
        {
            return;
        }

        WorldLabWorld? regionalWorld = context.WorldLab;
        if (regionalWorld is not null)
        {
            regionalWorld.RecordStartingItems();
            EnsureRegionalSeeded(context, regionalWorld, context.CurrentTick);
        }
        else if (seedAmbient)
        {
            EnsureSeeded(context, context.CurrentTick, currentWave);
        }
        // Collection runs after seeding and reads the pickup list afresh, so pickups created on
        // this tick are already considered for collection.
        CollectOverlappingPickups(context, context.CurrentTick);
    }

    private void EnsureRegionalSeeded(SimulationContext context, WorldLabWorld world, int tick)
    {
        // Cities are visited in Id order so that which city claims a contested spawn position
        // first does not depend on collection order.
        foreach (WorldLabCity city in world.State.Cities.OrderBy(c => c.Id))
        {
            foreach (int definitionId in city.ResourcePickupIds)
            {
                MaterialPickupDefinition definition = _data.MaterialPickups[definitionId];
                // The key pairs city and definition, for example "3:12", so each city throttles
                // each resource on its own.
                string deadlineKey = $"{city.Id}:{definitionId}";
                if (world.State.ResourceDeadlines.TryGetValue(deadlineKey, out long deadline) && tick < deadline)
                {
                    continue;
                }

                // Only ambient pickups of this definition whose position maps to this city's arena
                // count toward its quota; copies in other arenas are ignored.
                IReadOnlyList<WorldPickupState> activePickups = context.GetAllWorldPickups();
                int active = activePickups.Count(p =>
                    p.Origin == DropOrigin.Ambient &&
                    p.SpawnDefinitionId == definitionId &&
                    context.MultiArena.GetArenaIndex(p.Position.X, p.Position.Z) == city.ArenaIndex);
                // Ordinals continue from the active count so each missing slot searches from a
                // different seeded start. A MaxActive of zero spawns nothing here, unlike
                // EnsureSeeded, which raises it to one.
                for (int ordinal = active; ordinal < definition.MaxActive; ordinal++)
                {
                    if (!TryResolveSpawnPosition(
                            context,
                            definition,
                            ordinal,
                            activePickups,
                            out Vector3 position,
                            new Vector2(city.X, city.Z),
                            context.GetGridForArena(city.ArenaIndex)))
                    {
                        // Stops at the first slot with no free position; the deadline below is
                        // still written, so the retry waits.
                        break;
                    }

                    context.CreateWorldPickup(
                        definition.ItemTemplateId,
                        Math.Max(1, definition.Quantity),
                        position,
                        tick,
                        Math.Max(0.25f, definition.CollectionRadius),
                        announceOnSpawn: false,
                        durability: -1,
                        lifecycle: WorldDropLifecycle.Ambient(definitionId));
                    // The list is re-read so the next search keeps its 1.2-unit spacing from the
                    // pickup just created.
                    activePickups = context.GetAllWorldPickups();
                }

                // The deadline is written after every visit, even when nothing spawned.
                // RespawnTicks is scaled by the tuning multiplier, rounded up and raised to at
                // least 50: 120 × 0.5 gives tick + 60, while 40 × 1.0 gives tick + 50.
                world.State.ResourceDeadlines[deadlineKey] = tick + Math.Max(50L, (long)Math.Ceiling(definition.RespawnTicks * world.Definition.Tuning.ResourceIntervalMultiplier));
            }
        }
    }

    public void EnsureSeeded(SimulationContext context, int currentTick, int currentWave = 1)
    {
        if (context is null)
        {
            return;
        }

        IReadOnlyList<WorldPickupState> activePickups = context.GetAllWorldPickups();
        foreach (MaterialPickupDefinition definition in _data.MaterialPickups.Values)
        {
            // Skips definitions outside the wave, with an unknown item template, or still
            // throttled; && binds tighter than ||, so the throttle lookup and tick test form one
            // condition.
            if (!CoversWave(definition, currentWave) ||
                !_itemDb.TryGet(definition.ItemTemplateId, out _) ||
                _nextSpawnTickByDefinition.TryGetValue(definition.Id, out long nextSpawnTick) && currentTick < nextSpawnTick)
            {
                continue;
            }

            // Counts across the whole world, not per arena.
            int active = CountActive(activePickups, definition.Id);
            // A MaxActive of zero or below still targets one pickup.
            int targetActive = Math.Max(1, definition.MaxActive);
            bool spawnedAny = false;
            bool spawnBlocked = false;
            for (int ordinal = active; ordinal < targetActive; ordinal++)
            {
                if (!TryResolveSpawnPosition(
                        context,
                        definition,
                        ordinal,
                        activePickups,
                        out Vector3 position))
                {
                    spawnBlocked = true;
                    break;
                }

                context.CreateWorldPickup(
                    definition.ItemTemplateId,
                    Math.Max(1, definition.Quantity),
                    position,
                    currentTick,
                    Math.Max(0.25f, definition.CollectionRadius),
                    announceOnSpawn: false,
                    durability: -1,
                    lifecycle: WorldDropLifecycle.Ambient(definition.Id));
                activePickups = context.GetAllWorldPickups();
                spawnedAny = true;
            }

            // A blocked spawn retries after at least 50 ticks; a successful spawn waits
            // RespawnTicks when that is positive. When the definition was already at its target
            // nothing is written, so it is checked again on the next update. For example, blocked
            // with RespawnTicks 0 gives +50, and spawned with 200 gives +200.
            if (spawnBlocked || spawnedAny && definition.RespawnTicks > 0)
            {
                int retryTicks = spawnBlocked
                    ? Math.Max(50, definition.RespawnTicks)
                    : definition.RespawnTicks;
                _nextSpawnTickByDefinition[definition.Id] = (long)currentTick + retryTicks;
            }
        }
    }

    private void CollectOverlappingPickups(SimulationContext context, int currentTick)
    {
        IReadOnlyList<PlayerState> players = context.GetAllPlayers();
        foreach (WorldPickupState pickup in context.GetAllWorldPickups())
        {
            // Creature loot and auto-credited materials are never collected by overlap here.
            if (pickup.Origin is DropOrigin.CreatureLoot or DropOrigin.MaterialAutoCredit)
            {
                continue;
            }

            PlayerState? collector = null;
            float bestDistanceSq = float.MaxValue;
            int bestEligibilityRank = int.MaxValue;

            foreach (PlayerState player in players)
            {
                if (!player.IsSpawned ||
                    !player.IsAlive ||
                    !pickup.CanCollect(player.PlayerId, currentTick))
                {
                    continue;
                }

                float dx = player.X - pickup.Position.X;
                // The player's Y is the ground-plane coordinate matched against the pickup's Z.
                // The reach is the pickup radius plus the player radius, raised to at least 0.2: a
                // 0.5 pickup and a 0.1 player give 0.7, so distanceSq must be at most 0.49.
                float dz = player.Y - pickup.Position.Z;
                float collectionRadius = pickup.CollectionRadius + Math.Max(0.2f, player.Radius);
                float distanceSq = dx * dx + dz * dz;
                if (distanceSq > collectionRadius * collectionRadius)
                {
                    continue;
                }

                InventoryComponent inventoryState = player.InventoryState;
                // A player without room is skipped, so the pickup can go to another player in
                // range instead.
                if (!_inventorySystem.CanFitLootItem(
                        in inventoryState,
                        pickup.ItemTemplateId,
                        pickup.Quantity,
                        pickup.Durability))
                {
                    continue;
                }

                // Rank 0 goes only to the owner while protection lasts; every other eligible
                // player, the owner included after ProtectedUntilTick, ranks 1.
                int eligibilityRank = pickup.OwnerPlayerId > 0 && currentTick < pickup.ProtectedUntilTick && pickup.OwnerPlayerId == player.PlayerId ? 0 : 1;

                // Best candidate is the lowest rank, then the shortest distance, then the lowest
                // PlayerId, so ties resolve the same way whatever the player order.
                if (collector is null ||
                    eligibilityRank < bestEligibilityRank ||
                    eligibilityRank == bestEligibilityRank && distanceSq < bestDistanceSq ||
                    eligibilityRank == bestEligibilityRank && distanceSq == bestDistanceSq && player.PlayerId < collector.PlayerId)
                {
                    collector = player;
                    bestDistanceSq = distanceSq;
                    bestEligibilityRank = eligibilityRank;
                }
            }

            if (collector is not null)
            {
                // The result is ignored; a failed commit leaves the pickup in place for later
                // ticks.
                TryCollectPickup(context, _inventorySystem, collector, pickup, currentTick);
            }
        }
    }

    /// <summary>
    /// Repeats the eligibility and fit checks because callers outside the overlap scan use it
    /// directly. Health orbs are always refused.
    /// </summary>
    internal static bool TryCollectPickup(
        SimulationContext context,
        InventorySystem inventorySystem,
        PlayerState player,
        WorldPickupState pickup,
        int currentTick)
    {
        if (pickup.IsHealthOrb ||
            !pickup.CanCollect(player.PlayerId, currentTick) ||
            !player.IsAlive ||
            !player.IsSpawned)
        {
            return false;
        }

        // Works on a local inventory that is written back to the player only after the commit
        // succeeds.
        InventoryComponent inventory = player.InventoryState;
        if (!inventorySystem.CanFitLootItem(
                in inventory,
                pickup.ItemTemplateId,
                pickup.Quantity,
                pickup.Durability))
        {
            return false;
        }

        int added = 0;
        // The callback adds the committed pickup's current item and quantity with allowPartial
        // false, and it returns true only when the whole quantity was added.
        if (!context.TryCommitWorldPickup(
                pickup.PickupId,
                player.PlayerId,
                current =>
                {
                    added = inventorySystem.AddLootItemInstance(
                        ref inventory,
                        player.PlayerId,
                        current.ItemTemplateId,
                        current.Quantity,
                        current.Durability,
                        allowPartial: false,
                        currentTick: currentTick);
                    return added == current.Quantity;
                }))
        {
            return false;
        }

        // After write-back the UI slots are rebuilt, and the event carries the count actually
        // added.
        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();
        context.EventBus.Publish(new BrileTec.Shared.Events.ItemCollectedEvent(
            player.PlayerId,
            pickup.ItemTemplateId,
            added,
            currentTick));
        return added > 0;
    }

    private static bool CoversWave(MaterialPickupDefinition definition, int currentWave)
    {
        // Waves below 1 are treated as wave 1; both bounds are inclusive.
        int wave = Math.Max(1, currentWave);
        return definition.MinWave <= wave && definition.MaxWave >= wave;
    }

    private static int CountActive(IReadOnlyList<WorldPickupState> activePickups, int spawnDefinitionId)
    {
        int count = 0;
        for (int i = 0; i < activePickups.Count; i++)
        {
            WorldPickupState pickup = activePickups[i];
            if (pickup.Origin == DropOrigin.Ambient &&
                pickup.SpawnDefinitionId == spawnDefinitionId)
            {
                count++;
            }
        }

        return count;
    }

    internal static bool TryResolveSpawnPosition(
        SimulationContext context,
        MaterialPickupDefinition definition,
        int ordinal,
        IReadOnlyList<WorldPickupState> activePickups,
        out Vector3 position,
        Vector2? regionalCenter = null,
        NavigationGrid? regionalGrid = null)
    {
        position = default;
        Vector2 spawnCenter = regionalCenter ?? ResolveSpawnCenter(context);
        NavigationGrid? grid = regionalGrid ?? context.NavigationGrid;
        // Cluster anchors are used only outside regional mode; if no anchor yields a position, the
        // grid or circle search follows.
        if (!regionalCenter.HasValue && definition.ClusterAnchors.Count > 0 &&
            TryResolveClusterAnchorSpawn(definition, ordinal, spawnCenter, grid, activePickups, out position))
        {
            return true;
        }

        if (grid is not null)
        {
            (int centerX, int centerZ) = grid.WorldToGrid(spawnCenter.X, spawnCenter.Y);
            // The ring is raised to at least 1 so the center cell is never used; each later
            // ordinal starts one ring further out.
            int startRing = Math.Max(1, definition.SpawnRing + ordinal);
            // The largest distance from the center to any grid edge, capped at the larger
            // dimension minus one. On a 10×10 grid with the center at (2,7), this gives
            // max(2,7,7,2) = 7, then min(9,7) = 7.
            int maxRing = Math.Min(
                Math.Max(grid.Width, grid.Height) - 1,
                Math.Max(
                    Math.Max(Math.Abs(centerX), Math.Abs(grid.Width - 1 - centerX)),
                    Math.Max(Math.Abs(centerZ), Math.Abs(grid.Height - 1 - centerZ))));
            for (int ring = startRing; ring <= maxRing; ring++)
            {
                int diameter = ring * 2 + 1;
                int ringArea = diameter * diameter;
                // A seeded cell index inside the ring's full square is split into row (side) and
                // column (along) and then mapped onto the perimeter. The perimeter order is the
                // top row (dz = -ring), then the interior rows alternating left and right cells,
                // then the bottom row starting at topBottomSpan.
                int start = Math.Abs(definition.Id * 31 + ordinal * 17 + ring * 13) % ringArea;
                int side = start / diameter;
                int along = start % diameter;
                int topBottomSpan = diameter + 2 * (diameter - 2);
                // For ring 1 (diameter 3, perimeter 8, topBottomSpan 5), start 4 gives side 1 and
                // along 1, so the index is 3 + 0 + 1 = 4; sideIndex 1 is odd, so the first cell
                // tried is (+1, 0).
                int startPerimeterIndex = side == 0
                    ? along
                    : side == diameter - 1
                        ? topBottomSpan + along
                        : diameter + 2 * (side - 1) + (along != 0 ? 1 : 0);
                int perimeterLength = 8 * ring;
                // Walks all 8×ring perimeter cells once, wrapping from the seeded start.
                for (int offset = 0; offset < perimeterLength; offset++)
                {
                    int perimeterIndex = (startPerimeterIndex + offset) % perimeterLength;
                    int dx;
                    int dz;
                    if (perimeterIndex < diameter)
                    {
                        dx = perimeterIndex - ring;
                        dz = -ring;
                    }
                    else if (perimeterIndex < topBottomSpan)
                    {
                        int sideIndex = perimeterIndex - diameter;
                        // Even side indices are the left edge and odd ones the right; dz steps
                        // down one row every two indices.
                        dx = (sideIndex & 1) == 0 ? -ring : ring;
                        dz = 1 + sideIndex / 2 - ring;
                    }
                    else
                    {
                        dx = perimeterIndex - topBottomSpan - ring;
                        dz = ring;
                    }

                    int gx = centerX + dx;
                    int gz = centerZ + dz;
                    if (gx < 0 || gz < 0 || gx >= grid.Width || gz >= grid.Height ||
                        grid.GetCell(gx, gz) != BrileTec.Shared.Navigation.CellState.Open)
                    {
                        continue;
                    }

                    (float x, float z) = grid.GridToWorld(gx, gz);
                    Vector3 candidate = new(x, 0f, z);
                    if (IsTooCloseToExistingPickup(candidate, activePickups))
                    {
                        continue;
                    }

                    position = candidate;
                    return true;
                }
            }

            // With a grid present, an exhausted ring search fails outright and the circle search
            // is not tried.
            return false;
        }

        // Without a grid, six rings at radius ring × 2.5 are tried, each with max(6, ring × 6)
        // evenly spaced points from a seeded index. SpawnRing 0 at ordinal 0 gives radii 2.5 to 15
        // with 6 to 36 points.
        int fallbackRing = Math.Max(1, definition.SpawnRing + ordinal);
        for (int ring = fallbackRing; ring < fallbackRing + 6; ring++)
        {
            float distance = ring * 2.5f;
            int count = Math.Max(6, ring * 6);
            int start = Math.Abs(definition.Id * 31 + ordinal * 17 + ring * 13);
            for (int i = 0; i < count; i++)
            {
                int index = (start + i) % count;
                float angle = index / (float)count * (MathF.PI * 2f);
                Vector3 candidate = new(
                    spawnCenter.X + (float)Math.Cos(angle) * distance,
                    0f,
                    spawnCenter.Y + (float)Math.Sin(angle) * distance);
                if (IsTooCloseToExistingPickup(candidate, activePickups))
                {
                    continue;
                }

                position = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the first spawned player in list order, then the first arena spawn point, then the
    /// origin. The vector's Y holds world Z.
    /// </summary>
    private static Vector2 ResolveSpawnCenter(SimulationContext context)
    {
        foreach (PlayerState player in context.GetAllPlayers())
        {
            if (player.IsSpawned)
            {
                return new Vector2(player.X, player.Y);
            }
        }

        if (context.ArenaLayout is not null && context.ArenaLayout.SpawnPoints.Count > 0)
        {
            StrideVector3 spawn = context.ArenaLayout.SpawnPoints[0];
            return new Vector2(spawn.X, spawn.Z);
        }

        return Vector2.Zero;
    }

    private static bool IsTooCloseToExistingPickup(Vector3 candidate, IReadOnlyList<WorldPickupState> activePickups)
    {
        for (int i = 0; i < activePickups.Count; i++)
        {
            Vector3 delta = activePickups[i].Position - candidate;
            // Height is ignored; any pickup in the list, whatever its origin, within 1.2 units on
            // the ground plane blocks the candidate.
            if (delta.X * delta.X + delta.Z * delta.Z < 1.2f * 1.2f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Makes up to eight seeded attempts, each with a weighted anchor choice and a point spread
    /// evenly over that anchor's disk; negative weights count as zero.
    /// </summary>
    private static bool TryResolveClusterAnchorSpawn(
        MaterialPickupDefinition definition,
        int ordinal,
        Vector2 spawnCenter,
        NavigationGrid? grid,
        IReadOnlyList<WorldPickupState> activePickups,
        out Vector3 position)
    {
        position = default;
        float totalWeight = 0f;
        IReadOnlyList<MaterialPickupClusterAnchor> anchors = SelectClusterAnchorsForSpawnCenter(definition.ClusterAnchors, spawnCenter);
        for (int i = 0; i < anchors.Count; i++)
        {
            float weight = MathF.Max(0f, anchors[i].Weight);
            totalWeight += weight;
        }

        if (totalWeight <= 0f)
        {
            return false;
        }

        for (int attempt = 0; attempt < 8; attempt++)
        {
            // Wrapping multiplications and XOR mix id, ordinal and attempt, so the attempt
            // sequence is fixed for each definition and slot.
            uint selectionSeed = unchecked((uint)(definition.Id * unchecked((int)2654435761u) ^ unchecked((int)(uint)(ordinal * unchecked((int)16777619u))) ^ unchecked((int)(uint)(attempt * unchecked((int)374761393u)))));
            // The low 24 bits are scaled onto [0, totalWeight]. With weights 1 and 3, a selection
            // of 2.5 passes the first range (1) and lands in the second (4).
            float selection = (selectionSeed & 0xFFFFFFu) / 16777215f * totalWeight;
            // Defaults to the first anchor in case rounding leaves the selection above the final
            // accumulated range.
            MaterialPickupClusterAnchor anchor = anchors[0];
            float range = 0f;
            for (int i = 0; i < anchors.Count; i++)
            {
                range += MathF.Max(0f, anchors[i].Weight);
                if (selection <= range)
                {
                    anchor = anchors[i];
                    break;
                }
            }

            uint jitterSeed = unchecked((uint)(definition.Id * unchecked((int)1597334677u) ^ unchecked((int)(uint)(ordinal * unchecked((int)2246822519u))) ^ unchecked((int)(uint)(attempt * unchecked((int)3266489917u)))));
            // Bits 8–23 choose the radius fraction and bits 0–7 the angle, so there are 256
            // possible angles.
            float radialUnit = ((jitterSeed >> 8) & 0xFFFFu) / 65535f;
            float angleUnit = (jitterSeed & 0xFFu) / 255f;
            // The square root spreads points evenly by area instead of crowding the center; radii
            // below 0.1 are raised to 0.1.
            float distance = MathF.Sqrt(MathF.Max(0f, radialUnit)) * MathF.Max(0.1f, anchor.Radius);
            float angle = angleUnit * MathF.PI * 2f;
            float candidateX = anchor.X + MathF.Cos(angle) * distance;
            float candidateZ = anchor.Z + MathF.Sin(angle) * distance;
            Vector3 candidate = new(candidateX, 0f, candidateZ);
            if (grid is not null && !grid.IsValidSpawnPosition(candidateX, candidateZ))
            {
                continue;
            }

            if (IsTooCloseToExistingPickup(candidate, activePickups))
            {
                continue;
            }

            position = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Prefers anchors within 92 units of the spawn center. When none qualify, or there are fewer
    /// than two anchors, the original list is returned unchanged.
    /// </summary>
    private static IReadOnlyList<MaterialPickupClusterAnchor> SelectClusterAnchorsForSpawnCenter(
        IReadOnlyList<MaterialPickupClusterAnchor> anchors,
        Vector2 spawnCenter)
    {
        if (anchors.Count <= 1)
        {
            return anchors;
        }

        const float maxAnchorDistance = 92f;
        const float maxAnchorDistanceSq = maxAnchorDistance * maxAnchorDistance;
        List<MaterialPickupClusterAnchor> filtered = new(anchors.Count);
        for (int i = 0; i < anchors.Count; i++)
        {
            float dx = anchors[i].X - spawnCenter.X;
            float dz = anchors[i].Z - spawnCenter.Y;
            if (dx * dx + dz * dz > maxAnchorDistanceSq)
            {
                continue;
            }

            filtered.Add(anchors[i]);
        }

        return filtered.Count > 0 ? filtered : anchors;
    }
}
