/*
 * Keeps ambient material pickups stocked around the players and hands any pickup that a player
 * overlaps to one chosen player. Each update first runs EnsureSeeded, then
 * CollectOverlappingPickups, both on the context's current tick. Seeding checks every catalog
 * definition against the current wave, its respawn timer and its active count. It then places
 * pickups in one of three ways, tried in order: weighted cluster anchors, a ring scan over the
 * navigation grid, or circles around a spawn center. The only state kept between calls is the next
 * allowed spawn tick for each definition id.
 */
using System.Numerics;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;
using BrileTec.Simulation.Snapshot;

namespace BrileTec.Simulation.Systems;

public sealed class MaterialPickupSystem
{
    private readonly GameDataCatalog _data;
    private readonly IItemTemplateProvider _itemDb;
    private readonly InventorySystem _inventorySystem;
    /// <summary>
    /// Maps a definition id to the earliest tick at which it may spawn again. It is written only
    /// after a spawn and only for definitions with positive RespawnTicks, so a definition with no
    /// entry is never held back.
    /// </summary>
    private readonly Dictionary<int, int> _nextSpawnTickByDefinition = new();

    public MaterialPickupSystem(GameDataCatalog data, IItemTemplateProvider itemDb, InventorySystem inventorySystem)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _itemDb = itemDb ?? throw new ArgumentNullException(nameof(itemDb));
        _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
    }

    /// <summary>
    /// currentWave defaults to 1, and CoversWave also treats values below 1 as wave 1.
    /// </summary>
    public void Update(SimulationGameTime gameTime, SimulationContext context, int currentWave = 1)
    {
        if (context == null)
        {
            return;
        }

        EnsureSeeded(context, context.CurrentTick, currentWave);
        CollectOverlappingPickups(context, context.CurrentTick);
    }

    public void EnsureSeeded(SimulationContext context, int currentTick, int currentWave = 1)
    {
        if (context == null)
        {
            return;
        }

        var activePickups = context.GetAllWorldPickups();
        foreach (MaterialPickupDefinition definition in _data.MaterialPickups.Values)
        {
            if (!CoversWave(definition, currentWave))
            {
                continue;
            }

            // A definition is held back only while a timer exists and has not run out. For
            // example, with RespawnTicks 300 and a spawn at tick 1000, it is skipped until tick
            // 1300. A definition with RespawnTicks 0 refills its missing slots on every call.
            if (definition.RespawnTicks > 0 &&
                _nextSpawnTickByDefinition.TryGetValue(definition.Id, out int nextSpawnTick) &&
                currentTick < nextSpawnTick)
            {
                continue;
            }

            // Definitions whose item template is unknown are skipped before any pickup is created.
            if (!_itemDb.TryGet(definition.ItemTemplateId, out _))
            {
                continue;
            }

            int activeCount = CountActive(activePickups, definition.Id);
            // A MaxActive of 0 or less is raised to 1, so every covered definition keeps at least
            // one pickup.
            int maxActive = Math.Max(1, definition.MaxActive);
            bool spawnedAny = false;
            // Only the missing slots are filled, and i becomes the ordinal that drives the
            // placement hashes. The loop stops at the first position that cannot be resolved, and
            // the remaining slots wait for a later call.
            for (int i = activeCount; i < maxActive; i++)
            {
                if (!TryResolveSpawnPosition(context, definition, i, activePickups, out Vector3 position))
                {
                    break;
                }

                context.CreateWorldPickup(
                    definition.ItemTemplateId,
                    Math.Max(1, definition.Quantity),
                    position,
                    currentTick,
                    Math.Max(0.25f, definition.CollectionRadius),
                    false,
                    -1,
                    WorldDropLifecycle.Ambient(definition.Id));
                // The list is fetched again so that the spacing check for the next slot sees the
                // pickup just created.
                activePickups = context.GetAllWorldPickups();
                spawnedAny = true;
            }

            // The timer restarts only if something spawned, so a definition that found no position
            // tries again on the next call.
            if (spawnedAny && definition.RespawnTicks > 0)
            {
                _nextSpawnTickByDefinition[definition.Id] = currentTick + definition.RespawnTicks;
            }
        }
    }

    private void CollectOverlappingPickups(SimulationContext context, int currentTick)
    {
        IReadOnlyList<PlayerState> players = context.GetAllPlayers();
        foreach (WorldPickupState pickup in context.GetAllWorldPickups())
        {
            // Pickups of the MaterialAutoCredit origin are never collected by overlap here.
            if (pickup.Origin == DropOrigin.MaterialAutoCredit)
            {
                continue;
            }

            // Picks one collector per pickup. The lowest priority wins first, then the shortest
            // squared distance, then the lower PlayerId, so the result does not depend on player
            // order.
            PlayerState? collector = null;
            float bestDistanceSq = float.MaxValue;
            int bestPriority = int.MaxValue;
            foreach (PlayerState player in players)
            {
                if (!player.IsSpawned || !player.IsAlive)
                {
                    continue;
                }

                if (!pickup.Lifecycle.CanBeCollectedBy(player.PlayerId, currentTick))
                {
                    continue;
                }

                float dx = player.X - pickup.Position.X;
                // The player's Y coordinate is paired with the pickup's world Z, because
                // collection is measured only on the ground plane.
                float dz = player.Y - pickup.Position.Z;
                // Player radii below 0.2 count as 0.2. For example, a pickup radius of 1.0 and a
                // player radius of 0.5 give a range of 1.5, compared against a squared distance of
                // 2.25.
                float collectRange = pickup.CollectionRadius + Math.Max(0.2f, player.Radius);
                float distanceSq = (dx * dx) + (dz * dz);
                if (distanceSq > (collectRange * collectRange))
                {
                    continue;
                }

                var inventory = player.InventoryState;
                if (!_inventorySystem.CanFitLootItem(in inventory, pickup.ItemTemplateId, pickup.Quantity, pickup.Durability))
                {
                    continue;
                }

                // Priority is 0 only for the owner while the protection tick has not passed. All
                // other eligible players get priority 1.
                int priority = pickup.OwnerPlayerId > 0 &&
                    currentTick < pickup.ProtectedUntilTick &&
                    pickup.OwnerPlayerId == player.PlayerId
                    ? 0
                    : 1;
                if (collector == null ||
                    priority < bestPriority ||
                    (priority == bestPriority && (distanceSq < bestDistanceSq ||
                     (distanceSq == bestDistanceSq && player.PlayerId < collector.PlayerId))))
                {
                    collector = player;
                    bestDistanceSq = distanceSq;
                    bestPriority = priority;
                }
            }

            if (collector == null)
            {
                continue;
            }

            TryCollectPickup(context, _inventorySystem, collector, pickup, currentTick);
        }
    }

    /// <summary>
    /// Checks capacity again, then removes the pickup from the world, then adds the item to a copy
    /// of the inventory. The copy is written back to the player only after that, and a collected
    /// event is published. If removal fails, nothing is granted. If the grant is partial, the
    /// pickup is still gone, a warning is logged, and the event carries the amount actually added.
    /// </summary>
    internal static bool TryCollectPickup(
        SimulationContext context,
        InventorySystem inventorySystem,
        PlayerState player,
        WorldPickupState pickup,
        int currentTick)
    {
        var inventory = player.InventoryState;
        if (!inventorySystem.CanFitLootItem(in inventory, pickup.ItemTemplateId, pickup.Quantity, pickup.Durability))
        {
            return false;
        }

        if (!context.RemoveWorldPickup(
                pickup.PickupId,
                WorldObjectRemovalReason.Collected,
                player.PlayerId))
        {
            return false;
        }

        int added = inventorySystem.AddLootItemInstance(
            ref inventory,
            player.PlayerId,
            pickup.ItemTemplateId,
            pickup.Quantity,
            pickup.Durability,
            false,
            currentTick);
        if (added != pickup.Quantity)
        {
            SimLogger.Warn($"MaterialPickup grant mismatch: player={player.PlayerId} pickup={pickup.PickupId} requested={pickup.Quantity} added={added}");
        }

        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();
        context.EventBus.Publish(new ItemCollectedEvent(player.PlayerId, pickup.ItemTemplateId, added, currentTick));
        // Returns true only when at least one unit was added, even though the pickup was already
        // removed.
        return added > 0;
    }

    /// <summary>
    /// The wave range includes both ends. For example, MinWave 2 and MaxWave 4 cover waves 2, 3 and
    /// 4.
    /// </summary>
    private static bool CoversWave(MaterialPickupDefinition definition, int currentWave)
    {
        int wave = Math.Max(1, currentWave);
        return definition.MinWave <= wave && definition.MaxWave >= wave;
    }

    /// <summary>
    /// Counts only Ambient pickups with the given definition id. Pickups of any other origin do not
    /// use up this definition's slots.
    /// </summary>
    private static int CountActive(IReadOnlyList<WorldPickupState> activePickups, int spawnDefinitionId)
    {
        int count = 0;
        for (int i = 0; i < activePickups.Count; i++)
        {
            WorldPickupState pickup = activePickups[i];
            if (pickup.Origin == DropOrigin.Ambient && pickup.SpawnDefinitionId == spawnDefinitionId)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Tries cluster anchors first when the definition has any. If that fails, it scans grid rings
    /// when a grid exists, and otherwise samples circles. When a grid exists, a failed ring scan
    /// returns false without trying the circles. Every candidate has Y = 0.
    /// </summary>
    private static bool TryResolveSpawnPosition(
        SimulationContext context,
        MaterialPickupDefinition definition,
        int ordinal,
        IReadOnlyList<WorldPickupState> activePickups,
        out Vector3 position)
    {
        position = default;
        Vector2 spawnCenter = ResolveSpawnCenter(context);
        NavigationGrid? grid = context.NavigationGrid;
        if (definition.ClusterAnchors.Count > 0 &&
            TryResolveClusterAnchorSpawn(
                definition,
                ordinal,
                spawnCenter,
                grid,
                activePickups,
                out position))
        {
            return true;
        }

        if (grid != null)
        {
            (int centerX, int centerZ) = grid.WorldToGrid(spawnCenter.X, spawnCenter.Y);
            // Higher ordinals start one ring further out, so extra slots spread outward from
            // SpawnRing.
            int minRing = Math.Max(1, definition.SpawnRing + ordinal);
            int maxRing = Math.Max(grid.Width, grid.Height);
            for (int ring = minRing; ring < maxRing; ring++)
            {
                // Each ring walks its whole (2r+1)² square but keeps only the border cells. For
                // ring 1 that is 9 indices, and the centre index 4 is skipped. The start offset
                // comes from the definition id, the ordinal and the ring. For example, with Id 2,
                // ordinal 0 and ring 1, (62+13)%9 = 3 gives the first cell (-1, 0).
                int side = (ring * 2) + 1;
                int cellsPerRing = side * side;
                int offset = Math.Abs(definition.Id * 31 + ordinal * 17 + ring * 13) % cellsPerRing;
                for (int i = 0; i < cellsPerRing; i++)
                {
                    int index = (offset + i) % cellsPerRing;
                    int dx = (index % side) - ring;
                    int dz = (index / side) - ring;
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring)
                    {
                        continue;
                    }

                    int cellX = centerX + dx;
                    int cellZ = centerZ + dz;
                    if (cellX < 0 || cellZ < 0 || cellX >= grid.Width || cellZ >= grid.Height)
                    {
                        continue;
                    }

                    if (grid.GetCell(cellX, cellZ) != CellState.Walkable)
                    {
                        continue;
                    }

                    (float candidateX, float candidateZ) = grid.GridToWorld(cellX, cellZ);
                    var candidate = new Vector3(candidateX, 0f, candidateZ);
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

        int fallbackMinRing = Math.Max(1, definition.SpawnRing + ordinal);
        // Samples six rings at 2.5 units apart, with six points per ring index. For example, ring
        // 1 has radius 2.5 and 6 points, and ring 2 has radius 5 and 12 points.
        for (int ring = fallbackMinRing; ring < fallbackMinRing + 6; ring++)
        {
            float radius = ring * 2.5f;
            int samples = Math.Max(6, ring * 6);
            int offset = Math.Abs(definition.Id * 31 + ordinal * 17 + ring * 13);
            for (int i = 0; i < samples; i++)
            {
                int sampleIndex = (offset + i) % samples;
                float angle = (float)sampleIndex / samples * MathF.PI * 2f;
                var candidate = new Vector3(
                    spawnCenter.X + ((float)Math.Cos(angle) * radius),
                    0f,
                    spawnCenter.Y + ((float)Math.Sin(angle) * radius));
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
    /// Uses the first spawned player in the order returned by GetAllPlayers. If there is none, it
    /// uses the first arena spawn point, read as X and Z. If that is missing too, it uses the
    /// origin.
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

        if (context.ArenaLayout != null && context.ArenaLayout.SpawnPoints.Count > 0)
        {
            Stride.Core.Mathematics.Vector3 spawn = context.ArenaLayout.SpawnPoints[0];
            return new Vector2(spawn.X, spawn.Z);
        }

        return Vector2.Zero;
    }

    /// <summary>
    /// Rejects any candidate within 1.2 units on the ground plane of any existing pickup, whatever
    /// its origin.
    /// </summary>
    private static bool IsTooCloseToExistingPickup(Vector3 candidate, IReadOnlyList<WorldPickupState> activePickups)
    {
        for (int i = 0; i < activePickups.Count; i++)
        {
            Vector3 delta = activePickups[i].Position - candidate;
            if (delta.X * delta.X + delta.Z * delta.Z < 1.2f * 1.2f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Makes up to 8 deterministic attempts. Each attempt picks an anchor by weight, then a point
    /// inside that anchor's radius. A candidate is kept only if it passes the grid check, when a
    /// grid exists, and the spacing check. Negative weights count as zero, and an all-zero total
    /// makes the method give up at once.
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
        IReadOnlyList<MaterialPickupClusterAnchor> anchors = SelectClusterAnchorsForSpawnCenter(
            definition.ClusterAnchors,
            spawnCenter);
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
            uint hash = unchecked((uint)(definition.Id * 2654435761L) ^
                ((uint)(ordinal * 16777619)) ^
                ((uint)(attempt * 374761393)));
            // The low 24 bits become a roll between 0 and totalWeight. With weights 1 and 3 the
            // total is 4, and a roll of 2.5 passes cumulative 1 and lands on the second anchor.
            // anchors[0] is the fallback if rounding leaves the roll above the last cumulative
            // value.
            float roll = (hash & 0x00FFFFFFu) / 16777215f * totalWeight;
            MaterialPickupClusterAnchor anchor = anchors[0];
            float cumulative = 0f;
            for (int i = 0; i < anchors.Count; i++)
            {
                cumulative += MathF.Max(0f, anchors[i].Weight);
                if (roll <= cumulative)
                {
                    anchor = anchors[i];
                    break;
                }
            }

            uint offsetHash = unchecked((uint)(definition.Id * 1597334677L) ^
                ((uint)(ordinal * 2246822519L)) ^
                ((uint)(attempt * 3266489917L)));
            float radialNoise = (offsetHash >> 8 & 0xFFFFu) / 65535f;
            float angularNoise = (offsetHash & 0xFFu) / 255f;
            // Taking the square root of the radial noise spreads points evenly over the disc's
            // area rather than bunching them at the centre. For example, a noise of 0.25 places
            // the point at half the radius. Radii below 0.1 count as 0.1.
            float distance = MathF.Sqrt(MathF.Max(0f, radialNoise)) * MathF.Max(0.1f, anchor.Radius);
            float angle = angularNoise * MathF.PI * 2f;
            float candidateX = anchor.X + (MathF.Cos(angle) * distance);
            float candidateZ = anchor.Z + (MathF.Sin(angle) * distance);
            var candidate = new Vector3(candidateX, 0f, candidateZ);
            if (grid != null && !grid.IsValidSpawnPosition(candidateX, candidateZ))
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
    /// With two or more anchors, keeps only those within 92 units of the spawn center. If none are
    /// close enough, it falls back to the full list so that seeding can still place something.
    /// </summary>
    private static IReadOnlyList<MaterialPickupClusterAnchor> SelectClusterAnchorsForSpawnCenter(
        IReadOnlyList<MaterialPickupClusterAnchor> anchors,
        Vector2 spawnCenter)
    {
        if (anchors.Count <= 1)
        {
            return anchors;
        }

        const float MaterialClusterRadiusTiles = 92f;
        const float MaterialClusterRadiusTilesSq = MaterialClusterRadiusTiles * MaterialClusterRadiusTiles;
        var nearby = new List<MaterialPickupClusterAnchor>(anchors.Count);
        for (int i = 0; i < anchors.Count; i++)
        {
            float dx = anchors[i].X - spawnCenter.X;
            float dz = anchors[i].Z - spawnCenter.Y;
            if ((dx * dx) + (dz * dz) <= MaterialClusterRadiusTilesSq)
            {
                nearby.Add(anchors[i]);
            }
        }

        return nearby.Count > 0 ? nearby : anchors;
    }
}
