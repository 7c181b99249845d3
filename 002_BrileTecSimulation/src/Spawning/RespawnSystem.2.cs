/*
 * Tracks dead players and respawns them once they have asked and a fixed delay has passed. Each
 * Update walks all players: tracking is cleared for despawned or alive players, and a dead player
 * gets a death tick the first time it is seen dead. RequestRespawn only queues a request; the next
 * Update performs the respawn once the delay has elapsed. GetRespawnTimeRemaining reads the same
 * death tick for display. The spawn point comes from the navigation grid, is clamped to the arena
 * bounds, and falls back to the nearest valid cell, the arena centre or the origin.
 */
using CombatCore.Attacks;
using CombatCore.Status;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Debug;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Spawning;

/// <summary>
/// Manages player respawns after death.
/// Priority: 150.
/// </summary>
public class RespawnSystem
{
    private readonly SimulationContext _context;
    private readonly int _ticksPerSecond;
    private readonly int _respawnDelayTicks;
    private const float RespawnDelaySeconds = 2.5f;

    public int Priority => 150;
    public int TicksPerSecond => _ticksPerSecond;

    private readonly HashSet<int> _deadPlayers = new();
    private readonly Dictionary<int, int> _deathTickByPlayer = new();
    private readonly HashSet<int> _respawnRequests = new();

    public RespawnSystem(SimulationContext context, int ticksPerSecond = 50)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
        // At 50 ticks per second the delay is round(125) = 125 ticks; at 30 it is 75 ticks.
        _respawnDelayTicks = Math.Max(1, (int)MathF.Round(RespawnDelaySeconds * _ticksPerSecond));
    }

    /// <summary>
    /// Updates respawn timers and processes respawn requests.
    /// </summary>
    public void Update(SimulationGameTime gameTime)
    {
        foreach (var player in _context.GetAllPlayers())
        {
            if (!player.IsSpawned)
            {
                // Player disconnected or despawned - clear from dead list
                _deadPlayers.Remove(player.PlayerId);
                _deathTickByPlayer.Remove(player.PlayerId);
                _respawnRequests.Remove(player.PlayerId);
                continue;
            }

            // Check if player is newly dead
            if (!player.IsAlive)
            {
                _deadPlayers.Add(player.PlayerId);

                // Start death timer if not already started
                if (!_deathTickByPlayer.ContainsKey(player.PlayerId))
                {
                    // Set only once, so the delay counts from the first tick the player was seen
                    // dead, or from the request if RequestRespawn ran first.
                    _deathTickByPlayer[player.PlayerId] = _context.CurrentTick;
                }

                // Check if player can respawn
                if (_respawnRequests.Contains(player.PlayerId) && CanRespawn(player.PlayerId))
                {
                    RespawnPlayer(player);
                    _deadPlayers.Remove(player.PlayerId);
                    _deathTickByPlayer.Remove(player.PlayerId);
                    _respawnRequests.Remove(player.PlayerId);
                }
            }
            else
            {
                // Player is alive - clear dead state
                _deadPlayers.Remove(player.PlayerId);
                _deathTickByPlayer.Remove(player.PlayerId);
                _respawnRequests.Remove(player.PlayerId);
            }
        }
    }

    /// <summary>
    /// Requests respawn for a player.
    /// </summary>
    public bool RequestRespawn(int playerId)
    {
        var player = _context.GetPlayerIfExists(playerId);
        // Rejects unknown, despawned and living players.
        if (player == null || !player.IsSpawned || player.IsAlive)
        {
            return false;
        }

        _respawnRequests.Add(playerId);
        // Starts the timer here when the request comes before Update has noticed the death.
        if (!_deathTickByPlayer.ContainsKey(playerId))
        {
            _deathTickByPlayer[playerId] = _context.CurrentTick;
        }

        return true;
    }

    /// <summary>
    /// Gets remaining respawn time for a player in seconds.
    /// </summary>
    public float GetRespawnTimeRemaining(int playerId)
    {
        var player = _context.GetPlayerIfExists(playerId);
        if (player == null || !player.IsSpawned || player.IsAlive)
        {
            return 0f;
        }

        if (!_deathTickByPlayer.TryGetValue(playerId, out var deathTick))
        {
            return 0f;
        }

        // For example, at 50 ticks per second a player who died at tick 1000 has, at tick 1050, 75
        // ticks left, reported as 1.5 s.
        var elapsedTicks = _context.CurrentTick - deathTick;
        var remaining = _respawnDelayTicks - elapsedTicks;
        return remaining <= 0 ? 0f : remaining / (float)_ticksPerSecond;
    }

    private bool CanRespawn(int playerId)
    {
        if (!_deathTickByPlayer.TryGetValue(playerId, out var deathTick))
        {
            // Update always records a death tick just before this check, so this branch is not
            // reached from Update.
            return true; // No death timer, allow respawn
        }

        var elapsedTicks = _context.CurrentTick - deathTick;
        return elapsedTicks >= _respawnDelayTicks;
    }

    private void RespawnPlayer(PlayerState player)
    {
        var (spawnX, spawnY) = ResolveSpawn(player.PlayerId, player.ArenaIndex);

        player.X = spawnX;
        player.Y = spawnY;
        player.IsAlive = true;
        player.VelocityX = 0f;
        player.VelocityY = 0f;
        player.InputX = 0f;
        player.InputY = 0f;
        player.KnockbackVelX = 0f;
        player.KnockbackVelY = 0f;
        // Setting the end to the current tick ends any knockback still in progress.
        player.KnockbackEndTick = _context.CurrentTick;
        player.ResetJump();

        // Clear combat state
        player.LastDamageSourceId = 0;
        // Restores full health at the current maximum.
        player.Vitals = new VitalsComponent(player.Vitals.MaxHealth, player.Vitals.MaxHealth);
        player.StatusEffects = StatusEffectComponent.Create();
        player.AttackPhase = AttackStateComponent.Default;
        player.WeaponStance = WeaponStance.Melee;
        player.WeaponSwapReadyTick = 0;
        
        // Reset the active weapon slot
        var equipmentState = player.EquipmentState;
        // The slot is set on the local and then written back through the property.
        equipmentState.ActiveWeaponSlot = EquipmentSlot.MeleeWeapon;
        player.EquipmentState = equipmentState;

        // Restore godmode if intended
        if (player.GodModeIntent && GodModeBypass.IsEntitled(player) && !player.GodModeActive)
        {
            player.GodModeActive = true;
        }

        // The player's position changed, so the dynamic spatial grids are marked stale.
        _context.InvalidateDynamicSpatialGrids();
    }

    private (float X, float Y) ResolveSpawn(int playerId, int arenaIndex)
    {
        var multiArena = _context.MultiArena;
        var resolvedArena = arenaIndex;
        if (multiArena != null)
        {
            // With several arenas the index is clamped into 0..8 before any grid or centre lookup.
            resolvedArena = Math.Clamp(arenaIndex, 0, 8);
        }
        var grid = multiArena != null ? _context.GetGridForArena(resolvedArena) : _context.NavigationGrid;
        if (grid != null)
        {
            // Offset the spawn index by the current tick so repeated respawns vary;
            // the nearest-cell search handles the case where the chosen cell is blocked.
            var (spawnX, spawnY) = grid.GetSpawnPositionForPlayer(Math.Abs(playerId + _context.CurrentTick));
            if (multiArena != null)
            {
                (spawnX, spawnY) = multiArena.ClampToPlayableArea(spawnX, spawnY, resolvedArena);
            }
            else if (_context.ArenaLayout is { } arenaLayout)
            {
                var arenaHalfSize = arenaLayout.MovementBounds;
                // Keeps a 1-unit margin inside the movement bounds: with a half-size X of 20,
                // spawnX ends up in -19..19.
                spawnX = Math.Clamp(spawnX, -arenaHalfSize.X + 1f, arenaHalfSize.X - 1f);
                spawnY = Math.Clamp(spawnY, -arenaHalfSize.Y + 1f, arenaHalfSize.Y - 1f);
            }

            if (!grid.IsValidSpawnPosition(spawnX, spawnY))
            {
                // The cell's Z becomes the spawn Y; with several arenas the result is clamped
                // again.
                var valid = grid.FindNearestValidCell(spawnX, spawnY, 36);
                if (valid is { } cell)
                {
                    spawnX = cell.X;
                    spawnY = cell.Z;
                    if (multiArena != null)
                    {
                        (spawnX, spawnY) = multiArena.ClampToPlayableArea(spawnX, spawnY, resolvedArena);
                    }
                }
                else if (multiArena != null)
                {
                    // With several arenas and no valid cell, the spawn moves to the arena centre;
                    // with a single arena the clamped position is kept.
                    var center = multiArena.ArenaCenters[resolvedArena];
                    spawnX = center.X;
                    spawnY = center.Z;
                }
            }

            return (spawnX, spawnY);
        }

        // With no grid, the spawn is the arena centre when there are several arenas, otherwise the
        // origin.
        if (multiArena != null)
        {
            var center = multiArena.ArenaCenters[resolvedArena];
            return (center.X, center.Z);
        }

        return (0f, 0f);
    }
}
