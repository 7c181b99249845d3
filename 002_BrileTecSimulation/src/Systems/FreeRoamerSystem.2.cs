#define SIM_LOG_INFO

using System;
using System.Collections.Generic;
using CombatCore.Determinism;
using BrileTec.Shared.AI;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Physics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.World;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Free roamers (PDD §3.2.1) — persistent world animals that shadow the
/// field. Owns their lifecycle: spawn staggered after a player-arrival grace
/// window, ride out until death, respawn after a cooldown at a hidden point.
/// Wanders passively, grows curious or aggressive when watched, bolts or
/// bites back when struck, and migrates between arenas unseen.
/// </summary>
public sealed partial class FreeRoamerSystem
{
    // ===================== Config (GameplayTuning-bound) =====================
    // Code defaults; ApplyTuning overwrites them from the gameplay tuning asset.
    private static bool s_enabled = true;
    /// <summary>
    /// Runtime review kill switch. While true the system is COMPLETELY
    /// ASLEEP: no arena assignment, no spawning, no proximity provocation,
    /// no migration — and any roamer it owns is despawned (same path as
    /// gameplayTuning disable). Resumable via SetRuntimeSuppressed(false).
    /// Never re-enables past an explicit gameplayTuning disable: it doesn't
    /// write s_enabled, it just silences the update loop.
    /// </summary>
    private static bool s_runtimeSuppressed;
    private static int s_graceSeconds = 90;
    private static int s_staggerSeconds = 25;
    private static int s_respawnSeconds = 240;
    private static float s_migrationMinutes = 4f;
    private static float s_aggressionChance = 0.05f;
    private static float s_midBandAggressionChance = 0f;
    private static float s_provokeRadius = 5f;
    private static int s_provokeSeconds = 20;
    private static int s_moodMinSeconds = 10;
    private static int s_moodMaxSeconds = 30;

        // ===================== Runtime =====================

        private const int CheckCadenceTicks = 25;         // ~500 ms @ 50 Hz
        private const int CorpseLingerTicks = 500;        // ~10 s stale-corpse window
        private const float SpawnHiddenDistance = 30f;
        private const float SpawnFieldFraction = 0.6f;    // sample within this fraction of the field radius
        /// <summary>
        /// This is a straight-line world distance to every live player in any arena. It is used
        /// both for spawn placement and for migration.
        /// </summary>
        private const float UnobservedDistance = 118f;    // players within this => not spawning / migrating
        /// <summary>
        /// Arena indices that use the full aggression chance and allow Curious to escalate to
        /// Aggressive when provoked.
        /// </summary>
        private static readonly int[] EndBandArenas = { 7, 8, 3 };

        private readonly SimulationContext _context;
        private readonly int _ticksPerSecond;
        private readonly RoamerRuntime[] _roamers;
        private readonly List<(int entityId, int diedAtTick)> _pendingCorpses = new();
        private readonly List<PlayerState> _playerReadBuffer = new();

        private WaveSystem? _waveSystem;
        private ProgressionGateSystem? _gateSystem;
        private int _firstPlayerTick = -1;
        private int _nextCheckTick;
        private int _nextStaggerTick;
        private bool _initialized;
        // gameplayTuning Disable→Enable must leave the arena store EMPTY
        // (no roamers) and RE-ARM the first-player grace/stagger.
        private bool _wasEnabled = true;

        public FreeRoamerSystem(SimulationContext context, int ticksPerSecond = 50)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            // At least 1 tick per second, because every seconds-to-ticks conversion multiplies by
            // this.
            _ticksPerSecond = Math.Max(1, ticksPerSecond);
            FreeRoamerPersona[] personas = FreeRoamerCatalog.Personas;
            _roamers = new RoamerRuntime[personas.Length];
            for (int i = 0; i < personas.Length; i++)
            {
                _roamers[i] = new RoamerRuntime(personas[i]);
            }
        }

        public void SetWaveSystem(WaveSystem waveSystem) => _waveSystem = waveSystem;
        public void SetGateSystem(ProgressionGateSystem gateSystem) => _gateSystem = gateSystem;

        /// <summary>
        /// Gameplay-tuning push (config bind / stage reset): free_roamer_*
        /// fields → system fields, then PROPAGATE to the AI's personal-space
        /// keep distance. Null → inert.
        /// </summary>
        public static void ApplyTuning(GameplayTuningDefinition? t)
        {
            if (t == null) return;
            s_enabled = t.FreeRoamersEnabled;
            s_graceSeconds = Math.Clamp(t.FreeRoamerGraceSeconds, 0, 3600);
            // The stagger is at least 1 s, so spawn events are always spread over time.
            s_staggerSeconds = Math.Clamp(t.FreeRoamerStaggerSeconds, 1, 600);
            s_respawnSeconds = Math.Clamp(t.FreeRoamerRespawnSeconds, 5, 3600);
            s_migrationMinutes = Math.Clamp(t.FreeRoamerMigrationMinutes, 0.5f, 60f);
            s_aggressionChance = Math.Clamp(t.FreeRoamerAggressionChance, 0f, 1f);
            s_midBandAggressionChance = Math.Clamp(t.FreeRoamerMidBandAggressionChance, 0f, 1f);
            s_provokeRadius = Math.Clamp(t.FreeRoamerProvokeRadius, 0f, 60f);
            s_provokeSeconds = Math.Clamp(t.FreeRoamerProvokeSeconds, 0, 300);
            s_moodMinSeconds = Math.Clamp(t.FreeRoamerMoodMinSeconds, 3, 300);
            // The maximum is clamped after the minimum is set, so max ≥ min always holds.
            s_moodMaxSeconds = Math.Clamp(t.FreeRoamerMoodMaxSeconds, s_moodMinSeconds, 600);
            // The AI's keep distances follow the tuning through this one path.
            BrileTec.Simulation.AI.Behaviors.FreeRoamerBehavior.ApplyPersonalSpaceTuning(
                t.FreeRoamerCuriousStandoff, t.FreeRoamerPlayerKeepDistance);
        }

        public void Reset()
        {
            // Despawn every free-roamer agent, wipe the corpse-linger queue and the
            // grace/stagger timers. After Reset nothing spawns until a player is
            // spawned in the world and the grace window has run again.
            foreach (RoamerRuntime roamer in _roamers)
            {
                // An entity id of 0 means "no agent". It is the sentinel used throughout this
                // class.
                if (roamer.EntityId != 0)
                {
                    _context.RemoveAgent(roamer.EntityId);
                }
                roamer.EntityId = 0;
                roamer.ArenaIndex = -1;
                roamer.RespawnAtTick = 0;
                roamer.MoodEpochEndTick = 0;
                roamer.NextMigrationTick = 0;
                roamer.LastHealth = 0f;
            }
            // Corpses already handed off from their roamer slot are removed here too, so no body
            // survives a Reset.
            foreach ((int entityId, _) in _pendingCorpses)
            {
                _context.RemoveAgent(entityId);
            }
            _pendingCorpses.Clear();
            _nextCheckTick = 0;
            _nextStaggerTick = 0;
            // -1 re-arms the grace window; it is measured from the next player arrival.
            _firstPlayerTick = -1;
            _initialized = false;
        }

        public void Update(SimulationContext context)
        {
            // Without a multi-arena layout there are no arena centres or sizes, and every path
            // below indexes them.
            if (context?.MultiArena == null)
            {
                return; // legacy single-arena runtime — no field to shadow
            }
            int tick = context.CurrentTick;

            if (!s_enabled || s_runtimeSuppressed)              // runtime review suppression
            {
                // A disabled system must not keep living creatures in the
                // arenas. One-shot despawn on the disable edge.
                if (_wasEnabled)
                {
                    Reset();
                    // The runtime-review switch is separate from gameplayTuning.
                    SimLogger.Info(s_runtimeSuppressed
                        ? "Free roamers suppressed for runtime review — all despawned"
                        : "Free roamers disabled via gameplayTuning — all despawned");
                    _wasEnabled = false;
                }
                return;
            }
            // This is set after the disabled branch, so re-enabling starts from the Reset state
            // with the grace timer unset.
            _wasEnabled = true;

            RemoveExpiredCorpses(tick);

            // The grace timer starts on the first tick any live spawned player is seen. It is not
            // affected by how long the world existed before that.
            if (_firstPlayerTick < 0)
            {
                if (AnyPlayerSpawned())
                {
                    // timer starts on first arrival, NOT from world creation
                    _firstPlayerTick = tick;
                }
            }
            else if (tick >= _nextCheckTick && !AnyPlayerSpawned())
            {
                // sleep protocol — despawn while empty
                Reset();
                SimLogger.Info("Free roamers asleep — no player spawned; all despawned, grace/stagger re-arm on next login");
                return;
            }

            // These two run every tick, before the cadence gate, so damage reactions and follower
            // mood sync are not delayed by up to 500 ms.
            DetectDeathsAndReactions(tick);   // every tick
            PropagateGroupCohesion(tick);     // every tick (follower-state stability)

            if (tick < _nextCheckTick)
            {
                return;
            }
            // The next check is scheduled before the work runs, which keeps the cadence fixed
            // whatever the work below does.
            _nextCheckTick = tick + CheckCadenceTicks;

            // Arenas are assigned lazily on the first cadence tick after enable or Reset, so the
            // draw sees the players present at that moment.
            if (!_initialized)
            {
                AssignArenas(tick);
                _initialized = true;
            }

            // Order matters. Provocation uses existing agents, spawning fills empty slots, and
            // migration only considers roamers with an entity, which excludes ones spawned earlier
            // this cycle only if their migration tick is still ahead.
            UpdateProximityProvocation(tick);
            TrySpawnStaggered(tick);
            TryMigrate(tick);
        }

        // ===================== Proximity provocation =====================

        /// <summary>
        /// A wandering or curious group leader that has a player within
        /// FreeRoamerProvokeRadius for FreeRoamerProvokeSeconds is PROVOKED —
        /// a watch-then-confront moment before the player has done anything.
        /// Roamers with no nearby player simply never transition.
        /// </summary>
        private void UpdateProximityProvocation(int tick)
        {
            if (s_provokeRadius <= 0f || s_provokeSeconds <= 0)
            {
                return; // inert when unconfigured
            }
            int provokeTicksRequired = s_provokeSeconds * _ticksPerSecond;
            float radiusSq = s_provokeRadius * s_provokeRadius;
            foreach (RoamerRuntime roamer in _roamers)
            {
                if (roamer.EntityId == 0)
                {
                    continue;
                }
                AIAgentState? agent = _context.GetAgentIfExists(roamer.EntityId);
                // Provocation runs only on leaders. Followers have their dwell clock zeroed so it
                // starts fresh if they later become leader.
                if (agent == null || !agent.IsAlive || !IsGroupLeader(roamer))
                {
                    roamer.ProvokeStartTick = 0;                     // followers ride the leader's mood
                    continue;
                }
                if (agent.RoamerMood is FreeRoamerMood.Fleeing or FreeRoamerMood.Aggressive)
                {
                    roamer.ProvokeStartTick = 0;                     // already reacting
                    continue;
                }
                if (!AnyPlayerWithin(agent, radiusSq))
                {
                    roamer.ProvokeStartTick = 0;                     // no player near
                    continue;
                }
                // Zero means "not watching". A dwell that genuinely started on tick 0 would be
                // read as unstarted and restart one check later.
                if (roamer.ProvokeStartTick == 0)
                {
                    roamer.ProvokeStartTick = tick;                  // player just entered; start the dwell clock
                    continue;
                }
                // Checks run every CheckCadenceTicks, so the real dwell can overshoot the
                // configured seconds by up to one cadence of 25 ticks.
                if (tick - roamer.ProvokeStartTick >= provokeTicksRequired)
                {
                    // Watched long enough → provoked. Wander→Curious, or in an
                    // end-band arena Curious→Aggressive.
                    if (agent.RoamerMood == FreeRoamerMood.Wander)
                    {
                        SetMood(agent, FreeRoamerMood.Curious);
                    }
                    else if (agent.RoamerMood == FreeRoamerMood.Curious
                             && Array.IndexOf(EndBandArenas, agent.ArenaIndex) >= 0)
                    {
                        SetMood(agent, FreeRoamerMood.Aggressive);
                    }
                    // Resetting to the current tick rather than to 0 requires a second full dwell
                    // before the next step. Wander becomes Curious after one dwell, and Curious
                    // becomes Aggressive after another (end band only).
                    roamer.ProvokeStartTick = tick;                  // hold: watch again before re-provoking
                }
            }
        }

        private bool AnyPlayerWithin(AIAgentState agent, float radiusSq)
        {
            _context.ReadPlayers(_playerReadBuffer);
            foreach (PlayerState player in _playerReadBuffer)
            {
                if (player == null || !player.IsSpawned || !player.IsAlive
                    || player.ArenaIndex != agent.ArenaIndex)
                {
                    continue;
                }
                float dx = player.X - agent.Position.X;
                // Player positions are 2D, and PlayerState.Y is compared against world Z here and
                // in every distance check below.
                float dz = player.Y - agent.Position.Z; // PlayerState.Y is world-space Z
                if (dx * dx + dz * dz <= radiusSq)
                {
                    return true;
                }
            }
            return false;
        }

        // ===================== Arena assignment =====================

        private void AssignArenas(int tick)
        {
            // Each group cohort shares one arena; solos pick their own. All
            // draws avoid arenas a player is standing in.
            int sharedGroup1Arena = PickArenaAvoidingPlayers(tick, 1u);
            int sharedGroup2Arena = PickArenaAvoidingPlayers(tick, 2u);

            foreach (RoamerRuntime roamer in _roamers)
            {
                roamer.ArenaIndex = roamer.Persona.GroupId switch
                {
                    1 => sharedGroup1Arena,
                    2 => sharedGroup2Arena,
                    _ => PickArenaAvoidingPlayers(tick, 10u + roamer.Persona.PersonaId),
                };
            }
        }

        // ===================== Spawning =====================

        private void TrySpawnStaggered(int tick)
        {
            // Nothing spawns until the grace window has run since the first arrival. With a 90 s
            // grace at 50 Hz, that is 4500 ticks.
            if (_firstPlayerTick < 0 || tick < _firstPlayerTick + (s_graceSeconds * _ticksPerSecond))
            {
                return;
            }
            if (tick < _nextStaggerTick)
            {
                return;
            }

            foreach (RoamerRuntime roamer in _roamers)
            {
                if (roamer.EntityId != 0)
                {
                    continue;
                }
                // RespawnAtTick 0 means "never died or cooldown cleared". Any other value holds
                // the slot until that tick.
                if (roamer.RespawnAtTick != 0 && tick < roamer.RespawnAtTick)
                {
                    continue;
                }

                if (roamer.Persona.GroupId != 0)
                {
                    // Cohorts spawn together after the grace window (PDD §3.2.1);
                    // the stagger interval paces consecutive spawn events, not members.
                    if (TrySpawnGroup(roamer.Persona.GroupId, tick))
                    {
                        _nextStaggerTick = tick + (s_staggerSeconds * _ticksPerSecond);
                        return;
                    }
                    // If the group can't spawn yet, the loop moves on to the next roamer instead
                    // of ending the cycle.
                    continue;
                }

                // Solo: (re)spawn goes to a player-free arena so roamers
                // never appear where a player stands.
                EnsureRoamerArenaAvoidsPlayers(roamer, tick);
                // A negative arena index means no pick was made, and indexing ArenaCenters with it
                // would throw.
                if (roamer.ArenaIndex < 0)
                {
                    continue;
                }
                Vector3 center = _context.MultiArena!.ArenaCenters[roamer.ArenaIndex];
                if (TryResolveHiddenSpawn(roamer, center, tick, out Vector3 spawnPos))
                {
                    SpawnRoamer(roamer, spawnPos, tick);
                    _nextStaggerTick = tick + (s_staggerSeconds * _ticksPerSecond);
                    return; // one spawn per check cycle — staggered arrival (§3.2.1)
                }
                // Couldn't place this one; try the next in line.
            }
        }

        private bool TrySpawnGroup(byte groupId, int tick)
        {
            // The cohort shares ONE arena: a living member's arena wins,
            // otherwise a player-free allowed arena.
            int groupArenaIndex = -1;
            int markedPlayers = 0;      // members still in their respawn cooldown
            int eligiblePlayers = 0;    // members ready to spawn
            foreach (RoamerRuntime r in _roamers)
            {
                if (r.Persona.GroupId != groupId)
                {
                    continue;
                }
                if (r.EntityId != 0)
                {
                    AIAgentState? agent = _context.GetAgentIfExists(r.EntityId);
                    if (agent != null)
                    {
                        groupArenaIndex = agent.ArenaIndex;
                    }
                }
                else if (r.RespawnAtTick == 0 || tick >= r.RespawnAtTick)
                {
                    eligiblePlayers++;
                }
                else
                {
                    markedPlayers++;
                }
            }
            // No member is ready to spawn.
            if (eligiblePlayers == 0)
            {
                return false;
            }
            int groupArena;
            if (groupArenaIndex >= 0)
            {
                groupArena = groupArenaIndex;
            }
            else
            {
                // With no live member left, the group waits until every dead member's cooldown has
                // expired, then respawns them together.
                if (markedPlayers > 0)
                {
                    return false;   // wait until the whole cohort can respawn together
                }
                groupArena = PickArenaAvoidingPlayers(tick, 200u + groupId);
            }
            Vector3 center = _context.MultiArena!.ArenaCenters[groupArena];
            bool spawnedAny = false;
            foreach (RoamerRuntime member in _roamers)
            {
                if (member.Persona.GroupId != groupId || member.EntityId != 0)
                {
                    continue;
                }
                if (member.RespawnAtTick != 0 && tick < member.RespawnAtTick)
                {
                    continue;
                }
                // Respawning members join the group's arena
                member.ArenaIndex = groupArena;
                if (TryResolveHiddenSpawn(member, center, tick, out Vector3 spawnPos))
                {
                    SpawnRoamer(member, spawnPos, tick);
                    spawnedAny = true;
                }
            }
            // A member whose spot fails this time stays empty and is retried on a later cycle,
            // joining the live members' arena.
            return spawnedAny;
        }

        /// <summary>
        /// 12 hidden attempts per spawn event, sampled within a fraction of the
        /// arena's field radius and never inside the unobserved-distance bubble —
        /// respawns included.
        /// </summary>
        private bool TryResolveHiddenSpawn(RoamerRuntime roamer, Vector3 center, int tick, out Vector3 position)
        {
            position = default;
            float fieldRadius = _context.MultiArena!.ArenaSizes[roamer.ArenaIndex] * 0.5f;
            float sampleRadius = fieldRadius * SpawnFieldFraction;
            NavigationGrid? grid = _context.GetGridForArena(roamer.ArenaIndex) ?? _context.NavigationGrid;

            for (int attempt = 0; attempt < 12; attempt++)
            {
                // The scoped stream keys include tick, arena, persona and attempt, so each try
                // gets a distinct but replayable draw.
                DeterministicRandomStream stream = _context.AuthoritativeRng.CreateScopedStream(
                    0xF3EE50A7u, tick, roamer.ArenaIndex, (int)roamer.Persona.PersonaId, attempt);
                float angle = stream.NextFloat() * (MathF.PI * 2f);
                // Taking the square root of a uniform value spreads samples evenly over the disc
                // area instead of bunching them at the centre.
                float distance = MathF.Sqrt(stream.NextFloat()) * sampleRadius;
                Vector3 candidate = new Vector3(
                    center.X + (MathF.Cos(angle) * distance),
                    0f,
                    center.Z + (MathF.Sin(angle) * distance));
                (float cx, float cz) = _context.MultiArena.ClampToPlayableArea(candidate.X, candidate.Z, roamer.ArenaIndex);
                candidate.X = cx;
                candidate.Z = cz;

                if (grid != null && !grid.IsValidSpawnPosition(candidate.X, candidate.Z))
                {
                    (float nx, float nz)? repaired = grid.FindNearestValidCell(candidate.X, candidate.Z, 10);
                    if (repaired == null)
                    {
                        continue;
                    }
                    candidate.X = repaired.Value.nx;
                    candidate.Z = repaired.Value.nz;
                }

                // Both tests must pass. The candidate must be hidden from sight at 30 m and also
                // beyond the 118 m bubble of every live player.
                if (!SpawnVisibilityProbe.IsHiddenFromPlayers(_context, roamer.ArenaIndex, candidate.X, candidate.Z, SpawnHiddenDistance))
                {
                    continue;
                }
                if (!IsFarFromAllPlayers(candidate.X, candidate.Z, UnobservedDistance))
                {
                    continue;
                }

                position = candidate;
                return true;
            }
            return false;
        }

        private void SpawnRoamer(RoamerRuntime roamer, Vector3 position, int tick)
        {
            // An unknown creature id leaves the slot empty, so the spawn is retried on every
            // stagger cycle.
            if (!_context.GameData.TryGetCreature(roamer.Persona.CreatureId, out CreatureDefinition? creature) || creature == null)
            {
                SimLogger.Warn($"FreeRoamer '{roamer.Persona.Name}': creature {roamer.Persona.CreatureId} not found");
                return;
            }

            AIAgentComponent aiConfig = BuildRoamerConfig(creature, _ticksPerSecond);
            // Health is at least 1 and rounded up, so a creature with 0 or fractional health still
            // spawns alive.
            int maxHealth = (int)MathF.Ceiling(MathF.Max(1f, creature.MaxHealth));
            AIAgentState agent = _context.CreateAgent(
                position,
                aiConfig,
                roamer.Persona.Name,
                roamer.ArenaIndex,
                creature.Id,
                creature.Level,
                maxHealth);
            agent.ArchetypeId = roamer.Persona.ArchetypeId;
            agent.EquippedWeaponType = creature.WeaponType;
            agent.GoldPurseTier = WaveSystem.ResolveGoldPurseTierForSpawn(
                creature, isBossWave: false, spawnEntityId: agent.EntityId,
                rolledSequence: roamer.ArenaIndex * 29);
            // Per-species personality merges on top of the class baseline.
            CreaturePersonalities.Stamp(agent, creature.Class, creature.Ai);
            // Per-persona footprint from its archetype.
            agent.Radius = AgentArchetypes.ResolveCollisionRadius(roamer.Persona.ArchetypeId)
                           * creature.CollisionRadiusFactor;
            agent.Height = creature.HitHeightMeters > 0f ? creature.HitHeightMeters : 2.7f;
            agent.IsWorldAnchored = true;     // tethered: radius-only wander (PDD §3.2.1)
            agent.RoamerMood = FreeRoamerMood.Wander;  // calm by default; the epoch roll may promote
            AIStateComponent roamerState = agent.State;
            // The guard position is the anchor for personal-space wander, so it has to be written
            // back through the struct copy.
            roamerState.GuardPosition = agent.Position; // personal-space anchor near spawn
            agent.State = roamerState;

            roamer.EntityId = agent.EntityId;
            roamer.RespawnAtTick = 0;
            roamer.LastHealth = agent.Vitals.Health;
            // The initial mood epoch is rolled per persona, so roamers spawned together don't all
            // reroll on the same tick.
            roamer.MoodEpochEndTick = tick + RollMoodEpochTicks(roamer, tick); // stagger initial mood epochs
            // First migration check after one full migration interval.
            roamer.NextMigrationTick = tick + ((int)(s_migrationMinutes * 60f * _ticksPerSecond));
        }

        /// <summary>
        /// Passive-animal AIAgentComponent defaults. Every roamer runs the
        /// free-roamer behavior; its mood is written straight onto
        /// AIAgentState.RoamerMood by this system.
        /// </summary>
        private static AIAgentComponent BuildRoamerConfig(CreatureDefinition creature, int ticksPerSecond)
        {
            CreatureAiDefinition rules = creature.Ai ?? new CreatureAiDefinition();
            // Roamers move at twice the creature definition's speed.
            float moveSpeed = creature.MoveSpeed * 2f;
            return new AIAgentComponent
            {
                BehaviorType = AIBehaviorType.FreeRoamer,
                AggroRange = MathF.Max(0f, rules.AlertRange),
                VisionRange = MathF.Max(0f, rules.VisionRange),
                VisionAngleDegrees = MathF.Max(0f, rules.VisionAngleDegrees),
                AlertRange = MathF.Max(0f, rules.AlertRange),
                SearchDurationTicks = Math.Max(1, (int)MathF.Round(MathF.Max(0.1f, rules.SearchDurationSeconds) * ticksPerSecond)),
                FleeHealthRatio = Math.Clamp(rules.FleeHealthRatio, 0f, 0.95f),
                LeashRange = 0f,                                  // world-anchored: no leash
                Goal = rules.Goal,
                AttackRange = MathF.Max(0.25f, creature.AttackRange),
                MoveSpeed = moveSpeed,
                AttackCooldownTicks = Math.Max(1, (int)MathF.Round(ticksPerSecond / 2f)),
                AttackDamage = MathF.Max(0f, creature.AttackDamage),
                WeaponTemplateId = NeutralSpawnSystem.ResolveWeaponTemplate(creature.WeaponType),
                TeamId = 5,
                IsActive = true,
            };
        }

        // ===================== Deaths, corpses, reactions =====================

        private void DetectDeathsAndReactions(int tick)
        {
            foreach (RoamerRuntime roamer in _roamers)
            {
                if (roamer.EntityId == 0)
                {
                    continue;
                }
                AIAgentState? agent = _context.GetAgentIfExists(roamer.EntityId);
                // If the agent vanished without a death being seen, the slot is freed with no
                // cooldown, so it can respawn on the next stagger.
                if (agent == null)
                {
                    roamer.EntityId = 0;
                    continue;
                }
                if (!agent.IsAlive || agent.Vitals.IsDead)
                {
                    // Freshly dead. Queue the ≈10 s corpse linger and start the
                    // respawn cooldown; RemoveExpiredCorpses despawns it later.
                    _pendingCorpses.Add((roamer.EntityId, tick));
                    roamer.EntityId = 0;
                    // The cooldown starts at death, not at corpse removal. With 240 s at 50 Hz
                    // that is 12000 ticks.
                    roamer.RespawnAtTick = tick + (s_respawnSeconds * _ticksPerSecond);
                    continue;
                }

                // The 0.5 margin keeps small float drift or fractional regen from counting as a
                // hit. LastHealth is refreshed every tick, so only a drop since the previous tick
                // counts as damage.
                bool damaged = agent.Vitals.Health < roamer.LastHealth - 0.5f;
                roamer.LastHealth = agent.Vitals.Health;
                bool leader = IsGroupLeader(roamer);
                // Only a leader (a solo, or the first live member of a group) reacts directly.
                // Followers pick up the reaction through PropagateGroupCohesion on the same tick.
                if ((damaged || agent.Vitals.Health <= agent.Vitals.MaxHealth * agent.FleeRatioOrDefault()) && leader)
                {
                    // "Bolts when struck": a struck free roamer usually flees;
                    // a courage-weighted roll may make it bite back instead.
                    // At or below the flee threshold it always flees.
                    DeterministicRandomStream bite = _context.AuthoritativeRng.CreateScopedStream(
                        0xF3EE6001u, tick, agent.ArenaIndex, agent.EntityId, 0);
                    // Higher courage makes a bite-back more likely. The chance is 0.5 × courage,
                    // with courage floored at 0.2, so the minimum is 10% and courage 1 gives 50%.
                    bool rollsFlight = bite.NextFloat() < 0.5f * MathF.Max(0.2f, agent.Courage);
                    // At or below the flee threshold the roll is ignored and the roamer flees.
                    if (agent.Vitals.Health <= agent.Vitals.MaxHealth * agent.FleeRatioOrDefault() || !rollsFlight)
                    {
                        SetMood(agent, FreeRoamerMood.Fleeing);
                    }
                    else if (agent.LastDamageSourceId != 0)
                    {
                        SetMood(agent, FreeRoamerMood.Aggressive);
                        AIStateComponent rbState = agent.State;
                        rbState.TargetEntityId = agent.LastDamageSourceId;
                        agent.State = rbState;
                    }
                    // Reacting restarts the mood epoch, so the next random roll cannot immediately
                    // overwrite the flee or bite.
                    roamer.MoodEpochEndTick = tick + RollMoodEpochTicks(roamer, tick);
                    continue;
                }

                // Mood-epoch roll. Followers are skipped; the leader's mood
                // propagates in PropagateGroupCohesion.
                if (leader && tick >= roamer.MoodEpochEndTick)
                {
                    RollEpochMood(roamer, agent, tick);
                    roamer.MoodEpochEndTick = tick + RollMoodEpochTicks(roamer, tick);
                }
            }
        }

        private void RollEpochMood(RoamerRuntime roamer, AIAgentState agent, int tick)
        {
            // A fleeing animal back above half health calms down; otherwise it
            // rolls a fresh mood like any other.
            if (agent.RoamerMood == FreeRoamerMood.Fleeing && agent.Vitals.Health > agent.Vitals.MaxHealth * 0.5f)
            {
                SetMood(agent, FreeRoamerMood.Wander);
                return;
            }
            DeterministicRandomStream stream = _context.AuthoritativeRng.CreateScopedStream(
                0xF3EE6002u, tick, agent.ArenaIndex, agent.EntityId, 1);
            float roll = stream.NextFloat();
            // End-band arenas use the full aggression chance; others the mid-band one.
            float aggression = Array.IndexOf(EndBandArenas, agent.ArenaIndex) >= 0
                ? s_aggressionChance
                : s_midBandAggressionChance;
            FreeRoamerMood rolled;
            if (roll < aggression)
            {
                rolled = FreeRoamerMood.Aggressive;     // rare bite
            }
            else if (roll < MathF.Max(aggression, s_aggressionChance) * 2f)
            {
                rolled = FreeRoamerMood.Curious;        // watch
            }
            else
            {
                rolled = FreeRoamerMood.Wander;         // the animal goes about its business
            }
            SetMood(agent, rolled);
        }

        private static void SetMood(AIAgentState agent, FreeRoamerMood mood)
        {
            if (agent.RoamerMood == mood)
            {
                return;
            }
            // Leaving Aggressive clears the target.
            if (agent.RoamerMood == FreeRoamerMood.Aggressive && mood != FreeRoamerMood.Aggressive)
            {
                AIStateComponent moodChange = agent.State;
                moodChange.TargetEntityId = 0;
                agent.State = moodChange;
            }
            agent.RoamerMood = mood;
        }

        // ===================== Cohort cohesion =====================

        /// <summary>
        /// Follower agents mirror their cohort leader's mood and aggression
        /// target every tick, so the group stays in sync and nobody scatters
        /// in mixed states.
        /// </summary>
        private void PropagateGroupCohesion(int tick)
        {
            foreach (RoamerRuntime roamer in _roamers)
            {
                if (roamer.EntityId == 0 || roamer.Persona.GroupId == 0)
                {
                    continue;
                }
                AIAgentState? agent = _context.GetAgentIfExists(roamer.EntityId);
                if (agent == null)
                {
                    continue;
                }
                // The leader is whichever live member appears first in _roamers order. When that
                // one dies, leadership passes to the next live member on the following tick.
                int leaderId = ResolveLeaderEntityId(roamer.Persona.GroupId);
                // A roamer that is itself the leader, or a group with no live member, keeps no
                // leader link.
                if (leaderId == 0 || leaderId == roamer.EntityId)
                {
                    agent.RoamerLeaderEntityId = 0;
                    continue;
                }
                agent.RoamerLeaderEntityId = leaderId;
                AIAgentState? leader = _context.GetAgentIfExists(leaderId);
                if (leader == null)
                {
                    continue;
                }
                SetMood(agent, leader.RoamerMood);
                // Aggression target relay — follower attacks with the group.
                if (leader.RoamerMood == FreeRoamerMood.Aggressive && leader.State.TargetEntityId != 0)
                {
                    AIStateComponent coState = agent.State;
                    coState.TargetEntityId = leader.State.TargetEntityId;
                    agent.State = coState;
                }
            }
        }

        // ===================== Migration =====================

        private const int MigrationRetrySeconds = 15; // re-check every ~15s while it can't

        /// <summary>
        /// Re-check each routine interval — never jump a visibly busy animal;
        /// ~15s retry while a player is in the bubble; relocation to a
        /// different arena; arrival just outside a field edge. Groups migrate
        /// as a unit, members keeping staggered landing offsets.
        /// </summary>
        private void TryMigrate(int tick)
        {
            foreach (RoamerRuntime roamer in _roamers)
            {
                if (roamer.EntityId == 0 || tick < roamer.NextMigrationTick)
                {
                    continue;
                }
                if (roamer.Persona.GroupId != 0)
                {
                    if (IsGroupLeader(roamer))
                    {
                        TryMigrateGroup(roamer.Persona.GroupId, tick);
                    }
                    continue;
                }
                TryMigrateLoner(roamer, tick);
            }
        }

        private void TryMigrateLoner(RoamerRuntime roamer, int tick)
        {
            AIAgentState? agent = _context.GetAgentIfExists(roamer.EntityId);
            // Missing or visibly doing something interesting — hold, re-check at ~15s.
            if (agent == null || agent.RoamerMood != FreeRoamerMood.Wander)
            {
                roamer.NextMigrationTick = tick + (MigrationRetrySeconds * _ticksPerSecond);
                return;
            }
            bool migrated = TryRelocateRoamer(roamer, agent, tick, memberIndex: 0);
            // A successful move waits a full migration interval. A blocked one retries in 15 s.
            roamer.NextMigrationTick = tick + (migrated
                ? (int)(s_migrationMinutes * 60f * _ticksPerSecond)
                : MigrationRetrySeconds * _ticksPerSecond);
        }

        private void TryMigrateGroup(byte groupId, int tick)
        {
            int leaderId = ResolveLeaderEntityId(groupId);
            AIAgentState? leader = leaderId != 0 ? _context.GetAgentIfExists(leaderId) : null;
            // A leader doing something interesting holds the whole group.
            if (leader == null || leader.RoamerMood != FreeRoamerMood.Wander)
            {
                BumpGroupMigrationTimer(groupId, tick, MigrationRetrySeconds);
                return;
            }
            foreach (RoamerRuntime member in _roamers)
            {
                if (member.Persona.GroupId != groupId || member.EntityId == 0)
                {
                    continue;
                }
                AIAgentState? atAgent = _context.GetAgentIfExists(member.EntityId);
                // If any member is within a player's bubble, the whole group stays put.
                if (atAgent != null && !IsFarFromAllPlayers(atAgent.X, atAgent.Z, UnobservedDistance))
                {
                    BumpGroupMigrationTimer(groupId, tick, MigrationRetrySeconds); // eyes on — ~15s retry
                    return;
                }
            }
            // One shared destination; if none is available right now, stay
            // together and retry (never strand a member elsewhere).
            if (!TryPickMigrationArena(leader.ArenaIndex, tick, out int destArena, out ArenaEdge fromEdge))
            {
                BumpGroupMigrationTimer(groupId, tick, MigrationRetrySeconds);
                return;
            }
            // Gate the ENTIRE group on player presence — if ANY landing point
            // falls inside UnobservedDistance of a player, retry ALL members
            // together. No half-migrations.
            int checkIdx = 0;
            foreach (RoamerRuntime member in _roamers)
            {
                if (member.Persona.GroupId != groupId || member.EntityId == 0)
                {
                    continue;
                }
                Vector3 checkLanding = ComputeMigrationLanding(destArena, fromEdge, checkIdx);
                if (!IsFarFromAllPlayers(checkLanding.X, checkLanding.Z, UnobservedDistance))
                {
                    BumpGroupMigrationTimer(groupId, tick, MigrationRetrySeconds);  // arrival blocked — re-check together
                    return;
                }
                checkIdx++;
            }
            int memberIndex = 0;
            bool migratedAny = false;
            foreach (RoamerRuntime member in _roamers)
            {
                if (member.Persona.GroupId != groupId || member.EntityId == 0)
                {
                    continue;
                }
                // The member index advances only for live members, in _roamers order. This matches
                // the check loop above.
                Vector3 landing = ComputeMigrationLanding(destArena, fromEdge, memberIndex++);
                if (_context.RelocateAgent(member.EntityId, destArena, landing.X, landing.Z))
                {
                    member.ArenaIndex = destArena;
                    ResetWanderAnchor(member.EntityId);
                    migratedAny = true;
                }
            }
            BumpGroupMigrationTimer(
                groupId,
                tick,
                migratedAny ? (int)(s_migrationMinutes * 60f) : MigrationRetrySeconds); // full interval after a move, else ~15s retry
        }

        /// <summary>
        /// Roamer relocation — RelocateAgent + roamer bookkeeping; false if any
        /// gate says no (player still in bubble, no eligible arena, visible
        /// landing, or no navigation-valid position).
        /// </summary>
        private bool TryRelocateRoamer(RoamerRuntime roamer, AIAgentState agent, int tick, int memberIndex)
        {
            // The checks run in order of cost. First whether the roamer is watched, then the
            // destination, then the landing, and only then the relocation.
            if (!IsFarFromAllPlayers(agent.X, agent.Z, UnobservedDistance))
            {
                return false; // holding — eyes are on it
            }
            if (!TryPickMigrationArena(roamer.ArenaIndex, tick, out int destArenaIndex, out ArenaEdge fromEdge))
            {
                return false;
            }
            Vector3 landingSpot = ComputeMigrationLanding(destArenaIndex, fromEdge, memberIndex);
            if (!IsFarFromAllPlayers(landingSpot.X, landingSpot.Z, UnobservedDistance))
            {
                return false; // arrival would be visible — retry at ~15s
            }
            if (!_context.RelocateAgent(roamer.EntityId, destArenaIndex, landingSpot.X, landingSpot.Z))
            {
                return false; // no nav-valid landing right now
            }
            // The arena index and wander anchor change only after RelocateAgent succeeds, so a
            // failed move leaves the bookkeeping untouched.
            roamer.ArenaIndex = destArenaIndex;
            ResetWanderAnchor(roamer.EntityId);
            return true;
        }

        /// <summary>
        /// Landing position for a migration arrival: 4m inward from the pad of
        /// the given field edge, staggered along that edge per member so a
        /// cohort never arrives stacked.
        /// </summary>
        private Vector3 ComputeMigrationLanding(int destArena, ArenaEdge fromEdge, int memberIndex)
        {
            Vector3 destCenter = _context.MultiArena!.ArenaCenters[destArena];
            Vector3 padPosition = MultiArenaLayout.ComputePadPosition(destCenter, _context.MultiArena.ArenaSizes[destArena], fromEdge);
            // The inward normal points away from the arriving edge. Landing on NegX pushes the
            // point toward +X, and PosX toward -X. The Z component is zero for X edges, and the
            // reverse holds for Z edges.
            float outX = fromEdge == ArenaEdge.NegX ? 1f : (fromEdge == ArenaEdge.PosX ? -1f : 0f);
            float outZ = fromEdge == ArenaEdge.NegZ ? 1f : (fromEdge == ArenaEdge.PosZ ? -1f : 0f);
            // Member 0 lands on the pad line itself; odd indices go to the positive side and even
            // indices to the negative side, stepping outward 2.5 m per pair. Indices 1, 2, 3, 4
            // give offsets +2.5, -2.5, +5 and -5 m, so no two members share a landing spot.
            float offset = memberIndex == 0
                ? 0f
                : (memberIndex % 2 == 1 ? 1f : -1f) * (((memberIndex + 1) / 2) * 2.5f); // ±2.5m, ±5m, …
            // Rotating the inward normal by 90° gives a direction along the edge. For an X edge
            // (out = (±1, 0)) the tangent is (0, ∓1).
            float tanX = outZ;   // tangent to the field edge (along the field boundary)
            float tanZ = -outX;
            // A landing point is 4 m inward from the pad, plus the per-member offset along the
            // edge. NegX with member 1 gives pad + (4, 0) + (0, -2.5).
            float landingX = padPosition.X + (outX * 4f) + (tanX * offset);
            float landingZ = padPosition.Z + (outZ * 4f) + (tanZ * offset);
            return new Vector3(landingX, 0f, landingZ);
        }

        /// <summary>
        /// Re-anchor personal space (AIStateComponent.GuardPosition) at the
        /// arrival point.
        /// </summary>
        private void ResetWanderAnchor(int entityId)
        {
            AIAgentState? agent = _context.GetAgentIfExists(entityId);
            if (agent == null)
            {
                return;
            }
            AIStateComponent rebasedState = agent.State;
            rebasedState.GuardPosition = agent.Position;
            agent.State = rebasedState;
        }

        private void BumpGroupMigrationTimer(byte groupId, int tick, int seconds)
        {
            int candidate = tick + (seconds * _ticksPerSecond);
            foreach (RoamerRuntime roamer in _roamers)
            {
                if (roamer.Persona.GroupId == groupId)
                {
                    roamer.NextMigrationTick = candidate;
                }
            }
        }

        // ===================== Helpers =====================

        /// <summary>The field edge opposite the given one.</summary>
        private static ArenaEdge OppositeEdge(ArenaEdge edge) => edge switch
        {
            ArenaEdge.PosX => ArenaEdge.NegX,
            ArenaEdge.NegX => ArenaEdge.PosX,
            ArenaEdge.PosZ => ArenaEdge.NegZ,
            _ => ArenaEdge.PosZ,
        };

        private bool IsFarFromAllPlayers(float x, float z, float radius)
        {
            float radiusSq = radius * radius;
            _context.ReadPlayers(_playerReadBuffer);
            foreach (PlayerState player in _playerReadBuffer)
            {
                // Dead players don't count as observers.
                if (player == null || !player.IsSpawned || !player.IsAlive)
                {
                    continue;
                }
                float dx = player.X - x;
                float dz = player.Y - z;
                // A strict less-than means a player exactly at the radius does not block.
                if (dx * dx + dz * dz < radiusSq)
                {
                    return false;
                }
            }
            return true;
        }

        private int RollMoodEpochTicks(RoamerRuntime roamer, int tick)
        {
            DeterministicRandomStream stream = _context.AuthoritativeRng.CreateScopedStream(
                0xF3EE6003u, tick, roamer.ArenaIndex, (int)roamer.Persona.PersonaId, 0);
            // The range has a floor of 1 so the roll never collapses to zero width when min equals
            // max. With min 10 and max 30 the epoch is 10–29 s, or 500–1450 ticks at 50 Hz.
            int rangeSeconds = Math.Max(1, s_moodMaxSeconds - s_moodMinSeconds);
            int seconds = s_moodMinSeconds + (int)(stream.NextFloat() * rangeSeconds);
            return seconds * _ticksPerSecond;
        }

        private bool IsGroupLeader(RoamerRuntime roamer)
        {
            // Solos count as their own leader, so every leader-only path also applies to them.
            return roamer.Persona.GroupId == 0 || ResolveLeaderEntityId(roamer.Persona.GroupId) == roamer.EntityId;
        }

        private int ResolveLeaderEntityId(byte groupId)
        {
            foreach (RoamerRuntime roamer in _roamers)
            {
                if (roamer.Persona.GroupId == groupId && roamer.EntityId != 0)
                {
                    return roamer.EntityId;
                }
            }
            return 0;
        }

        private bool AnyPlayerSpawned()
        {
            _context.ReadPlayers(_playerReadBuffer);
            foreach (PlayerState player in _playerReadBuffer)
            {
                if (player != null && player.IsSpawned && player.IsAlive)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Spawn avoids player-occupied arenas — a living player standing in
        /// the target arena vetoes it.
        /// </summary>
        private bool IsPlayerInArena(int arenaIndex)
        {
            _context.ReadPlayers(_playerReadBuffer);
            foreach (PlayerState player in _playerReadBuffer)
            {
                if (player != null && player.IsSpawned && player.IsAlive && player.ArenaIndex == arenaIndex)
                {
                    return true;
                }
            }
            return false;
        }

        private int PickArenaAvoidingPlayers(int tick, uint salt)
        {
            int[] allowed = FreeRoamerCatalog.AllowedArenas;
            DeterministicRandomStream stream = _context.AuthoritativeRng.CreateScopedStream(
                0xF3EE5002u, tick, (int)salt, 0, 0);
            int freeCount = 0;
            foreach (int arena in allowed)
            {
                if (!IsPlayerInArena(arena))
                {
                    freeCount++;
                }
            }
            if (freeCount > 0)
            {
                // NextFloat × freeCount is floored to a slot. The modulo keeps the pick inside
                // 0..freeCount-1 even if the product reaches freeCount.
                int pick = (int)(stream.NextFloat() * freeCount) % freeCount;
                // This walk must use the same IsPlayerInArena filter as the count above. Otherwise
                // the pick could skip past the free set and fall through.
                foreach (int arena in allowed)
                {
                    if (!IsPlayerInArena(arena))
                    {
                        if (pick-- == 0)
                        {
                            return arena;
                        }
                    }
                }
            }
            // Everyone's home: fail closed to the most player-free arena.
            int best = allowed[0];
            // The sentinel is -1, so the first arena always replaces it, even if its distance
            // stays float.MaxValue.
            float bestMinDist = -1f;
            foreach (int arena in allowed)
            {
                Vector3 c = _context.MultiArena!.ArenaCenters[arena];
                float minDist = float.MaxValue;
                _context.ReadPlayers(_playerReadBuffer);
                foreach (PlayerState p in _playerReadBuffer)
                {
                    if (p == null || !p.IsSpawned || !p.IsAlive)
                    {
                        continue;
                    }
                    float dx = p.X - c.X, dz = p.Y - c.Z;
                    float d = dx * dx + dz * dz;
                    if (d < minDist)
                    {
                        minDist = d;
                    }
                }
                if (minDist > bestMinDist)
                {
                    bestMinDist = minDist;
                    best = arena;
                }
            }
            return best;
        }

        /// <summary>
        /// A roamer without an arena, or whose arena holds a player, is moved
        /// to a player-free allowed arena.
        /// </summary>
        private void EnsureRoamerArenaAvoidsPlayers(RoamerRuntime roamer, int tick)
        {
            // Solos re-pick their arena on each spawn attempt if the held arena has gained a
            // player.
            if (roamer.ArenaIndex < 0 || IsPlayerInArena(roamer.ArenaIndex))
            {
                roamer.ArenaIndex = PickArenaAvoidingPlayers(tick, 300u + roamer.Persona.PersonaId);
            }
        }

        private void RemoveExpiredCorpses(int tick)
        {
            // Iterating backwards keeps indices valid while RemoveAt shrinks the list.
            for (int i = _pendingCorpses.Count - 1; i >= 0; i--)
            {
                // Corpses linger 500 ticks, about 10 s at 50 Hz, before their agents are removed.
                if (tick - _pendingCorpses[i].diedAtTick >= CorpseLingerTicks)
                {
                    _context.RemoveAgent(_pendingCorpses[i].entityId);
                    _pendingCorpses.RemoveAt(i);
                }
            }
        }

        // ===================== Test hooks =====================

        internal int AliveCountForTest()
        {
            int count = 0;
            foreach (RoamerRuntime roamer in _roamers)
            {
                if (roamer.EntityId != 0)
                {
                    count++;
                }
            }
            return count;
        }

        internal int GetEntityIdForTest(byte personaId)
        {
            foreach (RoamerRuntime roamer in _roamers)
            {
                if (roamer.Persona.PersonaId == personaId)
                {
                    return roamer.EntityId;
                }
            }
            return 0;
        }

        /// <summary>ON/OFF toggle for the test harness.</summary>
        internal static void SetEnabledForTest(bool enabled) => s_enabled = enabled;

        /// <summary>Runtime review kill switch — despawns all free roamers
        /// while suppressed; resumable.</summary>
        public static void SetRuntimeSuppressed(bool suppressed) => s_runtimeSuppressed = suppressed;

        private sealed class RoamerRuntime
        {
            public FreeRoamerPersona Persona;
            public int EntityId;
            public int RespawnAtTick;
            public int MoodEpochEndTick;
            public int NextMigrationTick;
            public float LastHealth;
            public int ProvokeStartTick;
            /// <summary>
            /// -1 marks a roamer with no arena assigned yet. Reset returns every roamer to this
            /// value.
            /// </summary>
            public int ArenaIndex = -1;

            public RoamerRuntime(FreeRoamerPersona persona)
            {
                Persona = persona;
            }
        }
    }
