/*
 * Moves projectiles each tick and resolves what they hit. Projectiles are spawned either from
 * tower parameters or from a template. Each one is steered if it homes, advanced, and its path for
 * the step is swept against arena obstacles and entities. The earliest contact becomes queued
 * damage, an optional status effect, knockback, a buffered hit event and an impact record that
 * lives for a short time. Update drives the whole pass, and collision candidates are read from the
 * context at most once per Update and shared by every projectile. Which entities a projectile may
 * hit depends on its source kind, and those checks defer to diplomacy and settlement rules.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.World;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;

namespace BrileTec.Simulation.Building
{
    public class ProjectileSystem
    {
        private readonly SimulationContext _context;
        private readonly DamageSystem _damageSystem;
        /// <summary>
        /// Live projectile list in spawn order. Update walks it from the end so that RemoveAt(i)
        /// never skips an element.
        /// </summary>
        private readonly List<ProjectileState> _projectiles = new List<ProjectileState>();
        /// <summary>
        /// Hit events gathered during one Update. The list is cleared at the start of the next one
        /// and raised only after every projectile has moved.
        /// </summary>
        private readonly List<TowerProjectileHitEvent> _hitEvents = new List<TowerProjectileHitEvent>();
        /// <summary>
        /// Impacts from wall and entity hits. Each one is kept until ImpactRingTicks ticks have
        /// passed since its Tick.
        /// </summary>
        private readonly List<ProjectileImpactSnapshot> _recentImpacts = new List<ProjectileImpactSnapshot>();
        /// <summary>
        /// Full agent, player and tower lists from the context. They are filled lazily by
        /// EnsureCollisionCandidates and reused by every projectile in the same Update.
        /// </summary>
        private readonly List<AIAgentState> _agentCollisionCandidates = new List<AIAgentState>();
        private readonly List<PlayerState> _playerCollisionCandidates = new List<PlayerState>();
        private readonly List<TowerState> _towerCollisionCandidates = new List<TowerState>();
        /// <summary>
        /// Reset at the start of each Update, so the candidate lists are read again at most once
        /// per tick.
        /// </summary>
        private bool _collisionCandidatesLoadedThisUpdate;
        /// <summary>
        /// Ids start at 1 and are never reused until ClearAll sets the counter back to 1.
        /// </summary>
        private int _nextProjectileId = 1;

        /// <summary>
        /// Shared empty result returned when no projectiles exist, so that case allocates nothing.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, int> EmptyCounts = new Dictionary<int, int>(0);
        /// <summary>
        /// Reused on every call to GetActiveProjectileCountsBySource. A dictionary a caller got
        /// earlier is overwritten by the next call.
        /// </summary>
        private readonly Dictionary<int, int> _countsBySourceScratch = new Dictionary<int, int>();

        /// <summary>
        /// Scratch lists for the spatial broadphase. They hold the nearby subset of the full
        /// candidate lists for the projectile being tested.
        /// </summary>
        private readonly List<AIAgentState> _spatialAgentCandidates = new List<AIAgentState>();
        private readonly List<PlayerState> _spatialPlayerCandidates = new List<PlayerState>();
        private readonly List<TowerState> _spatialTowerCandidates = new List<TowerState>();
        private readonly List<(int EntityId, float DistanceSq)> _spatialAgentQuery = new List<(int EntityId, float DistanceSq)>();
        private readonly List<(int EntityId, float DistanceSq)> _spatialPlayerQuery = new List<(int EntityId, float DistanceSq)>();
        private readonly List<(int TowerId, float DistanceSq)> _spatialTowerQuery = new List<(int TowerId, float DistanceSq)>();
        /// <summary>
        /// The broadphase is used only when ProjectileFlags.SpatialBroadphase is set and agents,
        /// players and towers together number at least this many. For example, 60 agents, 30
        /// players and 6 towers gives 96 and turns it on.
        /// </summary>
        private const int SpatialBroadphaseCandidateThreshold = 96;
        /// <summary>
        /// Extra distance added to the broadphase query radius so bodies right at its edge are
        /// still returned.
        /// </summary>
        private const float SpatialQueryMargin = 0.05f;

        /// <summary>Ticks a resolved projectile impact stays available for snapshot reporting.</summary>
        public const int ImpactRingTicks = 10;

        /// <summary>
        /// Exposes the live list itself, so its contents change on the next Update or RecordImpact.
        /// </summary>
        public IReadOnlyList<ProjectileImpactSnapshot> RecentImpacts => _recentImpacts;

        private StatusEffectSystem _statusEffectSystem;

        /// <summary>Wires the status effects applied by projectiles that carry an on-hit effect.</summary>
        public void SetStatusEffectSystem(StatusEffectSystem statusEffectSystem)
        {
            _statusEffectSystem = statusEffectSystem;
        }

        /// <summary>
        /// Raised once per entity hit, after the whole projectile pass of an Update. It is not
        /// raised for wall hits or expiry.
        /// </summary>
        public event Action<TowerProjectileHitEvent>? ProjectileHit;

        /// <summary>
        /// Raised only for projectiles with a positive StormLinkInstanceId and a shot index of 1 or
        /// 2. It fires on expiry, wall hit and entity hit alike.
        /// </summary>
        internal event Action<SkillProjectileResolution>? SkillProjectileResolved;

        /// <summary>
        /// Builds a new list through FindAll on every read, so each access allocates.
        /// </summary>
        public IReadOnlyList<ProjectileState> ActiveProjectiles => _projectiles.FindAll(p => p.IsActive);

        /// <summary>
        /// Counts active projectiles first so the array has exactly that size, then fills it in
        /// list order. With no active projectiles it returns the shared empty array.
        /// </summary>
        public ProjectileSnapshot[] GetActiveProjectileSnapshots()
        {
            int count = 0;
            for (int i = 0; i < _projectiles.Count; i++)
            {
                if (_projectiles[i].IsActive)
                    count++;
            }
            if (count == 0)
                return Array.Empty<ProjectileSnapshot>();

            ProjectileSnapshot[] snapshots = new ProjectileSnapshot[count];
            int target = 0;
            for (int i = 0; i < _projectiles.Count; i++)
            {
                ProjectileState projectile = _projectiles[i];
                if (projectile.IsActive)
                    snapshots[target++] = ProjectileSnapshot.FromState(projectile);
            }
            return snapshots;
        }

        /// <summary>Zero-allocation view of active projectile counts grouped by source entity id.
        /// Use this in hot logging/diagnostic paths instead of ActiveProjectiles/ActiveCount.</summary>
        public IReadOnlyDictionary<int, int> GetActiveProjectileCountsBySource()
        {
            // Returns the shared empty dictionary only when the list is empty. If every listed
            // projectile is inactive, the cleared scratch dictionary comes back instead.
            if (_projectiles.Count == 0)
                return EmptyCounts;

            _countsBySourceScratch.Clear();
            foreach (var p in _projectiles)
            {
                if (!p.IsActive) continue;
                // Starts a source at 1 and increments it afterwards. Three active projectiles from
                // source 7 yield {7: 3}.
                if (_countsBySourceScratch.TryGetValue(p.SourceEntityId, out int c))
                    _countsBySourceScratch[p.SourceEntityId] = c + 1;
                else
                    _countsBySourceScratch[p.SourceEntityId] = 1;
            }
            // The scratch instance is returned as is. Callers should read it before calling again.
            return _countsBySourceScratch;
        }

        public ProjectileSystem(SimulationContext context, DamageSystem damageSystem)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
        }

        /// <summary>
        /// Creates a tower projectile with the next id. It is stamped for property defense only
        /// when the tower exists, has a positive SettlementId and that settlement has a charter.
        /// </summary>
        public ProjectileState SpawnProjectile(
            int sourceTowerId,
            int targetEntityId,
            Vector3 spawnPosition,
            Vector3 direction,
            float speed,
            float damage,
            int teamId)
        {
            int currentTick = _context.CurrentTick;
            int projectileId = _nextProjectileId++;

            var projectile = ProjectileState.CreateTowerProjectile(
                projectileId,
                sourceTowerId,
                targetEntityId,
                spawnPosition,
                direction,
                speed,
                damage,
                teamId,
                currentTick);

            var tower = _context.GetTowerIfExists(sourceTowerId);
            if (tower != null && tower.SettlementId > 0 &&
                _context.Settlements.TryGetCharter(tower.SettlementId, out _))
            {
                // CanProjectileHitPlayer later hands player targeting for this projectile to the
                // settlement's property-defense rules instead of a plain team comparison.
                projectile.PropertyDefenseSettlementId = tower.SettlementId;
            }

            _projectiles.Add(projectile);

            return projectile;
        }

        /// <summary>
        /// Copies the template's fields into a fresh projectile with a new id, and only the copy is
        /// added. The copy is always active. Its SpawnTick is the template's when positive,
        /// otherwise the current tick.
        /// </summary>
        public ProjectileState SpawnProjectile(ProjectileState template)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            int currentTick = _context.CurrentTick;
            int projectileId = _nextProjectileId++;

            // An unstamped source kind is inferred from the registry that owns the source id.
            var resolvedSpawnSourceKind = template.SourceKind == DamageSourceKind.Unspecified
                ? ResolveLegacyTemplateSourceKind(template.SourceEntityId)
                : template.SourceKind;

            var projectile = new ProjectileState(projectileId)
            {
                SourceEntityId = template.SourceEntityId,
                TargetEntityId = template.TargetEntityId,
                Position = template.Position,
                Velocity = template.Velocity,
                Speed = template.Speed,
                Damage = template.Damage,
                DamageType = template.DamageType,
                SourceSkillId = template.SourceSkillId,
                DamageScalingMode = template.DamageScalingMode,
                SourceOutputMultiplier = template.SourceOutputMultiplier,
                StormLinkInstanceId = template.StormLinkInstanceId,
                StormLinkShotIndex = template.StormLinkShotIndex,
                SpawnTick = template.SpawnTick > 0 ? template.SpawnTick : currentTick,
                MaxLifetimeTicks = template.MaxLifetimeTicks,
                Type = template.Type,
                CollisionRadius = template.CollisionRadius,
                AOERadius = template.AOERadius,
                PierceCount = template.PierceCount,
                MaxPierceCount = template.MaxPierceCount,
                TeamId = template.TeamId,
                SourceKind = resolvedSpawnSourceKind,
                PropertyDefenseSettlementId = template.PropertyDefenseSettlementId,
                HomingStrength = template.HomingStrength,
                HitStatusEffect = template.HitStatusEffect,
                HitStatusMagnitude = template.HitStatusMagnitude,
                HitStatusDurationTicks = template.HitStatusDurationTicks,
                HitStatusStackMode = template.HitStatusStackMode,
                HitStatusMaxStacks = template.HitStatusMaxStacks,
                HitStatusPeriodicPulseCount = template.HitStatusPeriodicPulseCount,
                StickBias = template.StickBias,
                CruiseHeightY = template.CruiseHeightY,
                MuzzleSettleEndTick = template.MuzzleSettleEndTick,
                IsActive = true,
            };
            _projectiles.Add(projectile);
            return projectile;
        }

        /// <summary>
        /// Infers the producer kind of an unstamped template from the player, agent and tower registries.
        /// </summary>
        private DamageSourceKind ResolveLegacyTemplateSourceKind(int sourceEntityId)
        {
            var asPlayer = _context.GetPlayerIfExists(sourceEntityId) != null;
            var asAgent = _context.GetAgentIfExists(sourceEntityId) != null;
            var asTower = _context.GetTowerIfExists(sourceEntityId) != null;

            int owners = (asPlayer ? 1 : 0) + (asAgent ? 1 : 0) + (asTower ? 1 : 0);

            if (owners != 1)
            {
                // No owner or an ambiguous one: leave the kind unspecified.
                return DamageSourceKind.Unspecified;
            }

            if (asPlayer) return DamageSourceKind.Player;
            if (asAgent) return DamageSourceKind.Creature;
            return DamageSourceKind.Tower;
        }

        /// <summary>
        /// Advances every projectile by one step. Order of work: prune old impacts, then handle
        /// expiry, homing, movement and the cruise floor, then the wall and entity sweeps, and
        /// finally raise the buffered hit events.
        /// </summary>
        public void Update(SimulationGameTime gameTime)
        {
            int currentTick = _context.CurrentTick;
            // Elapsed time in seconds scales velocity. A speed of 20 with 0.05 seconds elapsed
            // moves the projectile 1 unit.
            float deltaTime = (float)gameTime.Elapsed.TotalSeconds;

            _hitEvents.Clear();
            // Pruning runs before any new impacts are recorded, so this tick's impacts always
            // survive it.
            PruneRecentImpacts(currentTick);

            _collisionCandidatesLoadedThisUpdate = false;

            // Iterating backwards keeps indices below i valid after RemoveAt(i).
            for (int i = _projectiles.Count - 1; i >= 0; i--)
            {
                ProjectileState projectile = _projectiles[i];
                // A projectile deactivated from outside is dropped without a resolution
                // notification.
                if (!projectile.IsActive)
                {
                    _projectiles.RemoveAt(i);
                    continue;
                }

                if (projectile.IsExpired(currentTick))
                {
                    projectile.IsActive = false;
                    NotifySkillProjectileResolved(projectile, SkillProjectileResolutionKind.Expired, 0, currentTick);
                    _projectiles.RemoveAt(i);
                    continue;
                }

                // Only homing projectiles with a target are steered. An untargeted homing
                // projectile keeps its velocity.
                if (projectile.Type == ProjectileType.Homing && projectile.TargetEntityId != 0)
                {
                    UpdateHomingVelocity(projectile, deltaTime);
                }

                Vector3 previousPosition = projectile.Position;
                // Explicit step: position grows by velocity times the elapsed seconds.
                projectile.Position += projectile.Velocity * deltaTime;

                // CruiseHeightY acts as a floor for descending projectiles. For example, with the
                // floor at 0.5, a step that lands at Y 0.4 while falling is clamped to 0.5 and its
                // vertical velocity is zeroed, so it flies level from then on.
                if (projectile.CruiseHeightY.HasValue)
                {
                    float groundY = projectile.CruiseHeightY.Value;
                    if (projectile.Velocity.Y < 0f && projectile.Position.Y <= groundY)
                    {
                        projectile.Position = new Vector3(projectile.Position.X, groundY, projectile.Position.Z);
                        projectile.Velocity = new Vector3(projectile.Velocity.X, 0f, projectile.Velocity.Z);
                    }
                }

                // The heading for impact records comes from the real displacement, including any
                // clamp. It falls back to the velocity direction, then to UnitZ, when those
                // vectors are nearly zero.
                Vector3 projectileFlightDirection = projectile.Position - previousPosition;
                Vector3 obstacleFlightHeading = projectileFlightDirection.LengthSquared() > 0.000001f
                    ? Vector3.Normalize(projectileFlightDirection)
                    : (projectile.Velocity.LengthSquared() > 0.000001f
                        ? Vector3.Normalize(projectile.Velocity)
                        : Vector3.UnitZ);

                ArenaLayout? arenaLayout = _context.ArenaLayout;
                ProjectileObstacleHit obstacleHit = default;
                // The obstacle test runs only when an arena layout exists. Otherwise wallHit stays
                // false.
                bool wallHit = arenaLayout != null
                               && WallCollisionHelper.TryIntersectProjectileObstacle(
                                   arenaLayout,
                                   previousPosition,
                                   projectile.Position,
                                   projectile.CollisionRadius,
                                   out obstacleHit);
                // With no wall hit, MaxValue keeps the entry time out of the comparison below.
                float obstacleEntryT = wallHit ? obstacleHit.EntryT : float.MaxValue;

                bool entityHit = CheckCollision(
                    projectile,
                    previousPosition,
                    out Vector3 hitPosition,
                    out int hitTargetId,
                    out float entityHitT,
                    out float grazeFraction);

                // A wall wins when no entity was hit or when it is entered no later than the
                // entity contact, so ties go to the wall. Wall impacts record target 0 and always
                // stick.
                if (wallHit && (!entityHit || obstacleEntryT <= entityHitT))
                {
                    projectile.IsActive = false;
                    RecordImpact(projectile, 0, obstacleHit.SurfacePosition, obstacleFlightHeading, stickType: true, currentTick);
                    NotifySkillProjectileResolved(projectile, SkillProjectileResolutionKind.WallHit, 0, currentTick);
                    _projectiles.RemoveAt(i);
                    continue;
                }

                // ApplyHit marks the projectile inactive. Removing it here keeps it out of later
                // passes.
                if (entityHit)
                {
                    ApplyHit(projectile, hitPosition, hitTargetId, obstacleFlightHeading, currentTick, grazeFraction);
                    _projectiles.RemoveAt(i);
                }
            }

            // Raised after the loop, so handlers see every projectile already moved and resolved
            // for this tick.
            foreach (var hitEvent in _hitEvents)
            {
                ProjectileHit?.Invoke(hitEvent);
            }
        }

        /// <summary>
        /// Turns velocity toward the target by a fraction of the angle while keeping Speed. It does
        /// nothing when the target is missing or dead, or when the projectile is within 0.1 units
        /// of it.
        /// </summary>
        private void UpdateHomingVelocity(ProjectileState projectile, float deltaTime)
        {
            Vector3? targetPos = GetTargetPosition(projectile.TargetEntityId);
            if (targetPos == null)
                return;

            Vector3 toTarget = targetPos.Value - projectile.Position;
            if (toTarget.LengthSquared() < 0.01f)
                return;

            Vector3 desiredDirection = Vector3.Normalize(toTarget);
            Vector3 currentDirection = projectile.Velocity.LengthSquared() > 0.01f ? Vector3.Normalize(projectile.Velocity) : desiredDirection;

            // The blend factor is HomingStrength times deltaTime, capped at 1. With strength 5 and
            // 0.05 seconds the direction moves a quarter of the way toward the target.
            float turn = Math.Min(1.0f, projectile.HomingStrength * deltaTime);
            Vector3 newDirection = Vector3.Lerp(currentDirection, desiredDirection, turn);

            // When the blend nearly cancels out, as with opposite directions at a factor of 0.5,
            // the old velocity is kept.
            if (newDirection.LengthSquared() > 0.01f)
            {
                newDirection = Vector3.Normalize(newDirection);
                projectile.Velocity = newDirection * projectile.Speed;
            }
        }

        /// <summary>
        /// Finds the earliest contact along the step. It tests the assigned target first and
        /// returns on a hit there. Only non-homing projectiles then sweep agents, players and, for
        /// player sources, towers. The outputs hold the sweep parameter, the surface point and the
        /// graze fraction.
        /// </summary>
        private bool CheckCollision(
            ProjectileState projectile,
            Vector3 previousPosition,
            out Vector3 hitPosition,
            out int hitTargetId,
            out float hitT,
            out float grazeFraction)
        {
            hitPosition = projectile.Position;
            hitTargetId = 0;
            hitT = float.MaxValue;
            grazeFraction = 0f;

            // Projectiles with a target first test against that target
            if (projectile.TargetEntityId != 0)
            {
                // A position exists only for a living agent or player. Tower targets and dead
                // targets get null and skip this block.
                Vector3? targetPos = GetTargetPosition(projectile.TargetEntityId);
                if (targetPos != null)
                {
                    PlayerState? targetPlayer = _context.GetPlayerIfExists(projectile.TargetEntityId);
                    // The player registry is checked first here, so an id present in both
                    // registries is treated as a player.
                    AIAgentState? targetAgent = targetPlayer == null ? _context.GetAgentIfExists(projectile.TargetEntityId) : null;
                    bool canHit = true;

                    if (targetPlayer != null)
                    {
                        canHit = CanProjectileHitPlayer(projectile, targetPlayer);
                    }
                    else if (targetAgent != null)
                    {
                        canHit = CanProjectileHitAgent(projectile, targetAgent);
                    }

                    if (canHit)
                    {
                        float targetRadius = GetTargetRadius(projectile.TargetEntityId);
                        float combinedRadius = projectile.CollisionRadius + targetRadius + 0f;
                        // A swept circle test: the projectile path from the previous to the
                        // current position against the target centre, widened by both radii.
                        if (ProjectileSweepMath.TrySweptCircleHit(previousPosition, projectile.Position, targetPos.Value, combinedRadius, out float t))
                        {
                            hitT = t;
                            hitTargetId = projectile.TargetEntityId;
                            Vector3 pathHit = Vector3.Lerp(previousPosition, projectile.Position, t);
                            hitPosition = ProjectileSweepMath.ResolveSurfaceHitPosition(pathHit, targetPos.Value, targetRadius);
                            grazeFraction = ProjectileSweepMath.ResolveGrazeFraction(
                                previousPosition,
                                projectile.Position,
                                targetPos.Value,
                                combinedRadius);
                            // A hit on the assigned target returns at once, even if another body
                            // is nearer along the path.
                            return true;
                        }
                    }
                }
            }

            // Non-homing projectiles sweep against every candidate entity
            if (projectile.Type != ProjectileType.Homing)
            {
                // Only untargeted straight projectiles are height-checked against the bodies they
                // cross. Every other type hits on the ground-plane sweep alone.
                bool airborneStraightArrow = projectile.TargetEntityId == 0
                    && projectile.Type == ProjectileType.Straight;

                // While the muzzle settles, the vertical band check is skipped.
                if (airborneStraightArrow
                    && projectile.MuzzleSettleEndTick > 0
                    && _context.CurrentTick < projectile.MuzzleSettleEndTick)
                {
                    airborneStraightArrow = false;
                }

                // The full candidate lists must be loaded before the broadphase decision, because
                // that decision counts them.
                EnsureCollisionCandidates();
                bool useSpatialBroadphase = ProjectileFlags.SpatialBroadphase
                    && _agentCollisionCandidates.Count + _playerCollisionCandidates.Count + _towerCollisionCandidates.Count >= SpatialBroadphaseCandidateThreshold;
                if (useSpatialBroadphase)
                {
                    GatherSpatialCollisionCandidates(previousPosition, projectile);
                }

                // Whichever lists are chosen, the loops below keep only the earliest contact
                // across all of them.
                IReadOnlyList<AIAgentState> agentCandidates = useSpatialBroadphase ? _spatialAgentCandidates : _agentCollisionCandidates;
                IReadOnlyList<PlayerState> playerCandidates = useSpatialBroadphase ? _spatialPlayerCandidates : _playerCollisionCandidates;
                IReadOnlyList<TowerState> towerCandidates = useSpatialBroadphase ? _spatialTowerCandidates : _towerCollisionCandidates;

                // Check agents
                foreach (var agent in agentCandidates)
                {
                    // Dead agents and agents this projectile may not damage are skipped before the
                    // sweep.
                    if (!agent.IsAlive) continue;
                    if (!CanProjectileHitAgent(projectile, agent)) continue;

                    // Agents sit on the ground plane at X, Z, matching GetTargetPosition.
                    Vector3 agentPos = new Vector3(agent.X, 0, agent.Z);
                    float combinedRadius = projectile.CollisionRadius + agent.Radius + 0f;
                    if (!ProjectileSweepMath.TrySweptCircleHit(previousPosition, projectile.Position, agentPos, combinedRadius, out float t))
                        continue;
                    // Only a strictly earlier contact replaces the current best. On equal t, the
                    // first one found is kept: agents come before players and players before
                    // towers.
                    if (!(t < hitT)) continue;

                    if (airborneStraightArrow)
                    {
                        // Height of the projectile at the contact point, interpolated linearly
                        // between the previous and current Y.
                        float projectileY = previousPosition.Y + (projectile.Position.Y - previousPosition.Y) * t;
                        // The band runs from the ground to the agent's Height, with 0.3 passed to
                        // IsWithinVerticalBand.
                        if (!ProjectileSweepMath.IsWithinVerticalBand(projectileY, 0f, agent.Height, 0.3f))
                            continue;
                    }

                    hitT = t;
                    hitTargetId = agent.EntityId;
                    Vector3 pathHit = Vector3.Lerp(previousPosition, projectile.Position, t);
                    hitPosition = ProjectileSweepMath.ResolveSurfaceHitPosition(pathHit, agentPos, agent.Radius);
                    grazeFraction = ProjectileSweepMath.ResolveGrazeFraction(
                        previousPosition,
                        projectile.Position,
                        agentPos,
                        combinedRadius);
                }

                // Check players
                foreach (var player in playerCandidates)
                {
                    if (!player.IsAlive) continue;
                    if (!CanProjectileHitPlayer(projectile, player)) continue;

                    // Players map their Y field to the Z axis, the same as in GetTargetPosition.
                    Vector3 playerPos = new Vector3(player.X, 0, player.Y);
                    float combinedRadius = projectile.CollisionRadius + player.Radius + 0f;
                    if (!ProjectileSweepMath.TrySweptCircleHit(previousPosition, projectile.Position, playerPos, combinedRadius, out float t))
                        continue;
                    if (!(t < hitT)) continue;

                    if (airborneStraightArrow)
                    {
                        float projectileY = previousPosition.Y + (projectile.Position.Y - previousPosition.Y) * t;
                        // The player's top drops from 3 as CrouchRampFactor grows. A factor of 0.5
                        // gives 2.5. The band's bottom is the current JumpHeight.
                        float playerTopY = 3f - 1f * player.CrouchRampFactor;
                        if (!ProjectileSweepMath.IsWithinVerticalBand(projectileY, player.JumpHeight, playerTopY, 0.3f))
                            continue;
                    }

                    hitT = t;
                    hitTargetId = player.PlayerId;
                    Vector3 pathHit = Vector3.Lerp(previousPosition, projectile.Position, t);
                    hitPosition = ProjectileSweepMath.ResolveSurfaceHitPosition(pathHit, playerPos, player.Radius);
                    grazeFraction = ProjectileSweepMath.ResolveGrazeFraction(
                        previousPosition,
                        projectile.Position,
                        playerPos,
                        combinedRadius);
                }

                // Towers are considered only for projectiles from a player who still exists. Their
                // ArenaIndex gates which towers count as combat targets.
                PlayerState? playerSource = projectile.SourceKind == DamageSourceKind.Player
                    ? _context.GetPlayerIfExists(projectile.SourceEntityId)
                    : null;
                if (playerSource != null)
                {
                    int tick = _context.CurrentTick;
                    foreach (var tower in towerCandidates)
                    {
                        if (!StructureAttackGate.IsCombatTarget(tower, tick, playerSource.ArenaIndex)) continue;

                        var towerPos = new Vector3(tower.Position.X, 0, tower.Position.Z);
                        float combinedRadius = projectile.CollisionRadius + tower.Radius + 0f;
                        if (!ProjectileSweepMath.TrySweptCircleHit(previousPosition, projectile.Position, towerPos, combinedRadius, out float t))
                            continue;
                        if (!(t < hitT)) continue;

                        // A tower that rejects this attacker is passed through, not hit. The
                        // rejection is emitted at most once per projectile through
                        // StructureRejectionEmitted.
                        if (StructureAttackGate.TryResolveRejection(
                            _context,
                            playerSource,
                            tower,
                            out var rejection))
                        {
                            if (!projectile.StructureRejectionEmitted)
                            {
                                projectile.StructureRejectionEmitted = true;
                                StructureAttackGate.EmitRejection(_damageSystem, playerSource.PlayerId, tower.TowerId, rejection);
                            }
                            continue;
                        }

                        hitT = t;
                        // Tower ids are encoded into the shared entity id space. ApplyHit uses
                        // TryDecodeTower to recognise them.
                        hitTargetId = SimulationEntityId.EncodeTower(tower.TowerId);
                        Vector3 pathHit = Vector3.Lerp(previousPosition, projectile.Position, t);
                        hitPosition = ProjectileSweepMath.ResolveSurfaceHitPosition(pathHit, towerPos, tower.Radius);
                        grazeFraction = ProjectileSweepMath.ResolveGrazeFraction(
                            previousPosition,
                            projectile.Position,
                            towerPos,
                            combinedRadius);
                    }
                }

                // Any accepted contact has set a non-zero id, so an entity with id 0 can never
                // register as a hit.
                return hitTargetId != 0;
            }

            return false;
        }

        /// <summary>
        /// Fills the spatial candidate lists with bodies near this projectile's step. They are read
        /// back as full state objects in ascending id order.
        /// </summary>
        private void GatherSpatialCollisionCandidates(Vector3 previousPosition, ProjectileState projectile)
        {
            float sweepDx = projectile.Position.X - previousPosition.X;
            float sweepDz = projectile.Position.Z - previousPosition.Z;
            // The query circle is centered on the midpoint of the horizontal sweep and covers half
            // its length plus the projectile radius, the largest cached body radius and a small
            // margin. A 4 unit move with radius 0.2 and largest body radius 0.5 queries 2.75 around
            // the midpoint.
            float sweepHalfLength = 0.5f * MathF.Sqrt(sweepDx * sweepDx + sweepDz * sweepDz);
            var center = new Vector3(
                (previousPosition.X + projectile.Position.X) * 0.5f,
                0f,
                (previousPosition.Z + projectile.Position.Z) * 0.5f);
            // Uses the largest radius among all cached candidates, not only nearby ones, so no
            // body that could touch the sweep is left out.
            float maxBodyRadius = 0f;
            foreach (var agent in _agentCollisionCandidates) maxBodyRadius = MathF.Max(maxBodyRadius, agent.Radius);
            foreach (var player in _playerCollisionCandidates) maxBodyRadius = MathF.Max(maxBodyRadius, player.Radius);
            foreach (var tower in _towerCollisionCandidates) maxBodyRadius = MathF.Max(maxBodyRadius, tower.Radius);
            float radius = sweepHalfLength + projectile.CollisionRadius + maxBodyRadius + SpatialQueryMargin;

            _context.QueryAgentsInRadius(center, radius, _spatialAgentQuery, -1);
            // Sorting by id fixes the iteration order whatever order the spatial query returns.
            _spatialAgentQuery.Sort((left, right) => left.EntityId.CompareTo(right.EntityId));
            _spatialAgentCandidates.Clear();
            foreach (var hit in _spatialAgentQuery)
            {
                // Ids that no longer resolve to an agent are dropped.
                var agent = _context.GetAgentIfExists(hit.EntityId);
                if (agent != null) _spatialAgentCandidates.Add(agent);
            }

            _context.QueryPlayersInRadius(center, radius, _spatialPlayerQuery, -1);
            _spatialPlayerQuery.Sort((left, right) => left.EntityId.CompareTo(right.EntityId));
            _spatialPlayerCandidates.Clear();
            foreach (var hit in _spatialPlayerQuery)
            {
                var player = _context.GetPlayerIfExists(hit.EntityId);
                if (player != null) _spatialPlayerCandidates.Add(player);
            }

            // Towers are queried only for player sources, matching the tower pass in
            // CheckCollision.
            _spatialTowerCandidates.Clear();
            if (projectile.SourceKind == DamageSourceKind.Player)
            {
                _context.QueryTowersInRadius(center, radius, _spatialTowerQuery);
                _spatialTowerQuery.Sort((left, right) => left.TowerId.CompareTo(right.TowerId));
                foreach (var hit in _spatialTowerQuery)
                {
                    var tower = _context.GetTowerIfExists(hit.TowerId);
                    if (tower != null) _spatialTowerCandidates.Add(tower);
                }
            }
        }

        /// <summary>
        /// Runs at most once per Update. Towers are sorted by id, while agents and players keep the
        /// order the context returned them in.
        /// </summary>
        private void EnsureCollisionCandidates()
        {
            if (_collisionCandidatesLoadedThisUpdate) return;

            _context.ReadAgents(_agentCollisionCandidates);
            _context.ReadPlayers(_playerCollisionCandidates);
            _context.ReadTowers(_towerCollisionCandidates);
            _towerCollisionCandidates.Sort((left, right) => left.TowerId.CompareTo(right.TowerId));
            _collisionCandidatesLoadedThisUpdate = true;
        }

        /// <summary>
        /// Chooses the targeting rule by source kind. Tower shots use property defense when stamped
        /// and otherwise differing teams. Player shots defer to diplomacy, allowing self but not
        /// team damage. Creature shots defer to agent-versus-player diplomacy.
        /// </summary>
        private bool CanProjectileHitPlayer(ProjectileState projectile, PlayerState player)
        {
            if (projectile.SourceKind == DamageSourceKind.Tower)
            {
                if (projectile.PropertyDefenseSettlementId > 0)
                {
                    return _context.Settlements.CanPropertyDefenseTargetPlayer(
                        projectile.PropertyDefenseSettlementId,
                        player.PlayerId,
                        projectile.TeamId,
                        player.TeamId);
                }

                return player.TeamId != projectile.TeamId;
            }

            if (projectile.SourceKind == DamageSourceKind.Player)
            {
                // When the source player no longer exists, control falls through to the final team
                // comparison.
                PlayerState? source = _context.GetPlayerIfExists(projectile.SourceEntityId);
                if (source != null)
                    return DiplomacyResolver.CanPlayerDamage(_context, source, player.PlayerId, player.Team, allowSelf: true, allowTeam: false);
            }

            if (projectile.SourceKind == DamageSourceKind.Creature)
            {
                AIAgentState? source = _context.GetAgentIfExists(projectile.SourceEntityId);
                if (source != null)
                    return DiplomacyResolver.CanAgentDamagePlayer(_context, source, player);
            }

            // Used for an unspecified source kind or a vanished source: the shot hits any player
            // whose team differs.
            return player.TeamId != projectile.TeamId;
        }

        /// <summary>
        /// Mirrors the player rules for agents. Tower shots have no property-defense branch here
        /// and compare teams only.
        /// </summary>
        private bool CanProjectileHitAgent(ProjectileState projectile, AIAgentState agent)
        {
            if (projectile.SourceKind == DamageSourceKind.Tower)
                return agent.TeamId != projectile.TeamId;

            if (projectile.SourceKind == DamageSourceKind.Player)
            {
                PlayerState? source = _context.GetPlayerIfExists(projectile.SourceEntityId);
                if (source != null)
                    return DiplomacyResolver.CanPlayerDamageAgent(_context, source, agent, allowSelfOwned: true, allowTeam: false);
            }

            if (projectile.SourceKind == DamageSourceKind.Creature)
            {
                AIAgentState? source = _context.GetAgentIfExists(projectile.SourceEntityId);
                if (source != null)
                    return DiplomacyResolver.AreAgentsOpposed(_context, source, agent);
            }

            return agent.TeamId != projectile.TeamId;
        }

        /// <summary>
        /// Resolves an entity hit. It deactivates the projectile, queues damage, applies an
        /// optional status effect and knockback, buffers the hit event, records the impact and
        /// notifies the storm-link listener.
        /// </summary>
        private void ApplyHit(ProjectileState projectile, Vector3 hitPosition, int targetId, Vector3 flightDirection, int currentTick, float grazeFraction = 0f)
        {
            // Marked inactive first, so the projectile counts as resolved no matter what the later
            // calls do.
            projectile.IsActive = false;

            // Tower hits skip the post-hit cooldown flags and the status effect below.
            bool hitIsTower = SimulationEntityId.TryDecodeTower(targetId, out _);

            // Damage is queued through the DamageSystem rather than applied inline.
            _damageSystem.QueueDamage(new DamageRequest(
                targetId,
                projectile.SourceKind == DamageSourceKind.Tower
                    ? SimulationEntityId.EncodeTower(projectile.SourceEntityId)
                    : projectile.SourceEntityId,
                rawAmount: projectile.Damage,
                type: projectile.DamageType,
                scalingMode: projectile.DamageScalingMode,
                isCritical: false,
                applyPostCooldown: !hitIsTower,
                cooldownBeforeHit: !hitIsTower,
                baseCooldownEndTick: 0L,
                postCooldownEndTick: 0L,
                impactProfile: DamageImpactProfile.TowerProjectile,
                sourceOutputMultiplier: projectile.SourceOutputMultiplier,
                sourceSkillId: projectile.SourceSkillId) { SourceKind = projectile.SourceKind });
            // The status effect needs a wired system, a non-tower target, an effect type other
            // than None and a positive duration. Magnitude is clamped to at least 0 and max stacks
            // to at least 1.
            if (_statusEffectSystem != null &&
                !hitIsTower &&
                projectile.HitStatusEffect != StatusEffectType.None &&
                projectile.HitStatusDurationTicks > 0)
            {
                // LightningTag and VolatilitySurgeActive carry no scaling mode and the
                // projectile's output multiplier. Every other effect uses Destruction scaling with
                // a multiplier of 1.
                _statusEffectSystem.ApplyEffect(
                    entityId: targetId,
                    sourceEntityId: projectile.SourceEntityId,
                    type: projectile.HitStatusEffect,
                    durationTicks: projectile.HitStatusDurationTicks,
                    magnitude: Math.Max(0f, projectile.HitStatusMagnitude),
                    currentTick: currentTick,
                    stackMode: projectile.HitStatusStackMode,
                    maxStacks: Math.Max(1, projectile.HitStatusMaxStacks),
                    sourceSkillId: projectile.SourceSkillId,
                    damageScalingMode: projectile.HitStatusEffect == StatusEffectType.LightningTag
                        || projectile.HitStatusEffect == StatusEffectType.VolatilitySurgeActive
                        ? DamageScalingMode.None
                        : DamageScalingMode.Destruction,
                    sourceOutputMultiplier: projectile.HitStatusEffect == StatusEffectType.LightningTag
                        || projectile.HitStatusEffect == StatusEffectType.VolatilitySurgeActive
                        ? projectile.SourceOutputMultiplier
                        : 1f,
                    periodicPulseCount: projectile.HitStatusPeriodicPulseCount);
            }

            // Knockback is skipped only for a player whose earlier knockback is still running.
            // Agents and towers always get an attempt, using the TowerProjectile impulse profile.
            PlayerState? targetPlayerForKnockback = _context.GetPlayerIfExists(targetId);
            if (targetPlayerForKnockback == null || currentTick >= targetPlayerForKnockback.KnockbackEndTick)
            {
                var playerImpact = targetPlayerForKnockback != null
                    ? AttackImpulseProfile.ProjectileVsPlayer
                    : AttackImpulseProfile.TowerProjectile;
                // Push along the horizontal travel direction, or away from the projectile when it has none.
                Vector3 knockbackDirectionVelocity = projectile.Velocity;
                knockbackDirectionVelocity.Y = 0f;
                // Below a horizontal speed of 0.01 there is no usable direction, so the push is
                // computed from the projectile's position instead.
                if (knockbackDirectionVelocity.LengthSquared() < 0.0001f)
                    KnockbackUtility.ApplyFromSourcePosition(
                        _context, targetId, projectile.Position, playerImpact, currentTick);
                else
                    KnockbackUtility.ApplyToEntity(
                        _context,
                        targetId,
                        Vector3.Normalize(knockbackDirectionVelocity),
                        playerImpact,
                        currentTick);
            }

            // Buffered, and raised by Update after the projectile pass.
            var hitEvent = new TowerProjectileHitEvent(
                projectile.SourceEntityId,
                projectile.ProjectileId,
                targetId,
                hitPosition,
                projectile.Damage,
                currentTick);
            _hitEvents.Add(hitEvent);

            // Whether the arrow sticks comes from the projectile id, how glancing the hit was and
            // StickBias.
            bool arrowSticks = ProjectileSweepMath.ResolveArrowSticks(projectile.ProjectileId, grazeFraction, projectile.StickBias);
            RecordImpact(projectile, targetId, hitPosition, flightDirection, arrowSticks, currentTick);

            NotifySkillProjectileResolved(projectile, SkillProjectileResolutionKind.EntityHit, targetId, currentTick);

            SimLogger.CombatInfo($"#{projectile.ProjectileId} hit target {targetId} for {projectile.Damage} damage at tick {currentTick}");
        }

        /// <summary>
        /// Only storm-link shots qualify. A shot index of 0 or 3, or a non-positive instance id,
        /// returns without raising anything.
        /// </summary>
        private void NotifySkillProjectileResolved(ProjectileState projectile, SkillProjectileResolutionKind kind, int targetEntityId, int currentTick)
        {
            if (projectile.StormLinkInstanceId <= 0
                || projectile.StormLinkShotIndex is < 1 or > 2)
                return;

            SkillProjectileResolved?.Invoke(new SkillProjectileResolution(
                projectile.ProjectileId,
                projectile.SourceEntityId,
                projectile.SourceSkillId,
                targetEntityId,
                projectile.StormLinkInstanceId,
                projectile.StormLinkShotIndex,
                kind,
                currentTick));
        }

        /// <summary>
        /// Appends an impact that RecentImpacts exposes until PruneRecentImpacts drops it.
        /// </summary>
        private void RecordImpact(
            ProjectileState projectile,
            int targetId,
            Vector3 hitPosition,
            Vector3 flightDirection,
            bool stickType,
            int currentTick)
        {
            _recentImpacts.Add(new ProjectileImpactSnapshot(
                projectile.ProjectileId,
                projectile.SourceEntityId,
                targetId,
                hitPosition,
                flightDirection,
                stickType,
                currentTick));
        }

        /// <summary>
        /// Returns the ground-plane centre of a living agent, or failing that a living player,
        /// checking agents first. Dead or unknown ids give null.
        /// </summary>
        private Vector3? GetTargetPosition(int entityId)
        {
            AIAgentState? agent = _context.GetAgentIfExists(entityId);
            if (agent != null && agent.IsAlive)
                return new Vector3(agent.X, 0, agent.Z);

            PlayerState? player = _context.GetPlayerIfExists(entityId);
            if (player != null && player.IsAlive)
                return new Vector3(player.X, 0, player.Y);

            return null;
        }

        /// <summary>
        /// Unlike GetTargetPosition, this ignores whether the entity is alive. Unknown ids fall
        /// back to a radius of 0.5.
        /// </summary>
        private float GetTargetRadius(int entityId)
        {
            AIAgentState? agent = _context.GetAgentIfExists(entityId);
            if (agent != null)
                return agent.Radius;

            PlayerState? player = _context.GetPlayerIfExists(entityId);
            if (player != null)
                return player.Radius;

            return 0.5f;
        }

        /// <summary>
        /// Counts every listed projectile, including ones deactivated since the last Update.
        /// GetActiveProjectileSnapshots counts only active ones.
        /// </summary>
        public int ActiveCount => _projectiles.Count;

        /// <summary>
        /// Drops all projectiles and impacts without raising hit or resolution events, and restarts
        /// ids at 1.
        /// </summary>
        public void ClearAll()
        {
            _projectiles.Clear();
            _hitEvents.Clear();
            _recentImpacts.Clear();
            _agentCollisionCandidates.Clear();
            _playerCollisionCandidates.Clear();
            _towerCollisionCandidates.Clear();
            _collisionCandidatesLoadedThisUpdate = false;
            _nextProjectileId = 1;
            SimLogger.Info($"Cleared all projectiles");
        }

        /// <summary>
        /// Removes impacts whose age has reached ImpactRingTicks. An impact from tick 100 is
        /// removed by the Update at tick 110.
        /// </summary>
        private void PruneRecentImpacts(int currentTick)
        {
            for (int i = _recentImpacts.Count - 1; i >= 0; i--)
            {
                if (currentTick - _recentImpacts[i].Tick >= ImpactRingTicks)
                    _recentImpacts.RemoveAt(i);
            }
        }
    }
}
