/*
 * Creates and tracks AI agents spawned for players: one owner-bound companion per player,
 * admin-spawned managed bots placed beside or in a ring around a player, and account-persistent
 * companions set at a given position. Owner-bound companions live in two dictionaries keyed by
 * owner id, holding the companion's entity id and the tick its death was first seen. Update walks
 * those owners to despawn, relocate or respawn companions. Managed bots are not tracked; spawns
 * count them by scanning all agents. Spawn points are checked against the arena's navigation grid,
 * and removals clear the agent's path when SetAISystem supplied an AISystem.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Attacks;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Server-authoritative single companion per player using pooled AI agents.
/// </summary>
public sealed class CompanionSpawnSystem
{
    // Hot-reload ring radii for roaming bot spawn (falls back to hardcoded defaults if not applied).
    // See ApplyTuning.
    private static float RoamerMinSpawnRadius = 40f;
    /// <summary>
    /// Outer edge of the roaming spawn ring; ApplyTuning keeps it at or above RoamerMinSpawnRadius.
    /// </summary>
    private static float RoamerMaxSpawnRadius = 100f;
    /// <summary>
    /// How many random ring points ResolveScatteredSpawnPosition tries before returning null;
    /// ApplyTuning keeps it at least 1.
    /// </summary>
    private static int RoamerSpawnPositionAttempts = 8;

    // Companion spawn offsets around the owner, tried in turn.
    private static readonly Vector2[] SpawnOffsets =
    {
        new(2.2f, 0f), new(-2.2f, 0f), new(0f, 2.2f), new(0f, -2.2f),
        new(1.6f, 1.6f), new(-1.6f, 1.6f), new(1.6f, -1.6f), new(-1.6f, -1.6f)
    };

    /// <summary>
    /// Converted to ticks in Update; at 50 ticks per second the delay is 150 ticks.
    /// </summary>
    private const int RespawnDelaySeconds = 3;

    // Soft upper bound on concurrently-alive managed (admin-spawned) bots, so repeated /spawn / /spawnfleet calls
    // can't flood the arena with thousands of agents. Enforced in SpawnBot / SpawnFleetBot only -- auth-token
    // companions and DbAiAgentSpawnLoader agents are SpawnPersistentCompanion and bypass this.
    public const int MaxManagedBots = 16;

    /// <summary>
    /// Clamped to at least 1 in the constructor, so the respawn delay and attack cooldowns derived
    /// from it are never zero.
    /// </summary>
    private readonly int _ticksPerSecond;
    /// <summary>
    /// Owner player id to the entity id of that owner's companion. ResolveCompanionForOwner
    /// verifies and repairs this cache, and its keys are the owners Update visits.
    /// </summary>
    private readonly Dictionary<int, int> _companionIdByOwner = new();
    /// <summary>
    /// Owner player id to the tick on which Update first saw the companion dead; dropped whenever
    /// the companion is alive again, removed or replaced.
    /// </summary>
    private readonly Dictionary<int, int> _deathTickByOwner = new();
    /// <summary>
    /// When null, removals skip clearing the agent's navigation path.
    /// </summary>
    private AISystem? _aiSystem;

    public CompanionSpawnSystem(int ticksPerSecond = 50)
    {
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
    }

    public void SetAISystem(AISystem aiSystem) => _aiSystem = aiSystem;

    /// <summary>Hot-reloads roaming-bot spawn radii/attempts from the gameplay tuning definition.</summary>
    internal static void ApplyTuning(GameplayTuningDefinition t)
    {
        if (t == null)
            return;
        // A negative minimum becomes 0, and a maximum below the minimum is raised to it. For
        // example, min 50 and max 30 collapse the ring to the circle of radius 50.
        RoamerMinSpawnRadius = Math.Max(0f, t.RoamerMinSpawnRadius);
        RoamerMaxSpawnRadius = Math.Max(RoamerMinSpawnRadius, t.RoamerMaxSpawnRadius);
        RoamerSpawnPositionAttempts = Math.Max(1, t.RoamerSpawnPositionAttempts);
    }

    public void Reset()
    {
        // Forgets tracked owners and death ticks only; agents already in the context stay, and
        // ResolveCompanionForOwner can find owner-bound ones again by scanning.
        _companionIdByOwner.Clear();
        _deathTickByOwner.Clear();
    }

    public AIAgentState? SpawnFor(SimulationContext context, int ownerPlayerId)
    {
        // Only a spawned, living owner gets a companion; otherwise null is returned and nothing
        // changes.
        if (context.GetPlayerIfExists(ownerPlayerId) is not { IsSpawned: true, IsAlive: true } owner)
            return null;

        AIAgentState? existing = ResolveCompanionForOwner(context, ownerPlayerId);
        // A healthy companion is returned as is, so repeated calls never create a second one.
        if (existing != null && existing.IsAlive && existing.IsSpawned)
            return existing;

        // A dead or unspawned companion is removed before its replacement is made, so an owner
        // never has two companions tracked.
        if (existing != null)
            RemoveCompanion(context, ownerPlayerId, existing.EntityId);

        Vector3 spawnPosition = ResolveSpawnPosition(context, owner);
        AIAgentComponent aiComponent = AIAgentComponent.CreateWaveEnemy(walkSpeed: 1.35f, aggroRange: 12f, attackRange: 3.6f);
        aiComponent.TeamId = owner.TeamId;
        // The cooldown equals the tick rate, giving one attack per second.
        aiComponent.AttackCooldownTicks = Math.Max(1, _ticksPerSecond);

        AIAgentState companion = context.CreateAgent(
            spawnPosition,
            aiComponent,
            "Companion",
            owner.ArenaIndex,
            maxHpOverride: 100f);
        // ResolveCompanionForOwner matches on IsCompanion plus OwnerPlayerId, so both must be set
        // for the companion to be found again.
        companion.IsCompanion = true;
        companion.OwnerPlayerId = ownerPlayerId;
        companion.TeamId = owner.TeamId;
        companion.EquippedWeaponType = WeaponType.Sword;
        companion.ArchetypeId = 0;
        owner.SquadOrders.ApplyTo(companion);
        _companionIdByOwner[ownerPlayerId] = companion.EntityId;
        // A fresh companion starts with no pending respawn timer.
        _deathTickByOwner.Remove(ownerPlayerId);

        return companion;
    }

    public bool DespawnFor(SimulationContext context, int ownerPlayerId)
    {
        AIAgentState? companion = ResolveCompanionForOwner(context, ownerPlayerId);
        // False when no companion is found or the context reports nothing removed; tracking is
        // cleared whenever RemoveCompanion runs.
        return companion != null && RemoveCompanion(context, ownerPlayerId, companion.EntityId);
    }

    /// <summary>Admin-spawned managed bot, NOT owner-bound (OwnerPlayerId set to the admin only for attribution).</summary>
    public AIAgentState? SpawnBot(SimulationContext context, int adminPlayerId)
    {
        // Managed bots are never recorded in the owner dictionaries, so Update does not despawn or
        // respawn them; within this class only DespawnBot removes them.
        if (context.GetPlayerIfExists(adminPlayerId) is not { IsSpawned: true, IsAlive: true } owner)
            return null;
        // The count covers every living agent flagged IsManagedBot, including persistent
        // companions, since SpawnPersistentCompanion sets that flag.
        if (CountManagedBots(context) >= MaxManagedBots)
        {
            SimLogger.Warn($"Managed-bot spawn refused: cap {MaxManagedBots} reached (admin {adminPlayerId}).");
            return null;
        }

        Vector3 spawnPosition = ResolveSpawnPosition(context, owner);
        AIAgentComponent aiComponent = AIAgentComponent.CreateWaveEnemy(walkSpeed: 1.35f, aggroRange: 12f, attackRange: 3.6f);
        aiComponent.TeamId = owner.TeamId;
        aiComponent.AttackCooldownTicks = Math.Max(1, _ticksPerSecond);

        AIAgentState bot = context.CreateAgent(spawnPosition, aiComponent, "Bot", owner.ArenaIndex, maxHpOverride: 100f);
        bot.IsManagedBot = true;
        bot.OwnerPlayerId = adminPlayerId;   // attribution only
        bot.TeamId = owner.TeamId;
        bot.EquippedWeaponType = WeaponType.Sword;
        bot.ArchetypeId = 0;
        return bot;
    }

    /// <summary>Admin-spawned "fleet" bot, scattered in a ring around the admin instead of standing on top of
    /// them; PvE-hostile (faction 1) like regular wave enemies, for filling a battle-rating preview when the target
    /// account has no in-game runtime presence. Still a managed bot (not owner-bound), so it despawns via /killall.</summary>
    public AIAgentState? SpawnFleetBot(SimulationContext context, int anchorPlayerId)
    {
        if (context.GetPlayerIfExists(anchorPlayerId) is not { IsSpawned: true, IsAlive: true } anchor)
            return null;
        if (CountManagedBots(context) >= MaxManagedBots)
        {
            SimLogger.Warn($"Fleet-bot spawn refused: cap {MaxManagedBots} reached (anchor {anchorPlayerId}).");
            return null;
        }

        // The current managed-bot count serves as the ordinal, so bots spawned in the same tick
        // around the same anchor draw different random points.
        Vector3? spawnPosition = ResolveScatteredSpawnPosition(context, anchor, CountManagedBots(context));
        // If no valid ring point is found within the attempt limit, no bot is created.
        if (spawnPosition is null)
            return null;

        AIAgentComponent aiComponent = AIAgentComponent.CreateWaveEnemy(walkSpeed: 1.35f, aggroRange: 5.0f, attackRange: 3.2f);
        aiComponent.TeamId = 1;   // PvE-hostile faction, like NPC-spawned wave enemies
        // This replaces the aggro range given to CreateWaveEnemy, so the effective aggro range is
        // 30.
        aiComponent.AggroRange = 30f;
        aiComponent.AttackCooldownTicks = Math.Max(1, _ticksPerSecond);

        AIAgentState bot = context.CreateAgent(spawnPosition.Value, aiComponent, "Roamer", anchor.ArenaIndex, maxHpOverride: 40f);
        bot.IsManagedBot = true;
        // Team 1 is set on both the component and the agent, regardless of the anchor's team.
        bot.TeamId = 1;
        bot.EquippedWeaponType = WeaponType.Sword;
        bot.ArchetypeId = 0;
        return bot;
    }

    /// <summary>Spawns a character-bound, account-persistent companion: stays alive for the account session,
    /// independent of the owner's current game session (DESIGN.md "Player Companion... independent of any particular
    /// game session"). Parked near a fixed world position and left idle unless aggroed -- no owner-following logic.</summary>
    public AIAgentState? SpawnPersistentCompanion(
        SimulationContext context,
        string agentKey,
        string name,
        int arenaIndex,
        float x,
        float z)
    {
        // A blank key or name refuses the spawn. The position is used as given, with no nav-grid
        // check, and the agent is not tracked here; within this class only DespawnBot removes it,
        // because it carries IsManagedBot.
        if (string.IsNullOrWhiteSpace(agentKey) || string.IsNullOrWhiteSpace(name))
            return null;

        AIAgentComponent aiComponent = AIAgentComponent.CreateWaveEnemy(walkSpeed: 1.35f, aggroRange: 8f, attackRange: 3.4f);
        aiComponent.TeamId = 0;          // friendly-default, matches ownerless companions
        aiComponent.AggroRange = 12f;
        aiComponent.AttackCooldownTicks = Math.Max(1, _ticksPerSecond);

        AIAgentState companion = context.CreateAgent(
            new Vector3(x, 0f, z),
            aiComponent,
            name,
            arenaIndex,
            maxHpOverride: 120f);
        companion.IsManagedBot = true;   // full combat-targeting treatment, no owner-following movement branch
        companion.TeamId = 0;
        companion.AgentKey = agentKey;   // NOT IsCompanion / OwnerPlayerId: this companion is account-owned, not owner-session-bound
        companion.EquippedWeaponType = WeaponType.Sword;
        companion.ArchetypeId = 0;
        return companion;
    }

    /// <summary>
    /// Linear scan over all agents on each call; dead managed bots do not count toward
    /// MaxManagedBots.
    /// </summary>
    private static int CountManagedBots(SimulationContext context)
    {
        int count = 0;
        foreach (AIAgentState agent in context.GetAllAgents())
            if (agent.IsManagedBot && agent.IsAlive)
                count++;
        return count;
    }

    public bool DespawnBot(SimulationContext context, int entityId)
    {
        AIAgentState? agent = context.GetAgentIfExists(entityId);
        // Agents that are not managed bots are refused, so owner-bound companions cannot be
        // removed through this path.
        if (agent == null || !agent.IsManagedBot)
            return false;

        bool removed = context.RemoveAgent(entityId);
        // The path is cleared even when RemoveAgent reports false.
        _aiSystem?.ClearAgentPath(entityId);
        return removed;
    }

    public AIAgentState? ResolveCompanionForOwner(SimulationContext context, int ownerPlayerId)
    {
        // Fast path: the cached id is trusted only if that agent still exists, is a companion and
        // still names this owner.
        if (_companionIdByOwner.TryGetValue(ownerPlayerId, out int companionId))
        {
            AIAgentState? tracked = context.GetAgentIfExists(companionId);
            if (tracked is { IsCompanion: true } &&
                tracked.OwnerPlayerId == ownerPlayerId)
            {
                return tracked;
            }

            // A stale cache entry is dropped together with its death tick, so a respawn timer
            // cannot carry over to a different agent.
            _companionIdByOwner.Remove(ownerPlayerId);
            _deathTickByOwner.Remove(ownerPlayerId);
        }

        // Slow path: the first companion of this owner in agent order is adopted and cached. It
        // may be dead, which SpawnFor and Update then handle.
        foreach (AIAgentState companion in context.GetAllAgents())
        {
            if (!companion.IsCompanion || companion.OwnerPlayerId != ownerPlayerId)
                continue;

            _companionIdByOwner[ownerPlayerId] = companion.EntityId;
            return companion;
        }

        return null;
    }

    public void Update(SimulationGameTime gameTime, SimulationContext context)
    {
        // Only owners with a cached entry are visited; with none, the whole update is skipped.
        if (_companionIdByOwner.Count == 0)
            return;

        int currentTick = context.CurrentTick;
        int respawnDelayTicks = RespawnDelaySeconds * _ticksPerSecond;

        // Keys are copied first because DespawnFor, RemoveCompanion and SpawnFor change the
        // dictionary during the loop.
        List<int> ownerIds = new(_companionIdByOwner.Keys);
        foreach (int ownerPlayerId in ownerIds)
        {
            PlayerState? owner = context.GetPlayerIfExists(ownerPlayerId);
            // An owner who is gone or not spawned loses the companion at once, with no delay.
            if (owner == null || !owner.IsSpawned)
            {
                DespawnFor(context, ownerPlayerId);
                continue;
            }

            AIAgentState? companion = ResolveCompanionForOwner(context, ownerPlayerId);
            // Resolving may have dropped the cache entry, in which case the owner stops being
            // visited.
            if (companion == null)
                continue;

            // On an arena change the companion is replaced next to the owner in the new arena. If
            // the owner is dead, it is only removed, and Update stops tracking the owner until
            // SpawnFor runs again.
            if (companion.ArenaIndex != owner.ArenaIndex)
            {
                RemoveCompanion(context, ownerPlayerId, companion.EntityId);
                if (owner.IsAlive)
                    SpawnFor(context, ownerPlayerId);

                continue;
            }

            if (!companion.IsAlive || companion.Vitals.IsDead)
            {
                // The first tick the companion is seen dead only stamps the time, so the countdown
                // starts here rather than at the actual death.
                if (!_deathTickByOwner.TryGetValue(ownerPlayerId, out int deathTick))
                {
                    _deathTickByOwner[ownerPlayerId] = currentTick;
                    continue;
                }

                // At 50 ticks per second, a death first seen at tick 1000 respawns at the first
                // update on or after tick 1150 while the owner is alive; a dead owner holds the
                // timer.
                if (!owner.IsAlive || (currentTick - deathTick) < respawnDelayTicks)
                    continue;

                RemoveCompanion(context, ownerPlayerId, companion.EntityId);
                SpawnFor(context, ownerPlayerId);
                continue;
            }

            // A living companion cancels any pending respawn timer.
            _deathTickByOwner.Remove(ownerPlayerId);
        }
    }

    /// <summary>
    /// Clears both tracking entries and the path whatever RemoveAgent returns.
    /// </summary>
    private bool RemoveCompanion(SimulationContext context, int ownerPlayerId, int companionId)
    {
        bool removed = context.RemoveAgent(companionId);
        _aiSystem?.ClearAgentPath(companionId);
        _companionIdByOwner.Remove(ownerPlayerId);
        _deathTickByOwner.Remove(ownerPlayerId);
        return removed;
    }

    // Companion spawn is validated on the owner's arena nav grid, falling back to the grid at the owner's position.
    private static Vector3 ResolveSpawnPosition(SimulationContext context, PlayerState owner)
    {
        // Uses the arena grid first, then the grid covering the owner's position; with neither,
        // the first offset is returned unchecked.
        NavigationGrid? navGrid = context.GetGridForArena(owner.ArenaIndex) ?? context.GetGridForPosition(owner.X, owner.Y);
        // Players start at different offsets and then wrap through the rest; for example, player
        // 10 starts at index 2, which is (0, 2.2).
        int offsetStart = Math.Abs(owner.PlayerId) % SpawnOffsets.Length;

        for (int i = 0; i < SpawnOffsets.Length; i++)
        {
            Vector2 offset = SpawnOffsets[(offsetStart + i) % SpawnOffsets.Length];
            // The player's Y maps to the Z component of the returned Vector3, and height is always
            // 0.
            float candidateX = owner.X + offset.X;
            float candidateY = owner.Y + offset.Y;

            if (navGrid == null)
                return new Vector3(candidateX, 0f, candidateY);

            if (navGrid.IsValidSpawnPosition(candidateX, candidateY))
                return new Vector3(candidateX, 0f, candidateY);

            (float X, float Y)? adjusted = navGrid.FindNearestValidCell(candidateX, candidateY, maxRadiusCells: 8);
            // An invalid candidate is snapped to the nearest valid cell within 8 cells before the
            // next offset is tried.
            if (adjusted != null)
                return new Vector3(adjusted.Value.X, 0f, adjusted.Value.Y);
        }

        // When every offset fails, a wider 12-cell search around the owner runs, then the owner's
        // own spot is used with a warning.
        if (navGrid != null)
        {
            (float X, float Y)? fallback = navGrid.FindNearestValidCell(owner.X, owner.Y, maxRadiusCells: 12);
            if (fallback != null)
                return new Vector3(fallback.Value.X, 0f, fallback.Value.Y);
        }

        SimLogger.Warn($"Companion spawn fell back to owner position for player {owner.PlayerId}.");
        return new Vector3(owner.X, 0f, owner.Y);
    }

    // Picks a valid nav cell in a ring around `anchor` for a fleet bot,
    // random per bot so a batch spreads out instead of stacking on one tile. Null if nothing valid found.
    private static Vector3? ResolveScatteredSpawnPosition(SimulationContext context, PlayerState anchor, int ordinal)
    {
        NavigationGrid? navGrid = context.GetGridForArena(anchor.ArenaIndex) ?? context.GetGridForPosition(anchor.X, anchor.Y);
        // The scoped stream is keyed by a fixed salt, the tick, arena, anchor id and ordinal, so
        // each bot in a batch gets its own sequence.
        BrileTec.Simulation.Core.DeterministicRandomStream rng = context.AuthoritativeRng.CreateScopedStream(
            unchecked((uint)0x524F414D) /* "ROAM" */,
            context.CurrentTick,
            anchor.ArenaIndex,
            anchor.PlayerId,
            ordinal);

        // Squared once so IsFarFromAllPlayers can compare squared distances without square roots.
        float minRadiusSq = RoamerMinSpawnRadius * RoamerMinSpawnRadius;
        for (int attempt = 0; attempt < RoamerSpawnPositionAttempts; attempt++)
        {
            float angle = rng.NextFloat() * MathF.PI * 2f;
            // The radius is uniform between the ring edges. For example, min 40, max 100 and a
            // draw of 0.5 give 70, and angle 0 then places the point 70 units along +X from the
            // anchor.
            float radius = RoamerMinSpawnRadius + (rng.NextFloat() * (RoamerMaxSpawnRadius - RoamerMinSpawnRadius));
            float candidateX = anchor.X + (MathF.Cos(angle) * radius);
            float candidateY = anchor.Y + (MathF.Sin(angle) * radius);

            // Clamping into the playable area can pull the point inward toward the anchor.
            if (context.MultiArena != null)
            {
                (candidateX, candidateY) = context.MultiArena.ClampToPlayableArea(candidateX, candidateY, anchor.ArenaIndex);
            }

            // An invalid point is snapped to a nearby valid cell; an attempt with no valid cell
            // within 8 cells is skipped.
            if (navGrid != null && !navGrid.IsValidSpawnPosition(candidateX, candidateY))
            {
                (float X, float Y)? adjusted = navGrid.FindNearestValidCell(candidateX, candidateY, maxRadiusCells: 8);
                if (adjusted == null)
                    continue;

                candidateX = adjusted.Value.X;
                candidateY = adjusted.Value.Y;
            }

            // This test runs after clamping and snapping, and it rejects points within the minimum
            // radius of any living player, not just the anchor.
            if (!IsFarFromAllPlayers(context, candidateX, candidateY, minRadiusSq))
                continue;

            return new Vector3(candidateX, 0f, candidateY);
        }

        return null;
    }

    /// <summary>
    /// Null, unspawned and dead players are ignored. For example, a player 30 and 40 units away is
    /// at squared distance 2500, which passes a 40-unit minimum (1600).
    /// </summary>
    private static bool IsFarFromAllPlayers(SimulationContext context, float x, float z, float minRadiusSq)
    {
        foreach (PlayerState player in context.GetAllPlayers())
        {
            if (player == null || !player.IsSpawned || !player.IsAlive)
                continue;

            float dx = player.X - x;
            float dz = player.Y - z;
            if ((dx * dx) + (dz * dz) < minRadiusSq)
                return false;
        }

        return true;
    }
}
