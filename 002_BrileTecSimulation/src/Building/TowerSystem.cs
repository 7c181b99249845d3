/*
 * Runs the per-tick behaviour of placed towers: cleanup when a tower dies, finishing construction,
 * picking targets, stepping the attack phases, firing shots, and moving the debris left by
 * destroyed towers. Update walks the tower list in order. For each live defensive tower it reads
 * the targeting and attack-phase state into locals, changes them by ref through UpdateTargeting
 * and then either TryBeginAttack or ProcessAttackPhase, and assigns them back. A shot is handed to
 * the ProjectileSystem when one is set; otherwise damage is queued or applied at once. Fire,
 * target-change and destruction events build up in public queues until ClearEvents empties them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;
using CombatCore.Animation;
using CombatCore.Determinism;

namespace BrileTec.Simulation.Building
{
    /// <summary>
    /// Tower auto-firing system.
    /// Evaluates active towers each tick, selects targets, and fires projectiles.
    /// Sends TowerFiredEvent for presentation-side projectile visualization.
    /// </summary>
    public class TowerSystem
    {
        /// <summary>
        /// Gets the number of towers processed in the last update (for diagnostics).
        /// </summary>
        public int ActiveTowerCount { get; private set; }

        /// <summary>
        /// Gets the total projectiles fired in the last update (for diagnostics).
        /// </summary>
        public int ActiveProjectileCount { get; private set; }
        
        /// <summary>
        /// Scratch counters that Update resets at its start and copies into ActiveTowerCount and
        /// ActiveProjectileCount at its end, so the public values always describe the last
        /// completed call.
        /// </summary>
        private int _processedTowerCount;
        private int _totalProjectiles;
        /// <summary>
        /// Every use is null-checked. Without a damage system, destruction and strike events are
        /// not emitted and the no-projectile shot path changes player vitals directly.
        /// </summary>
        private DamageSystem? _damageSystem;
        /// <summary>
        /// When null, shots take a local id from TowerTargetingComponent.NextProjectileId and deal
        /// damage at once instead of spawning a projectile, and every tower's live projectile count
        /// reads zero.
        /// </summary>
        private ProjectileSystem? _projectileSystem;
        /// <summary>
        /// Fixed step for debris motion. Each Update advances every debris piece by 0.02 s,
        /// whatever the simulation's own tick length is.
        /// </summary>
        private const float DebrisTickSeconds = 0.02f;
        /// <summary>
        /// Downward acceleration applied each step. 24 × 0.02 takes 0.48 off the vertical speed
        /// every Update.
        /// </summary>
        private const float DebrisGravity = 24f;
        /// <summary>
        /// On floor contact the vertical speed is reversed and scaled to 32%, so a piece falling at
        /// -5 rebounds at 1.6.
        /// </summary>
        private const float DebrisBounceDamping = 0.32f;
        /// <summary>
        /// Horizontal speed kept per bounce: 90%, so a piece sliding at 3 drops to 2.7 after one
        /// ground contact.
        /// </summary>
        private const float DebrisFriction = 0.9f;
        /// <summary>
        /// ExpireTick is set to the spawn tick plus this value, so each piece lives about 90 Update
        /// calls before UpdateTowerDebris removes it.
        /// </summary>
        private const int DebrisLifetimeTicks = 90;
        
        /// <summary>
        /// Queued fire events for server broadcast and presentation.
        /// </summary>
        public Queue<TowerFiredEvent> FiredEvents { get; } = new();
        
        /// <summary>
        /// Queued target change events for server broadcast.
        /// </summary>
        public Queue<TowerTargetChangedEvent> TargetChangedEvents { get; } = new();
        /// <summary>
        /// Candidate buffers handed to the spatial queries in FindBestTarget and reused on each
        /// call, so targeting does not create new lists per tower per tick.
        /// </summary>
        private readonly List<(int EntityId, float DistanceSquared)> _playerCandidates = new();
        private readonly List<(int AgentId, float DistanceSquared)> _agentCandidates = new();
        
        /// <summary>
        /// Queued tower destruction events for server broadcast.
        /// </summary>
        public Queue<TowerDestroyedEvent> DestroyedEvents { get; } = new();

        /// <summary>
        /// Both systems can be replaced later through SetDamageSystem and SetProjectileSystem; the
        /// fields stay nullable because every use checks them.
        /// </summary>
        public TowerSystem(DamageSystem damageSystem, ProjectileSystem projectileSystem)
        {
            _damageSystem = damageSystem;
            _projectileSystem = projectileSystem;
        }

        /// <summary>
        /// Sets the damage system for projectile damage handling.
        /// </summary>
        public void SetDamageSystem(DamageSystem damageSystem)
        {
            _damageSystem = damageSystem;
        }

        /// <summary>
        /// Sets the projectile system for server-side projectile spawning.
        /// </summary>
        public void SetProjectileSystem(ProjectileSystem projectileSystem)
        {
            _projectileSystem = projectileSystem;
        }
        
        /// <summary>
        /// Updates all active towers: targeting, cooldown, firing.
        /// </summary>
        public void Update(SimulationContext context, IReadOnlyList<TowerState> towers)
        {
            _processedTowerCount = 0;
            _totalProjectiles = 0;
            // A single snapshot of live projectiles keyed by source tower id, taken before the
            // loop so every tower in this call reads counts from the same moment.
            var projectileCounts = _projectileSystem?.GetActiveProjectileCountsBySource();

            // Towers are handled one at a time in list order. A tower's shot or death in this pass
            // can affect the projectile counts and events seen by later passes, but not by towers
            // later in this same pass.
            foreach (var tower in towers)
            {
                // Check if tower is destroyed (Health <= 0)
                if (tower.IsSpawned && tower.Vitals.IsDead)
                {
                    // Clear navigation grid blocks
                    ClearTowerGridBlocks(context, tower);
                    // Cleared only after ClearTowerGridBlocks has used the recorded cells.
                    // Clearing it first would make that method fall back to unblocking just the
                    // anchor cell.
                    tower.BlockedCells.Clear();
                    // Spawned while the tower still carries its id and position, which seed and
                    // place the debris.
                    SpawnTowerDebris(context, tower);

                    // Mark as destroyed/inactive
                    tower.IsSpawned = false;

                    // Queue destruction event for clients
                    DestroyedEvents.Enqueue(new TowerDestroyedEvent(
                        tower.TowerId, tower.GridX, tower.GridZ, context.CurrentTick));

                    // Credits the destruction to the tower's last recorded damage source, with the
                    // tower's id put into the shared entity-id space through EncodeTower.
                    _damageSystem?.EmitSimulationEvent(SimulationEventPayload.TowerDestroyed(
                        tower.LastDamageSourceId,
                        SimulationEntityId.EncodeTower(tower.TowerId)));

                    SimLogger.TowerInfo($"Tower {tower.TowerId} destroyed, cleared grid cells ({tower.GridX}, {tower.GridZ})");
                    // IsSpawned is now false, so this branch matches a given destruction only
                    // once.
                    continue;
                }

                // True means the build is still in progress; a tower under construction neither
                // targets nor fires.
                if (UpdateConstructionProgress(context, tower))
                {
                    continue;
                }
                
                // An inactive config covers defensive towers whose construction has not yet
                // finished; UpdateConstructionProgress turns IsActive on.
                if (!tower.IsAlive || tower.Config.IsActive == false)
                {
                    continue;
                }

                if (!tower.IsDefensiveTower)
                    continue;
                
                // Zero or negative range or damage means the tower can never hurt anything, so it
                // does no targeting work at all.
                if (tower.Config.AttackRange <= 0 || tower.Config.AttackDamage <= 0)
                    continue;
                
                var towerPosition = tower.Position;
                var config = tower.Config;
                var targeting = tower.Targeting;
                // Targeting and attack phase are held in locals and passed by ref. Only those two
                // are assigned back to the tower at the end of the pass.
                var attackPhase = tower.AttackPhase;
                
                // Sync CooldownRemaining from AttackPhase for backward compatibility
                targeting.CooldownRemaining = GetPhaseRemainingTicks(attackPhase, context.CurrentTick);
                
                // Update retarget cooldown
                if (targeting.RetargetCooldownRemaining > 0)
                    targeting.RetargetCooldownRemaining--;
                
                // Update active projectile count from ProjectileSystem (server-side)
                if (projectileCounts != null &&
                    projectileCounts.TryGetValue(tower.TowerId, out int liveCount))
                {
                    // The authoritative count from the ProjectileSystem replaces whatever the
                    // tower held, so projectiles that hit or expired free up the cap.
                    targeting.ActiveProjectileCount = liveCount;
                }
                else
                {
                    // No entry means the tower has nothing in flight, and also covers the case
                    // where there is no projectile system.
                    targeting.ActiveProjectileCount = 0;
                }
                
                // Target acquisition
                UpdateTargeting(context, tower.TowerId, ref config, ref targeting, towerPosition, tower.ArenaIndex);
                
                // Attack cooldown + fire
                if (attackPhase.CurrentPhase == AttackPhase.Steady)
                {
                    // Steady is the idle phase; from there an attack can only start. No shot is
                    // fired in the same tick an attack begins.
                    TryBeginAttack(context, tower.TowerId, ref config, ref targeting, ref attackPhase, towerPosition);
                }
                else
                {
                    // Any non-idle phase advances at most one transition per tick, and the shot
                    // leaves when the Strike phase ends.
                    ProcessAttackPhase(context, tower.TowerId, ref config, ref targeting, ref attackPhase, towerPosition);
                }
                
                // Sync CooldownRemaining from AttackPhase after cooldown update
                targeting.CooldownRemaining = GetPhaseRemainingTicks(attackPhase, context.CurrentTick);
                
                // TowerTargetingComponent is a struct, so without this assignment all changes made
                // this tick, such as the new target or the bumped projectile count, would be lost.
                tower.Targeting = targeting;
                tower.AttackPhase = attackPhase;
                _processedTowerCount++;
                // The count here already includes a projectile fired this tick, because
                // ExecuteTowerShot increments it before the write-back.
                _totalProjectiles += targeting.ActiveProjectileCount;
            }
            
            ActiveTowerCount = _processedTowerCount;
            ActiveProjectileCount = _totalProjectiles;
            // Debris moves once per Update after all towers are done, independent of how many
            // towers were processed.
            UpdateTowerDebris(context);
        }

        /// <summary>
        /// Returns true while the tower is still building, so the caller skips combat. It returns
        /// false both for towers that were never under construction and for the tick on which
        /// construction finalizes, so a just-finished tower runs its combat logic in that same
        /// tick.
        /// </summary>
        private static bool UpdateConstructionProgress(SimulationContext context, TowerState tower)
        {
            if (!tower.IsUnderConstruction(context.CurrentTick))
            {
                return false;
            }

            var progress = tower.GetBuildProgress(context.CurrentTick);
            // Health ramps with build progress, clamped to 0..1. For example, MaxHealth 200 at
            // progress 0.25 gives 50. The floor of 1 gives a tower at progress 0 one point rather
            // than zero.
            var displayedHealth = MathF.Max(1f, tower.Vitals.MaxHealth * Math.Clamp(progress, 0f, 1f));
            // Health is only raised to the ramp value here, never lowered. Any damage taken during
            // building is erased the next time the ramp is above the current health.
            if (tower.Vitals.Health < displayedHealth)
            {
                tower.Vitals = new VitalsComponent(
                    tower.Vitals.MaxHealth,
                    Math.Min(tower.Vitals.MaxHealth, displayedHealth));
            }

            // Building at tick T represents state after applying inputs at T,
            // so completion should finalize on the next tick.
            if (context.CurrentTick + 1 < tower.BuildCompleteTick)
            {
                // With BuildCompleteTick 100, tick 98 gives 99 < 100 and stays in progress, while
                // tick 99 gives 100 < 100, which is false, so finalization runs at tick 99.
                return true;
            }

            // A completed tower starts at full health regardless of damage taken during the build.
            tower.Vitals = new VitalsComponent(tower.Vitals.MaxHealth, tower.Vitals.MaxHealth);
            // Start is set equal to completion and the duration to zero, so later build-progress
            // queries see a finished window.
            tower.BuildStartedTick = tower.BuildCompleteTick;
            tower.BuildDurationTicks = 0;
            // Turns the footprint's reserved cells into real blockers only now, so units are not
            // blocked by a tower that is still under construction.
            ActivateTowerGridBlocks(context, tower);
            // Only defensive towers are switched on; other towers finish building but never enter
            // the firing path.
            if (tower.IsDefensiveTower)
            {
                var config = tower.Config;
                config.IsActive = true;
                tower.Config = config;
            }
            // Tells the rest of the simulation that placement-relevant terrain changed, because
            // the grid cells were just converted.
            context.MarkBuildEnvironmentDirty("towerSystem");
            return false;
        }

        /// <summary>
        /// Only cells still marked ConstructionReserved are converted. A cell whose state changed
        /// in the meantime is left alone.
        /// </summary>
        private static void ActivateTowerGridBlocks(SimulationContext context, TowerState tower)
        {
            // With multiple arenas each tower uses its own arena's grid; otherwise the single
            // navigation grid is used. A null grid skips the work.
            var navGrid = context.MultiArena != null
                ? context.GetGridForArena(tower.ArenaIndex)
                : context.NavigationGrid;
            if (navGrid == null)
            {
                return;
            }

            for (int index = 0; index < tower.BlockedCells.Count; index++)
            {
                var (cellX, cellZ) = tower.BlockedCells[index];
                if (navGrid.GetCell(cellX, cellZ) == CellState.ConstructionReserved)
                {
                    navGrid.SetCell(cellX, cellZ, CellState.DynamicBlock);
                }
            }
        }

        /// <summary>
        /// Clears navigation grid blocks for a destroyed tower.
        /// </summary>
        public static void ClearTowerGridBlocks(SimulationContext context, TowerState tower)
        {
            var navGrid = context.MultiArena != null
                ? context.GetGridForArena(tower.ArenaIndex)
                : context.NavigationGrid;
            if (navGrid != null)
            {
                // Clear the exact render-clearance cells recorded during construction.
                // This avoids leaving extra false blockers behind after larger footprint towers.
                if (tower.BlockedCells.Count > 0)
                {
                    // Unblocks exactly the cells recorded when the footprint was placed, so a
                    // multi-cell tower leaves no stray blocked cells.
                    foreach (var (cellX, cellZ) in tower.BlockedCells)
                    {
                        navGrid.ClearDynamicBlock(cellX, cellZ);
                    }
                }
                else
                {
                    // Fallback for towers with no recorded footprint: only the anchor cell is
                    // unblocked.
                    navGrid.ClearDynamicBlock(tower.GridX, tower.GridZ);
                }
            }

            // Marked dirty even when no grid was found, so the build environment is still
            // refreshed.
            context.MarkBuildEnvironmentDirty("towerSystem");
        }
        
        /// <summary>
        /// Updates targeting for a single tower (v0: closest enemy, updated for AttackPhase).
        /// </summary>
        private void UpdateTargeting(
            SimulationContext context,
            int towerId,
            ref TowerComponent config,
            ref TowerTargetingComponent targeting,
            Vector3 towerPosition,
            int towerArenaIndex)
        {
            var currentTick = context.CurrentTick;
            
            // Check if current target is still valid
            if (targeting.CurrentTargetId != 0)
            {
                // The held target is rechecked every tick for life, arena, team rules, range and
                // line of sight. Losing it enqueues a change event to 0.
                if (!IsValidTarget(
                        context,
                        towerId,
                        targeting.CurrentTargetId,
                        config.TeamId,
                        towerPosition,
                        config.AttackRange))
                {
                    // Target lost
                    var oldTargetId = targeting.CurrentTargetId;
                    targeting.CurrentTargetId = 0;
                    
                    TargetChangedEvents.Enqueue(new TowerTargetChangedEvent(
                        towerId, oldTargetId, 0, currentTick));
                }
            }
            
            // Try to acquire new target if cooldown expired
            if (targeting.CurrentTargetId != 0 && targeting.RetargetCooldownRemaining > 0)
                return;
            
            // A held target is never swapped for a better one. While the retarget cooldown runs
            // the method has already returned. After that, only the turret direction follows the
            // held target, so a new search happens only when the target is 0.
            if (targeting.CurrentTargetId == 0)
            {
                // Find best target
                int bestTargetId = FindBestTarget(context,
                    towerId,
                    towerPosition, 
                    config.AttackRange, 
                    config.TeamId,
                    config.PrioritizeClosestToPlayer,
                    towerArenaIndex);
                
                // Zero means no candidate passed the filters; nothing changes and no event is
                // sent.
                if (bestTargetId != 0)
                {
                    var oldTargetId = targeting.CurrentTargetId;
                    targeting.CurrentTargetId = bestTargetId;
                    // Counted down by one at the start of each tower pass in Update.
                    targeting.RetargetCooldownRemaining = 8; // ~0.4s at 20 Hz
                    
                    TargetChangedEvents.Enqueue(new TowerTargetChangedEvent(
                        towerId, oldTargetId, bestTargetId, currentTick));
                    
                    // Initialize turret direction toward target
                    if (TryGetEntityPosition(context, bestTargetId, out var targetPos))
                    {
                        var dir = targetPos - towerPosition;
                        // Aiming is kept in the horizontal plane. The length check skips
                        // normalizing a near-zero vector, which would yield NaN components, when
                        // the target stands on the tower.
                        dir.Y = 0;
                        if (dir.LengthSquared() > 0.0001f)
                        {
                            targeting.TurretDirection = Vector3.Normalize(dir);
                        }
                    }
                }
            }
            else
            {
                // Already have target - update turret direction
                if (TryGetEntityPosition(context, targeting.CurrentTargetId, out var targetPosition))
                {
                    var targetDirection = targetPosition - towerPosition;
                    targetDirection.Y = 0;
                    if (targetDirection.LengthSquared() > 0.0001f)
                    {
                        targeting.TurretDirection = Vector3.Normalize(targetDirection);
                    }
                }
            }
        }
        
        /// <summary>
        /// Attempts to begin an attack if the tower is ready and has a valid target.
        /// Transitions from Idle to Preparing if cooldown has elapsed.
        /// </summary>
        private void TryBeginAttack(
            SimulationContext context,
            int towerId,
            ref TowerComponent config,
            ref TowerTargetingComponent targeting,
            ref AttackStateComponent attackPhase,
            Vector3 towerPosition)
        {
            // Checks run in a fixed order — target, projectile cap, phase, validity, position.
            // Failing the validity or position check drops the target without enqueuing a change
            // event.
            var currentTick = context.CurrentTick;
            
            // Check if we have a target
            if (targeting.CurrentTargetId == 0)
                return;
            
            // Respect the tower's live projectile cap
            if (targeting.ActiveProjectileCount >= config.MaxProjectiles)
                return;
            
            // Check if attack cooldown is ready
            if (attackPhase.CurrentPhase != AttackPhase.Steady)
                return; // Already attacking
            
            // Verify target is still valid
            if (!IsValidTarget(
                    context,
                    towerId,
                    targeting.CurrentTargetId,
                    config.TeamId,
                    towerPosition,
                    config.AttackRange))
            {
                // Dropping the target lets UpdateTargeting search again on the next tick. No
                // TowerTargetingChangedEvent is emitted for this drop.
                targeting.CurrentTargetId = 0;
                return;
            }

            // Obtain target facing direction
            if (!TryGetEntityPosition(context, targeting.CurrentTargetId, out var targetPosition))
            {
                targeting.CurrentTargetId = 0;
                return;
            }

            Vector3 attackDirection = targetPosition - towerPosition;
            attackDirection.Y = 0;
            // With the target on top of the tower, the last turret direction is reused so
            // BeginAttack always receives a usable direction.
            if (attackDirection.LengthSquared() < 0.0001f)
            {
                attackDirection = targeting.TurretDirection;
            }
            else
            {
                attackDirection = Vector3.Normalize(attackDirection);
            }

            // Start attack phase with tower-specific timing
            attackPhase.BeginAttack(
                currentTick,
                attackDirection,
                targeting.CurrentTargetId,
                CombatAnimationPreset.SpearThrow,
                AttackStyleId.Slash);

            // Turret direction matches the committed attack direction from the start of the
            // windup.
            targeting.TurretDirection = attackDirection;
        }
        
        /// <summary>
        /// Called only outside Steady. It does nothing until ShouldTransition reports that the
        /// current phase is over, then moves exactly one phase forward.
        /// </summary>
        private void ProcessAttackPhase(
            SimulationContext context,
            int towerId,
            ref TowerComponent config,
            ref TowerTargetingComponent targeting,
            ref AttackStateComponent attackPhase,
            Vector3 towerPosition)
        {
            var currentTick = context.CurrentTick;
            
            // Process phase transition if ready
            if (!attackPhase.ShouldTransition(currentTick))
                return;
            
            // The phase is captured before transitioning so the shot is tied to leaving Strike,
            // not to entering the next phase.
            var previousPhase = attackPhase.CurrentPhase;
            attackPhase.TransitionToNextPhase(currentTick);
            
            // If we just left the Strike phase, fire the projectile
            if (previousPhase == AttackPhase.Strike)
            {
                var tower = context.GetTowerIfExists(towerId);
                if (tower != null)
                {
                    // Records the tick the attack committed, on the tower object looked up by id.
                    tower.LastAttackCommitTick = currentTick;
                }
                // The strike event is sent before ExecuteTowerShot, so it goes out even when the
                // shot is then skipped for an invalid target or a full projectile cap.
                _damageSystem?.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
                    towerId,
                    attackPhase.LockedTargetId,
                    CombatCore.Animation.CombatAnimationPreset.SpearThrow,
                    0f,
                    false,
                    false));
                ExecuteTowerShot(context, towerId, ref config, ref targeting, attackPhase, towerPosition, currentTick);
            }
        }
        
        /// <summary>
        /// Execute the actual tower shot using the locked target and direction from AttackPhase.
        /// </summary>
        private void ExecuteTowerShot(
            SimulationContext context,
            int towerId,
            ref TowerComponent config,
            ref TowerTargetingComponent targeting,
            AttackStateComponent attackPhase,
            Vector3 towerPosition,
            int currentTick)
        {
            // Uses the target locked when the attack began, not CurrentTargetId, so retargeting
            // during windup does not redirect this shot.
            var targetId = attackPhase.LockedTargetId;
            // The cap is checked again because the count may have risen since TryBeginAttack
            // checked it.
            if (targetId == 0 || targeting.ActiveProjectileCount >= config.MaxProjectiles)
                return;
            
            // Re-verify the locked target is still valid at fire time
            if (!IsValidTarget(context, towerId, targetId, config.TeamId, towerPosition, config.AttackRange))
                return;
            
            // Re-read target position (may have moved since attack started)
            if (!TryGetEntityPosition(context, targetId, out var currentTargetPosition))
                return;
            
            // Calculate projectile spawn position
            var projectileSpawnPos = towerPosition + new Vector3(0, 1.5f, 0); // Top of tower
            
            // Calculate firing direction toward target (may differ from initial direction)
            Vector3 projectileDirection = currentTargetPosition - projectileSpawnPos;
            // The spawn point is 1.5 above the tower and targets sit at height 0, so unlike the
            // flattened attack direction this vector normally points downward. When it is near
            // zero the attack direction is tried; if that is also near zero the turret direction
            // is used. A nonzero fallback is normalized in the else branch.
            if (projectileDirection.LengthSquared() < 0.0001f)
            {
                projectileDirection = attackPhase.AttackDirection;
            }
            if (projectileDirection.LengthSquared() < 0.0001f)
            {
                projectileDirection = targeting.TurretDirection;
            }
            else
            {
                projectileDirection = Vector3.Normalize(projectileDirection);
            }
            
            // Counted before spawning so the same tick's total and any later cap check include
            // this shot. The next Update overwrites it from the projectile system.
            targeting.ActiveProjectileCount++;
            
            // Spawn projectile (server-side authoritative)
            int serverProjectileId;
            if (_projectileSystem != null)
            {
                // The projectile carries damage, speed and team, so hit resolution happens in the
                // projectile system rather than here.
                var projectile = _projectileSystem.SpawnProjectile(
                    sourceTowerId: towerId,
                    targetEntityId: targetId,
                    spawnPosition: projectileSpawnPos,
                    direction: projectileDirection,
                    speed: config.ProjectileSpeed,
                    damage: config.AttackDamage,
                    teamId: config.TeamId);

                serverProjectileId = projectile.ProjectileId;
            }
            else
            {
                // Legacy: generate local ID when ProjectileSystem is not available
                serverProjectileId = targeting.NextProjectileId++;

                // If no ProjectileSystem available (client-side), apply direct damage
                if (_damageSystem != null)
                {
                    // Without projectiles, damage is queued at once against the locked target,
                    // with the tower's id put into the shared entity-id space as the source.
                    _damageSystem.QueueDamage(
                        targetId: targetId,
                        sourceId: SimulationEntityId.EncodeTower(towerId),
                        baseDamage: config.AttackDamage,
                        damageType: config.DamageType,
                        sourceKind: DamageSourceKind.Tower,
                        impactProfile: CombatCore.Damage.DamageImpactProfile.TowerProjectile);
                }
                else
                {
                    // Last fallback with neither system set: only players take damage; an agent
                    // target receives nothing on this path.
                    var targetPlayer = context.GetPlayerIfExists(targetId);
                    if (targetPlayer != null)
                    {
                        // Vitals are read, damaged and assigned back so the change reaches the
                        // player record.
                        var vitals = targetPlayer.Vitals;
                        vitals.ApplyDamage(config.AttackDamage);
                        targetPlayer.Vitals = vitals;
                    }
                }
            }

            // Sent on every path that gets this far, carrying either the projectile system's id or
            // the local id so clients can draw the same shot.
            FiredEvents.Enqueue(new TowerFiredEvent(
                towerId,
                targetId,
                projectileSpawnPos,
                projectileDirection,
                config.ProjectileSpeed,
                serverProjectileId,
                currentTick));
        }
        
        /// <summary>
        /// Gets remaining ticks in the current phase.
        /// </summary>
        private static int GetPhaseRemainingTicks(AttackStateComponent attackPhase, int currentTick)
        {
            // Steady has no duration; phases not listed also count as 0.
            if (attackPhase.CurrentPhase == AttackPhase.Steady)
                return 0;
            
            var phaseDuration = attackPhase.CurrentPhase switch
            {
                AttackPhase.Preparing => attackPhase.WindupTicks,
                AttackPhase.Strike => attackPhase.StrikeTicks,
                AttackPhase.Recovery => attackPhase.RecoveryTicks,
                _ => 0
            };
            
            if (phaseDuration <= 0)
                return 0;
            
            // For example, windup 10 ticks with 4 elapsed leaves 6. Elapsed beyond the duration is
            // clamped to 0 rather than going negative.
            var elapsed = attackPhase.GetElapsedTicks(currentTick);
            return Math.Max(0, phaseDuration - elapsed);
        }

        private void SpawnTowerDebris(SimulationContext context, TowerState tower)
        {
            int spawnTick = context.CurrentTick;
            int expireTick = spawnTick + DebrisLifetimeTicks;
            // The seed depends only on tower id and tick, so the same destruction produces the
            // same debris everywhere the simulation runs.
            uint state = (uint)(tower.TowerId ^ spawnTick);

            // Four pieces with offsets from the tower base and render scales; index i also raises
            // each piece's launch speed and spin.
            var parts = new (TowerDebrisPartKind Kind, Vector3 Offset, Vector3 Scale)[]
            {
                (TowerDebrisPartKind.Base, new Vector3(0f, 0.35f, 0f), new Vector3(1.35f, 0.5f, 1.35f)),
                (TowerDebrisPartKind.Stem, new Vector3(0f, 1f, 0f), new Vector3(0.55f, 1.65f, 0.55f)),
                (TowerDebrisPartKind.Head, new Vector3(0f, 2f, 0f), new Vector3(1.1f, 0.95f, 1.1f)),
                (TowerDebrisPartKind.Weapon, new Vector3(0.35f, 2.15f, 0.2f), new Vector3(0.95f, 0.35f, 0.35f))
            };

            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                // Each piece uses exactly seven random draws in this order: two direction values,
                // horizontal speed, vertical speed and three spin axes. Reordering the draws
                // changes every piece after the change.
                float dirX = NextSigned(ref state);
                float dirZ = NextSigned(ref state);
                var horizontalDirection = new Vector3(dirX, 0f, dirZ);
                // The near-zero guard keeps Normalize from producing NaN; in that case the piece
                // is thrown along +X.
                if (horizontalDirection.LengthSquared() < 0.0001f)
                {
                    horizontalDirection = Vector3.UnitX;
                }
                else
                {
                    horizontalDirection = Vector3.Normalize(horizontalDirection);
                }

                // Horizontal speed is 2.2 + 0.55·i plus up to 0.75. For example, the Head (i = 2)
                // with a draw of 0.5 moves at 2.2 + 1.1 + 0.375 = 3.675.
                Vector3 velocity = horizontalDirection * (2.2f + i * 0.55f + NextUnit(ref state) * 0.75f);
                // Upward launch is 4.4 + 0.45·i plus up to 1.25, so later pieces tend to fly
                // higher.
                velocity.Y = 4.4f + i * 0.45f + NextUnit(ref state) * 1.25f;
                Vector3 angularVelocity = new Vector3(
                    NextSigned(ref state) * (2.4f + i),
                    NextSigned(ref state) * (1.8f + i),
                    NextSigned(ref state) * (2.2f + i));

                // Each piece gets its own debris id while sharing the source tower, arena, spawn
                // tick and expiry tick.
                context.UpsertTowerDebris(new TowerDebrisState
                {
                    DebrisId = context.AllocateTowerDebrisId(),
                    SourceTowerId = tower.TowerId,
                    ArenaIndex = tower.ArenaIndex,
                    PartKind = part.Kind,
                    Position = tower.Position + part.Offset,
                    Orientation = Quaternion.Identity,
                    LinearVelocity = velocity,
                    AngularVelocity = angularVelocity,
                    Scale = part.Scale,
                    SpawnTick = spawnTick,
                    ExpireTick = expireTick
                });
            }
        }

        private void UpdateTowerDebris(SimulationContext context)
        {
            int currentTick = context.CurrentTick;
            foreach (var debris in context.GetAllTowerDebrisStates())
            {
                // Expired pieces are removed before any motion is applied to them.
                if (debris.IsExpired(currentTick))
                {
                    context.RemoveTowerDebris(debris.DebrisId);
                    continue;
                }

                Vector3 velocity = debris.LinearVelocity;
                velocity.Y -= DebrisGravity * DebrisTickSeconds;
                // Velocity is updated before position, so gravity affects the very step in which
                // it is applied.
                Vector3 nextPosition = debris.Position + (velocity * DebrisTickSeconds);

                // The floor is y = 0. For example, vy -3 becomes 0.96, and vy -0.5 becomes 0.16,
                // which is below 0.25 and is zeroed so the piece comes to rest instead of bouncing
                // forever.
                if (nextPosition.Y < 0f)
                {
                    nextPosition.Y = 0f;
                    velocity.Y = -velocity.Y * DebrisBounceDamping;
                    velocity.X *= DebrisFriction;
                    velocity.Z *= DebrisFriction;
                    if (Math.Abs(velocity.Y) < 0.25f)
                    {
                        velocity.Y = 0f;
                    }
                }

                debris.Position = nextPosition;
                debris.LinearVelocity = velocity;
                debris.Orientation = IntegrateOrientation(debris.Orientation, debris.AngularVelocity, DebrisTickSeconds);
                // Debris is written back because the updated copy must be stored in the context's
                // debris collection.
                context.UpsertTowerDebris(debris);
            }
        }

        /// <summary>
        /// Rotates by angle speed × dt around the angular-velocity axis. For example, (0, 3, 0)
        /// over 0.02 s turns 0.06 rad about Y. The spin never decays.
        /// </summary>
        private static Quaternion IntegrateOrientation(Quaternion orientation, Vector3 angularVelocity, float deltaSeconds)
        {
            float speed = angularVelocity.Length();
            if (speed < 0.0001f)
            {
                return orientation;
            }

            Vector3 axis = Vector3.Normalize(angularVelocity);
            Quaternion delta = Quaternion.CreateFromAxisAngle(axis, speed * deltaSeconds);
            Quaternion combined = Quaternion.Normalize(delta * orientation);
            // Falls back to identity if normalizing produced a degenerate quaternion.
            return combined.LengthSquared() > 0.0001f ? combined : Quaternion.Identity;
        }

        /// <summary>
        /// A linear congruential step that wraps modulo 2^32 through uint overflow. The low 24 bits
        /// divided by 2^24 give a value in [0, 1). From state 0 the next state is 1013904223, and
        /// its low 24 bits, 7271263, give about 0.4334.
        /// </summary>
        private static float NextUnit(ref uint state)
        {
            state = (state * 1664525u) + 1013904223u;
            return (state & 0x00FFFFFF) / 16777216f;
        }

        private static float NextSigned(ref uint state)
        {
            // Maps [0, 1) onto [-1, 1) while using one draw of the shared state.
            return NextUnit(ref state) * 2f - 1f;
        }
        
        /// <summary>
        /// Finds the best target within range based on team (v0: enemies of tower owner).
        /// </summary>
        private int FindBestTarget(
            SimulationContext context,
            int towerId,
            Vector3 towerPosition,
            float range,
            int towerTeamId,
            bool prioritizeClosestToPlayer,
            int towerArenaIndex)
        {
            int bestTargetId = 0;
            // Players and agents compete for one best score, so an agent closer than every player
            // is chosen.
            float bestScore = float.MaxValue;
            float rangeSq = range * range;
            var towerPositionRef = towerPosition;
            
            // Query all players in range using spatial index
            context.QueryPlayersInRadius(towerPosition, range, _playerCandidates, -1);

            // Query all agents in range using spatial index
            context.QueryAgentsInRadius(towerPosition, range, _agentCandidates, -1);

            // The arena layout, when present, decides line of sight for every candidate.
            var navigationGrid = context.ArenaLayout;
            var tower = context.GetTowerIfExists(towerId);
            // Towers missing from the context use settlement 0 for the player-targeting rules.
            var settlementId = tower?.SettlementId ?? 0;

            foreach (var (playerId, distSq) in _playerCandidates)
            {
                // Non-finite distances and candidates the radius query returned beyond the exact
                // range are dropped.
                if (!float.IsFinite(distSq) || distSq > rangeSq)
                    continue;

                var player = context.GetPlayerIfExists(playerId);
                if (player == null)
                    continue;

                // Players are filtered by the settlement defence rule rather than a plain team
                // comparison.
                if (!context.Settlements.CanPropertyDefenseTargetPlayer(
                        settlementId,
                        player.PlayerId,
                        towerTeamId,
                        player.TeamId))
                    continue;
                if (player.ArenaIndex != towerArenaIndex)
                    continue;

                // A player's Y coordinate is its world Z; height is set to 0.
                var pos = new Vector3(player.X, 0, player.Y);
                if (navigationGrid != null &&
                    !WallCollisionHelper.HasLineOfSight(
                        navigationGrid,
                        towerPositionRef.X,
                        towerPositionRef.Z,
                        pos.X,
                        pos.Z))
                    continue;
                
                float score;
                // Both branches score by squared distance from the tower; the flag changes only
                // whether that distance is recomputed with height zeroed or taken from the query.
                if (prioritizeClosestToPlayer)
                {
                    var distFromPlayer = Vector3.DistanceSquared(towerPositionRef, pos);
                    score = distFromPlayer;
                }
                else
                {
                    score = distSq;
                }
                
                if (!float.IsFinite(score) || score < 0)
                    continue;
                    
                // Ties go to the lower id. For example, player 7 and agent 3 both at 16 resolve to
                // 3, so the choice does not depend on query order.
                if (score < bestScore || (score == bestScore && playerId < bestTargetId))
                {
                    bestScore = score;
                    bestTargetId = playerId;
                }
            }
            
            foreach (var (agentId, distSq) in _agentCandidates)
            {
                if (!float.IsFinite(distSq) || distSq > rangeSq)
                    continue;

                var agent = context.GetAgentIfExists(agentId);
                if (agent == null)
                    continue;

                // Agents are filtered by a plain team comparison, not the settlement rule used for
                // players.
                if (agent.TeamId == towerTeamId)
                    continue;
                if (agent.ArenaIndex != towerArenaIndex)
                    continue;

                var pos = new Vector3(agent.X, 0, agent.Z);
                if (navigationGrid != null &&
                    !WallCollisionHelper.HasLineOfSight(
                        navigationGrid,
                        towerPositionRef.X,
                        towerPositionRef.Z,
                        pos.X,
                        pos.Z))
                    continue;
                
                float score;
                if (prioritizeClosestToPlayer)
                {
                    var distFromPlayer = Vector3.DistanceSquared(towerPositionRef, pos);
                    score = distFromPlayer;
                }
                else
                {
                    score = distSq;
                }
                
                if (!float.IsFinite(score) || score < 0)
                    continue;
                    
                if (score < bestScore || (score == bestScore && agentId < bestTargetId))
                {
                    bestScore = score;
                    bestTargetId = agentId;
                }
            }

            return bestTargetId;
        }
        
        /// <summary>
        /// Checks if a target is still valid (alive, in range, line of sight).
        /// </summary>
        private bool IsValidTarget(
            SimulationContext context,
            int towerId,
            int targetId,
            int towerTeamId,
            Vector3 towerPosition,
            float range)
        {
            // Applies the same rules as FindBestTarget, except that spawned and alive states are
            // checked here and not during the search.
            if (targetId == 0)
                return false;

            var tower = context.GetTowerIfExists(towerId);
            if (tower == null)
                return false;

            // Ids are tried as players first, so an id found as a player is never checked as an
            // agent.
            var player = context.GetPlayerIfExists(targetId);
            if (player != null)
            {
                if (!player.IsSpawned || !player.IsAlive)
                    return false;
                if (player.ArenaIndex != tower.ArenaIndex)
                    return false;
                if (!context.Settlements.CanPropertyDefenseTargetPlayer(
                        tower.SettlementId,
                        player.PlayerId,
                        towerTeamId,
                        player.TeamId))
                    return false;

                var pos = new Vector3(player.X, 0, player.Y);
                var distSq = Vector3.DistanceSquared(towerPosition, pos);
                // Compared against range squared, matching the squared distances used elsewhere.
                if (distSq > range * range)
                    return false;

                var navigationGrid = context.ArenaLayout;
                if (navigationGrid != null && !WallCollisionHelper.HasLineOfSight(
                        navigationGrid,
                        towerPosition.X,
                        towerPosition.Z,
                        pos.X,
                        pos.Z))
                    return false;

                return true;
            }

            var agent = context.GetAgentIfExists(targetId);
            if (agent != null)
            {
                if (!agent.IsSpawned || !agent.IsAlive)
                    return false;
                if (agent.ArenaIndex != tower.ArenaIndex)
                    return false;

                if (agent.TeamId == towerTeamId)
                    return false;

                var pos = new Vector3(agent.X, 0, agent.Z);
                var distSq = Vector3.DistanceSquared(towerPosition, pos);
                if (distSq > range * range)
                    return false;

                var navigationGrid = context.ArenaLayout;
                if (navigationGrid != null && !WallCollisionHelper.HasLineOfSight(
                        navigationGrid,
                        towerPosition.X,
                        towerPosition.Z,
                        pos.X,
                        pos.Z))
                    return false;

                return true;
            }
            
            // Ids matching neither a player nor an agent are invalid, which drops stale targets.
            return false;
        }
        
        /// <summary>
        /// Gets the position of an entity (Player or AI Agent).
        /// </summary>
        private bool TryGetEntityPosition(SimulationContext context, int entityId, out Vector3 position)
        {
            // On failure the output is zero and the caller must check the result.
            position = Vector3.Zero;
            
            var player = context.GetPlayerIfExists(entityId);
            if (player != null)
            {
                // Players are placed using X and Y, agents using X and Z; height is always 0.
                position = new Vector3(player.X, 0, player.Y);
                return true;
            }

            var agent = context.GetAgentIfExists(entityId);
            if (agent != null)
            {
                position = new Vector3(agent.X, 0, agent.Z);
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Clears queued events (should be called after broadcasting).
        /// </summary>
        public void ClearEvents()
        {
            // All three queues are emptied together, so events sent after a broadcast are dropped
            // if this is called before the next broadcast.
            FiredEvents.Clear();
            TargetChangedEvents.Clear();
            DestroyedEvents.Clear();
        }
    }
    
    /// <summary>
    /// Server-side tower targeting and cooldown state.
    /// </summary>
    public struct TowerTargetingComponent : IDeterministicSerializable
    {
        /// <summary>
        /// Zero is the only "no target" value; any other id is looked up as a player and then as an
        /// agent.
        /// </summary>
        public int CurrentTargetId;      // 0 = none, Player+AI Agent IDs
        public int CooldownRemaining;    // Ticks remaining
        public int ActiveProjectileCount;
        public int NextProjectileId;
        public Vector3 TurretDirection;  // For rendering
        /// <summary>
        /// Counted down by one each tower pass while the tower holds a target.
        /// </summary>
        public int RetargetCooldownRemaining; // Frames before re-target max
        
        /// <summary>
        /// Projectile ids start at 1, and the turret starts facing +Z.
        /// </summary>
        public static TowerTargetingComponent Default => new TowerTargetingComponent
        {
            CurrentTargetId = 0,
            CooldownRemaining = 0,
            ActiveProjectileCount = 0,
            NextProjectileId = 1,
            TurretDirection = new Vector3(0, 0, 1),
            RetargetCooldownRemaining = 0
        };
        
        /// <summary>
        /// The write order must match Deserialize field for field, because the stream holds no
        /// names or tags.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
            DeterministicSerializer.WriteInt32(buffer, ref offset, CurrentTargetId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, CooldownRemaining);
            DeterministicSerializer.WriteInt32(buffer, ref offset, ActiveProjectileCount);
            DeterministicSerializer.WriteInt32(buffer, ref offset, NextProjectileId);
            DeterministicSerializer.WriteVector3(buffer, ref offset, TurretDirection);
            DeterministicSerializer.WriteInt32(buffer, ref offset, RetargetCooldownRemaining);
        }
        
        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
        {
            CurrentTargetId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            CooldownRemaining = DeterministicSerializer.ReadInt32(buffer, ref offset);
            ActiveProjectileCount = DeterministicSerializer.ReadInt32(buffer, ref offset);
            NextProjectileId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TurretDirection = DeterministicSerializer.ReadVector3(buffer, ref offset);
            RetargetCooldownRemaining = DeterministicSerializer.ReadInt32(buffer, ref offset);
        }
        
        /// <summary>
        /// Five 4-byte ints plus a 12-byte Vector3 make 32 bytes. This must change whenever a field
        /// is added to Serialize.
        /// </summary>
        public int GetSerializedSize() => 4 + 4 + 4 + 4 + 12 + 4; // 32 bytes
    }
}
