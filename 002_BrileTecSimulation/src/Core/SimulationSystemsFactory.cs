/*
 * Builds every simulation subsystem for one SimulationContext and wires them into a single graph.
 * It first loads default item templates and lays out the nine-arena map, then creates systems in
 * dependency order. Shared services such as damage, projectiles, status effects, stats, the wallet
 * and inventory go in through constructors where possible. SetX calls close the links that
 * constructors cannot, for example AI and damage referring to each other. The result is a
 * SimulationSystems with every required property set; only the physics driver, inventory system
 * and server-stats callback come from the caller.
 */
using System;
using BrileTec.Shared.Items;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Trade;

namespace BrileTec.Simulation.Core;

public static class SimulationSystemsFactory
{
    /// <summary>
    /// Wall spacing is derived from height: 2.5 × 2.2 = 5.5; both values are passed to
    /// InitializeMultiArena.
    /// </summary>
    public const float ArenaWallHeight = 2.5f;
    public const float ArenaWallSpacing = ArenaWallHeight * 2.2f;

    /// <summary>
    /// Creates simulation systems with an injected <see cref="IPhysicsBodyDriver"/>.
    ///
    /// <para><see cref="PhysicsMovementSystem"/> registers, tracks, and clears physics bodies against the
    /// supplied driver. The driver's lifecycle stays with the caller; this factory does not dispose it.</para>
    /// </summary>
    public static SimulationSystems Create(
        SimulationContext context,
        IPhysicsBodyDriver physicsDriver,
        int tickRate,
        Func<ServerStatsSnapshot> serverStatsProvider,
        InventorySystem inventorySystem,
        int snapshotIntervalTicks = 1,
        bool enableArmyCombat = false)
    {
        // Context, stats provider and inventory are checked before item defaults or the arena
        // layout are touched, so a null argument fails with no side effects.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(serverStatsProvider);
        ArgumentNullException.ThrowIfNull(inventorySystem);

        // Defaults are ensured on the shared template database before the stats, resource,
        // equipment, progression, shop and pickup systems that read it are built.
        ItemTemplateDatabase.Shared.EnsureDefaults();

        // Initialize the 9-arena free-play layout with baked-in wall segments.
        context.InitializeMultiArena(ArenaWallHeight, ArenaWallSpacing);

        // The arena loop reads indices 0–8 of the themes, sizes and centers arrays, so the
        // multi-arena layout must provide at least nine entries in each.
        if (context.ArenaLayout is not null)
        {
            SimLogger.Info($"Multi-arena initialized: {context.ArenaLayout.WallCount} wall segments");
            SimLogger.Info($"  World bounds: +/-{context.ArenaLayout.MovementBounds.X:F1} x +/-{context.ArenaLayout.MovementBounds.Y:F1}");
            SimLogger.Info($"  Spawn points: {context.ArenaLayout.SpawnPoints.Count}");
            if (context.MultiArena is not null)
            {
                SimLogger.Info($"  Arenas: {9}, Teleport pads: {context.MultiArena.TeleportPads.Count}");
                for (var zone = 0; zone < 9; zone++)
                {
                    SimLogger.Info($"  Arena {zone}: {context.MultiArena.ArenaThemes[zone]}, size={context.MultiArena.ArenaSizes[zone]:F0}, center=({context.MultiArena.ArenaCenters[zone].X:F0},{context.MultiArena.ArenaCenters[zone].Z:F0})");
                }
            }
        }

        // This single wallet is handed to input, progression, shop, quest, loot, settlement,
        // trade, market, wave and decision-point systems and is exposed as Wallet, so all balances
        // go through one instance.
        var walletService = new WalletService(256, 16384);
        // Built first because attack, AI, projectiles, status effects, skills, settlement, towers
        // and the progression gate all take this same damage system.
        var damageSystem = new DamageSystem(context);
        var attackSystem = new AttackSystem(context, damageSystem, tickRate: tickRate);
        var inputSystem = new InputSystem(context, walletService, inventorySystem);
        // Input is wired by setter calls here and much further down, because most of the systems
        // it reaches do not exist yet at this point.
        inputSystem.SetAttackSystem(attackSystem);
        inputSystem.SetDamageSystem(damageSystem);
        var aiSystem = new AISystem(context, damageSystem, enableArmyCombat);
        var towerSystem = new TowerSystem();
        var projectileSystem = new ProjectileSystem(context, damageSystem);
        // The attack, AI, tower, skill and snapshot systems all share this one projectile system.
        attackSystem.SetProjectileSystem(projectileSystem);
        aiSystem.SetProjectileSystem(projectileSystem);
        var statusEffectSystem = new StatusEffectSystem(context, damageSystem);
        aiSystem.SetStatusEffectSystem(statusEffectSystem);
        projectileSystem.SetStatusEffectSystem(statusEffectSystem);

        // StatsSystem -> ResourceSystem -> EquipmentSystem processing order.
        var statsSystem = new StatsSystem(context.GameData, ItemTemplateDatabase.Shared, tickRate);
        var resourceSystem = new ResourceSystem(context.GameData, tickRate, ItemTemplateDatabase.Shared);
        // Equipment takes the stats system built just above, and progression then takes stats,
        // equipment, inventory and the wallet.
        var equipmentSystem = new EquipmentSystem(ItemTemplateDatabase.Shared, inventorySystem, statsSystem);
        var progressionSystem = new ProgressionSystem(context, context.GameData, ItemTemplateDatabase.Shared, inventorySystem, equipmentSystem, statsSystem, walletService);
        var npcSystem = new NpcSystem(context, context.GameData);
        // Initialized right after construction and before shop, quest and crafting, which all take
        // the NPC system in their constructors.
        npcSystem.Initialize();
        var shopSystem = new ShopSystem(context, context.GameData, ItemTemplateDatabase.Shared, inventorySystem, npcSystem, walletService);
        var questSystem = new QuestSystem(context, context.GameData, inventorySystem, progressionSystem, npcSystem, walletService);
        var craftingSystem = new CraftingSystem(context, context.GameData, inventorySystem, npcSystem);
        var materialPickupSystem = new MaterialPickupSystem(context.GameData, ItemTemplateDatabase.Shared, inventorySystem);

        var lootDropSystem = new LootDropSystem(walletService, inventorySystem);

        var neutralSpawnSystem = new NeutralSpawnSystem(context.GameData, tickRate);
        var companionSpawnSystem = new CompanionSpawnSystem(tickRate);
        var idleCleanupSystem = new IdleCleanupSystem(tickRate);
        var chatSystem = new ChatSystem(context);
        var settlementSystem = new SettlementSystem(context, walletService, damageSystem, inventorySystem);
        // The wallet resolves accounts through the context's settlements, hooked up here after the
        // settlement system has been built.
        walletService.SetAccountResolver(context.Settlements);
        var tradeSystem = new TradeSystem(context, walletService, inventorySystem);
        var marketSystem = new MarketSystem(context, walletService, inventorySystem);
        // The trade system serves as the trade lock provider for market, shop and crafting.
        marketSystem.SetTradeLockProvider(tradeSystem);
        shopSystem.SetTradeLockProvider(tradeSystem);
        craftingSystem.SetTradeLockProvider(tradeSystem);
        inputSystem.SetTradeSystem(tradeSystem);
        inputSystem.SetMarketSystem(marketSystem);
        // Skills need damage, status effects, stats, projectiles and equipment, so they can only
        // be built after all of those exist.
        var skillSystem = new SkillSystem(
            context,
            context.GameData,
            damageSystem,
            statusEffectSystem,
            statsSystem,
            projectileSystem,
            equipmentSystem,
            tickRate);
        skillSystem.SetAttackSystem(attackSystem);
        // The AI uses the enemy skill runtime owned by the skill system rather than a separate
        // instance.
        aiSystem.SetEnemySkillRuntime(skillSystem.EnemySkills);
        progressionSystem.SetSkillSystem(skillSystem);

        // Respawn: without this, a dead player would never be restored.
        var respawnSystem = new RespawnSystem(context, tickRate);

        // The wave system is built before the gate, free-roamer and decision-point systems, which
        // each receive it through SetWaveSystem.
        var waveSystem = new WaveSystem(context, walletService, tickRate);
        var progressionGateSystem = new ProgressionGateSystem(context, tickRate);
        progressionGateSystem.SetWaveSystem(waveSystem);
        progressionGateSystem.SetDamageSystem(damageSystem);
        progressionGateSystem.SetStatusEffectSystem(statusEffectSystem);

        var freeRoamerSystem = new FreeRoamerSystem(context, tickRate);
        freeRoamerSystem.SetWaveSystem(waveSystem);
        freeRoamerSystem.SetGateSystem(progressionGateSystem);

        // The wallet also serves as this system's economy policy.
        var decisionPointSystem = new DecisionPointSystem(context, tickRate, economyPolicy: walletService);
        decisionPointSystem.SetWaveSystem(waveSystem);
        craftingSystem.SetWaveSystem(waveSystem);
        decisionPointSystem.SetInventorySystem(inventorySystem);
        var ambientKillRewarder = new AmbientKillRewarder();
        // One danger tracker is shared by the snapshot and teleport systems.
        var playerDangerTracker = new PlayerDangerTracker(context);
        var snapshotSystem = new SnapshotSystem(context, playerDangerTracker, snapshotIntervalTicks);
        // Physics bodies are registered against the caller's driver.
        var physicsMovementSystem = new PhysicsMovementSystem(context, physicsDriver);
        var teleportSystem = new TeleportSystem(context, playerDangerTracker, progressionGateSystem);
        // God-mode bypass notices are sent through the wave system's game-message sender, the same
        // sink used by neutral spawns and chapter one.
        teleportSystem.BypassNotifier = new GodModeBypassNotifier(context, waveSystem.SendGameMessage);
        towerSystem.SetDamageSystem(damageSystem);
        towerSystem.SetProjectileSystem(projectileSystem);
        snapshotSystem.SetProjectileSystem(projectileSystem);
        snapshotSystem.SetAISystem(aiSystem);
        snapshotSystem.SetWaveSystem(waveSystem);
        snapshotSystem.SetSkillSystem(skillSystem);
        snapshotSystem.SetServerStatsProvider(serverStatsProvider);
        snapshotSystem.SetDecisionPointSystem(decisionPointSystem);
        snapshotSystem.SetMarketSystem(marketSystem);
        // The remaining input setters give the input system access to nearly every gameplay system
        // built above.
        inputSystem.SetWaveSystem(waveSystem);
        inputSystem.SetTeleportSystem(teleportSystem);
        inputSystem.SetRespawnSystem(respawnSystem);
        inputSystem.SetSkillSystem(skillSystem);
        inputSystem.SetStatsSystem(statsSystem);
        inputSystem.SetEquipmentSystem(equipmentSystem);
        inputSystem.SetNpcSystem(npcSystem);
        inputSystem.SetShopSystem(shopSystem);
        inputSystem.SetQuestSystem(questSystem);
        inputSystem.SetCraftingSystem(craftingSystem);
        inputSystem.SetProgressionSystem(progressionSystem);
        inputSystem.SetCompanionSpawnSystem(companionSpawnSystem);
        inputSystem.SetChatSystem(chatSystem);
        waveSystem.SetAISystem(aiSystem);
        inputSystem.SetAiSystem(aiSystem);
        decisionPointSystem.SetQuestSystem(questSystem);
        decisionPointSystem.SetDamageSystem(damageSystem);
        inputSystem.SetDecisionPointSystem(decisionPointSystem);
        companionSpawnSystem.SetAISystem(aiSystem);
        // AI was built with the damage system, and damage receives the AI here, which closes the
        // two-way link.
        damageSystem.SetAISystem(aiSystem);
        // The context also holds the respawn system, in addition to the systems object.
        context.SetRespawnSystem(respawnSystem);

        // Neutral world spawns (gazelles/bunnies) — announce critter arrivals so
        // players get a heads-up before they pop into view.
        neutralSpawnSystem.Announce = waveSystem.SendGameMessage;

        // Chapter one is built last, since it needs quest, teleport and snapshot systems that
        // already exist.
        var chapterOneSystem = new ChapterOneSystem(context, questSystem, teleportSystem, snapshotSystem)
        {
            Announce = waveSystem.SendGameMessage
        };

        // Every required property must appear in this initializer; leaving one out is a compile
        // error.
        return new SimulationSystems(context)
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
            Wallet = walletService,
            Settlement = settlementSystem,
            Trade = tradeSystem,
            Market = marketSystem,
        };
    }
}
