/*
 * Owns every projectile in the simulation. It spawns projectiles from tower parameters or from
 * templates, moves them one fixed tick at a time, and resolves them against fixed obstacles and
 * then bodies. Hits become queued damage, status effects, knockback, impact records and events.
 * Update walks the list backwards: it expires entries, steers homing shots, steps straight,
 * ballistic or cruise motion, and sweeps obstacles before candidate bodies, with the earlier entry
 * winning and ties going to the obstacle. Shots launched on behalf of a player session register a
 * pending hostile incident at spawn, and every terminal path resolves that incident. Hit events
 * are staged and published after the loop, and mechanic-owned shots also report through an
 * internal resolution event.
 */
#define SIM_LOG_INFO
using System;
using System.Numerics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Events;
using BrileTec.Shared.Items;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.World;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Building
{
    /// <summary>
    /// Manages projectile spawning, updating, and collision detection.
    /// Handles all projectile lifecycle events.
    /// </summary>
    public class ProjectileSystem
    {
        /// <summary>
        /// Shared simulation state: the current tick, entity lookups, terrain layouts, settlements,
        /// world objects and the pending hostile incident registry.
        /// </summary>
        private readonly SimulationContext _context;
        private readonly DamageSystem _damageSystem;
        /// <summary>
        /// Set once the candidate lists below have been filled from the context. Update clears it
        /// at the start of every tick, and a release-frame check clears it before its own test, so
        /// the cached bodies reflect positions at that moment.
        /// </summary>
        private bool _collisionCandidatesLoadedThisUpdate;
        /// <summary>
        /// Tracked projectiles in insertion order. Entries flagged inactive stay here until the
        /// next Update pass removes them and resolves their incident token.
        /// </summary>
        private readonly List<ProjectileState> _projectiles = new();
        /// <summary>
        /// Hit events staged during one Update. The list is cleared at the start of that Update and
        /// published after the loop finishes.
        /// </summary>
        private readonly List<TowerProjectileHitEvent> _hitEvents = new();
        /// <summary>
        /// Impact records kept for snapshots. PruneRecentImpacts drops entries older than
        /// ImpactRingTicks at the start of each Update.
        /// </summary>
        private readonly List<ProjectileImpactSnapshot> _recentImpacts = new();
        /// <summary>
        /// Impact lifetime in ticks. An impact recorded at tick 100 is still listed through tick
        /// 109 and is pruned by the Update of tick 110, because 110 - 100 &gt;= 10.
        /// </summary>
        public const int ImpactRingTicks = 10;
        /// <summary>
        /// Per-update copies of every agent, player and tower, filled by EnsureCollisionCandidates
        /// and reused between calls so each tick avoids new allocations.
        /// </summary>
        private readonly List<AI.AIAgentState> _agentCollisionCandidates = new();
        private readonly List<PlayerState> _playerCollisionCandidates = new();
        private readonly List<TowerState> _towerCollisionCandidates = new();
        /// <summary>
        /// Largest body radius among the cached candidates. GatherSpatialCollisionCandidates widens
        /// its query circle by this value so that no body touching the segment is left out.
        /// </summary>
        private float _maxCandidateBodyRadius;
        /// <summary>
        /// Next id to hand out. Both spawn overloads post-increment it, WriteCombatState serializes
        /// it, and only ClearAll with resetIdentity puts it back to 1.
        /// </summary>
        private int _nextProjectileId = 1;
        /// <summary>
        /// Optional. When it is null, on-impact status payloads are ignored.
        /// </summary>
        private readonly StatusEffectSystem _statusEffectSystem;
        /// <summary>
        /// Broadphase switch point: with the feature flag on and at least 96 cached agents, players
        /// and towers combined, CheckCollision tests only the bodies returned by radius queries
        /// instead of every body.
        /// </summary>
        private const int SpatialBroadphaseCandidateThreshold = 96;
        /// <summary>
        /// Extra reach added to each broadphase query radius. The query only narrows the set; the
        /// swept-circle test still decides every hit.
        /// </summary>
        private const float SpatialQueryMargin = 0.05f;

        /// <summary>
        /// The context and the damage system are required and throw ArgumentNullException when
        /// null. The status effect system may be left out.
        /// </summary>
        public ProjectileSystem(SimulationContext context, DamageSystem damageSystem, StatusEffectSystem statusEffectSystem = null)
        {
            _context = context ?? throw new System.ArgumentNullException(nameof(context));
            _damageSystem = damageSystem ?? throw new System.ArgumentNullException(nameof(damageSystem));
            _statusEffectSystem = statusEffectSystem;
        }

        /// <summary>
        /// Appends a ground warning for every live gravity projectile whose predicted
        /// impact still lies in the future.
        /// </summary>
        public void AppendBallisticWarnings(
            List<BrileTec.Shared.Networking.SkillCastStateEntrySnapshot> casts, int tick)
        {
            // Builds warning entries for all gravity shots in flight and appends them to the
            // caller's list without clearing it.
            foreach (ProjectileState p in _projectiles)
            {
                // Skips inactive shots, shots without gravity, and shots whose predicted impact
                // tick is now or already past. With PredictedImpactTick 40, a warning is appended
                // on ticks up to 39 only.
                if (!p.IsActive || p.Gravity <= 0f || p.PredictedImpactTick <= tick)
                {
                    continue;
                }
                // The entry id is the negated projectile id, so projectile 1 appears as -1. Basic
                // Device shots carry their skill id, the BasicForm flag and the device radius;
                // other shots use skill 0, no flags and radius 0.6. The warning spans from the
                // spawn tick to the predicted impact tick and ends one tick later.
                casts.Add(new BrileTec.Shared.Networking.SkillCastStateEntrySnapshot(
                    -p.ProjectileId, p.SourceEntityId, p.TeamId,
                    p.BasicDevice != null ? p.SourceSkillId : 0,
                    BrileTec.Shared.GameData.SkillVisualTheme.Nature,
                    BrileTec.Shared.GameData.SkillTargetMode.Point,
                    BrileTec.Shared.Networking.SkillCastVisualState.Casting,
                    (p.BasicDevice != null
                        ? BrileTec.Shared.Networking.SkillCastVisualFlags.BasicForm
                        : BrileTec.Shared.Networking.SkillCastVisualFlags.None),
                    p.PredictedImpact.X, p.PredictedImpact.Y, 0f, 1f,
                    p.BasicDevice != null ? p.BasicDevice.Tuning.Radius : 0.6f,
                    0f,
                    p.SpawnTick, p.PredictedImpactTick,
                    p.PredictedImpactTick + 1, 1));
            }
        }

        /// <summary>Per-frame authoritative projectile pose state inside the combat delta.</summary>
        internal void WriteCombatState(System.IO.BinaryWriter writer)
        {
            // The id counter is written ahead of the records, so the serialized state carries the
            // next id to assign together with the projectiles.
            writer.Write(_nextProjectileId);
            // This count and the loop below both filter on IsActive, so the count always matches
            // the number of records that follow.
            writer.Write(_projectiles.Count(p => p.IsActive));
            // Ordering by id makes the byte stream independent of list order. The field order
            // below is the record layout, and a reader must consume the same sequence.
            foreach (var projectile in _projectiles.Where(p => p.IsActive).OrderBy(p => p.ProjectileId))
            {
                writer.Write(projectile.ProjectileId);
                // Enum values are narrowed to one byte each, which holds only while their
                // underlying values fit in a byte.
                writer.Write((byte)projectile.SourceKind);
                writer.Write(projectile.SourceEntityId);
                writer.Write(projectile.DeclaredTargetEntityId);
                writer.Write(projectile.PendingHostileIncidentToken);
                writer.Write(projectile.SourceSkillId);
                // Owning cast identity.
                writer.Write(projectile.SourceCastId);
                writer.Write(projectile.SourceAttackSequence);
                writer.Write(projectile.SpawnTick);
                writer.Write(projectile.MaxLifetimeTicks);
                writer.Write(projectile.Damage);
                writer.Write((byte)projectile.DamageType);
                writer.Write((byte)projectile.DamageScalingMode);
                writer.Write(projectile.SourceOutputMultiplier);
                // On-impact payload.
                writer.Write(projectile.HitStatusDurationTicks);
                writer.Write((byte)projectile.HitStatusEffect);
                writer.Write(projectile.HitStatusMagnitude);
                writer.Write(projectile.HitStatusTier);
                // Basic Device payload.
                writer.Write(projectile.BasicDevice != null);
                if (projectile.BasicDevice is { } basic)
                {
                    writer.Write(basic.ArenaIndex);
                    writer.Write((byte)basic.Tuning.ExecutionForm);
                    writer.Write(basic.Tuning.Power);
                    writer.Write(basic.Tuning.Radius);
                    writer.Write(basic.Tuning.EffectMagnitude);
                    writer.Write(basic.Tuning.DurationSeconds);
                    writer.Write(basic.Tuning.StatusTier);
                    writer.Write(basic.Tuning.DamageOutputMultiplier);
                }
                // Pierce continuity.
                writer.Write(projectile.PierceCount);
                writer.Write(projectile.MaxPierceCount);
            }
        }

        /// <summary>Recent fixed-function obstacle hits retained for authoritative combat snapshots.</summary>
        public IReadOnlyList<ProjectileImpactSnapshot> RecentImpacts => _recentImpacts;
        
        /// <summary>
        /// Raised once per entity hit: after the Update loop for staged hits, or straight from
        /// ApplyHit for release-frame hits.
        /// </summary>
        public event System.Action<TowerProjectileHitEvent> ProjectileHit;

        /// <summary>Internal resolution sink for mechanic-owned projectiles (Basic Device
        /// payloads and storm-link shots 1–2). Raised on every terminal path: entity hit,
        /// static wall, and lifetime expiry. Never raised for other projectiles.</summary>
        internal event System.Action<SkillProjectileResolution> SkillProjectileResolved;

        /// <summary>
        /// Gets all currently active projectiles.
        /// </summary>
        public IReadOnlyList<ProjectileState> ActiveProjectiles => 
            _projectiles.FindAll(p => p.IsActive);

        /// <summary>
        /// Count of tracked projectiles whose <see cref="ProjectileState.IsActive"/> is set.
        /// </summary>
        internal int GetActiveProjectileCount()
        {
            int count = 0;
            // Counts only entries still flagged active. Inactive entries can linger until the next
            // Update removes them.
            for (int i = 0; i < _projectiles.Count; i++)
            {
                if (_projectiles[i].IsActive)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Flat snapshot array of active projectiles. <see cref="System.Array.Empty{T}"/> when empty;
        /// otherwise exactly <see cref="GetActiveProjectileCount"/> entries.
        /// </summary>
        public ProjectileSnapshot[] GetActiveProjectileSnapshots()
        {
            // Counting first sizes the array exactly, so the fill loop below never writes past its
            // end.
            int active = GetActiveProjectileCount();
            if (active == 0)
            {
                return System.Array.Empty<ProjectileSnapshot>();
            }

            ProjectileSnapshot[] snapshots = new ProjectileSnapshot[active];
            int cursor = 0;
            for (int i = 0; i < _projectiles.Count; i++)
            {
                ProjectileState p = _projectiles[i];
                if (p.IsActive)
                {
                    // The cursor advances only for active entries, so the array holds them in list
                    // order with no gaps.
                    snapshots[cursor++] = ProjectileSnapshot.FromState(p);
                }
            }

            return snapshots;
        }

        /// <summary>
        /// Shared empty map returned when nothing is tracked, so the scratch dictionary is left
        /// untouched.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, int> EmptyCounts =
            new Dictionary<int, int>(0);

        /// <summary>
        /// Per-source map of currently active projectile counts. The
        /// returned map is an internal scratch dictionary reused across calls;
        /// callers must consume values synchronously before the next call.
        /// </summary>
        public IReadOnlyDictionary<int, int> GetActiveProjectileCountsBySource()
        {
            // Only a completely empty list takes this shortcut. A list holding only inactive
            // projectiles clears the scratch and returns it empty.
            if (_projectiles.Count == 0)
            {
                return EmptyCounts;
            }

            _countsBySourceScratch.Clear();
            foreach (ProjectileState projectile in _projectiles)
            {
                if (!projectile.IsActive)
                {
                    continue;
                }

                // First sighting of a source stores 1, and later ones add to it. Three active
                // shots from source 7 yield {7: 3}.
                if (!_countsBySourceScratch.TryGetValue(projectile.SourceEntityId, out int existing))
                {
                    _countsBySourceScratch[projectile.SourceEntityId] = 1;
                }
                else
                {
                    _countsBySourceScratch[projectile.SourceEntityId] = existing + 1;
                }
            }

            return _countsBySourceScratch;
        }

        // Reused across calls to GetActiveProjectileCountsBySource to avoid per-fire allocations.
        private readonly Dictionary<int, int> _countsBySourceScratch = new Dictionary<int, int>();

        // Scratch buffers used only during the spatial-query branch of CheckCollision.
        private readonly List<AI.AIAgentState> _spatialAgentCandidates = new();
        private readonly List<PlayerState> _spatialPlayerCandidates = new();
        private readonly List<TowerState> _spatialTowerCandidates = new();
        /// <summary>
        /// Raw (id, distance) results from the context radius queries. They are sorted by id before
        /// being turned into state references.
        /// </summary>
        private readonly List<(int EntityId, float Distance)> _spatialAgentQuery = new();
        private readonly List<(int EntityId, float Distance)> _spatialPlayerQuery = new();
        private readonly List<(int EntityId, float Distance)> _spatialTowerQuery = new();

        /// <summary>
        /// Spawns a new projectile.
        /// </summary>
        /// <param name="sourceTowerId">Tower that fired the projectile</param>
        /// <param name="targetEntityId">Target entity ID</param>
        /// <param name="spawnPosition">Spawn position</param>
        /// <param name="direction">Launch direction</param>
        /// <param name="speed">Projectile speed</param>
        /// <param name="damage">Damage to deal</param>
        /// <param name="teamId">Team ID for friendly fire check</param>
        public ProjectileState SpawnProjectile(
            int sourceTowerId,
            int targetEntityId,
            System.Numerics.Vector3 spawnPosition,
            System.Numerics.Vector3 direction,
            float speed,
            float damage,
            int teamId)
        {
            // Tower overload: builds a tower projectile at the current tick and skips the gravity
            // validation, release-frame checks and incident registration done by the template
            // overload.
            int currentTick = _context.CurrentTick;
            // Post-increment, so the first projectile after construction or a full reset gets id
            // 1.
            int projectileId = _nextProjectileId++;
            
            ProjectileState projectile = ProjectileState.CreateTowerProjectile(
                projectileId,
                sourceTowerId,
                targetEntityId,
                spawnPosition,
                direction,
                speed,
                damage,
                teamId,
                currentTick);

            // Tower-origin projectiles carry the property owner's defense tag.
            var shootingTower = _context.GetTowerIfExists(sourceTowerId);
            // Tags the shot only when the tower has a positive settlement id that owns a charter.
            // CanProjectileHitPlayer then routes player targeting through that settlement's
            // property-defense rules.
            if (shootingTower != null && shootingTower.SettlementId > 0
                && _context.Settlements.TryGetCharter(shootingTower.SettlementId, out _))
            {
                projectile.PropertyDefenseSettlementId = shootingTower.SettlementId;
            }

            // Tracked at once with no release-segment test, so its first collision check happens
            // in the next Update.
            _projectiles.Add(projectile);
            return projectile;
        }

        /// <summary>
        /// Spawns a new projectile from a template.
        /// </summary>
        /// <param name="template">Projectile template with spawn parameters</param>
        /// <returns>The spawned projectile state</returns>
        public ProjectileState SpawnProjectile(ProjectileState template)
        {
            // Template overload: validates the template, copies it into a fresh state, and binds
            // player responsibility. For bow shots it also tests the release segment, where the
            // projectile can resolve before it is ever tracked.
            if (template == null)
            {
                throw new System.ArgumentNullException(nameof(template));
            }

            // Gravity must be finite and within range; a gravity shot must be an
            // untargeted straight projectile.
            if (!float.IsFinite(template.Gravity) || template.Gravity < 0f || template.Gravity > 100f
                || (template.Gravity > 0f
                    && (template.TargetEntityId != 0 || template.Type != ProjectileType.Straight)))
            {
                // Accepted gravity runs from 0 to 100 inclusive. Any positive gravity also needs
                // target 0 and the Straight type, so gravity 18 on a homing template throws here
                // before an id is consumed.
                throw new System.ArgumentException(
                    "Ballistic projectiles must be finite, untargeted straight shots.",
                    nameof(template));
            }

            int currentTick = _context.CurrentTick;
            // The id is taken only after validation passes. An Unspecified source kind is then
            // inferred from which registry holds the source id.
            int projectileId = _nextProjectileId++;
            // Resolve once and reuse for the snapshot and the resolution paths.
            var resolvedSourceKind = template.SourceKind == DamageSourceKind.Unspecified
                ? ResolveLegacyTemplateSourceKind(template.SourceEntityId)
                : template.SourceKind;
            
            // Position is raised by the terrain height unless WorldSpaceLaunch is set: a template
            // at y 1.5 over terrain 2.0 spawns at y 3.5. SourceAttackSequence comes from the live
            // shooter's attack phase, or -1 if the shooter is missing or not a player or creature.
            // A positive template SpawnTick is kept; otherwise the current tick is used.
            ProjectileState projectile = new ProjectileState(projectileId)
            {
                SourceEntityId = template.SourceEntityId,
                TargetEntityId = template.TargetEntityId,
                DeclaredTargetEntityId = template.DeclaredTargetEntityId,
                Position = template.Position + new System.Numerics.Vector3(0f,
                    template.WorldSpaceLaunch ? 0f : TerrainAt(template.Position.X, template.Position.Z), 0f),
                BowFrame = template.BowFrame,
                Velocity = template.Velocity,
                Speed = template.Speed,
                Gravity = template.Gravity,
                PredictedImpact = template.PredictedImpact,
                PredictedImpactTick = template.PredictedImpactTick,
                Damage = template.Damage,
                DamageType = template.DamageType,
                SourceSkillId = template.SourceSkillId,
                BasicDevice = template.BasicDevice,
                SourceCastId = template.SourceCastId,
                SourceAttackSequence = resolvedSourceKind switch
                {
                    DamageSourceKind.Creature
                        => _context.GetAgentIfExists(template.SourceEntityId)?.AttackPhase.AttackSequence ?? -1,
                    DamageSourceKind.Player
                        => _context.GetPlayerIfExists(template.SourceEntityId)?.AttackPhase.AttackSequence ?? -1,
                    _ => -1
                },
                DamageScalingMode = template.DamageScalingMode,
                SourceOutputMultiplier = template.SourceOutputMultiplier,
                StormLinkInstanceId = template.StormLinkInstanceId,
                StormLinkShotIndex = template.StormLinkShotIndex,
                SpawnTick = template.SpawnTick > 0 ? template.SpawnTick : currentTick,
                MaxLifetimeTicks = ResolveHighGroundLifetime(template),
                Type = template.Type,
                CollisionRadius = template.CollisionRadius,
                AOERadius = template.AOERadius,
                PierceCount = template.PierceCount,
                MaxPierceCount = template.MaxPierceCount,
                TeamId = template.TeamId,
                SourceKind = resolvedSourceKind,
                PropertyDefenseSettlementId = template.PropertyDefenseSettlementId,
                HomingStrength = template.HomingStrength,
                HitStatusEffect = template.HitStatusEffect,
                HitStatusMagnitude = template.HitStatusMagnitude,
                HitStatusDurationTicks = template.HitStatusDurationTicks,
                HitStatusStackMode = template.HitStatusStackMode,
                HitStatusMaxStacks = template.HitStatusMaxStacks,
                HitStatusPeriodicPulseCount = template.HitStatusPeriodicPulseCount,
                HitStatusTier = template.HitStatusTier,
                StickBias = template.StickBias,
                CruiseHeightY = template.CruiseHeightY,
                MuzzleSettleEndTick = template.MuzzleSettleEndTick,
                IsActive = true
            };

            // Player shots bind to the live player object. Update expires the projectile once the
            // context no longer returns that same object for the id.
            if (resolvedSourceKind == DamageSourceKind.Player)
            {
                projectile.RequiresPlayerSession = true;
                projectile.ResponsiblePlayerSession = _context.GetPlayerIfExists(projectile.SourceEntityId);
            }
            else if (resolvedSourceKind == DamageSourceKind.Creature)
            {
                // Shots from player minions also need a player session. The minion is stored so
                // later friendly-fire checks prefer it over a fresh lookup, and its owner becomes
                // responsible when one can be resolved. An unresolved owner leaves the session
                // null, and the next Update expires the shot.
                var shooter = _context.GetAgentIfExists(projectile.SourceEntityId);
                if (shooter != null && Diplomacy.DiplomacyResolver.IsPlayerMinion(shooter))
                {
                    projectile.RequiresPlayerSession = true;
                    projectile.SourceMinionAtLaunch = shooter;
                    if (Diplomacy.DiplomacyResolver.TryResolveMinionOwner(
                            _context, shooter, out PlayerState responsible))
                    {
                        projectile.ResponsiblePlayerSession = responsible;
                    }
                }
            }
            
            // ── Release-frame obstacle and entity checks ──
            if (template.BowFrame is BowReleaseFrame frame)
            {
                // Only world-space launches with gravity exactly 18 start the release segment at
                // nock height and test bodies along it. Other bow frames test only obstacles on
                // that segment.
                bool startsAtNockOnXZ = template.WorldSpaceLaunch && projectile.Gravity == 18f;
                float segmentStartY = startsAtNockOnXZ ? frame.Nock.Y : frame.Center.Y;

                // Start the release segment at the archer's current XZ position,
                // at the release height.
                System.Numerics.Vector3 ballisticStart = frame.Center;
                // Players keep their horizontal plane in X and Y, agents in X and Z, so the
                // archer's ground position is read differently for each. Without a live archer the
                // segment starts at the frame centre.
                if (resolvedSourceKind == DamageSourceKind.Player)
                {
                    var archer = _context.GetPlayerIfExists(projectile.SourceEntityId);
                    if (archer != null)
                    {
                        ballisticStart = new System.Numerics.Vector3(archer.X, segmentStartY, archer.Y);
                    }
                }
                else if (resolvedSourceKind == DamageSourceKind.Creature)
                {
                    var archerAgent = _context.GetAgentIfExists(projectile.SourceEntityId);
                    if (archerAgent != null)
                    {
                        ballisticStart = new System.Numerics.Vector3(archerAgent.X, segmentStartY, archerAgent.Z);
                    }
                }

                // A fixed obstacle between the archer and the release point blocks the shot at once.
                bool blockedAtSpawn = BallisticFlight.TrySweep(_context, ballisticStart, frame.Center, projectile.CollisionRadius, 0f, 0f, out ProjectileObstacleHit startEmbeddedObstacleHit);

                // Defaults for when no body test runs. hitT at MaxValue means any obstacle counts
                // as earlier.
                System.Numerics.Vector3 hitPos = System.Numerics.Vector3.Zero;
                int targetId = 0;
                float hitT = float.MaxValue;
                float grazeFraction = 0f;

                if (startsAtNockOnXZ)
                {
                    // Forces a fresh read of the candidates, because a spawn can happen between
                    // Updates while the cached lists still hold older positions.
                    _collisionCandidatesLoadedThisUpdate = false;
                }

                // Sweeps from the archer's position to the spawn point, so a body standing between
                // them is hit before the projectile is tracked.
                bool hit = startsAtNockOnXZ
                    && CheckCollision(projectile, ballisticStart, out hitPos, out targetId, out hitT, out grazeFraction);
                if (hit)
                {
                    // An entity hit counts only when it is reached strictly before the obstacle.
                    bool entityHidden = blockedAtSpawn && startEmbeddedObstacleHit.EntryT <= hitT;
                    // Ties go to the obstacle: a body at the same entry fraction as the wall is
                    // hidden behind it.
                    if (!entityHidden)
                    {
                        // The incident is registered just before the hit and resolved right after,
                        // so it exists only during ApplyHit. The returned projectile is already
                        // inactive and is never added to the list.
                        RegisterDeclaredTarget(projectile);
                        // Release-frame impacts emit their hit event immediately.
                        ApplyHit(projectile, hitPos, targetId, frame.Direction, currentTick,
                            grazeFraction, emitHitEventImmediately: true);
                        ResolveDeclaredTarget(projectile);
                        return projectile;
                    }
                }

                // Returned inactive and never tracked. The impact is recorded as stuck at the
                // obstacle surface with target 0.
                if (blockedAtSpawn)
                {
                    // Release segment is blocked by a fixed obstacle: consume on the first tick.
                    projectile.IsActive = false;
                    RecordImpact(projectile, 0, startEmbeddedObstacleHit.SurfacePosition, frame.Direction, true, currentTick);
                    NotifySkillProjectileResolved(
                        projectile, SkillProjectileResolutionKind.WallHit, 0, currentTick,
                        startEmbeddedObstacleHit.SurfacePosition);
                    return projectile;
                }
            }

            // A creature projectile keeps the shooter's strength roll alive for its whole flight.
            if (resolvedSourceKind == DamageSourceKind.Creature)
            {
                // Keeps the shooter's strength roll until spawn tick plus lifetime; checked
                // arithmetic throws rather than wraps on overflow. The key is the complemented
                // cast id when there is one, else the attack sequence. Complementing keeps cast
                // keys at -2 or below (cast 1 gives -2, cast 5 gives -6), so they never equal -1
                // or any non-negative sequence.
                AIAgentState shooter = _context.GetAgentIfExists(projectile.SourceEntityId);
                shooter?.TraitState.StrengthRolls.Retain(
                    projectile.SourceCastId > 0 ? ~projectile.SourceCastId : projectile.SourceAttackSequence,
                    checked(projectile.SpawnTick + projectile.MaxLifetimeTicks),
                    currentTick);
            }

            // Registration happens before tracking, so the Update removal path always has a token
            // to resolve.
            RegisterDeclaredTarget(projectile);
            _projectiles.Add(projectile);
            return projectile;
        }

        /// <summary>
        /// Opens a pending hostile incident when a player-responsible shot is aimed at something
        /// owned by a different player in the same arena, either that player or their minion, and
        /// the shot could actually damage it. The token is kept on the projectile until some
        /// terminal path resolves it.
        /// </summary>
        private void RegisterDeclaredTarget(ProjectileState projectile)
        {
            if (!projectile.RequiresPlayerSession)
            {
                return;
            }
            PlayerState playerResolver = projectile.ResponsiblePlayerSession;
            // Leaves without a token in these cases: no responsible player, no positive declared
            // target, a responsible player object that is no longer the live one for its id, or a
            // missing or dead target.
            if (playerResolver == null
                || projectile.DeclaredTargetEntityId <= 0
                || _context.GetPlayerIfExists(playerResolver.PlayerId) != playerResolver
                || !_context.TryGetCombatEntity(projectile.DeclaredTargetEntityId, out ICombatEntity target)
                || !target.IsAlive || target.Vitals.IsDead)
            {
                return;
            }
            // Maps the target to the player it belongs to: a player target is its own owner, and a
            // minion resolves to its owner. Targets in other arenas, or agents with no owner, map
            // to null.
            PlayerState original = target switch
            {
                PlayerState player when player.ArenaIndex == playerResolver.ArenaIndex => player,
                AI.AIAgentState agent when agent.ArenaIndex == playerResolver.ArenaIndex
                    && DiplomacyResolver.TryResolveMinionOwner(_context, agent, out PlayerState owner) => owner,
                _ => null
            };
            // Shooting one's own player or one's own minion opens no incident.
            if (original == null || ReferenceEquals(playerResolver, original))
            {
                return;
            }
            bool mightDamageOrigin = target switch
            {
                PlayerState player => CanProjectileHitPlayer(projectile, player),
                AI.AIAgentState agent => CanProjectileHitAgent(projectile, agent),
                _ => false
            };
            if (!mightDamageOrigin)
            {
                return;
            }
            // The minion captured at launch stands as the source when present; otherwise the
            // responsible player does.
            ICombatEntity captured = (ICombatEntity)projectile.SourceMinionAtLaunch ?? playerResolver;
            // This request only describes the incident. It goes to the incident registry, not the
            // damage queue, and uses output multiplier 1, skill 0 and sequence 0.
            var request = new DamageRequest(
                projectile.DeclaredTargetEntityId,
                projectile.SourceEntityId,
                projectile.Damage,
                projectile.DamageType,
                projectile.DamageScalingMode,
                ImpactProfile: DamageImpactProfile.Combat,
                SourceOutputMultiplier: 1f,
                SourceSkillId: 0)
            {
                SourceAttackSequence = 0,
                SourceKind = projectile.SourceKind,
                ResponsiblePlayerSession = playerResolver,
                OriginalTargetOwnerSession = original,
                SourceCaptured = true,
                RequiresPlayerSession = true
            };
            // The stored token is what ResolveDeclaredTarget later closes.
            projectile.PendingHostileIncidentToken =
                _context.PendingHostileIncidents.Register(_context, request, captured, target);
        }

        /// <summary>
        /// Called on every path that drops a projectile, including ones that never registered. The
        /// token is then zeroed, so later calls pass 0.
        /// </summary>
        private void ResolveDeclaredTarget(ProjectileState projectile)
        {
            _context.PendingHostileIncidents.Resolve(projectile.PendingHostileIncidentToken);
            projectile.PendingHostileIncidentToken = 0L;
        }

        // ── Terrain — samples the floor height under (x, z).

        private float TerrainAt(float worldX, float worldZ)
        {
            // Returns 0 when there is no multi-arena layout, or when the point lies in no arena
            // (negative index).
            var layout = _context.MultiArena;
            if (layout == null) return 0f;
            int arenaIndex = layout.GetArenaIndex(worldX, worldZ);
            return arenaIndex >= 0 ? TerrainHeight.Sample(layout, arenaIndex, worldX, worldZ) : 0f;
        }

        // ── High-ground lifetime — cruise projectiles launched from raised terrain
        // get their lifetime scaled by 1 + min(0.15, terrainY * 0.05).

        public const float HighGroundRangeBonusPerMetre = 0.05f;
        public const float HighGroundRangeBonusCap = 0.15f;

        /// <summary>
        /// Lifetime example: a 100-tick cruise shot over 2 m of terrain gains min(0.15, 0.1) = 0.1
        /// and lives 110 ticks; over 5 m the bonus caps at 0.15, giving 115. Non-cruise shots,
        /// non-positive lifetimes and terrain of 0.05 m or less keep the template value.
        /// </summary>
        private int ResolveHighGroundLifetime(ProjectileState template)
        {
            if (!template.CruiseHeightY.HasValue || template.MaxLifetimeTicks <= 0)
            {
                return template.MaxLifetimeTicks;
            }
            float terrainHeight = TerrainAt(template.Position.X, template.Position.Z);
            if (terrainHeight <= 0.05f)
            {
                return template.MaxLifetimeTicks;
            }
            float bonus = MathF.Min(HighGroundRangeBonusCap, terrainHeight * HighGroundRangeBonusPerMetre);
            return (int)MathF.Round(template.MaxLifetimeTicks * (1f + bonus));
        }

        /// <summary>
        /// Infers a kind only when exactly one registry holds the id. An id found nowhere, or in
        /// more than one registry, stays Unspecified, matches none of the source-specific hit
        /// rules, and falls back to comparing teams.
        /// </summary>
        private DamageSourceKind ResolveLegacyTemplateSourceKind(int sourceEntityId)
        {
            bool isPlayer = _context.GetPlayerIfExists(sourceEntityId) != null;
            bool isCreature = _context.GetAgentIfExists(sourceEntityId) != null;
            bool isTower = _context.GetTowerIfExists(sourceEntityId) != null;
            int matches = (isPlayer ? 1 : 0) + (isCreature ? 1 : 0) + (isTower ? 1 : 0);
            if (matches != 1)
            {
                return DamageSourceKind.Unspecified;
            }
            if (isPlayer)
            {
                return DamageSourceKind.Player;
            }
            return isCreature ? DamageSourceKind.Creature : DamageSourceKind.Tower;
        }
        
        /// <summary>Advances every projectile by one fixed tick.</summary>
        public void Update(SimulationGameTime gameTime)
        {
            int currentTick = _context.CurrentTick;
            // Elapsed time of the fixed step, used for motion, steering and cruise descent.
            float deltaTime = (float)gameTime.Elapsed.TotalSeconds;
            
            // Staged events from the previous tick were already published, so the list starts
            // empty.
            _hitEvents.Clear();
            // Pruning runs first, so impacts recorded this tick are kept.
            PruneRecentImpacts(currentTick);
            // Invalidates last tick's candidate cache. The first CheckCollision of this tick
            // reloads it.
            _collisionCandidatesLoadedThisUpdate = false;
            
            // Process projectiles in reverse order for safe removal
            for (int i = _projectiles.Count - 1; i >= 0; i--)
            {
                // Iterating from the end lets RemoveAt(i) drop the current entry without skipping
                // any entry not yet visited.
                ProjectileState projectile = _projectiles[i];
                
                // Entries flagged inactive since the last pass are removed here with their
                // incident token resolved, but without a resolution notice.
                if (!projectile.IsActive)
                {
                    ResolveDeclaredTarget(projectile);
                    _projectiles.RemoveAt(i);
                    continue;
                }

                // Expires on lifetime, or when a player-session shot has lost its responsible
                // player: either none was resolved or the context now returns a different object
                // for that id.
                if (projectile.IsExpired(currentTick) || (projectile.RequiresPlayerSession
                    && (projectile.ResponsiblePlayerSession == null
                        || _context.GetPlayerIfExists(projectile.ResponsiblePlayerSession.PlayerId)
                            != projectile.ResponsiblePlayerSession)))
                {
                    projectile.IsActive = false;
                    ResolveDeclaredTarget(projectile);
                    NotifySkillProjectileResolved(
                        projectile, SkillProjectileResolutionKind.Expired, 0, currentTick,
                        projectile.Position);
                    _projectiles.RemoveAt(i);
                    continue;
                }
                
                // Update homing projectiles
                if (projectile.Type == ProjectileType.Homing && projectile.TargetEntityId != 0)
                {
                    // Steering runs before the move, so this tick's step already uses the new
                    // heading.
                    UpdateHomingVelocity(projectile, deltaTime);
                }
                
                // Update position — gravity shots step along their ballistic arc,
                // everything else moves in a straight line.
                System.Numerics.Vector3 oldPosition = projectile.Position;
                // Velocity is copied into a local because the ballistic step updates it by
                // reference; it is then written back.
                if (projectile.Gravity > 0f)
                {
                    System.Numerics.Vector3 velocity = projectile.Velocity;
                    projectile.Position = BallisticFlight.Step(projectile.Position, ref velocity, projectile.Gravity, deltaTime);
                    projectile.Velocity = velocity;
                }
                else
                {
                    projectile.Position += projectile.Velocity * deltaTime;
                }

                // ── Cruise — altitude follows terrain plus the cruise height, descending at most 1.15 m/s.
                if (projectile.Gravity == 0f
                    && projectile.CruiseHeightY is float cruiseHeight)
                {
                    // Cruise shots hold their cruise height above the terrain. A descending shot
                    // that reaches the floor is clamped to it and levelled; a level shot above the
                    // floor sinks at most 1.15 m/s. At 0.05 s per tick, that is 0.0575 m per tick
                    // until it rests on the floor.
                    float floorY = cruiseHeight + TerrainAt(projectile.Position.X, projectile.Position.Z);
                    if (projectile.Velocity.Y < 0f
                        && projectile.Position.Y <= floorY)
                    {
                        projectile.Position = new System.Numerics.Vector3(
                            projectile.Position.X, floorY, projectile.Position.Z);
                        projectile.Velocity = new System.Numerics.Vector3(projectile.Velocity.X, 0f, projectile.Velocity.Z);
                    }
                    else if (projectile.Velocity.Y == 0f && projectile.Position.Y > floorY)
                    {
                        projectile.Position = new System.Numerics.Vector3(
                            projectile.Position.X,
                            System.MathF.Max(floorY, projectile.Position.Y - 1.15f * deltaTime),
                            projectile.Position.Z);
                    }
                }
                
                // Flight direction for impact records.
                System.Numerics.Vector3 trajectory = projectile.Position - oldPosition;
                // Impact direction: the actual displacement, else the velocity, else +Z when both
                // are effectively zero.
                System.Numerics.Vector3 flightDirection = trajectory.LengthSquared() > 1e-6f
                    ? System.Numerics.Vector3.Normalize(trajectory)
                    : projectile.Velocity.LengthSquared() > 1e-6f
                        ? System.Numerics.Vector3.Normalize(projectile.Velocity)
                        : System.Numerics.Vector3.UnitZ;
                
                // Fixed obstacles are swept over the full segment every tick; an obstacle
                // reached no later than an entity blocks the projectile.
                ProjectileObstacleHit box = default;
                // Gravity and bow-frame shots use the ballistic sweep with their gravity and step.
                // Other shots test the straight segment against the arena layout, and have no
                // obstacle test when there is no layout.
                bool obstacleHit = projectile.Gravity > 0f || projectile.BowFrame.HasValue
                    ? BallisticFlight.TrySweep(_context, oldPosition, projectile.Position, projectile.CollisionRadius, projectile.Gravity, deltaTime, out box)
                    : _context.ArenaLayout != null
                        ? WallCollisionHelper.TryIntersectProjectileObstacle(_context.ArenaLayout, oldPosition, projectile.Position, projectile.CollisionRadius, out box)
                        : false;
                // Entry fraction along this tick's segment; MaxValue when nothing was struck, so
                // any body hit wins.
                float obstacleHitT = obstacleHit ? box.EntryT : float.MaxValue;
                // Check collisions
                bool hitTarget = CheckCollision(projectile, oldPosition, out System.Numerics.Vector3 hitPosition, out int targetId, out float hitT, out float grazeFraction);

                // The obstacle wins when no body was hit, or when it is reached at or before the
                // body's entry.
                if (obstacleHit && (!hitTarget || obstacleHitT <= hitT))
                {
                    // Only finite damage reaches world objects. It is rounded up and clamped to
                    // 0..1,000,000, so 12.2 deals 13.
                    if (box.ObjectPlacementId > 0 && float.IsFinite(projectile.Damage))
                    {
                        // World objects take HP damage only.
                        _context.DamageWorldObject(
                            box.ObjectPlacementId,
                            (int)System.Math.Clamp(MathF.Ceiling(projectile.Damage), 0f, 1_000_000f));
                    }
                    // Wall path order: deactivate, close the incident, record a stuck impact with
                    // target 0, notify mechanic owners, then drop the entry.
                    projectile.IsActive = false;
                    ResolveDeclaredTarget(projectile);
                    RecordImpact(projectile, 0, box.SurfacePosition, flightDirection, true, currentTick);
                    NotifySkillProjectileResolved(
                        projectile, SkillProjectileResolutionKind.WallHit, 0, currentTick, box.SurfacePosition);
                    _projectiles.RemoveAt(i);
                    continue;
                }

                if (hitTarget)
                {
                    // Staged hit: damage, status and knockback are applied now, while the event
                    // waits for the end of the loop.
                    ApplyHit(projectile, hitPosition, targetId, flightDirection, currentTick, grazeFraction);
                    ResolveDeclaredTarget(projectile);
                    _projectiles.RemoveAt(i);
                }
            }
            
            // Publish hit events after all simulation mutation is complete.
            foreach (TowerProjectileHitEvent hitEvent in _hitEvents)
            {
                // Raised only after every projectile has moved and all removals are done, so
                // handlers see this tick's final state.
                ProjectileHit?.Invoke(hitEvent);
            }
        }
        
        /// <summary>
        /// Leaves velocity unchanged when the target is gone or dead, or within 0.1 m (squared
        /// distance 0.01) on the flat plane; target positions carry y 0.
        /// </summary>
        private void UpdateHomingVelocity(ProjectileState projectile, float deltaTime)
        {
            System.Numerics.Vector3? targetPos = GetTargetPosition(projectile.TargetEntityId);
            if (!targetPos.HasValue)
                return;
            
            System.Numerics.Vector3 toTarget = targetPos.Value - projectile.Position;
            
            // Avoid division by zero
            if (toTarget.LengthSquared() < 0.01f)
                return;
            
            System.Numerics.Vector3 desiredDirection = System.Numerics.Vector3.Normalize(toTarget);
            // Current travel direction, falling back to the desired direction when nearly stopped.
            System.Numerics.Vector3 currentDirection = projectile.Velocity.LengthSquared() > 0.01f
                ? System.Numerics.Vector3.Normalize(projectile.Velocity)
                : desiredDirection;
            
            // Lerp steering with HomingStrength factor
            float lerpFactor = System.Math.Min(1f, projectile.HomingStrength * deltaTime);
            // Blends the current and desired headings by HomingStrength times the step, capped at
            // 1. Strength 4 at 0.05 s moves 20% of the way each tick. Headings that blend to
            // almost zero length leave the old velocity in place.
            System.Numerics.Vector3 newDirection = System.Numerics.Vector3.Lerp(
                currentDirection, 
                desiredDirection, 
                lerpFactor);
            
            // Normalize and apply speed
            if (newDirection.LengthSquared() > 0.01f)
            {
                newDirection = System.Numerics.Vector3.Normalize(newDirection);
                // The magnitude is reset to Speed regardless of the previous velocity length.
                projectile.Velocity = newDirection * projectile.Speed;
            }
        }
        
        /// <param name="previousPosition">Position at the previous fixed tick.</param>
        /// <param name="hitT">Entry time of the accepted swept circle (normalized to
        /// the fixed step).</param>
        /// <param name="grazeFraction">Eccentricity of the accepted hit.</param>
        private bool CheckCollision(
            ProjectileState projectile,
            System.Numerics.Vector3 previousPosition,
            out System.Numerics.Vector3 hitPosition,
            out int hitTargetId,
            out float hitT,
            out float grazeFraction)
        {
            // hitT holds the earliest accepted entry. Later candidates replace it only with a
            // strictly smaller entry, so on a tie the body checked first wins: birds, then agents,
            // players and towers in list order.
            hitPosition = projectile.Position;
            hitTargetId = 0;
            hitT = float.MaxValue;
            grazeFraction = 0f;

            // ── Check target collision first (targeted shots) ──
            if (projectile.TargetEntityId != 0)
            {
                // A targeted shot tests its own target first and returns as soon as it touches,
                // ignoring other bodies. The target must be alive and allowed by the friendly-fire
                // rules.
                System.Numerics.Vector3? targetPos = GetTargetPosition(projectile.TargetEntityId);
                var targetPlayer = _context.GetPlayerIfExists(projectile.TargetEntityId);
                var targetAgent = targetPlayer == null
                    ? _context.GetAgentIfExists(projectile.TargetEntityId)
                    : null;
                if (targetPos.HasValue
                    && (targetPlayer == null || CanProjectileHitPlayer(projectile, targetPlayer))
                    && (targetAgent == null || CanProjectileHitAgent(projectile, targetAgent)))
                {
                    // Falls back to 0.5 when the id is in neither the agent nor the player
                    // registry.
                    float targetRadius = GetTargetRadius(projectile.TargetEntityId);
                    float totalRadius = projectile.CollisionRadius + targetRadius + 0f;

                    // Swept circle-circle with no vertical filter on the targeted pass.
                    if (ProjectileSweepMath.TrySweptCircleHit(
                        previousPosition, projectile.Position, targetPos.Value, totalRadius, out float entryT))
                    {
                        // The hit point is moved onto the target's surface, and the graze fraction
                        // is derived from the whole segment against the combined radius.
                        hitT = entryT;
                        hitTargetId = projectile.TargetEntityId;
                        System.Numerics.Vector3 travelHit = System.Numerics.Vector3.Lerp(
                            previousPosition, projectile.Position, entryT);
                        System.Numerics.Vector3 targetCenter = targetPos.Value;
                        hitPosition = ProjectileSweepMath.ResolveSurfaceHitPosition(travelHit, targetCenter, targetRadius);
                        grazeFraction = ProjectileSweepMath.ResolveGrazeFraction(
                            previousPosition, projectile.Position, targetCenter, totalRadius);
                        return true;
                    }
                }
            }

            // ── Check non-target collisions (every type except homing) ──
            if (projectile.Type != ProjectileType.Homing)
            {
                // Untargeted straight shots filter by body height, except gravity-0
                // shots still inside their muzzle-settle window.
                bool bodyHeightRule = projectile.TargetEntityId == 0
                    && projectile.Type == ProjectileType.Straight
                    && !(projectile.Gravity == 0f
                        && projectile.MuzzleSettleEndTick > 0
                        && _context.CurrentTick < projectile.MuzzleSettleEndTick);

                EnsureCollisionCandidates();
                // Loads the cache at most once per update, then picks the broadphase only when the
                // flag is on and enough bodies are cached.
                bool useSpatialBroadphase = ProjectileFlags.SpatialBroadphase
                    && _agentCollisionCandidates.Count
                        + _playerCollisionCandidates.Count
                        + _towerCollisionCandidates.Count >= SpatialBroadphaseCandidateThreshold;
                if (useSpatialBroadphase)
                {
                    GatherSpatialCollisionCandidates(previousPosition, projectile);
                }

                // Both modes feed the same loops below; only the list source changes.
                List<AI.AIAgentState> agentCandidates = useSpatialBroadphase ? _spatialAgentCandidates : _agentCollisionCandidates;
                List<PlayerState> playerCandidates = useSpatialBroadphase ? _spatialPlayerCandidates : _playerCollisionCandidates;
                List<TowerState> towerCandidates = useSpatialBroadphase ? _spatialTowerCandidates : _towerCollisionCandidates;

                // ── Check bird collisions ──
                if (_context.Birds is { } birdWildlife)
                {
                    // Birds are tested for every shot that reaches this pass, with a fixed extra
                    // radius of 0.19 and a fixed graze fraction of 0.5. They skip the
                    // friendly-fire and body-height rules.
                    foreach (BirdState bird in birdWildlife.Birds)
                    {
                        if (bird.IsAlive && BirdHitGeometry.TrySweep(
                            previousPosition, projectile.Position, bird.Position,
                            projectile.CollisionRadius + 0.19f, out float birdEntryT)
                            && birdEntryT < hitT)
                        {
                            hitT = birdEntryT;
                            hitTargetId = bird.EntityId;
                            hitPosition = System.Numerics.Vector3.Lerp(previousPosition, projectile.Position, birdEntryT);
                            grazeFraction = 0.5f;
                        }
                    }
                }

                // ── Check agent collisions ──
                foreach (var agent in agentCandidates)
                {
                    if (!agent.IsAlive)
                    {
                        continue;
                    }

                    if (!CanProjectileHitAgent(projectile, agent))
                    {
                        continue;
                    }

                    // Body centres are flattened to y 0, so the sweep is horizontal; height is
                    // judged separately by the body-height rule.
                    System.Numerics.Vector3 agentPos = new(agent.X, 0f, agent.Z);
                    float agentRadius = agent.Radius;
                    float totalRadius = projectile.CollisionRadius + agentRadius + 0f;

                    if (ProjectileSweepMath.TrySweptCircleHit(
                        previousPosition, projectile.Position, agentPos, totalRadius, out float entryT)
                        && entryT < hitT)
                    {
                        // An untargeted straight shot outside its muzzle-settle window must be, at
                        // entry, inside the body band above the terrain, with 0.3 passed as the
                        // band tolerance.
                        if (bodyHeightRule)
                        {
                            // Height at entry, interpolated along the segment: from y 2 to y 1
                            // with entry 0.25 gives 1.75.
                            float bodyY = previousPosition.Y
                                + (projectile.Position.Y - previousPosition.Y) * entryT;
                            float bodyBandHeight = agent.Height;
                            if (!ProjectileSweepMath.IsWithinVerticalBand(
                                bodyY, TerrainAt(agent.X, agent.Z), bodyBandHeight, 0.3f))
                            {
                                // Skips only this candidate; earlier accepted hits remain.
                                continue;
                            }
                        }
                        hitT = entryT;
                        hitTargetId = agent.EntityId;
                        System.Numerics.Vector3 travelHit = System.Numerics.Vector3.Lerp(
                            previousPosition, projectile.Position, entryT);
                        hitPosition = ProjectileSweepMath.ResolveSurfaceHitPosition(travelHit, agentPos, agentRadius);
                        grazeFraction = ProjectileSweepMath.ResolveGrazeFraction(
                            previousPosition, projectile.Position, agentPos, totalRadius);
                    }
                }
                
                // ── Check player collisions ──
                foreach (var player in playerCandidates)
                {
                    if (!player.IsAlive)
                    {
                        continue;
                    }

                    if (!CanProjectileHitPlayer(projectile, player))
                    {
                        continue;
                    }

                    System.Numerics.Vector3 playerPos = new(player.X, 0f, player.Y);
                    float playerRadius = player.Radius;
                    float totalRadius = projectile.CollisionRadius + playerRadius + 0f;

                    if (ProjectileSweepMath.TrySweptCircleHit(
                        previousPosition, projectile.Position, playerPos, totalRadius, out float entryT)
                        && entryT < hitT)
                    {
                        if (bodyHeightRule)
                        {
                            float bodyY = previousPosition.Y
                                + (projectile.Position.Y - previousPosition.Y) * entryT;
                            // Player body height starts at 3 and shrinks by the crouch factor. The
                            // band starts at jump height plus terrain.
                            float bodyBandHeight = 3f - player.CrouchRampFactor; // crouch-derived body height
                            if (!ProjectileSweepMath.IsWithinVerticalBand(
                                bodyY, player.JumpHeight + TerrainAt(player.X, player.Y), bodyBandHeight, 0.3f))
                            {
                                continue;
                            }
                        }
                        hitT = entryT;
                        hitTargetId = player.PlayerId;
                        System.Numerics.Vector3 travelHit = System.Numerics.Vector3.Lerp(
                            previousPosition, projectile.Position, entryT);
                        hitPosition = ProjectileSweepMath.ResolveSurfaceHitPosition(travelHit, playerPos, player.Radius);
                        grazeFraction = ProjectileSweepMath.ResolveGrazeFraction(
                            previousPosition, projectile.Position, playerPos, totalRadius);
                    }
                }

                // Tower structure candidates (player-source only), filtered by the
                // structure attack gate.
                PlayerState shooter = projectile.SourceKind == DamageSourceKind.Player
                    ? _context.GetPlayerIfExists(projectile.SourceEntityId)
                    : null;
                // Towers are tested only for player-source shots whose shooter is still present.
                if (shooter != null)
                {
                    int hpTick = _context.CurrentTick;
                    foreach (var tower in towerCandidates)
                    {
                        // Structures not currently attackable for this tick and arena are skipped
                        // without a sweep.
                        if (!StructureAttackGate.IsCombatTarget(tower, hpTick, shooter.ArenaIndex))
                        {
                            continue;
                        }

                        System.Numerics.Vector3 towerPos = new(tower.Position.X, 0f, tower.Position.Z);
                        float towerRadius = tower.Radius;
                        float totalRadius = projectile.CollisionRadius + towerRadius + 0f;

                        if (ProjectileSweepMath.TrySweptCircleHit(
                            previousPosition, projectile.Position, towerPos, totalRadius, out float entryT)
                            && entryT < hitT)
                        {
                            // A rejected hit emits its specific reason once per projectile.
                            if (StructureAttackGate.TryResolveRejection(
                                _context, shooter, tower, out StructureAttackRejectReason rejectReason))
                            {
                                // A rejected structure does not block the shot, which can pass on
                                // to other bodies. The rejection reason is emitted once per
                                // projectile, however many ticks it overlaps rejected towers.
                                if (!projectile.StructureRejectionEmitted)
                                {
                                    projectile.StructureRejectionEmitted = true;
                                    StructureAttackGate.EmitRejection(
                                        _damageSystem, shooter.PlayerId, tower.TowerId, rejectReason);
                                }
                            }
                            else
                            {
                                hitT = entryT;
                                // Tower ids are encoded so ApplyHit can tell structure targets
                                // apart from agents and players.
                                hitTargetId = SimulationEntityId.EncodeTower(tower.TowerId);
                                System.Numerics.Vector3 travelHit = System.Numerics.Vector3.Lerp(
                                    previousPosition, projectile.Position, entryT);
                                hitPosition = ProjectileSweepMath.ResolveSurfaceHitPosition(travelHit, towerPos, tower.Radius);
                                grazeFraction = ProjectileSweepMath.ResolveGrazeFraction(
                                    previousPosition, projectile.Position, towerPos, totalRadius);
                            }
                        }
                    }
                }
            }

            // Any accepted body leaves a non-zero id. Players, agents and birds are identified by
            // their own ids.
            return hitTargetId != 0;
        }

        /// <summary>
        /// Queries the broadphase for agents, players, and towers near this projectile's
        /// swept segment. Each result list is sorted by id so first-entry ties never
        /// depend on insertion order. Includes a <see cref="SpatialQueryMargin"/> for
        /// broadphase safety; the swept-circle test remains the sole authority on collision.
        /// </summary>
        private void GatherSpatialCollisionCandidates(
            System.Numerics.Vector3 previousPosition,
            ProjectileState projectile)
        {
            // The query works on the XZ plane only, matching the flattened body centres used by
            // the sweeps.
            float deltaX = projectile.Position.X - previousPosition.X;
            float deltaZ = projectile.Position.Z - previousPosition.Z;
            float halfLengthXZ = 0.5f * MathF.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
            System.Numerics.Vector3 segmentMidpoint = new(
                (previousPosition.X + projectile.Position.X) * 0.5f, 0f,
                (previousPosition.Z + projectile.Position.Z) * 0.5f);
            // The query circle is centred on the XZ midpoint of the segment and reaches half its
            // length plus the collision radius, the largest cached body radius and margin. A 2 m
            // segment with radius 0.1 and largest body radius 0.5 queries radius
            // 1 + 0.1 + 0.5 + 0.05 = 1.65.
            float queryRadius = halfLengthXZ
                + projectile.CollisionRadius + _maxCandidateBodyRadius + SpatialQueryMargin;

            // Results are written into reusable lists. Ids whose state has gone are dropped below.
            _context.QueryAgentsInRadius(
                segmentMidpoint, queryRadius, _spatialAgentQuery, excludeAgentId: -1);
            // Sorting by id makes candidate order, and so the winner of an equal-entry tie,
            // independent of how the query returns results.
            _spatialAgentQuery.Sort(static (left, right) => left.EntityId.CompareTo(right.EntityId));
            _spatialAgentCandidates.Clear();
            foreach ((int entityId, _) in _spatialAgentQuery)
            {
                AI.AIAgentState candidate = _context.GetAgentIfExists(entityId);
                if (candidate != null)
                {
                    _spatialAgentCandidates.Add(candidate);
                }
            }

            _context.QueryPlayersInRadius(
                segmentMidpoint, queryRadius, _spatialPlayerQuery, excludePlayerId: -1);
            _spatialPlayerQuery.Sort(static (left, right) => left.EntityId.CompareTo(right.EntityId));
            _spatialPlayerCandidates.Clear();
            foreach ((int entityId, _) in _spatialPlayerQuery)
            {
                PlayerState candidate = _context.GetPlayerIfExists(entityId);
                if (candidate != null)
                {
                    _spatialPlayerCandidates.Add(candidate);
                }
            }

            // Tower candidates are only gathered for player-source projectiles,
            // the only ones that evaluate towers.
            _spatialTowerCandidates.Clear();
            // Towers are queried only for player-source shots; for others the tower list stays
            // empty.
            if (projectile.SourceKind == DamageSourceKind.Player)
            {
                _context.QueryTowersInRadius(segmentMidpoint, queryRadius, _spatialTowerQuery);
                _spatialTowerQuery.Sort(static (left, right) => left.EntityId.CompareTo(right.EntityId));
                foreach ((int towerId, _) in _spatialTowerQuery)
                {
                    TowerState candidate = _context.GetTowerIfExists(towerId);
                    if (candidate != null)
                    {
                        _spatialTowerCandidates.Add(candidate);
                    }
                }
            }
        }

        /// <summary>
        /// Reads every agent, player and tower once per update and records the largest body radius
        /// for the broadphase.
        /// </summary>
        private void EnsureCollisionCandidates()
        {
            if (_collisionCandidatesLoadedThisUpdate)
            {
                return;
            }

            // Fill the reusable candidate lists once per update.
            _context.ReadAgents(_agentCollisionCandidates);
            _context.ReadPlayers(_playerCollisionCandidates);
            _context.ReadTowers(_towerCollisionCandidates);
            // Only towers are sorted here; agents and players keep the order the context returns.
            _towerCollisionCandidates.Sort(static (left, right) => left.TowerId.CompareTo(right.TowerId));
            // The spatial query reaches the largest body radius among the candidates.
            _maxCandidateBodyRadius = 0f;
            // Every body kind counts, so one large tower widens queries for all kinds.
            foreach (AI.AIAgentState agent in _agentCollisionCandidates)
            {
                _maxCandidateBodyRadius = MathF.Max(_maxCandidateBodyRadius, agent.Radius);
            }
            foreach (PlayerState player in _playerCollisionCandidates)
            {
                _maxCandidateBodyRadius = MathF.Max(_maxCandidateBodyRadius, player.Radius);
            }
            foreach (TowerState tower in _towerCollisionCandidates)
            {
                _maxCandidateBodyRadius = MathF.Max(_maxCandidateBodyRadius, tower.Radius);
            }
            _collisionCandidatesLoadedThisUpdate = true;
        }

        /// <summary>
        /// Friendly-fire rule for player targets, chosen by source kind. Tower shots use settlement
        /// or team rules; player and creature shots use diplomacy. Anything left over falls back to
        /// comparing team ids.
        /// </summary>
        private bool CanProjectileHitPlayer(ProjectileState projectile, PlayerState player)
        {
            if (projectile.SourceKind == DamageSourceKind.Tower)
            {
                // Tower shots with a property-defense tag use the settlement rules;
                // otherwise the team-only check applies.
                if (projectile.PropertyDefenseSettlementId > 0)
                {
                    // Property-defense shots let the settlement decide, using the shot's team and
                    // the player's team.
                    return _context.Settlements.CanPropertyDefenseTargetPlayer(
                        projectile.PropertyDefenseSettlementId, player.PlayerId,
                        projectile.TeamId, player.TeamId);
                }
                // An untagged tower shot hits only players on other teams.
                return player.TeamId != projectile.TeamId;
            }

            if (projectile.SourceKind == DamageSourceKind.Player)
            {
                var sourcePlayer = _context.GetPlayerIfExists(projectile.SourceEntityId);
                // When the source player is gone, the check falls through to the team comparison
                // at the end.
                if (sourcePlayer != null)
                {
                    return DiplomacyResolver.CanPlayerDamage(
                        _context, sourcePlayer, player.PlayerId, player.Team);
                }
            }

            if (projectile.SourceKind == DamageSourceKind.Creature)
            {
                // A minion captured at launch is preferred, so the rule still has a source after
                // that minion leaves the registry.
                var sourceAgent = projectile.SourceMinionAtLaunch
                    ?? _context.GetAgentIfExists(projectile.SourceEntityId);
                if (sourceAgent != null)
                {
                    return DiplomacyResolver.CanAgentDamagePlayer(_context, sourceAgent, player);
                }
            }

            // Fallback for missing sources and Unspecified kinds.
            return player.TeamId != projectile.TeamId;
        }

        /// <summary>
        /// Same source ordering as the player rule, but tower shots against agents use only the
        /// team comparison, with no settlement rule.
        /// </summary>
        private bool CanProjectileHitAgent(ProjectileState projectile, AI.AIAgentState agent)
        {
            if (projectile.SourceKind == DamageSourceKind.Tower)
            {
                return agent.TeamId != projectile.TeamId;
            }

            if (projectile.SourceKind == DamageSourceKind.Player)
            {
                var sourcePlayer = _context.GetPlayerIfExists(projectile.SourceEntityId);
                if (sourcePlayer != null)
                {
                    return DiplomacyResolver.CanPlayerDamageAgent(
                        _context, sourcePlayer, agent);
                }
            }

            if (projectile.SourceKind == DamageSourceKind.Creature)
            {
                var sourceAgent = projectile.SourceMinionAtLaunch
                    ?? _context.GetAgentIfExists(projectile.SourceEntityId);
                if (sourceAgent != null)
                {
                    return DiplomacyResolver.AreAgentsOpposed(_context, sourceAgent, agent);
                }
            }

            return agent.TeamId != projectile.TeamId;
        }
        
        /// <summary>
        /// Terminal entity-hit path. Basic Device shots only notify their mechanic; other shots
        /// queue damage, apply status and knockback, record the impact and raise or stage the
        /// event.
        /// </summary>
        private void ApplyHit(
            ProjectileState projectile,
            System.Numerics.Vector3 hitPosition,
            int targetId,
            System.Numerics.Vector3 flightDirection,
            int currentTick,
            float grazeFraction = 0f,
            bool emitHitEventImmediately = false)
        {
            // A Basic Device payload only resolves its owner on entity hit.
            if (projectile.BasicDevice != null)
            {
                // No damage, knockback, impact record or hit event is produced for device
                // payloads; the mechanic receives the entity hit instead.
                projectile.IsActive = false;
                NotifySkillProjectileResolved(
                    projectile, SkillProjectileResolutionKind.EntityHit, targetId, currentTick, hitPosition);
                return;
            }

            // Deal damage through combat core path.
            projectile.IsActive = false;
            // Structure targets skip status effects and are damaged only while the bow structure
            // multiplier is positive.
            bool isTowerTarget = SimulationEntityId.TryDecodeTower(targetId, out _);
            // A tower source id is encoded the same way as tower targets; other sources pass
            // through unchanged.
            int towerSourceId = projectile.SourceKind == DamageSourceKind.Tower
                ? SimulationEntityId.EncodeTower(projectile.SourceEntityId)
                : projectile.SourceEntityId;
            if (!isTowerTarget || WeaponFamilyCatalog.StructureDamageMultiplier(WeaponFamily.Bow) > 0f)
            {
                // Damage is queued, not applied, using the tower projectile impact profile. The
                // two flags after the first false are set only when the target is not a structure.
                _damageSystem.QueueDamage(new DamageRequest(
                    targetId,
                    towerSourceId,
                    projectile.Damage,
                    projectile.DamageType,
                    projectile.DamageScalingMode,
                    false,
                    !isTowerTarget,
                    !isTowerTarget,
                    0L,
                    0L,
                    DamageImpactProfile.TowerProjectile,
                    projectile.SourceOutputMultiplier,
                    projectile.SourceSkillId)
                {
                    SourceKind = projectile.SourceKind,
                    SourceCastId = projectile.SourceCastId,
                    SourceAttackSequence = projectile.SourceAttackSequence,
                    RequiresPlayerSession = projectile.RequiresPlayerSession,
                    ResponsiblePlayerSession = projectile.ResponsiblePlayerSession,
                    SourceCaptured = true
                });
            }

            // Apply an authored status effect on impact. Structures have no status host,
            // so they are skipped.
            if (_statusEffectSystem != null
                && !isTowerTarget
                && projectile.HitStatusEffect != StatusEffectType.None
                && projectile.HitStatusDurationTicks > 0)
            {
                // Damage-over-time and poison scale by weapon mastery and carry the source
                // multiplier; other effects are flat pre-scaled at 1. Magnitude is floored at 0
                // and max stacks at 1.
                _statusEffectSystem.ApplyEffect(
                    targetId,
                    projectile.SourceEntityId,
                    projectile.HitStatusEffect,
                    projectile.HitStatusDurationTicks,
                    MathF.Max(0f, projectile.HitStatusMagnitude),
                    currentTick,
                    projectile.HitStatusStackMode,
                    Math.Max(1, projectile.HitStatusMaxStacks),
                    projectile.SourceSkillId,
                    projectile.HitStatusEffect is StatusEffectType.DamageOverTime or StatusEffectType.Poison
                        ? DamageScalingMode.StatusWeaponMastery
                        : DamageScalingMode.FlatPreScaled,
                    projectile.HitStatusEffect is StatusEffectType.DamageOverTime or StatusEffectType.Poison
                        ? projectile.SourceOutputMultiplier
                        : 1.0f,
                    projectile.HitStatusPeriodicPulseCount,
                    projectile.HitStatusTier,
                    projectile.SourceKind,
                    projectile.ResponsiblePlayerSession);
            }
            
            // Apply knockback for targets that are not already under knockback.
            PlayerState? targetPlayer = _context.GetPlayerIfExists(targetId);
            // A player already inside a knockback window is skipped. Targets that are not players
            // always reach the knockback call.
            if (targetPlayer == null || currentTick >= targetPlayer.KnockbackEndTick)
            {
                // Direction from the live flight velocity.
                AttackImpulseProfile impulseProfile = targetPlayer != null
                    ? AttackImpulseProfile.ProjectileVsPlayer
                    : AttackImpulseProfile.TowerProjectile;

                System.Numerics.Vector3 flat = projectile.Velocity;
                flat.Y = 0f;
                // A shot moving almost straight up or down has no usable flat heading, so
                // knockback is pushed from its position instead.
                if (flat.LengthSquared() < 0.0001f)
                {
                    KnockbackUtility.ApplyFromSourcePosition(
                        _context,
                        targetId,
                        projectile.Position,
                        impulseProfile,
                        currentTick);
                }
                else
                {
                    KnockbackUtility.ApplyToEntity(
                        _context,
                        targetId,
                        System.Numerics.Vector3.Normalize(flat),
                        impulseProfile,
                        currentTick);
                }
            }

            // Hit events are either staged until the end of the update loop or
            // raised immediately after the impact is recorded.
            var hitEvent = new TowerProjectileHitEvent(
                projectile.SourceEntityId,
                projectile.ProjectileId,
                targetId,
                hitPosition,
                projectile.Damage,
                currentTick);
            // Staged events wait for the end of Update. Immediate ones are raised below, after the
            // impact and resolution notices.
            if (!emitHitEventImmediately)
            {
                _hitEvents.Add(hitEvent);
            }

            // Whether the arrow stays stuck at the impact point.
            bool sticks = ProjectileSweepMath.ResolveArrowSticks(
                projectile.ProjectileId, grazeFraction, projectile.StickBias);
            // Stickiness is decided per projectile from its id, graze fraction and stick bias,
            // then stored with the impact.
            RecordImpact(projectile, targetId, hitPosition, flightDirection, sticks, currentTick);
            NotifySkillProjectileResolved(
                projectile, SkillProjectileResolutionKind.EntityHit, targetId, currentTick, hitPosition);
            // Raised after the impact is recorded, so handlers can already see it in
            // RecentImpacts.
            if (emitHitEventImmediately)
            {
                ProjectileHit?.Invoke(hitEvent);
            }
            // Logged for every non-device hit, including structure hits that queued no damage.
            SimLogger.CombatInfo($"#{projectile.ProjectileId} hit target {targetId} for {projectile.Damage} damage at tick {currentTick}");
        }

        /// <summary>
        /// Reports a projectile path outcome through the internal resolution sink.
        /// No-op unless the projectile carries a Basic Device payload or is storm-link
        /// shot 1 or 2, and a no-op when no sink is attached.
        /// </summary>
        private void NotifySkillProjectileResolved(
            ProjectileState projectile,
            SkillProjectileResolutionKind kind,
            int targetEntityId,
            int currentTick,
            System.Numerics.Vector3 impactPosition)
        {
            // Mechanic-owned means a device payload, or storm-link shots 1 and 2 of a positive
            // link instance. Shot 0 or 3 of a link is not reported.
            bool ownedByMechanic = projectile.BasicDevice != null
                || (projectile.StormLinkInstanceId > 0
                    && projectile.StormLinkShotIndex is >= 1 and <= 2);

            if (!ownedByMechanic)
            {
                return;
            }

            SkillProjectileResolved?.Invoke(new SkillProjectileResolution(
                projectile.ProjectileId,
                projectile.SourceEntityId,
                projectile.SourceSkillId,
                targetEntityId,
                projectile.StormLinkInstanceId,
                projectile.StormLinkShotIndex,
                kind,
                currentTick,
                impactPosition,
                projectile.BasicDevice));
        }

        /// <summary>
        /// Appends only; PruneRecentImpacts is the sole place where entries leave the list.
        /// </summary>
        private void RecordImpact(
            ProjectileState projectile,
            int targetId,
            System.Numerics.Vector3 hitPosition,
            System.Numerics.Vector3 flightDirection,
            bool sticks,
            int currentTick)
        {
            _recentImpacts.Add(new ProjectileImpactSnapshot(
                projectile.ProjectileId,
                projectile.SourceEntityId,
                targetId,
                hitPosition,
                flightDirection,
                sticks,
                currentTick));
        }
        
        /// <summary>
        /// Looks up agents before players, so an id present in both resolves to the agent. Dead
        /// bodies return null, which stops homing and the targeted pass.
        /// </summary>
        private System.Numerics.Vector3? GetTargetPosition(int entityId)
        {
            var agent = _context.GetAgentIfExists(entityId);
            if (agent != null && agent.IsAlive)
            {
                return new System.Numerics.Vector3(agent.X, 0, agent.Z);
            }
            
            var player = _context.GetPlayerIfExists(entityId);
            if (player != null && player.IsAlive)
            {
                return new System.Numerics.Vector3(player.X, 0, player.Y);
            }
            
            return null;
        }
        
        /// <summary>
        /// Unlike GetTargetPosition, no alive check is made; dead agents and players still return
        /// their radius.
        /// </summary>
        private float GetTargetRadius(int entityId)
        {
            var agent = _context.GetAgentIfExists(entityId);
            if (agent != null)
                return agent.Radius;
            
            var player = _context.GetPlayerIfExists(entityId);
            if (player != null)
                return player.Radius;
            
            return 0.5f; // Default radius
        }
        
        /// <summary>
        /// Gets the count of tracked projectiles.
        /// </summary>
        public int ActiveCount => _projectiles.Count;
        
        /// <summary>
        /// Clears all projectiles (useful for testing or scene changes).
        /// </summary>
        public void ClearAll()
            => ClearAll(resetIdentity: true);

        /// <summary>
        /// Every tracked incident token, active or not, is resolved before the list is dropped.
        /// With resetIdentity false the id counter keeps counting up from its current value.
        /// </summary>
        internal void ClearAll(bool resetIdentity)
        {
            foreach (ProjectileState projectile in _projectiles)
            {
                ResolveDeclaredTarget(projectile);
            }

            _projectiles.Clear();
            _hitEvents.Clear();
            _recentImpacts.Clear();
            _agentCollisionCandidates.Clear();
            _playerCollisionCandidates.Clear();
            _towerCollisionCandidates.Clear();
            _collisionCandidatesLoadedThisUpdate = false;
            if (resetIdentity)
            {
                _nextProjectileId = 1;
            }
            SimLogger.Info("Cleared all projectiles");
        }

        /// <summary>
        /// Walks backwards so removals never skip an entry. Impacts whose age is at least
        /// ImpactRingTicks are removed.
        /// </summary>
        private void PruneRecentImpacts(int currentTick)
        {
            for (int i = _recentImpacts.Count - 1; i >= 0; i--)
            {
                if (currentTick - _recentImpacts[i].Tick >= ImpactRingTicks)
                {
                    _recentImpacts.RemoveAt(i);
                }
            }
        }
    }
}
