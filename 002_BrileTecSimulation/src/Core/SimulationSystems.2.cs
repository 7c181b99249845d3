/*
 * Holds every simulation subsystem as a required init-only property and runs the player lifecycle
 * work that spans several of them: resetting an arena session, spawning a joining player, and
 * recomputing derived player state. EnsurePlayer gets a spawn point from
 * ResolveInitialPlayerSpawn. That method uses the nine-arena layout when it exists, then the
 * single navigation grid, and otherwise a fixed line of positions. In the nine-arena case,
 * SelectArenaForPlayer counts the other spawned players in each arena and hands those counts to a
 * load-aware placement policy. All of this reads and writes the SimulationContext given at
 * construction.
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
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Placement;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.Trade;

namespace BrileTec.Simulation.Core;

public sealed class SimulationSystems
{
    private readonly SimulationContext _context;
    /// <summary>
    /// Used only by SelectArenaForPlayer to choose the arena from per-arena populations and
    /// eligibility.
    /// </summary>
    private readonly IPlayerPlacementPolicy _placementPolicy = new LoadAwarePlacementPolicy();

    /// <summary>
    /// Internal, so instances come from inside this assembly, such as from
    /// SimulationSystemsFactory, which must also set every required property in the same object
    /// initializer.
    /// </summary>
    internal SimulationSystems(SimulationContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Each required init property must be set when the object is created and cannot be reassigned
    /// afterwards, so the system graph is fixed for the life of the instance.
    /// </summary>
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
    public required DecisionPointSystem DecisionPoints { get; init; }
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
    /// Reset the arena session while preserving player identity and progression.
    /// </summary>
    public void PerformArenaReset()
    {
        // The context's session state is reset before the systems that keep their own per-session
        // state; AI paths, physics bodies, projectiles and transient skill state are then cleared
        // so nothing from the old session reaches the next one.
        SimLogger.Info("Performing arena session reset...");

        _context.ResetArenaSession();
        Wave.Reset();
        NeutralSpawn.Reset();
        ProgressionGate.Reset();
        ChapterOne.Reset();
        FreeRoamer.Reset();
        AmbientKillRewarder.Reset();
        CompanionSpawn.Reset();
        Ai.ClearAllPaths();
        PhysicsMovement.ClearAllBodies();
        Projectile.ClearAll();
        Skill.ClearTransientState();
        Snapshot.ResetForArenaSession();

        // Recalculate navigation accessibility after session reset
        _context.NavigationGrid?.RecalculateAccessibility();
        // Both the grid array and its individual entries may be null; each non-null arena grid
        // recomputes its accessibility.
        if (_context.ArenaGrids != null)
        {
            foreach (var grid in _context.ArenaGrids)
            {
                grid?.RecalculateAccessibility();
            }
        }

        SimLogger.Info("Arena session reset complete - wave 1 will start automatically");
    }

    /// <summary>
    /// Does exactly what PerformArenaReset does, so player identity and progression also survive a
    /// call to this method.
    /// </summary>
    public void PerformFullReset()
    {
        // Legacy method - now just calls PerformArenaReset
        PerformArenaReset();
    }

    /// <summary>
    /// Returns true only when this call spawned the player; an already spawned player gets its role
    /// flags refreshed and false back, with position, arena and progression untouched.
    /// </summary>
    public bool EnsurePlayer(int playerId, string username, byte staffRole = 0, bool isHostOperator = false)
    {
        // Negative IDs are rejected before GetOrCreatePlayer can create a record for them.
        if (playerId < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(playerId), "Player ID must be non-negative.");
        }

        var player = _context.GetOrCreatePlayer(playerId);
        // A name that is already set is kept, so a later call with a different username does not
        // rename the player.
        if (string.IsNullOrWhiteSpace(player.DisplayName) && !string.IsNullOrWhiteSpace(username))
        {
            player.DisplayName = username;
        }

        // Applied on every call, even for a spawned player, so each rejoin turns god mode, its
        // intent and admin vision off.
        player.StaffRole = staffRole;
        player.IsHostOperator = isHostOperator;
        player.GodModeActive = false;
        player.GodModeIntent = false;
        player.AdminVisionActive = false;

        if (player.IsSpawned)
        {
            return false;
        }

        // GetOrCreatePlayer has already run, so SelectArenaForPlayer can read a returning player's
        // previous ArenaIndex as its preferred arena.
        var (spawnX, spawnY, arenaIndex) = ResolveInitialPlayerSpawn(playerId);
        player.X = spawnX;
        player.Y = spawnY;
        player.ArenaIndex = arenaIndex;
        player.IsSpawned = true;
        player.IsAlive = true;
        // Velocity, input, jump and interaction state are cleared so the new spawn starts at rest
        // with no carried-over action.
        player.VelocityX = 0f;
        player.VelocityY = 0f;
        player.InputX = 0f;
        player.InputY = 0f;
        player.ResetJump();
        player.ClearInteractionContext();
        // Progression is initialized before the stats recompute, and the wave system is told only
        // once position and arena are final.
        Progression.InitializePlayer(player, _context.CurrentTick);
        RecomputeDerivedPlayerState(player);
        SimLogger.Event($"Player {playerId} ({player.DisplayName}) spawned at ({player.X:F1}, {player.Y:F1}) arena={player.ArenaIndex}");
        Wave.OnPlayerJoinedArena(playerId, player.ArenaIndex);
        return true;
    }

    /// <summary>
    /// A null player is ignored silently; otherwise stats are recalculated first and then inventory
    /// and equipment are projected into their UI slots.
    /// </summary>
    public void RecomputeDerivedPlayerState(PlayerState player)
    {
        if (player == null)
        {
            return;
        }

        Stats.RecalculatePlayerStats(player, _context.CurrentTick);
        player.ProjectInventoryToUiSlots();
        player.ProjectEquipmentToUiSlots();
    }

    /// <summary>
    /// Returns a ground-plane position, so Y is taken from the arena center's Z where a center is
    /// used; the arena index is 0 outside the nine-arena layout.
    /// </summary>
    private (float X, float Y, int ArenaIndex) ResolveInitialPlayerSpawn(int playerId)
    {
        var multiArena = _context.MultiArena;
        var arenaGrids = _context.ArenaGrids;
        // The nine-arena path needs at least nine grids; with fewer, or with no multi-arena, it
        // falls through to the single navigation grid.
        if (multiArena is not null && arenaGrids is not null && arenaGrids.Length >= 9)
        {
            var selectedArenaIndex = SelectArenaForPlayer(playerId);
            var selectedGrid = arenaGrids[selectedArenaIndex];
            if (selectedGrid is not null)
            {
                // The grid's per-player spawn is clamped into the chosen arena's playable area
                // before it is validated.
                var (spawnX, spawnY) = selectedGrid.GetSpawnPositionForPlayer(playerId);
                (spawnX, spawnY) = multiArena.ClampToPlayableArea(spawnX, spawnY, selectedArenaIndex);

                // An invalid spawn moves to the nearest valid cell and is clamped again; if no
                // cell is found, the arena center is used without further checks.
                if (!selectedGrid.IsValidSpawnPosition(spawnX, spawnY))
                {
                    var nearestSpawn = selectedGrid.FindNearestValidCell(spawnX, spawnY);
                    if (nearestSpawn.HasValue)
                    {
                        spawnX = nearestSpawn.Value.X;
                        spawnY = nearestSpawn.Value.Y;
                        (spawnX, spawnY) = multiArena.ClampToPlayableArea(spawnX, spawnY, selectedArenaIndex);
                    }
                    else
                    {
                        var fallbackCenter = multiArena.ArenaCenters[selectedArenaIndex];
                        spawnX = fallbackCenter.X;
                        spawnY = fallbackCenter.Z;
                    }
                }

                return (spawnX, spawnY, selectedArenaIndex);
            }

            // A null grid for the selected arena falls back to that arena's center.
            var center = multiArena.ArenaCenters[selectedArenaIndex];
            return (center.X, center.Z, selectedArenaIndex);
        }

        var navigationGrid = _context.NavigationGrid;
        if (navigationGrid is not null)
        {
            var (spawnX, spawnY) = navigationGrid.GetSpawnPositionForPlayer(playerId);
            if (_context.ArenaLayout is not null)
            {
                var bounds = _context.ArenaLayout.MovementBounds;
                // Keeps the spawn one unit inside the movement bounds; with bounds.X of 50, a
                // spawnX of 60 becomes 49.
                spawnX = Math.Clamp(spawnX, -bounds.X + 1f, bounds.X - 1f);
                spawnY = Math.Clamp(spawnY, -bounds.Y + 1f, bounds.Y - 1f);
            }

            return (spawnX, spawnY, 0);
        }

        // With no grid at all, players are spaced 3 units apart on X: player 1 at 0, player 2 at
        // 3, player 0 at -3.
        return ((playerId - 1) * 3f, 0f, 0);
    }

    /// <summary>
    /// Builds per-arena populations and an eligibility mask and asks the placement policy to
    /// choose; an out-of-range answer falls back to a modulo of the player ID.
    /// </summary>
    private int SelectArenaForPlayer(int playerId)
    {
        const int arenaCount = 9;
        var populations = new int[arenaCount];
        var eligible = new bool[arenaCount];
        for (var i = 0; i < arenaCount; i++)
        {
            // Only arena 0 starts eligible; at most one more arena, the preferred one, is added
            // below.
            eligible[i] = i == 0;
        }

        foreach (var player in _context.GetAllPlayers())
        {
            // Unspawned players and the joining player itself are left out, so the player's own
            // old arena does not count toward its population.
            if (!player.IsSpawned || player.PlayerId == playerId)
            {
                continue;
            }

            var arenaIndex = player.ArenaIndex;
            // Arena indices outside 0–8 are not counted in any population.
            if (arenaIndex >= 0 && arenaIndex < arenaCount)
            {
                populations[arenaIndex]++;
            }
        }

        var existingPlayer = _context.GetPlayerIfExists(playerId);
        var preferred = existingPlayer is not null
            && existingPlayer.ArenaIndex >= 0
            && existingPlayer.ArenaIndex < arenaCount
                ? existingPlayer.ArenaIndex
                : -1;
        // A previous arena of 2 is replaced by 4 as the preference.
        if (preferred == 2)
        {
            preferred = 4;
        }

        if (preferred >= 0)
        {
            eligible[preferred] = true;
        }

        // A preferred value of -1 means no previous arena; the soft cap comes from the context's
        // capacity signal.
        var context = new PlacementContext
        {
            PlayerId = playerId,
            ArenaCount = arenaCount,
            ArenaPopulations = populations,
            ArenaEligible = eligible,
            // Party hints are left neutral here; the policy treats an absent
            // hint as no preference.
            PartyArena = -1,
            PreferredArena = preferred,
            SoftCapPerArena = _context.CapacitySignal.SoftCapPerArena,
        };

        var selected = _placementPolicy.SelectArena(context);
        // This fallback ignores eligibility and population: player 20 gets arena 20 % 9 = 2.
        if (selected < 0 || selected >= arenaCount)
        {
            return Math.Abs(playerId) % arenaCount;
        }

        return selected;
    }
}
