/*
 * Tracks dead players and respawns them once a respawn request has been made, or once
 * LastCartScene owns them, and the delay since death has passed. Update scans every player each
 * tick: players who are unspawned or alive drop out of tracking, and dead players get their death
 * tick recorded the first time they are seen. RequestRespawn is called by command handling and
 * GetRespawnTimeRemaining reports the countdown. RespawnPlayer restores the player's state and
 * places them at a point from the cart scene, the arena grid or a fallback.
 */
using System;
using System.Collections.Generic;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Spawning
{
    /// <summary>
    /// 重生系统。
    /// 封装玩家死亡 → 倒计时 → 重生的完整逻辑。
    /// </summary>
    public class RespawnSystem
    {
        private readonly SimulationContext _context;
        private readonly int _ticksPerSecond;

        public int TicksPerSecond => _ticksPerSecond;

        /// <summary>重生等待时间（秒）。</summary>
        private const float RespawnDelaySeconds = 2.5f;
        private readonly int _respawnDelayTicks;

        private readonly HashSet<int> _deadPlayers = new();
        /// <summary>
        /// The first tick a player was seen dead, kept until they respawn, come back alive or stop
        /// being spawned.
        /// </summary>
        private readonly Dictionary<int, int> _deathTickByPlayer = new();
        private readonly HashSet<int> _respawnRequests = new();

        public RespawnSystem(SimulationContext context, int ticksPerSecond = 50)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _ticksPerSecond = Math.Max(1, ticksPerSecond);
            // At the default 50 ticks per second this is 125 ticks.
            _respawnDelayTicks = Math.Max(1, (int)MathF.Round(RespawnDelaySeconds * _ticksPerSecond));
        }

        /// <summary>
        /// 在每帧推进开始时调用，检测死亡并触发倒计时，倒计时到时执行重生。
        /// </summary>
        public void Update(SimulationGameTime gameTime)
        {
            foreach (var player in _context.GetAllPlayers())
            {
                if (!player.IsSpawned)
                {
                    _deadPlayers.Remove(player.PlayerId);
                    _deathTickByPlayer.Remove(player.PlayerId);
                    _respawnRequests.Remove(player.PlayerId);
                    continue;
                }

                if (!player.IsAlive)
                {
                    _deadPlayers.Add(player.PlayerId);
                    // Recorded once, so the countdown is not restarted on each tick the player
                    // stays dead.
                    if (!_deathTickByPlayer.ContainsKey(player.PlayerId))
                    {
                        _deathTickByPlayer[player.PlayerId] = _context.CurrentTick;
                    }

                    // Players owned by the last cart scene respawn without asking once the delay
                    // ends.
                    var cartrectAutoRespawn = _context.LastCartScene?.OwnsPlayer(player.PlayerId) == true;
                    // A request stays pending across ticks until the delay has passed.
                    if ((_respawnRequests.Contains(player.PlayerId) || cartrectAutoRespawn) && CanRespawn(player.PlayerId))
                    {
                        RespawnPlayer(player);
                        _deadPlayers.Remove(player.PlayerId);
                        _deathTickByPlayer.Remove(player.PlayerId);
                        _respawnRequests.Remove(player.PlayerId);
                    }
                    continue;
                }

                // A player who is alive again by other means loses any pending request and death
                // tick.
                _deadPlayers.Remove(player.PlayerId);
                _deathTickByPlayer.Remove(player.PlayerId);
                _respawnRequests.Remove(player.PlayerId);
            }
        }

        /// <summary>
        /// 请求重生（由命令处理器调用）。
        /// </summary>
        public bool RequestRespawn(int playerId)
        {
            var player = _context.GetPlayerIfExists(playerId);
            if (player == null || !player.IsSpawned || player.IsAlive)
                return false;

            _respawnRequests.Add(playerId);
            // If Update has not yet seen the death, the countdown starts now; a repeated request
            // returns true and keeps the first tick.
            if (!_deathTickByPlayer.ContainsKey(playerId))
            {
                _deathTickByPlayer[playerId] = _context.CurrentTick;
            }
            return true;
        }

        /// <summary>
        /// 获取玩家重生倒计时剩余秒数。
        /// </summary>
        public float GetRespawnTimeRemaining(int playerId)
        {
            var player = _context.GetPlayerIfExists(playerId);
            if (player == null || !player.IsSpawned || player.IsAlive)
                return 0f;

            if (!_deathTickByPlayer.TryGetValue(playerId, out var deathTick))
                return 0f;

            // Example at 50 ticks per second: death at tick 1000 and now tick 1050 leaves 75
            // ticks, which is 1.5 seconds.
            var elapsed = _context.CurrentTick - deathTick;
            var remaining = _respawnDelayTicks - elapsed;
            if (remaining <= 0) return 0f;
            return remaining / (float)_ticksPerSecond;
        }

        // ---- 内部方法 ----

        private bool CanRespawn(int playerId)
        {
            // With no recorded death tick, respawn is allowed at once; Update always records one
            // before calling this.
            if (!_deathTickByPlayer.TryGetValue(playerId, out var deathTick))
                return true;

            var ticksSinceDeath = _context.CurrentTick - deathTick;
            return ticksSinceDeath >= _respawnDelayTicks;
        }

        /// <summary>
        /// 执行单个玩家的重生逻辑。
        /// 将道具/晶核/蒜字母/变形状态全部复位到 PlayerState。
        /// </summary>
        private void RespawnPlayer(PlayerState player)
        {
            var (x, y) = ResolveSpawn(player.PlayerId, player.ArenaIndex);
            player.X = x;
            player.Y = y;
            player.IsAlive = true;
            player.VelocityX = 0f;
            player.VelocityY = 0f;
            player.InputX = 0f;
            player.InputY = 0f;
            player.KnockbackVelX = 0f;
            player.KnockbackVelY = 0f;
            // Setting the end to now leaves no knockback from before death.
            player.KnockbackEndTick = _context.CurrentTick;
            player.ResetJump();
            player.LastDamageSourceId = 0;
            player.Injuries.Clear(_context.CurrentTick);
            player.Injuries.DeathMissingMask = 0;
            player.Injuries.ResetCutRolls();
            player.LastBowFrame = null;
            player.StrengthStunImmuneUntilTick = 0;
            // Full health at the existing maximum.
            player.Vitals = new BrileTec.Simulation.Combat.VitalsComponent(
                player.Vitals.MaxHealth, player.Vitals.MaxHealth);
            // Other players keep their mana, energy and stamina as they were at death.
            if (_context.LastCartScene?.OwnsPlayer(player.PlayerId) == true)
            {
                var resources = player.Resources;
                resources.Mana = resources.MaxMana;
                resources.Energy = resources.MaxEnergy;
                resources.Stamina = resources.MaxStamina;
                player.Resources = resources;
            }
            DeviceChargePolicy.Refill(player);
            player.StatusEffects = BrileTec.Simulation.Combat.StatusEffectComponent.Create();
            player.StatusTiers = default;
            player.AttackPhase = BrileTec.Simulation.Combat.AttackStateComponent.Default;
            player.WeaponSwapReadyTick = 0;
            // Read, changed and written back so the slot change lands on the player.
            var resetEquipment = player.EquipmentState;
            resetEquipment.ActiveWeaponSlot = BrileTec.Shared.UI.EquipmentSlot.Weapon;
            player.EquipmentState = resetEquipment;
            // Recomputed after the slot reset so the stance matches the weapon slot.
            player.WeaponStance = BrileTec.Simulation.Systems.EquipmentSystem.ResolveWieldedStance(
                player, null);
            // God mode comes back only if the player intended it and is still entitled to it.
            if (player.GodModeIntent && GodModeBypass.IsEntitled(player) && !player.GodModeActive)
                player.GodModeActive = true;

            // The player has moved, so the dynamic spatial grids are invalidated.
            _context.InvalidateDynamicSpatialGrids();
        }

        private (float x, float y) ResolveSpawn(int playerId, int arenaIndex)
        {
            // A cart scene point wins; its Z becomes the returned y.
            if (_context.LastCartScene?.TryResolveRespawnPoint(playerId, out var cartrectRespawn) == true)
                return (cartrectRespawn.X, cartrectRespawn.Z);

            var layout = _context.MultiArena;
            var arenaForNavigation = arenaIndex;
            if (layout != null)
            {
                // With a multi-arena layout the index is clamped to 0 through 9 before any grid or
                // centre lookup.
                arenaForNavigation = Math.Clamp(arenaIndex, 0, 9);
            }

            var grid = layout != null
                ? _context.GetGridForArena(arenaForNavigation)
                : _context.NavigationGrid;

            if (grid != null)
            {
                // Seeding with player id plus current tick gives different picks on different
                // ticks.
                var (sx, sy) = grid.GetSpawnPositionForPlayer(Math.Abs(playerId + _context.CurrentTick));
                if (layout != null)
                {
                    (sx, sy) = layout.ClampToPlayableArea(sx, sy, arenaForNavigation);
                }
                else if (_context.ArenaLayout != null)
                {
                    var movementBounds = _context.ArenaLayout.MovementBounds;
                    // Bounds are kept symmetric about the origin and pulled 1 unit in from each
                    // edge.
                    sx = Math.Clamp(sx, -movementBounds.X + 1f, movementBounds.X - 1f);
                    sy = Math.Clamp(sy, -movementBounds.Y + 1f, movementBounds.Y - 1f);
                }
                // An invalid point moves to the nearest valid cell; if none is found it moves to
                // the arena centre when a layout exists, or otherwise stays where it is.
                if (!grid.IsValidSpawnPosition(sx, sy))
                {
                    var valid = grid.FindNearestValidCell(sx, sy, 36);
                    if (valid is not null)
                    {
                        sx = valid.Value.X;
                        sy = valid.Value.Z;
                        if (layout != null)
                        {
                            (sx, sy) = layout.ClampToPlayableArea(sx, sy, arenaForNavigation);
                        }
                    }
                    else if (layout != null)
                    {
                        var center = layout.ArenaCenters[arenaForNavigation];
                        sx = center.X;
                        sy = center.Z;
                    }
                }

                return (sx, sy);
            }

            // With no grid, the arena centre is used, or the origin when there is no layout.
            if (layout != null)
            {
                var center = layout.ArenaCenters[arenaForNavigation];
                return (center.X, center.Z);
            }

            return (0f, 0f);
        }
    }
}
