/*
 * Creates and tracks AI agents tied to players: one companion per owner, admin test bots, roaming
 * fleet bots, and keyed companions at fixed points. Companions are tracked in two dictionaries
 * keyed by owner, one holding the companion's entity id and one holding the tick its death was
 * first seen. Update walks these to drop companions whose owner is gone, respawn companions that
 * changed arena, and replace dead companions after a delay. Managed bots are not tracked; they are
 * counted by scanning all agents and capped at MaxManagedBots. ApplyTuning overwrites the static
 * roamer settings, which every instance shares.
 */
using CombatCore.Attacks;
using CombatCore.Determinism;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace BrileTec.Simulation.Systems;

public sealed class CompanionSpawnSystem
{
    /// <summary>
    /// Converted to ticks in Update; at the default 50 ticks per second the delay is 150 ticks.
    /// </summary>
    private const int RespawnDelaySeconds = 3;
    private static float RoamerMinSpawnRadius = 40.0f;
    private static float RoamerMaxSpawnRadius = 100.0f;
    private static int RoamerSpawnPositionAttempts = 8;

    /// <summary>
    /// Clamps the tuning so the minimum is at least 0, the maximum is at least the minimum, and
    /// there is at least one attempt. For example, a minimum of 50 and a maximum of 30 give a
    /// maximum of 50, so every roamer lands at radius 50. A null tuning changes nothing.
    /// </summary>
    internal static void ApplyTuning(BrileTec.Shared.GameData.GameplayTuningDefinition t)
    {
        if (t == null) return;
        RoamerMinSpawnRadius = Math.Max(0f, t.RoamerMinSpawnRadius);
        RoamerMaxSpawnRadius = Math.Max(RoamerMinSpawnRadius, t.RoamerMaxSpawnRadius);
        RoamerSpawnPositionAttempts = Math.Max(1, t.RoamerSpawnPositionAttempts);
    }
    /// <summary>
    /// Eight candidate spots around the owner, about 2.2 units away. The diagonals are 1.6 on each
    /// axis, which is roughly 2.26 units.
    /// </summary>
    private static readonly Vector2[] SpawnOffsets =
    {
        new(2.2f, 0f),
        new(-2.2f, 0f),
        new(0f, 2.2f),
        new(0f, -2.2f),
        new(1.6f, 1.6f),
        new(-1.6f, 1.6f),
        new(1.6f, -1.6f),
        new(-1.6f, -1.6f)
    };

    private readonly int _ticksPerSecond;
    private readonly AISystem? _aiSystem;
    /// <summary>
    /// Maps an owner's player id to the entity id of their companion. It is a cache that
    /// ResolveCompanionForOwner checks and rebuilds.
    /// </summary>
    private readonly Dictionary<int, int> _companionIdByOwner = new();
    /// <summary>
    /// Maps an owner to the tick their companion was first seen dead; the respawn delay is measured
    /// from this tick.
    /// </summary>
    private readonly Dictionary<int, int> _deathTickByOwner = new();

    public CompanionSpawnSystem(int ticksPerSecond = 50, AISystem? aiSystem = null)
    {
        // Clamped to at least 1 so the respawn delay and the attack cooldown can never be zero.
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
        _aiSystem = aiSystem;
    }

    public void Reset()
    {
        _companionIdByOwner.Clear();
        _deathTickByOwner.Clear();
    }

    /// <summary>
    /// Returns the existing companion if it is alive and spawned instead of creating a second one.
    /// Returns null when the owner is missing, unspawned or dead.
    /// </summary>
    public AIAgentState? SpawnFor(SimulationContext context, int ownerPlayerId)
    {
        var owner = context.GetPlayerIfExists(ownerPlayerId);
        if (owner == null || !owner.IsSpawned || !owner.IsAlive)
        {
            return null;
        }

        var existing = ResolveCompanionForOwner(context, ownerPlayerId);
        if (existing != null && existing.IsAlive && existing.IsSpawned)
        {
            return existing;
        }

        if (existing != null)
        {
            // Dead (corpse awaiting despawn) or stale record — replace before re-spawn.
            RemoveCompanion(context, ownerPlayerId, existing.EntityId);
        }

        var spawnPosition = ResolveSpawnPosition(context, owner);
        var component = AIAgentComponent.CreateWaveEnemy(1.35f, 12f, 3.6f);
        component.TeamId = owner.TeamId;
        // Sets the attack cooldown to one second's worth of ticks, for example 50.
        component.AttackCooldownTicks = Math.Max(1, _ticksPerSecond);
        var companion = context.CreateAgent(
            spawnPosition,
            component,
            "Companion",
            owner.ArenaIndex,
            creatureTemplateId: 0,
            level: 1,
            initialHealth: 100.0f);
        companion.IsCompanion = true;
        companion.OwnerPlayerId = ownerPlayerId;
        companion.TeamId = owner.TeamId;
        companion.EquippedWeaponType = WeaponType.Sword;
        companion.ArchetypeId = 0;
        // Copies the owner's current squad orders onto the new companion.
        owner.SquadOrders.ApplyTo(companion);
        _companionIdByOwner[ownerPlayerId] = companion.EntityId;
        // Clears any old death tick so the replacement starts with no respawn timer.
        _deathTickByOwner.Remove(ownerPlayerId);
        return companion;
    }

    /// <summary>
    /// Returns false when no companion is found. Otherwise it returns whether the context actually
    /// removed the agent.
    /// </summary>
    public bool DespawnFor(SimulationContext context, int ownerPlayerId)
    {
        var companion = ResolveCompanionForOwner(context, ownerPlayerId);
        if (companion == null)
        {
            return false;
        }

        return RemoveCompanion(context, ownerPlayerId, companion.EntityId);
    }

    /// <summary>Spawns a managed test bot near the requesting player.</summary>
    public AIAgentState? SpawnBot(SimulationContext context, int adminPlayerId)
    {
        var owner = context.GetPlayerIfExists(adminPlayerId);
        if (owner == null || !owner.IsSpawned || !owner.IsAlive)
        {
            return null;
        }

        // Counts alive agents flagged IsManagedBot. Persistent companions carry that flag too, so
        // they count toward this cap even though SpawnPersistentCompanion does not check it.
        if (CountManagedBots(context) >= MaxManagedBots)
        {
            SimLogger.Warn($"Managed-bot spawn refused: cap {MaxManagedBots} reached (admin {adminPlayerId}).");
            return null;
        }

        var spawnPosition = ResolveSpawnPosition(context, owner);
        var component = AIAgentComponent.CreateWaveEnemy(1.35f, 12f, 3.6f);
        component.TeamId = owner.TeamId;
        component.AttackCooldownTicks = Math.Max(1, _ticksPerSecond);
        var bot = context.CreateAgent(spawnPosition, component, "Bot", owner.ArenaIndex, creatureTemplateId: 0, level: 1, initialHealth: 100.0f);
        // Not added to the owner dictionaries, so Update never respawns or moves it; DespawnBot
        // removes it.
        bot.IsManagedBot = true;
        bot.OwnerPlayerId = adminPlayerId;
        bot.TeamId = owner.TeamId;
        bot.EquippedWeaponType = WeaponType.Sword;
        bot.ArchetypeId = 0;
        return bot;
    }

    /// <summary>Spawns a roaming fleet bot scattered around the player.</summary>
    public AIAgentState? SpawnFleetBot(SimulationContext context, int anchorPlayerId)
    {
        var anchor = context.GetPlayerIfExists(anchorPlayerId);
        if (anchor == null || !anchor.IsSpawned || !anchor.IsAlive)
        {
            return null;
        }

        if (CountManagedBots(context) >= MaxManagedBots)
        {
            SimLogger.Warn($"Fleet-bot spawn refused: cap {MaxManagedBots} reached (anchor {anchorPlayerId}).");
            return null;
        }

        // The current bot count is passed as the seed ordinal, so spawns in the same tick with
        // different counts draw different positions. A null result means no acceptable spot was
        // found.
        var spawnPosition = ResolveScatteredSpawnPosition(context, anchor, CountManagedBots(context));
        if (spawnPosition == null)
        {
            return null; // context not ready (no spawn points / grid), don't place on top of player
        }

        var component = AIAgentComponent.CreateWaveEnemy(1.35f, 5f, 3.2f);
        // Roamers are always on team 1, while companions and test bots take their owner's team.
        component.TeamId = 1;
        component.AggroRange = 30f;
        component.AttackCooldownTicks = Math.Max(1, _ticksPerSecond);
        var bot = context.CreateAgent(spawnPosition.Value, component, "Roamer", anchor.ArenaIndex, creatureTemplateId: 0, level: 1, initialHealth: 40.0f);
        bot.IsManagedBot = true;
        var occupiedKeys = context.GetAllAgents()
            .Where(a => a.IsAlive && a.IsSpawned)
            .Select(a => a.AgentKey)
            .ToHashSet();
        // Picks the lowest free slot from fleet:1 to fleet:4 among alive, spawned agents. If
        // fleet:1 and fleet:3 are taken, it picks slot 2 and the name Bram. FirstOrDefault returns
        // 0 when all four are taken, so further roamers keep their default key and the name
        // Roamer.
        var fleetSlot = Enumerable.Range(1, 4).FirstOrDefault(i => !occupiedKeys.Contains($"fleet:{i}"));
        if (fleetSlot > 0)
        {
            bot.AgentKey = $"fleet:{fleetSlot}";
            bot.DisplayName = new[] { "Aster", "Bram", "Cora", "Doran" }[fleetSlot - 1];
        }
        bot.TeamId = 1;
        bot.EquippedWeaponType = WeaponType.Sword;
        bot.ArchetypeId = 0;
        return bot;
    }

    /// <summary>Spawns a keyed world companion at a fixed position.</summary>
    public AIAgentState? SpawnPersistentCompanion(SimulationContext context, string agentKey, string name, int arenaIndex, float x, float z)
    {
        // Returns null for a blank key or name. The position is used as given, with height 0 and
        // no grid or arena check.
        if (string.IsNullOrWhiteSpace(agentKey) || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var component = AIAgentComponent.CreateWaveEnemy(1.35f, 8f, 3.4f);
        component.TeamId = 0;
        component.AggroRange = 12f;
        component.AttackCooldownTicks = Math.Max(1, _ticksPerSecond);
        var companion = context.CreateAgent(new Vector3(x, 0f, z), component, name, arenaIndex, creatureTemplateId: 0, level: 1, initialHealth: 120.0f);
        companion.IsManagedBot = true;
        companion.TeamId = 0;
        companion.AgentKey = agentKey;
        companion.EquippedWeaponType = WeaponType.Sword;
        companion.ArchetypeId = 0;
        return companion;
    }

    /// <summary>
    /// Counts alive managed bots whether or not they are spawned.
    /// </summary>
    private static int CountManagedBots(SimulationContext context)
    {
        var count = 0;
        foreach (var agent in context.GetAllAgents())
        {
            if (agent.IsManagedBot && agent.IsAlive)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Only removes agents flagged as managed bots, so companions and ordinary enemies return
    /// false. Their AI path is cleared as well.
    /// </summary>
    public bool DespawnBot(SimulationContext context, int entityId)
    {
        var bot = context.GetAgentIfExists(entityId);
        if (bot == null || !bot.IsManagedBot)
        {
            return false;
        }

        var removed = context.RemoveAgent(entityId);
        _aiSystem?.ClearAgentPath(entityId);
        return removed;
    }

    /// <summary>
    /// First tries the cached id. A stale entry, meaning a missing agent, an agent that is not a
    /// companion, or one with another owner, is dropped together with its death tick. It then scans
    /// all agents for the first companion with this owner and caches it. The result can be a dead
    /// companion.
    /// </summary>
    public AIAgentState? ResolveCompanionForOwner(SimulationContext context, int ownerPlayerId)
    {
        if (_companionIdByOwner.TryGetValue(ownerPlayerId, out var companionId))
        {
            var companion = context.GetAgentIfExists(companionId);
            if (companion != null && companion.IsCompanion && companion.OwnerPlayerId == ownerPlayerId)
            {
                return companion;
            }

            _companionIdByOwner.Remove(ownerPlayerId);
            _deathTickByOwner.Remove(ownerPlayerId);
        }

        foreach (var agent in context.GetAllAgents())
        {
            if (!agent.IsCompanion || agent.OwnerPlayerId != ownerPlayerId)
            {
                continue;
            }

            _companionIdByOwner[ownerPlayerId] = agent.EntityId;
            return agent;
        }

        return null;
    }

    public void Update(SimulationGameTime gameTime, SimulationContext context)
    {
        // Only owners with a tracked companion are visited, so it does nothing when none exist.
        if (_companionIdByOwner.Count == 0)
        {
            return;
        }

        var tick = context.CurrentTick;
        var delayTicks = RespawnDelaySeconds * _ticksPerSecond;
        // Copies the keys because DespawnFor, RemoveCompanion and SpawnFor all change the
        // dictionary during the loop.
        var ownersSnapshot = new List<int>(_companionIdByOwner.Keys);
        foreach (var ownerId in ownersSnapshot)
        {
            var owner = context.GetPlayerIfExists(ownerId);
            if (owner == null || !owner.IsSpawned)
            {
                // An owner who is gone or unspawned loses their companion.
                DespawnFor(context, ownerId);
                continue;
            }

            var companion = ResolveCompanionForOwner(context, ownerId);
            if (companion == null)
            {
                continue;
            }

            // A companion in another arena is removed and, if the owner is alive, respawned next
            // to them.
            if (companion.ArenaIndex != owner.ArenaIndex)
            {
                RemoveCompanion(context, ownerId, companion.EntityId);
                if (owner.IsAlive)
                {
                    SpawnFor(context, ownerId);
                }
                continue;
            }

            // The first pass that sees the companion dead only records the tick. Replacement waits
            // for the delay and a living owner. For example, a death seen at tick 1000 with 150
            // delay ticks is replaced at tick 1150 or later. While the owner is dead, the corpse
            // stays.
            if (!companion.IsAlive || companion.Vitals.IsDead)
            {
                if (!_deathTickByOwner.TryGetValue(ownerId, out var deathTick))
                {
                    _deathTickByOwner[ownerId] = tick;
                    continue;
                }

                if (!owner.IsAlive || tick - deathTick < delayTicks)
                {
                    continue;
                }

                RemoveCompanion(context, ownerId, companion.EntityId);
                SpawnFor(context, ownerId);
            }
            else
            {
                // A living companion clears any leftover death tick.
                _deathTickByOwner.Remove(ownerId);
            }
        }
    }

    /// <summary>
    /// Clears the AI path and both dictionary entries even if RemoveAgent reports nothing removed.
    /// </summary>
    private bool RemoveCompanion(SimulationContext context, int ownerPlayerId, int companionId)
    {
        var removed = context.RemoveAgent(companionId);
        _aiSystem?.ClearAgentPath(companionId);
        _companionIdByOwner.Remove(ownerPlayerId);
        _deathTickByOwner.Remove(ownerPlayerId);
        return removed;
    }

    /// <summary>
    /// Tries the offsets in turn. Each candidate is returned if it is a valid spawn position, or
    /// else replaced by the nearest valid cell within 8. With no grid, the first candidate is used
    /// as is. Then it tries a cell within 12 of the owner, and finally the owner's own position
    /// with a warning. The owner's Y is used as the world Z.
    /// </summary>
    private static Vector3 ResolveSpawnPosition(SimulationContext context, PlayerState owner)
    {
        var grid = context.GetGridForArena(owner.ArenaIndex) ?? context.GetGridForPosition(owner.X, owner.Y);
        // The starting offset is picked from the player id, so owners try different sides first.
        // Player 10 starts at index 2, since 10 % 8 = 2, which is (0, 2.2).
        var startOffsetIndex = Math.Abs(owner.PlayerId) % SpawnOffsets.Length;

        for (var i = 0; i < SpawnOffsets.Length; i++)
        {
            var offset = SpawnOffsets[(startOffsetIndex + i) % SpawnOffsets.Length];
            var candidateX = owner.X + offset.X;
            var candidateZ = owner.Y + offset.Y;

            if (grid == null)
            {
                return new Vector3(candidateX, 0f, candidateZ);
            }

            if (grid.IsValidSpawnPosition(candidateX, candidateZ))
            {
                return new Vector3(candidateX, 0f, candidateZ);
            }

            if (grid.FindNearestValidCell(candidateX, candidateZ, maxSearchRadius: 8) is { } valid)
            {
                return new Vector3(valid.Item1, 0f, valid.Item2);
            }
        }

        if (grid != null && grid.FindNearestValidCell(owner.X, owner.Y, maxSearchRadius: 12) is { } fallback)
        {
            return new Vector3(fallback.Item1, 0f, fallback.Item2);
        }

        SimLogger.Warn($"Companion spawn fell back to owner position for player {owner.PlayerId}.");
        return new Vector3(owner.X, 0f, owner.Y);
    }

    private static Vector3? ResolveScatteredSpawnPosition(SimulationContext context, PlayerState anchor, int ordinal)
    {
        var grid = context.GetGridForArena(anchor.ArenaIndex) ?? context.GetGridForPosition(anchor.X, anchor.Y);
        // The scoped stream depends on the tag, tick, arena, player and ordinal, so the same
        // inputs reproduce the same positions.
        var rng = context.AuthoritativeRng.CreateScopedStream(0x52_4F_41_4Du, context.CurrentTick, anchor.ArenaIndex, anchor.PlayerId, ordinal); // 'ROAM'
        var minRadiusSq = RoamerMinSpawnRadius * RoamerMinSpawnRadius;

        for (var attempt = 0; attempt < RoamerSpawnPositionAttempts; attempt++)
        {
            var angle = rng.NextFloat() * MathF.PI * 2f;
            // The radius is uniform between the minimum and maximum. With the defaults and a draw
            // of 0.5, it is 40 + 0.5 × 60 = 70.
            var radius = RoamerMinSpawnRadius + (rng.NextFloat() * (RoamerMaxSpawnRadius - RoamerMinSpawnRadius));
            var candidateX = anchor.X + (MathF.Cos(angle) * radius);
            var candidateZ = anchor.Y + (MathF.Sin(angle) * radius);

            // The candidate is clamped into the arena's playable area before grid validation.
            if (context.MultiArena != null)
            {
                (candidateX, candidateZ) = context.MultiArena.ClampToPlayableArea(candidateX, candidateZ, anchor.ArenaIndex);
            }

            // Without a grid, the grid check is skipped and only player distance is tested.
            // Candidates with no valid cell within 8 use up an attempt.
            if (grid != null && !grid.IsValidSpawnPosition(candidateX, candidateZ))
            {
                if (grid.FindNearestValidCell(candidateX, candidateZ, maxSearchRadius: 8) is { } valid)
                {
                    (candidateX, candidateZ) = valid;
                }
                else
                {
                    continue;
                }
            }

            // Clamping and snapping can pull a candidate closer to players, so distance is checked
            // last, against every alive, spawned player.
            if (!IsFarFromAllPlayers(context, candidateX, candidateZ, minRadiusSq))
            {
                continue;
            }

            return new Vector3(candidateX, 0f, candidateZ);
        }

        // Context not ready (no spawn points / no grid): do not fall back to the anchor — caller skips.
        return null;
    }

    /// <summary>
    /// Compares squared distances to avoid square roots. Only a distance strictly below the minimum
    /// rejects, so a spot exactly at the minimum radius passes.
    /// </summary>
    private static bool IsFarFromAllPlayers(SimulationContext context, float x, float z, float minRadiusSq)
    {
        foreach (var player in context.GetAllPlayers())
        {
            if (player == null || !player.IsSpawned || !player.IsAlive)
            {
                continue;
            }

            var dx = player.X - x;
            var dz = player.Y - z;
            if ((dx * dx) + (dz * dz) < minRadiusSq)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Cap on total simultaneously-alive managed bots.</summary>
    public const int MaxManagedBots = 16;
}
