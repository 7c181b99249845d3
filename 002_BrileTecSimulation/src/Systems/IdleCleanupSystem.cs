/*
 * Removes idle creatures, gold drops and world pickups, checking no more often than every 50
 * ticks. Creatures that belong to nobody and have no scripted control are checked against nearby
 * living players in the same arena. A nearby player resets the creature's interaction clock, and a
 * creature left untouched for the idle window is removed. Gold drops and pickups are removed when
 * their lifecycle reports expiry. If they have no explicit timer, they are also removed once their
 * age since spawn reaches the idle window. The three passes run in order and share one scratch ID
 * list. Each pass removes objects only after its scan finishes.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Snapshot;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Removes unclaimed world residue after it has been idle for a long time.
/// </summary>
public sealed class IdleCleanupSystem
{
    /// <summary>
    /// The interval between scans. With the default 50 ticks per second, this is one scan per
    /// second.
    /// </summary>
    private const int CheckCadenceTicks = 50;

    /// <summary>
    /// The tuning fields are static, so ApplyTuning changes every instance at once.
    /// </summary>
    private static int _idleSeconds = 600;
    private static float _playerProximityMeters = 40f;

    private readonly int _ticksPerSecond;
    private int _nextCheckTick;
    /// <summary>
    /// A scratch list reused by all three passes. Each pass clears it first and returns its count
    /// as the number removed.
    /// </summary>
    private readonly List<int> _expiredIds = new();

    public IdleCleanupSystem(int ticksPerSecond = 50)
    {
        // Clamped to at least 1 so the idle window in ticks never collapses because of a zero or
        // negative rate.
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
    }

    public static void ApplyTuning(GameplayTuningDefinition tuning)
    {
        if (tuning is null) return;
        // Zero idle seconds turns off creature cleanup and idle-based expiry of drops and pickups.
        // Lifecycle expiry still applies.
        _idleSeconds = Math.Max(0, tuning.IdleCleanupSeconds);
        // The proximity radius is kept at 1 metre or more.
        _playerProximityMeters = Math.Max(1f, tuning.IdleCleanupPlayerProximityMeters);
    }

    public void Update(SimulationContext context)
    {
        if (context == null)
            return;
        if (context.CurrentTick < _nextCheckTick)
            return;
        // The next scan is scheduled from the current tick, not from the previous schedule. A late
        // call therefore pushes every later scan back too.
        _nextCheckTick = context.CurrentTick + CheckCadenceTicks;

        // For example, the default 600 s at 50 ticks per second gives an idle window of 30000
        // ticks.
        int idleTicks = Math.Max(0, _idleSeconds * _ticksPerSecond);
        // With a zero window, creature cleanup is skipped entirely. Otherwise every unattended
        // creature would be removed on the first scan.
        int expiredAgents = idleTicks > 0 ? CleanupIdleAgents(context, idleTicks) : 0;
        int expiredDrops = CleanupIdleGoldDrops(context, idleTicks);
        int expiredPickups = CleanupIdlePickups(context, idleTicks);

        if (expiredAgents > 0 || expiredDrops > 0 || expiredPickups > 0)
        {
            SimLogger.WorldInfo(
                $"World cleanup: removed {expiredAgents} creatures, {expiredDrops} gold drops, {expiredPickups} pickups " +
                $"(fallbackIdle={_idleSeconds}s, playerRadius={_playerProximityMeters:F0}m)");
        }
    }

    private int CleanupIdleAgents(SimulationContext context, int idleTicks)
    {
        var players = context.GetAllPlayers();
        // Distances are compared squared, which avoids a square root for each player.
        float radiusSq = _playerProximityMeters * _playerProximityMeters;
        _expiredIds.Clear();

        foreach (var agent in context.GetAllAgents())
        {
            // Dead creatures, companions, managed bots, world-anchored creatures and creatures
            // with an owner are never idle-removed.
            if (!agent.IsAlive || agent.IsCompanion || agent.IsManagedBot ||
                agent.IsWorldAnchored || agent.OwnerPlayerId > 0)
            {
                continue;
            }

            if (agent.ControlOverride.HasValue)
            {
                // Scripted actors (for example the contents of an instanced CDD and external boss
                // lobbies) are driven by their own lifecycle.  Do not refresh random cleanup clocks.
                continue;
            }

            if (IsAnyPlayerWithin(players, agent.ArenaIndex, agent.X, agent.Z, radiusSq))
            {
                // Being near a player restarts the idle clock. A creature is therefore removed
                // only after the full window has passed with no player nearby.
                agent.LastInteractionTick = context.CurrentTick;
                continue;
            }

            // A creature that has never been touched counts from its spawn tick. For example,
            // spawned at tick 1000 with a 30000-tick window, it becomes removable at the first
            // scan at or after tick 31000.
            int lastTouched = Math.Max(agent.LastInteractionTick, agent.SpawnTick);
            if (context.CurrentTick - lastTouched >= idleTicks)
                _expiredIds.Add(agent.EntityId);
        }

        // Removal happens after enumeration, so the collection being scanned is not changed during
        // the foreach.
        for (int i = 0; i < _expiredIds.Count; i++)
            context.RemoveAgent(_expiredIds[i]);
        return _expiredIds.Count;
    }

    private int CleanupIdleGoldDrops(SimulationContext context, int idleTicks)
    {
        _expiredIds.Clear();
        foreach (var drop in context.GetAllGoldDrops())
        {
            bool lifecycleExpired = drop.Lifecycle.IsExpired(context.CurrentTick);
            // A non-positive ExpireTick marks a drop with no explicit timer. Only such drops fall
            // back to the idle window measured from spawn.
            bool hasNoExplicitTimer = drop.ExpireTick <= 0;
            bool idleExpired = hasNoExplicitTimer && idleTicks > 0 &&
                               context.CurrentTick - drop.SpawnTick >= idleTicks;

            if (lifecycleExpired || idleExpired)
                _expiredIds.Add(drop.GoldDropId);
        }

        for (int i = 0; i < _expiredIds.Count; i++)
            context.RemoveGoldDrop(_expiredIds[i], WorldObjectRemovalReason.Expired);
        return _expiredIds.Count;
    }

    private int CleanupIdlePickups(SimulationContext context, int idleTicks)
    {
        _expiredIds.Clear();
        foreach (var pickup in context.GetAllWorldPickups())
        {
            bool lifecycleExpired = pickup.Lifecycle.IsExpired(context.CurrentTick);
            // Pickups use the same rule as gold drops: lifecycle expiry, or idle age when no
            // explicit timer is set.
            bool hasNoExplicitTimer = pickup.ExpireTick <= 0;
            bool idleExpired = hasNoExplicitTimer && idleTicks > 0 &&
                               context.CurrentTick - pickup.SpawnTick >= idleTicks;

            if (lifecycleExpired || idleExpired)
                _expiredIds.Add(pickup.PickupId);
        }

        for (int i = 0; i < _expiredIds.Count; i++)
            context.RemoveWorldPickup(_expiredIds[i], WorldObjectRemovalReason.Expired);
        return _expiredIds.Count;
    }

    private static bool IsAnyPlayerWithin(IReadOnlyList<PlayerState> players, int arenaIndex, float x, float z, float radiusSq)
    {
        for (int i = 0; i < players.Count; i++)
        {
            var player = players[i];
            // Players who are dead, not spawned, or in another arena never keep a creature alive.
            if (!player.IsAlive || !player.IsSpawned || player.ArenaIndex != arenaIndex)
                continue;

            float dx = player.X - x;
            // Distance is measured on the ground plane, using the player's X and Y against the
            // object's X and Z.
            float dz = player.Y - z;
            if (dx * dx + dz * dz <= radiusSq)
                return true;
        }
        return false;
    }
}
