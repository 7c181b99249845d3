/*
 * Builds every simulation system from one shared SimulationContext and bundles them so a host can
 * tick and reset them together. SimulationSystemsFactory.Create constructs the systems in
 * dependency order and hands shared services (damage, wallet, inventory, projectiles, waves,
 * skills) to the systems that consume them. It then packs everything into a SimulationSystems
 * whose required init-only properties must all be named in one object initializer. Besides holding
 * the systems, the bundle owns player entry and session resets. EnsurePlayer reapplies role flags
 * on every call but places and initializes a player only once, choosing an arena through a
 * load-aware placement policy. PerformArenaReset clears the context's session data first and then
 * each system's own session state.
 */
using System;
using BrileTec.Shared.Items;
using System.Linq;
using System.Numerics;
using BrileTec.Shared;
using BrileTec.Shared.Events;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.World;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Placement;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Trade;

namespace BrileTec.Simulation.Core;

/// <summary>
/// Bundle of all simulation systems.
/// </summary>
public sealed class SimulationSystems
{
    /// <summary>
    /// The same context handed to the factory and to every system; player lookup, grids, layout,
    /// capacity signal and the current tick all come from it.
    /// </summary>
    private readonly SimulationContext _context;
    /// <summary>
    /// Each bundle owns its own policy instance, which SelectArenaForPlayer consults on every first
    /// spawn.
    /// </summary>
    private readonly IPlayerPlacementPolicy _placementPolicy = new LoadAwarePlacementPolicy();

    /// <summary>
    /// Internal, so code outside the assembly obtains a bundle only through the factory; the
    /// systems arrive afterwards through the required init properties.
    /// </summary>
    internal SimulationSystems(SimulationContext context)
    {
        _context = context;
    }

    public required InputSystem Input { get; init; }
    public required AttackSystem Attack { get; init; }
    public required AISystem Ai { get; init; }
    public required PhysicsMovementSystem PhysicsMovement { get; init; }
    public required TowerSystem Tower { get; init; }
    public required ProjectileSystem Projectile { get; init; }
    public required SkillSystem Skill { get; init; }
    public required RespawnSystem Respawn { get; init; }
    public required StatusEffectSystem StatusEffect { get; init; }
    public required DamageSystem Damage { get; init; }
    public required WaveSystem Wave { get; init; }
    public required StatsSystem Stats { get; init; }
    public required ResourceSystem Resource { get; init; }
    public required EquipmentSystem Equipment { get; init; }
    public required AdminBoundItemSystem AdminBoundItem { get; init; }
    public required ProgressionSystem Progression { get; init; }
    public required NpcSystem Npc { get; init; }
    public required QuestSystem Quest { get; init; }
    public required ShopSystem Shop { get; init; }
    public required CraftingSystem Crafting { get; init; }
    public required MaterialPickupSystem MaterialPickup { get; init; }
    public required LootDropSystem LootDrop { get; init; }
    public required NeutralSpawnSystem NeutralSpawn { get; init; }
    public required ChapterOneSystem ChapterOne { get; init; }
    public required ProgressionGateSystem ProgressionGate { get; init; }
    public required FreeRoamerSystem FreeRoamer { get; init; }
    public required BrileTec.Simulation.Scenario.DecisionPointSystem DecisionPoints { get; init; }
    public required AmbientKillRewarder AmbientKillRewarder { get; init; }
    public required CompanionSpawnSystem CompanionSpawn { get; init; }
    public required IdleCleanupSystem IdleCleanup { get; init; }
    public required ChatSystem Chat { get; init; }
    public required TeleportSystem Teleport { get; init; }
    public required SnapshotSystem Snapshot { get; init; }
    public required PlayerDangerTracker PlayerDangerTracker { get; init; }
    public required InventorySystem Inventory { get; init; }
    public required IWalletService Wallet { get; init; }
    public required SettlementSystem Settlement { get; init; }
    public required TradeSystem Trade { get; init; }
    public required MarketSystem Market { get; init; }
    /// <summary>
    /// The only system not marked required; PerformArenaReset calls it with ?. so a bundle without
    /// group travel still resets.
    /// </summary>
    public GroupTravelSystem? GroupTravel { get; init; }

    /// <summary>
    /// Performs a clean game session reset by resetting all systems and player states.
    /// </summary>
    public void PerformArenaReset()
    {
        // The context is reset before any system, so the system resets that follow run against an
        // already emptied session.
        SimLogger.Info("Performing arena session reset...");

        // 1. Reset simulation data (entities, IDs)
        _context.ResetArenaSession();

        // 2. Reset simulation systems that do not survive through SimulationContext.
        Wave.Reset();
        NeutralSpawn.Reset();
        ProgressionGate.Reset();
        ChapterOne.Reset();
        GroupTravel?.Reset();
        FreeRoamer.Reset();
        AmbientKillRewarder.Reset();
        CompanionSpawn.Reset();
        // These drop per-entity movement and combat state (AI paths, physics bodies, in-flight
        // projectiles), so none of it carries over into the new session.
        Ai.ClearAllPaths();
        PhysicsMovement.ClearAllBodies();
        Projectile.ClearAll();
        StatusEffect.ClearSessionState();
        Skill.ClearTransientState();
        Snapshot.ResetForArenaSession();
        // Accessibility is recomputed only after everything else is cleared: first the single
        // navigation grid if present, then each arena grid, skipping null entries.
        _context.NavigationGrid?.RecalculateAccessibility();
        if (_context.ArenaGrids != null)
        {
            foreach (var grid in _context.ArenaGrids)
                grid?.RecalculateAccessibility();
        }

        SimLogger.Info("Arena session reset complete - wave 1 will start automatically");
    }

    /// <summary>
    /// Returns true only when this call spawned the player, and false for one already spawned; a
    /// negative id throws before any lookup. Role and host-operator flags are overwritten on every
    /// call, and god mode, god-mode intent and admin vision are switched off even for a player who
    /// is already in the world. InputSystem reaches this method through the delegate built in the
    /// factory.
    /// </summary>
    public bool EnsurePlayer(int playerId, string username, byte staffRole = 0, bool isHostOperator = false)
    {
        if (playerId < 0)
            throw new ArgumentOutOfRangeException(nameof(playerId), "Player ID must be non-negative.");

        var player = _context.GetOrCreatePlayer(playerId);
        // An existing display name is kept, so a later call with a different username does not
        // rename the player.
        if (string.IsNullOrWhiteSpace(player.DisplayName) && !string.IsNullOrWhiteSpace(username))
            player.DisplayName = username;
        player.StaffRole = staffRole;
        player.IsHostOperator = isHostOperator;
        player.GodModeActive = false;
        player.GodModeIntent = false;
        player.AdminVisionActive = false;

        // Everything below runs once per spawn; a repeat call stops here with only the flags above
        // refreshed.
        if (player.IsSpawned)
            return false;

        // Position and arena come first, then motion, input, jump and interaction state are zeroed
        // so the new spawn starts at rest.
        var (spawnX, spawnY, arenaIndex) = ResolveInitialPlayerSpawn(playerId);
        player.X = spawnX;
        player.Y = spawnY;
        player.ArenaIndex = arenaIndex;
        player.IsSpawned = true;
        player.IsAlive = true;
        player.VelocityX = 0f;
        player.VelocityY = 0f;
        player.InputX = 0f;
        player.InputY = 0f;
        player.ResetJump();
        player.ClearInteractionContext();
        // Progression is initialized before the derived-state pass, so stats and UI slots are
        // computed from the initialized player.
        Progression.InitializePlayer(player, _context.CurrentTick);
        RecomputeDerivedPlayerState(player);
        SimLogger.Event($"Player {playerId} ({player.DisplayName}) spawned at ({player.X:F1}, {player.Y:F1}) arena={player.ArenaIndex}");
        // The wave system is told only after the arena index is final.
        Wave.OnPlayerJoinedArena(playerId, player.ArenaIndex);
        return true;
    }

    /// <summary>
    /// A null player is ignored. The weapon-swap loadout is normalized before stats are
    /// recalculated, and the UI slot projections are refreshed last, so they show the normalized
    /// and recalculated state.
    /// </summary>
    public void RecomputeDerivedPlayerState(PlayerState? player)
    {
        if (player is null)
            return;

        Equipment.NormalizeWeaponSwapLoadout(player, _context.CurrentTick);
        Stats.RecalculatePlayerStats(player, _context.CurrentTick);
        player.ProjectInventoryToUiSlots();
        player.ProjectEquipmentToUiSlots();
    }

    /// <summary>
    /// Resolves the spawn in three tiers: the multi-arena layout when at least ten arena grids
    /// exist, else the single navigation grid (always arena 0), else a fixed line along X.
    /// </summary>
    private (float X, float Y, int ArenaIndex) ResolveInitialPlayerSpawn(int playerId)
    {
        var layout = _context.MultiArena;
        var grids = _context.ArenaGrids;
        if (layout != null && grids != null && grids.Length >= 10)
        {
            int arenaIndex = SelectArenaForPlayer(playerId);
            var targetGrid = grids[arenaIndex];
            if (targetGrid != null)
            {
                // The grid's per-player spawn is clamped into the arena's playable area before it
                // is validated.
                var (spawnX, spawnY) = targetGrid.GetSpawnPositionForPlayer(playerId);
                (spawnX, spawnY) = layout.ClampToPlayableArea(spawnX, spawnY, arenaIndex);
                // If the clamped point is invalid, the nearest valid cell within a search limit of
                // 36 is taken and clamped again. If no cell is found, the arena center is used
                // unclamped and unchecked, with its Z component supplying the spawn Y.
                if (!targetGrid.IsValidSpawnPosition(spawnX, spawnY))
                {
                    var nearest = targetGrid.FindNearestValidCell(spawnX, spawnY, 36);
                    if (nearest.HasValue)
                    {
                        spawnX = nearest.Value.Item1;
                        spawnY = nearest.Value.Item2;
                        (spawnX, spawnY) = layout.ClampToPlayableArea(spawnX, spawnY, arenaIndex);
                    }
                    else
                    {
                        var center = layout.ArenaCenters[arenaIndex];
                        spawnX = center.X;
                        spawnY = center.Z;
                    }
                }

                return (spawnX, spawnY, arenaIndex);
            }

            // The chosen arena has no grid, so the player is placed at that arena's center.
            var fallbackCenter = layout.ArenaCenters[arenaIndex];
            return (fallbackCenter.X, fallbackCenter.Z, arenaIndex);
        }

        if (_context.NavigationGrid is not null)
        {
            var (spawnX, spawnY) = _context.NavigationGrid.GetSpawnPositionForPlayer(playerId);
            if (_context.ArenaLayout is not null)
            {
                var bounds = _context.ArenaLayout.MovementBounds;
                // Keeps the spawn one unit inside the movement bounds; with bounds.X = 50, X is
                // clamped to [-49, 49].
                spawnX = Math.Clamp(spawnX, -bounds.X + 1, bounds.X - 1);
                spawnY = Math.Clamp(spawnY, -bounds.Y + 1, bounds.Y - 1);
            }
            return (spawnX, spawnY, 0);
        }

        // Last resort with no navigation data: player 1 lands at (0, 0), player 2 at (3, 0),
        // player 3 at (6, 0), all in arena 0.
        return ((playerId - 1) * 3f, 0f, 0);
    }

    /// <summary>
    /// Picks an arena through the shell's placement policy (see
    /// <see cref="LoadAwarePlacementPolicy"/>), from the current arena
    /// populations, the eligible arenas and the player's previous arena.
    /// Host/simulation policy — the same rule applies in any host.
    /// </summary>
    private int SelectArenaForPlayer(int playerId)
    {
        // Fixed at ten arenas, the same count that ResolveInitialPlayerSpawn requires of the grids
        // and that the factory logs. Only arena 0 starts out eligible.
        var arenaCount = 10;
        var populations = new int[arenaCount];
        var eligible = new bool[arenaCount];
        // The entrance always accepts the tutorial (hard floor rule).
        for (var a = 0; a < arenaCount; a++)
            eligible[a] = a == 0;

        // Populations count only spawned players other than this one, and ignore arena indices
        // outside 0..9.
        foreach (var p in _context.GetAllPlayers())
        {
            if (!p.IsSpawned || p.PlayerId == playerId)
                continue;
            var arena = p.ArenaIndex;
            if (arena >= 0 && arena < arenaCount)
                populations[arena]++;
        }

        // EnsurePlayer has already created the record, so this normally returns the same player;
        // its ArenaIndex from before the spawn, if in range, becomes the preferred arena.
        var existing = _context.GetPlayerIfExists(playerId);
        var preferred = existing is not null && existing.ArenaIndex >= 0 && existing.ArenaIndex < arenaCount
            ? existing.ArenaIndex
            : -1;

        // A preferred arena of 2 is redirected to 4 before it is marked eligible.
        if (preferred == 2)
            preferred = 4;
        // At most two arenas are ever eligible: arena 0 and the preferred one.
        if (preferred >= 0)
            eligible[preferred] = true;

        // PartyArena is passed as -1, the same value this method uses when there is no preferred
        // arena.
        var context = new PlacementContext
        {
            PlayerId = playerId,
            ArenaCount = arenaCount,
            ArenaPopulations = populations,
            ArenaEligible = eligible,
            PartyArena = -1,
            PreferredArena = preferred,
            SoftCapPerArena = _context.CapacitySignal.SoftCapPerArena,
        };
        // An out-of-range answer from the policy falls back to Math.Abs(playerId) % 10; for
        // example, player 23 goes to arena 3.
        var hashed = _placementPolicy.SelectArena(context);
        return hashed >= 0 && hashed < arenaCount
            ? hashed
            : Math.Abs(playerId) % arenaCount;
    }
}

/// <summary>
/// Factory for creating all simulation systems with proper dependency injection.
/// </summary>
public static class SimulationSystemsFactory
{
    /// <summary>
    /// Passed to InitializeMultiArena only when the context has no arena layout yet.
    /// </summary>
    public const float ArenaWallHeight = 2.5f;
    public const float ArenaWallSpacing = 5.5f;

    /// <summary>
    /// Only context, serverStatsProvider and inventorySystem are null-checked here. A null
    /// runtimeProfile means SimulationRuntimeProfile.Default, and its AutonomousWorldActivity flag
    /// decides both whether birds exist and whether NPCs are initialized. Each constructor below
    /// takes systems built above it, so any reordering must keep every dependency above the system
    /// that uses it.
    /// </summary>
    public static SimulationSystems Create(
        SimulationContext context,
        IPhysicsBodyDriver physicsDriver,
        int tickRate,
        Func<ServerStatsSnapshot> serverStatsProvider,
        InventorySystem inventorySystem,
        int snapshotIntervalTicks = 1,
        bool enableArmyCombat = false,
        BrileTec.Simulation.Core.SimulationRuntimeProfile? runtimeProfile = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(serverStatsProvider);
        ArgumentNullException.ThrowIfNull(inventorySystem);

        // Keep the canonical shared item table populated for deterministic host startup.
        if (ReferenceEquals(context.ItemTemplates, ItemTemplateDatabase.Shared))
            ItemTemplateDatabase.Shared.EnsureDefaults();

        // Initialize world layout if not already set
        if (context.ArenaLayout == null)
        {
            context.InitializeMultiArena(ArenaWallHeight, ArenaWallSpacing);
        }

        if (context.ArenaLayout != null)
        {
            SimLogger.Info($"World initialized: {context.ArenaLayout.WallCount} wall segments");
            SimLogger.Info($"  World bounds: +/-{context.ArenaLayout.MovementBounds.X:F1} x +/-{context.ArenaLayout.MovementBounds.Y:F1}");
            SimLogger.Info($"  Spawn points: {context.ArenaLayout.SpawnPoints.Count}");
            if (context.MultiArena is not null)
            {
                // The ten here must match the arena arrays, since ArenaThemes, ArenaSizes and
                // ArenaCenters are indexed 0..9 without bounds checks.
                const int arenaCount = 10;
                SimLogger.Info($"  Arenas: {arenaCount}, Teleport pads: {context.MultiArena.TeleportPads.Count}");
                for (int i = 0; i < arenaCount; i++)
                {
                    SimLogger.Info($"  Arena {i}: {context.MultiArena.ArenaThemes[i]}, size={context.MultiArena.ArenaSizes[i]:F0}, center=({context.MultiArena.ArenaCenters[i].X:F0},{context.MultiArena.ArenaCenters[i].Z:F0})");
                }
            }
        }

        // The wallet resolves accounts through the context's settlements and is shared by loot,
        // settlement, trade, market, shop, quest, wave and progression.
        var wallet = new WalletService(ledgerCapacity: 256, outboxCapacity: 16384, accountResolver: context.Settlements);
        var damageSystem = new DamageSystem(context);
        // When the profile has no autonomous world activity, Birds is null, and the tick runner's
        // ?. call then skips it.
        context.Birds = (runtimeProfile ?? BrileTec.Simulation.Core.SimulationRuntimeProfile.Default).AutonomousWorldActivity
            ? new BirdWildlifeSystem(context, tickRate)
            : null;
        context.HealthOrbs = new HealthOrbSystem(context, damageSystem, tickRate);
        var statusEffectSystem = new StatusEffectSystem(context, damageSystem);
        var projectileSystem = new ProjectileSystem(context, damageSystem, statusEffectSystem);
        var attackSystem = new AttackSystem(context, damageSystem, null, tickRate, projectileSystem);
        var towerSystem = new TowerSystem(damageSystem, projectileSystem);
        var statsSystem = new StatsSystem(context.GameData, context.ItemTemplates, tickRate);
        var resourceSystem = new ResourceSystem(context.GameData, tickRate, context.ItemTemplates);
        var equipmentSystem = new EquipmentSystem(context.ItemTemplates, inventorySystem, statsSystem, context.EventBus);
        var adminBoundItemSystem = new AdminBoundItemSystem(context.ItemTemplates, equipmentSystem, statsSystem);
        var npcSystem = new NpcSystem(context, context.GameData);
        if ((runtimeProfile ?? BrileTec.Simulation.Core.SimulationRuntimeProfile.Default).AutonomousWorldActivity)
            npcSystem.Initialize();
        var materialPickupSystem = new MaterialPickupSystem(context.GameData, context.ItemTemplates, inventorySystem);
        var lootDropSystem = new LootDropSystem(wallet, inventorySystem);
        var neutralSpawnSystem = new NeutralSpawnSystem(context.GameData, tickRate);
        var idleCleanupSystem = new IdleCleanupSystem(tickRate);
        var chatSystem = new ChatSystem(context);
        var settlementSystem = new SettlementSystem(context, wallet, damageSystem, inventorySystem);
        var tradeSystem = new TradeSystem(context, wallet, inventorySystem);
        var marketSystem = new MarketSystem(context, wallet, inventorySystem, tradeSystem);
        var skillSystem = new SkillSystem(context, context.GameData, damageSystem, statusEffectSystem, statsSystem, projectileSystem, equipmentSystem, tickRate, attackSystem);
        // The AI takes the skill system's enemy skills, so the skill system has to be constructed
        // first.
        var aiSystem = new AISystem(context, damageSystem, enableArmyCombat, statusEffectSystem, projectileSystem, skillSystem.EnemySkills);
        var progressionSystem = new ProgressionSystem(context, context.GameData, context.ItemTemplates, inventorySystem, equipmentSystem, statsSystem, wallet, skillSystem);
        var shopSystem = new ShopSystem(context, context.GameData, context.ItemTemplates, inventorySystem, npcSystem, wallet, tradeSystem);
        var questSystem = new QuestSystem(context, context.GameData, inventorySystem, progressionSystem, npcSystem, wallet);
        var respawnSystem = new RespawnSystem(context, tickRate);
        // The wave system is built before gates, free roamers, crafting, companions and decision
        // points, all of which take it or the AI.
        var waveSystem = new WaveSystem(context, wallet, tickRate, aiSystem);
        var progressionGateSystem = new ProgressionGateSystem(context, tickRate, waveSystem, damageSystem, statusEffectSystem);
        var freeRoamerSystem = new FreeRoamerSystem(context, tickRate, waveSystem, progressionGateSystem, aiSystem.CourageCycle);
        var craftingSystem = new CraftingSystem(context, context.GameData, inventorySystem, npcSystem, tradeSystem, waveSystem);
        var companionSpawnSystem = new CompanionSpawnSystem(tickRate, aiSystem);
        var decisionPointSystem = new BrileTec.Simulation.Scenario.DecisionPointSystem(
            context,
            tickRate,
            wallet,
            null,
            waveSystem,
            questSystem,
            inventorySystem,
            damageSystem);
        var ambientKillRewarder = new AmbientKillRewarder();
        var playerDangerTracker = new PlayerDangerTracker(context);
        var snapshotSystem = new SnapshotSystem(context, playerDangerTracker, snapshotIntervalTicks, projectileSystem, aiSystem, waveSystem, skillSystem, new CombatReadoutBuilder(context, statsSystem, skillSystem, attackSystem, tickRate, enableArmyCombat), serverStatsProvider, decisionPointSystem, marketSystem);
        var physicsMovementSystem = new PhysicsMovementSystem(context, physicsDriver);
        // Movement observation for the first-watch quest is routed from physics to the quest
        // system through this delegate.
        physicsMovementSystem.FirstWatchMovementObserver = questSystem.ObserveFirstWatchMovement;
        var teleportSystem = new TeleportSystem(context, playerDangerTracker, progressionGateSystem);
        teleportSystem.BypassNotifier = new GodModeBypassNotifier(context, waveSystem.SendGameMessage);
        var groupTravelSystem = new GroupTravelSystem(context, teleportSystem);
        // Damage and AI depend on each other, so damage is built without the AI and linked here
        // once the AI exists.
        damageSystem.SetAISystem(aiSystem);
        context.SetRespawnSystem(respawnSystem);
        // The context gets a delegate rather than the projectile system, and this path clears
        // without resetting projectile ids.
        context.ClearLastCartProjectiles = () => projectileSystem.ClearAll(resetIdentity: false);
        // Neutral spawns, the god-mode bypass notifier and chapter one all announce through the
        // wave system's message sender.
        neutralSpawnSystem.Announce = waveSystem.SendGameMessage;

        var chapterOneSystem = new ChapterOneSystem(context, questSystem, teleportSystem, snapshotSystem)
        {
            Announce = waveSystem.SendGameMessage
        };

        // The lambda passed to InputSystem captures this variable, and the ! suppresses only the
        // nullability warning. Invoking the delegate before the assignment below would throw
        // NullReferenceException; after it, the delegate reaches the finished bundle's
        // EnsurePlayer.
        SimulationSystems? systems = null;
        var inputSystem = new InputSystem(context, wallet, inventorySystem, waveSystem, teleportSystem, groupTravelSystem, attackSystem, damageSystem, statusEffectSystem, respawnSystem, skillSystem, statsSystem, equipmentSystem, npcSystem, shopSystem, questSystem, craftingSystem, companionSpawnSystem, chatSystem, decisionPointSystem, progressionSystem, aiSystem, tradeSystem, marketSystem, (id, name) => systems!.EnsurePlayer(id, name));

        systems = new SimulationSystems(context)
        {
            Input = inputSystem,
            Attack = attackSystem,
            Ai = aiSystem,
            PhysicsMovement = physicsMovementSystem,
            Tower = towerSystem,
            Projectile = projectileSystem,
            Skill = skillSystem,
            Respawn = respawnSystem,
            StatusEffect = statusEffectSystem,
            Damage = damageSystem,
            Wave = waveSystem,
            Stats = statsSystem,
            Resource = resourceSystem,
            Equipment = equipmentSystem,
            AdminBoundItem = adminBoundItemSystem,
            Progression = progressionSystem,
            Npc = npcSystem,
            Quest = questSystem,
            Shop = shopSystem,
            Crafting = craftingSystem,
            MaterialPickup = materialPickupSystem,
            LootDrop = lootDropSystem,
            NeutralSpawn = neutralSpawnSystem,
            ProgressionGate = progressionGateSystem,
            ChapterOne = chapterOneSystem,
            FreeRoamer = freeRoamerSystem,
            DecisionPoints = decisionPointSystem,
            AmbientKillRewarder = ambientKillRewarder,
            CompanionSpawn = companionSpawnSystem,
            IdleCleanup = idleCleanupSystem,
            Chat = chatSystem,
            Teleport = teleportSystem,
            Snapshot = snapshotSystem,
            PlayerDangerTracker = playerDangerTracker,
            Inventory = inventorySystem,
            Wallet = wallet,
            Settlement = settlementSystem,
            Trade = tradeSystem,
            Market = marketSystem,
            GroupTravel = groupTravelSystem
        };
        // Portable imports are configured with the stats system once the bundle is complete, as
        // the last step before returning.
        context.ConfigurePortableImports(statsSystem);
        return systems;
    }
}
