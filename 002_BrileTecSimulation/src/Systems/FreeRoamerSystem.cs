using System;
using System.Collections.Generic;
using CombatCore.Determinism;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.World;
using BrileTec.Shared.AI;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Physics;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Free open-world creatures: unclaimed arenas to start, spawn hidden from players,
/// relocate to the next unclaimed arena while unseen, and react when a player is close.
/// Mood decides whether they attack (aggressive), flee (fleeing),
/// approach (curious), or mill (wander). Corpses linger briefly, then respawn on a timer.
/// </summary>
public sealed partial class FreeRoamerSystem
{
    private const int CheckCadenceTicks = 25;
    private const int CorpseLingerTicks = 500;
    private const float SpawnHiddenDistance = 30f;
    private const float SpawnFieldFraction = 0.6f;
    private const float UnobservedDistance = 118f;
    private const int MigrationRetrySeconds = 15;

    /// <summary>
    /// These statics are shared by every FreeRoamerSystem instance, as is the suppression flag.
    /// </summary>
    private static bool s_enabled = true;
    private static int s_graceSeconds = 90;
    private static int s_staggerSeconds = 25;
    private static int s_respawnSeconds = 240;
    private static float s_migrationMinutes = 4f;
    private static float s_aggressionChance = 0.05f;
    /// <summary>Aggression chance for roamers outside the end-band arenas.</summary>
    private static float s_midBandAggressionChance = 0f;
    private static float s_provokeRadius = 5f;
    private static int s_provokeSeconds = 20;
    private static int s_moodMinSeconds = 10;
    private static int s_moodMaxSeconds = 30;

    private static readonly int[] EndBandArenas = { 7, 8, 3 };

    /// <summary>Applies the server gameplayTuning (startup / hot-reload).</summary>
    public static void ApplyTuning(GameplayTuningDefinition? t)
    {
        // Null tuning leaves the previous values in place.
        if (t is null) return;
        s_enabled = t.FreeRoamersEnabled;
        s_graceSeconds = Math.Clamp(t.FreeRoamerGraceSeconds, 0, 3600);
        // A floor of 1 s keeps the stagger interval from collapsing to zero.
        s_staggerSeconds = Math.Clamp(t.FreeRoamerStaggerSeconds, 1, 600);
        s_respawnSeconds = Math.Clamp(t.FreeRoamerRespawnSeconds, 5, 3600);
        s_migrationMinutes = Math.Clamp(t.FreeRoamerMigrationMinutes, 0.5f, 60f);
        s_aggressionChance = Math.Clamp(t.FreeRoamerAggressionChance, 0f, 1f);
        s_midBandAggressionChance = Math.Clamp(t.FreeRoamerMidBandAggressionChance, 0f, 1f);
        s_provokeRadius = Math.Clamp(t.FreeRoamerProvokeRadius, 0f, 60f);
        s_provokeSeconds = Math.Clamp(t.FreeRoamerProvokeSeconds, 0, 300);
        s_moodMinSeconds = Math.Clamp(t.FreeRoamerMoodMinSeconds, 3, 300);
        // Max is clamped after min is set, using min as its floor, so the mood span is never
        // negative.
        s_moodMaxSeconds = Math.Clamp(t.FreeRoamerMoodMaxSeconds, s_moodMinSeconds, 600);
        FreeRoamerBehavior.ApplyPersonalSpaceTuning(
            t.FreeRoamerCuriousStandoff, t.FreeRoamerPlayerKeepDistance);
    }

    /// <summary>Tears down all live roamers and lifecycle; the next player login re-runs the grace window and staggered arrivals.</summary>
    public void Reset()
    {
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.EntityId != 0)
                _context.RemoveAgent(r.EntityId);
            r.EntityId = 0;
            r.ArenaIndex = -1;
            r.RespawnAtTick = 0;
            r.MoodEpochEndTick = 0;
            r.NextMigrationTick = 0;
            r.LastHealth = 0f;
        }
        foreach (var (entityId, _) in _pendingCorpses)
            _context.RemoveAgent(entityId);
        _pendingCorpses.Clear();
        _nextCheckTick = 0;
        _nextStaggerTick = 0;
        _firstPlayerTick = -1;
        // Clearing _initialized makes arenas get reassigned after the next login.
        _initialized = false;
    }

    private readonly SimulationContext _context;
    private readonly int _ticksPerSecond;
    private readonly RoamerRuntime[] _roamers;
    private readonly WaveSystem? _waveSystem;
    private readonly ProgressionGateSystem? _gateSystem;
    private readonly CourageCycle? _courage;
    private readonly List<(int EntityId, int DeadTick)> _pendingCorpses = new();
    private readonly List<PlayerState> _playerReadBuffer = new();

    private int _nextCheckTick;
    private int _nextStaggerTick;
    private int _firstPlayerTick = -1;
    private bool _wasEnabled = true;
    private bool _initialized;

    /// <summary>
    /// When set, another population replaces the free roamers: all of them are despawned
    /// and none spawn, exactly as when the system is disabled.
    /// </summary>
    public bool ResidentsReplacePopulation { get; set; }

    public FreeRoamerSystem(
        SimulationContext context,
        int ticksPerSecond = 50,
        WaveSystem? waveSystem = null,
        ProgressionGateSystem? gateSystem = null)
        : this(context, ticksPerSecond, waveSystem, gateSystem, null) { }

    internal FreeRoamerSystem(
        SimulationContext context,
        int ticksPerSecond,
        WaveSystem? waveSystem,
        ProgressionGateSystem? gateSystem,
        CourageCycle? courageCycle)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // A tick rate of at least 1 keeps every seconds-to-ticks conversion non-zero.
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
        _waveSystem = waveSystem;
        _gateSystem = gateSystem;
        _courage = courageCycle;

        var personas = FreeRoamerCatalog.Personas;
        // One runtime slot per catalog persona, fixed for the system's lifetime.
        _roamers = new RoamerRuntime[personas.Length];
        for (int i = 0; i < personas.Length; i++)
            _roamers[i] = new RoamerRuntime(personas[i]);
    }

    public void Update(SimulationContext context)
    {
        if (context?.MultiArena is null)
            return;

        int tick = context.CurrentTick;

        if (!s_enabled || s_runtimeSuppressed || ResidentsReplacePopulation)
        {
            // _wasEnabled starts true, so the first disabled update always despawns and logs. The
            // flag then keeps it from repeating.
            if (_wasEnabled)
            {
                Reset();
                SimLogger.Info(s_runtimeSuppressed
                    ? "Free roamers suppressed for runtime review — all despawned"
                    : "Free roamers disabled via gameplayTuning — all despawned");
                _wasEnabled = false;
            }

            return;
        }
        _wasEnabled = true;

        RemoveExpiredCorpses(tick);

        // Nobody spawned breaks the loop — no roamers without a player. After last logout the
        // herd is despawned and first-player grace + stagger apply again on the next login.
        if (_firstPlayerTick < 0)
        {
            if (AnyPlayerSpawned())
                _firstPlayerTick = tick;
        }
        else if (tick >= _nextCheckTick && !AnyPlayerSpawned())
        {
            Reset();
            SimLogger.Info("Free roamers asleep — no player spawned; all despawned, grace/stagger re-arm on next login");
            return;
        }

        // This runs before the cadence gate so deaths are recorded on the tick they happen. Corpse
        // linger and respawn timers count from that tick.
        DetectDeathsAndReactions(tick);          // every tick, regardless of cadence
        // This runs after death detection so leader resolution skips members freed this tick.
        PropagateGroupCohesion(tick);

        if (tick < _nextCheckTick)
            return;
        _nextCheckTick = tick + CheckCadenceTicks;

        if (!_initialized)
        {
            // Arenas are assigned on the first cadence tick after a player exists, so the picks
            // can avoid occupied arenas.
            AssignArenas(tick);
            _initialized = true;
        }

        UpdateProximityProvocation(tick);
        TrySpawnStaggered(tick);
        TryMigrate(tick);
    }

    /// <summary>A player standing close long enough provokes a passive roamer.</summary>
    private void UpdateProximityProvocation(int tick)
    {
        // A radius or duration of 0 turns provocation off entirely.
        if (s_provokeRadius <= 0f || s_provokeSeconds <= 0)
            return;
        int provokeTicks = s_provokeSeconds * _ticksPerSecond;
        float radiusSq = s_provokeRadius * s_provokeRadius;

        foreach (RoamerRuntime r in _roamers)
        {
            if (r.EntityId == 0) continue;
            AIAgentState? a = _context.GetAgentIfExists(r.EntityId);
            if (a is null || !a.IsAlive) { r.ProvokeStartTick = 0; continue; }
            // Followers take their mood from the leader in PropagateGroupCohesion, so only the
            // leader's timer counts.
            if (!IsGroupLeader(r)) { r.ProvokeStartTick = 0; continue; }   // followers don't ramp on their own
            if (a.RoamerMood is FreeRoamerMood.Aggressive or FreeRoamerMood.Fleeing)
            {
                r.ProvokeStartTick = 0;
                continue;
            }

            if (!AnyPlayerWithin(a, radiusSq))
            {
                r.ProvokeStartTick = 0;
                continue;                                // player gone → reset
            }

            if (r.ProvokeStartTick == 0)
            {
                r.ProvokeStartTick = tick;               // player just came in range
            }
            else if (tick - r.ProvokeStartTick >= provokeTicks)
            {
                // Stays this long near one: get curious first, then — end band only —
                // eventually turn aggressive. Other roamers never escalate to aggressive.
                if (a.RoamerMood == FreeRoamerMood.Wander)
                {
                    SetMood(a, FreeRoamerMood.Curious);
                }
                else if (a.RoamerMood == FreeRoamerMood.Curious
                         && Array.IndexOf(EndBandArenas, a.ArenaIndex) >= 0)
                {
                    SetMood(a, FreeRoamerMood.Aggressive);
                }
                // With the default 20 s at 50 ticks per second, wander turns curious after 1000
                // ticks of continuous presence. In the end band it turns aggressive after another
                // 1000 ticks. Checks only run every CheckCadenceTicks, so the steps land on
                // cadence boundaries.
                r.ProvokeStartTick = tick;               // restart the timer either way
            }
        }
    }

    private bool AnyPlayerWithin(AIAgentState agent, float radiusSq)
    {
        _context.ReadPlayers(_playerReadBuffer);
        foreach (PlayerState p in _playerReadBuffer)
        {
            if (p is null || !p.IsSpawned || !p.IsAlive || p.ArenaIndex != agent.ArenaIndex)
                continue;
            float dx = p.X - agent.Position.X;
            // PlayerState's Y is compared with the agent's Z here. Distances are taken on the
            // ground plane only, and only against players in the roamer's own arena.
            float dz = p.Y - agent.Position.Z;
            if (dx * dx + dz * dz <= radiusSq)
                return true;
        }
        return false;
    }

    // ---- Initial arena assignment & staggered spawning ----

    private void AssignArenas(int tick)
    {
        // Every free roamer starts in an arena with no player in it.
        //
        // The schooling pack travels as one herd: same arena — only the persona varies.
        // Groups get one unclaimed arena each.
        int groupArena1 = PickArenaAvoidingPlayers(tick, salt: 1u);
        // Distinct salts give each group and each soloist (10 + PersonaId) an independent draw on
        // the same tick.
        int groupArena2 = PickArenaAvoidingPlayers(tick, salt: 2u);
        foreach (RoamerRuntime r in _roamers)
        {
            r.ArenaIndex = r.Persona.GroupId switch
            {
                1 => groupArena1,
                2 => groupArena2,
                _ => PickArenaAvoidingPlayers(tick, salt: 10u + r.Persona.PersonaId)
            };
        }
    }

    private void TrySpawnStaggered(int tick)
    {
        if (_firstPlayerTick < 0)
            return;

        // Hold off entirely until the arrival grace window has passed since the first
        // player spawned. Modest stagger thereafter so the herd fills the island over
        // a couple of minutes rather than materializing all at once.
        if (tick < _firstPlayerTick + s_graceSeconds * _ticksPerSecond)
            return;

        if (tick < _nextStaggerTick)
            return;

        // Spawn the first free (respawn-clear) roamer each interval — soloists on their
        // own timers, groups as one unit (see TrySpawnGroup).
        foreach (RoamerRuntime r in _roamers)
        {
            // RespawnAtTick 0 means the roamer has no respawn wait.
            if (r.EntityId != 0 || (r.RespawnAtTick != 0 && tick < r.RespawnAtTick))
                continue;

            if (r.Persona.GroupId != 0)
            {
                if (TrySpawnGroup(r.Persona.GroupId, tick))
                {
                    // Default stagger: 25 s × 50 = 1250 ticks before the next arrival.
                    _nextStaggerTick = tick + s_staggerSeconds * _ticksPerSecond;
                    return;
                }
                continue;
            }

            // A soloist keeps its arena unless a player has since entered it.
            EnsureRoamerArenaAvoidsPlayers(r, tick);
            if (r.ArenaIndex < 0)
                continue;

            Vector3 center = _context.MultiArena.ArenaCenters[r.ArenaIndex];
            if (TryResolveHiddenSpawn(r, center, tick, out Vector3 spawnPosition))
            {
                SpawnRoamer(r, spawnPosition, tick);
                _nextStaggerTick = tick + s_staggerSeconds * _ticksPerSecond;
                return; // one per interval
            }
        }
    }

    /// <summary>
    /// Spawns a whole schooling cluster (persona group) as one unit: every free member
    /// follows the group's arena (the arena of a surviving member) and spawns hidden
    /// around that arena's center. Returns whether any member spawned.
    /// </summary>
    private bool TrySpawnGroup(byte groupId, int tick)
    {
        int clusterArena = -1;
        int freeMembers = 0;
        int respawnWaitingMembers = 0;
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.Persona.GroupId != groupId)
                continue;
            if (r.EntityId != 0)
            {
                AIAgentState? a = _context.GetAgentIfExists(r.EntityId);
                if (a is not null)
                    clusterArena = a.ArenaIndex;
            }
            else if (r.RespawnAtTick == 0 || tick >= r.RespawnAtTick)
                freeMembers++;
            else
                respawnWaitingMembers++;
        }

        if (freeMembers == 0)
            return false;

        int arenaIndex;
        // A surviving member's arena wins, so respawned mates rejoin the herd rather than starting
        // a second one.
        if (clusterArena >= 0)
        {
            arenaIndex = clusterArena;
        }
        else
        {
            // Wholly dead group (or never spawned): don't seed a new cluster in an arena that
            // already has wiped mates still in respawn. Those cats share an arena by design; a
            // second group there split the map into two herds that never merged back.
            if (respawnWaitingMembers > 0)
                return false;
            arenaIndex = PickArenaAvoidingPlayers(tick, salt: 200u + groupId);
        }

        Vector3 center = _context.MultiArena.ArenaCenters[arenaIndex];
        bool anySpawned = false;
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.Persona.GroupId != groupId || r.EntityId != 0 || (r.RespawnAtTick != 0 && tick < r.RespawnAtTick))
                continue;
            // ArenaIndex is set before resolving the spawn because TryResolveHiddenSpawn reads the
            // arena's size, grid and RNG scope from the roamer.
            r.ArenaIndex = arenaIndex;
            // A member with no hidden spot stays free. The group still counts as spawned when any
            // other member made it, which starts the next stagger interval.
            if (TryResolveHiddenSpawn(r, center, tick, out Vector3 spawnPosition))
           {
               SpawnRoamer(r, spawnPosition, tick);
               anySpawned = true;
           }
        }
        return anySpawned;
    }

    private bool TryResolveHiddenSpawn(
        RoamerRuntime roamer,
        Vector3 center,
        int tick,
        out Vector3 position)
    {
        position = default;
        float arenaSize = _context.MultiArena.ArenaSizes[roamer.ArenaIndex];
        // For example, an arena of size 100 gives a spawn disc of radius 100 × 0.5 × 0.6 = 30
        // around the center.
        float fieldRadius = arenaSize * 0.5f * SpawnFieldFraction;
        NavigationGrid? grid = _context.GetGridForArena(roamer.ArenaIndex) ?? _context.NavigationGrid;

        for (int attempt = 0; attempt < 12; attempt++)
        {
            // The stream is scoped by tick, arena, persona and attempt. Each of the 12 attempts
            // therefore draws a different candidate, and the same inputs reproduce the same spawn.
            DeterministicRandomStream rng = _context.AuthoritativeRng.CreateScopedStream(
                4092481703u,
                tick,
                roamer.ArenaIndex,
                (int)roamer.Persona.PersonaId,
                attempt);
            float angle = rng.NextFloat() * MathF.PI * 2f;
            // The square root spreads candidates evenly over the disc's area instead of bunching
            // them near the center.
            float radius = MathF.Sqrt(rng.NextFloat()) * fieldRadius;
            var candidate = new Vector3(
                center.X + (MathF.Cos(angle) * radius),
                0f,
                center.Z + (MathF.Sin(angle) * radius));

            (float clampedX, float clampedZ) =
                _context.MultiArena.ClampToPlayableArea(candidate.X, candidate.Z, roamer.ArenaIndex);
            candidate.X = clampedX;
            candidate.Z = clampedZ;

            if (grid is not null && !grid.IsValidSpawnPosition(candidate.X, candidate.Z))
            {
                (float validX, float validZ)? landing = grid.FindNearestValidCell(candidate.X, candidate.Z, 10);
                if (!landing.HasValue)
                    continue;
                candidate.X = landing.Value.validX;
                candidate.Z = landing.Value.validZ;
            }

            // Both tests must pass: the visibility probe at SpawnHiddenDistance, and a plain
            // distance of UnobservedDistance from every live player, whether or not that player
            // can see the spot.
            if (!SpawnVisibilityProbe.IsHiddenFromPlayers(
                    _context,
                    roamer.ArenaIndex,
                    candidate.X,
                    candidate.Z,
                    SpawnHiddenDistance)
                || !IsFarFromAllPlayers(candidate.X, candidate.Z, UnobservedDistance))
                continue;

            position = candidate;
            return true;
        }

        // After 12 failed attempts the roamer stays unspawned and is tried again on a later
        // stagger interval.
        return false;
    }

    private void SpawnRoamer(RoamerRuntime roamer, Vector3 position, int tick)
    {
        if (!_context.GameData.TryGetCreature(roamer.Persona.CreatureId, out CreatureDefinition? creature) || creature is null)
        {
            SimLogger.Warn($"FreeRoamer '{roamer.Persona.Name}': creature {roamer.Persona.CreatureId} not found");
            // A missing creature leaves the roamer unspawned; it is retried, and warned about, on
            // each interval.
            return;
        }

        AIAgentComponent config = BuildRoamerConfig(creature, _ticksPerSecond);
        // Health is at least 1 and rounded up; for example, 12.3 becomes 13.
        int roundedHealth = (int)MathF.Ceiling(MathF.Max(1f, creature.MaxHealth));

        AIAgentState agent = _context.CreateAgent(
            (System.Numerics.Vector3)position,
            config,
            roamer.Persona.Name,
            roamer.ArenaIndex,
            creature.Id,
            creature.Level,
            roundedHealth);

        agent.ArchetypeId = roamer.Persona.ArchetypeId;
        agent.EquippedWeaponType = creature.WeaponType;
        agent.GoldPurseTier = WaveSystem.ResolveGoldPurseTierForSpawn(
            creature, isElite: false, agent.EntityId, roamer.ArenaIndex * 29);
        CreaturePersonalities.Stamp(agent, creature.Class, creature.Ai, creature);
        CreatureLootPlanner.Assign(_context, agent);
        agent.Radius = AgentArchetypes.ResolveCollisionRadius(roamer.Persona.ArchetypeId)
                       * creature.CollisionRadiusFactor;
        agent.Height = creature.HitHeightMeters > 0f ? creature.HitHeightMeters : 2.7f;
        agent.IsWorldAnchored = true;
        agent.RoamerMood = FreeRoamerMood.Wander;
        AIStateComponent st = agent.State;
        // The guard position anchors wandering at the spawn point.
        st.GuardPosition = agent.Position;
        agent.State = st;

        roamer.EntityId = agent.EntityId;
        roamer.RespawnAtTick = 0;
        roamer.LastHealth = agent.Vitals.Health;
        roamer.MoodEpochEndTick = tick + RollMoodEpochTicks(roamer, tick);
        // With the default 4 minutes: 4 × 60 × 50 = 12000 ticks until the first migration attempt.
        roamer.NextMigrationTick = tick + (int)(s_migrationMinutes * 60f * _ticksPerSecond);

    }

    /// <summary>Idle-overworld baseline, then the creature's authored AI (goal/alert/personality) on top.</summary>
    private static AIAgentComponent BuildRoamerConfig(CreatureDefinition creature, int ticksPerSecond)
    {
        var ai = creature.Ai ?? new CreatureAiDefinition();
        return new AIAgentComponent
        {
            BehaviorType = AIBehaviorType.FreeRoamer,          // drives the reaction layer (fear/aggro/cohesion)
            AggroRange = MathF.Max(0f, ai.AlertRange),         // proximity reads map onto the authored alert envelope
            VisionRange = MathF.Max(0f, ai.VisionRange),
            VisionAngleDegrees = MathF.Max(0f, ai.VisionAngleDegrees),
            AlertRange = MathF.Max(0f, ai.AlertRange),
            SearchDurationTicks = Math.Max(1, (int)MathF.Round(MathF.Max(0.1f, ai.SearchDurationSeconds) * ticksPerSecond)),
            FleeHealthRatio = Math.Clamp(ai.FleeHealthRatio, 0f, 0.95f),
            LeashRange = 0f,                                   // overworld wanderers: no leash snap-back
            Goal = ai.Goal,
            AttackRange = MathF.Max(0.25f, creature.AttackRange),
            MoveSpeed = creature.MoveSpeed * 2f,               // ranging pace across the map
            AttackCooldownTicks = Math.Max(1, (int)MathF.Round(ticksPerSecond / 2f)),
            AttackDamage = MathF.Max(0f, creature.AttackDamage),
            WeaponTemplateId = NeutralSpawnSystem.ResolveWeaponTemplate(creature.WeaponType),
            TeamId = 5,
            IsActive = true
        };
    }

    // ---- Reactions ----

    private void DetectDeathsAndReactions(int tick)
    {
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.EntityId == 0) continue;
            AIAgentState? a = _context.GetAgentIfExists(r.EntityId);
            if (a is null)
            {
                // An agent that vanished without dying frees its slot with no new respawn delay.
                r.EntityId = 0;
                continue;
            }

            if (!a.IsAlive || a.Vitals.IsDead)
            {
                // The corpse stays for CorpseLingerTicks (500 ticks = 10 s at 50 ticks per second)
                // on its own timer. Respawn waits s_respawnSeconds, by default 240 s = 12000
                // ticks.
                _pendingCorpses.Add((r.EntityId, tick));
                r.EntityId = 0;
                r.RespawnAtTick = tick + s_respawnSeconds * _ticksPerSecond;
                continue;
            }

            // The 0.5 tolerance ignores tiny health fluctuations. LastHealth is refreshed every
            // tick, so a hit registers only on the tick it lands.
            bool tookDamage = a.Vitals.Health < r.LastHealth - 0.5f;
            r.LastHealth = a.Vitals.Health;
            bool isLeader = IsGroupLeader(r);

            // A leader still in its courage cycle holds its mood; otherwise fall through
            // to the fear/flee check below.
            if (isLeader && AdvanceCourage(r, a, tick))
                continue;

            float fearScale = _courage?.FearScale(a.EntityId) ?? 1f;
            float fleeAt = a.Vitals.MaxHealth * a.FleeRatioOrDefault() * fearScale;
            // Followers never flee or retaliate on their own; they mirror the leader.
            bool fleeing = (tookDamage || a.Vitals.Health <= fleeAt) && isLeader;
            if (fleeing)
            {
                // Wounded → flee (or an occasional snap into a fight after a hit):
                // a wounded cat mostly runs — only a minority turn on the attacker.
                var rng = _context.AuthoritativeRng.CreateScopedStream(
                    4092485633u, tick, a.ArenaIndex, a.EntityId, scopeC: 0);
                // Worked values: courage 1 and fear scale 1 give 1 − 0.5 × 1 = 0.5. Courage 0 is
                // floored to 0.2, giving 1 − 0.9 = 0.1. With courage 0 and fear scale 2 the result
                // is 1 − 1.8 = −0.8, so the roamer never retaliates.
                float hitRetaliateChance = 1f - ((1f - 0.5f * MathF.Max(0.2f, a.Courage)) * fearScale);
                bool retaliate = rng.NextFloat() < hitRetaliateChance;
                // At or below the flee threshold the roamer always flees, whatever the roll.
                if (a.Vitals.Health <= fleeAt || !retaliate)
                {
                    SetMood(a, FreeRoamerMood.Fleeing);
                }
                else if (a.LastDamageSourceId != 0)
                {
                    SetMood(a, FreeRoamerMood.Aggressive);
                    AIStateComponent st = a.State;
                    st.TargetEntityId = a.LastDamageSourceId;
                    a.State = st;
                }
                // Restarting the epoch keeps the next roll from overriding the flee or fight right
                // away.
                r.MoodEpochEndTick = tick + RollMoodEpochTicks(r, tick);
            }
            else if (isLeader && tick >= r.MoodEpochEndTick)
            {
                RollEpochMood(r, a, tick);
                r.MoodEpochEndTick = tick + RollMoodEpochTicks(r, tick);
            }
        }
    }

    /// <summary>
    /// Drives one leader's courage cycle: measures the distance to its threat, then lets the
    /// shared courage machine move its mood. Returns whether the cycle still holds the mood this tick.
    /// </summary>
    private bool AdvanceCourage(RoamerRuntime roamer, AIAgentState agent, int tick)
    {
        if (_courage is null)
            return false;

        bool scared = agent.RoamerMood == FreeRoamerMood.Fleeing;
        CouragePhase phase = _courage.Phase(agent.EntityId);
        // The courage machine is engaged only while fleeing or already Brave. A lingering Scared
        // phase is settled instead.
        if (!scared && phase != CouragePhase.Brave)
        {
            if (phase == CouragePhase.Scared) _courage.Settle(agent.EntityId);
            return false;
        }

        // Distance to the current threat, for the attack commitment.
        float targetDist = float.MaxValue;
        int targetId = agent.LastDamageSourceId != 0
            ? agent.LastDamageSourceId
            : agent.State.TargetEntityId;
        if (targetId != 0 && _context.TryGetEntityPosition(targetId, out System.Numerics.Vector3 tp, agent.ArenaIndex))
            targetDist = System.Numerics.Vector3.Distance(agent.Position, tp);

        CouragePhase result = _courage.Advance(agent, _context, scared, targetDist, agent.Agent.AttackRange, tick);
        if (result != CouragePhase.Brave)
            return false;

        // Courage restored: turn on the threat and restart the mood epoch.
        if (agent.RoamerMood != FreeRoamerMood.Aggressive && targetId != 0)
        {
            SetMood(agent, FreeRoamerMood.Aggressive);
            AIStateComponent st = agent.State;
            st.TargetEntityId = targetId;
            agent.State = st;
            roamer.MoodEpochEndTick = tick + RollMoodEpochTicks(roamer, tick);
        }
        return true;
    }

    /// <summary>Rolls the next mood epoch; end-band roamers use the standard aggression chance, others the mid-band one.</summary>
    private void RollEpochMood(RoamerRuntime roamer, AIAgentState agent, int tick)
    {
        // A Fleeing roamer above half health calms back down to Wander instead of rolling.
        if (agent.RoamerMood == FreeRoamerMood.Fleeing && agent.Vitals.Health > agent.Vitals.MaxHealth * 0.5f)
        {
            SetMood(agent, FreeRoamerMood.Wander);
            return;
        }

        var rng = _context.AuthoritativeRng.CreateScopedStream(
            4092485634u, tick, agent.ArenaIndex, agent.EntityId, scopeC: 1);
        float roll = rng.NextFloat();
        bool endBand = Array.IndexOf(EndBandArenas, agent.ArenaIndex) >= 0;
        float aggressChance = endBand ? s_aggressionChance : s_midBandAggressionChance;
        if (roll < aggressChance)
        {
            SetMood(agent, FreeRoamerMood.Aggressive);
            return;
        }

        // Non-aggressive good-rolls read as deliberate curiosity; the rest drift calmly.
        if (roll < MathF.Max(aggressChance, s_aggressionChance) * 2f)
            SetMood(agent, FreeRoamerMood.Curious);
        else
            SetMood(agent, FreeRoamerMood.Wander);
    }

    private static void SetMood(AIAgentState agent, FreeRoamerMood mood)
    {
        if (agent.RoamerMood == mood)
            return;
        // Leaving Aggressive clears the target so the roamer stops chasing.
        if (agent.RoamerMood == FreeRoamerMood.Aggressive && mood != FreeRoamerMood.Aggressive)
        {
            AIStateComponent st = agent.State;
            st.TargetEntityId = 0;
            agent.State = st;
        }
        agent.RoamerMood = mood;
    }

    /// <summary>Followers mirror their leader's mood and pick up its target — the herd turns on what hurt it.</summary>
    private void PropagateGroupCohesion(int tick)
    {
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.EntityId == 0 || r.Persona.GroupId == 0)
                continue;
            AIAgentState? agent = _context.GetAgentIfExists(r.EntityId);
            if (agent is null)
                continue;

            // The leader is the first live member in persona order, so leadership passes on
            // automatically when the leader dies.
            int leaderId = ResolveLeaderEntityId(r.Persona.GroupId);
            if (leaderId == 0 || leaderId == r.EntityId)
            {
                agent.RoamerLeaderEntityId = 0;     // leader (or orphaned follower)
                continue;
            }
            agent.RoamerLeaderEntityId = leaderId;

            AIAgentState? leader = _context.GetAgentIfExists(leaderId);
            if (leader is null)
                continue;

            // The target is copied only while the leader is aggressive. When the leader calms,
            // SetMood clears the follower's target.
            SetMood(agent, leader.RoamerMood);
            if (leader.RoamerMood == FreeRoamerMood.Aggressive && leader.State.TargetEntityId != 0)
            {
                AIStateComponent st = agent.State;
                st.TargetEntityId = leader.State.TargetEntityId;
                agent.State = st;
            }
        }
    }

    // ---- Migration ----

    private void TryMigrate(int tick)
    {
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.EntityId == 0 || tick < r.NextMigrationTick)
                continue;

            // A follower whose timer fires does nothing. Its leader moves the whole group and
            // resets every member's timer.
            if (r.Persona.GroupId != 0)
            {
                // Cohesion rule: the herd moves as one, driven by its leader.
                if (IsGroupLeader(r))
                    TryMigrateGroup(r.Persona.GroupId, tick);
            }
            else
            {
                TryMigrateLoner(r, tick);
            }
        }
    }

    private void TryMigrateLoner(RoamerRuntime roamer, int tick)
    {
        AIAgentState? agent = _context.GetAgentIfExists(roamer.EntityId);
        // Only wandering roamers migrate. Any other mood retries after 15 s (750 ticks at 50 ticks
        // per second).
        if (agent is null || agent.RoamerMood != FreeRoamerMood.Wander)
        {
            roamer.NextMigrationTick = tick + MigrationRetrySeconds * _ticksPerSecond;
            return;
        }

        bool moved = TryRelocateRoamer(roamer, agent, tick, memberIndex: 0);
        roamer.NextMigrationTick = moved
            ? tick + (int)(s_migrationMinutes * 60f * _ticksPerSecond)
            : tick + MigrationRetrySeconds * _ticksPerSecond;
    }

    /// <summary>Unit move for a whole schooling cluster: unobserved, wandering leader, unobserved destination — all members together, slots fanned by rank.</summary>
    private void TryMigrateGroup(byte groupId, int tick)
    {
        int leaderId = ResolveLeaderEntityId(groupId);
        AIAgentState? leader = leaderId != 0 ? _context.GetAgentIfExists(leaderId) : null;
        if (leader is null || leader.RoamerMood != FreeRoamerMood.Wander)
        {
            BumpGroupMigrationTimer(groupId, tick, MigrationRetrySeconds);
            return;
        }

        // any member still in view of a player blocks the whole move
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.Persona.GroupId != groupId || r.EntityId == 0)
                continue;
            AIAgentState? member = _context.GetAgentIfExists(r.EntityId);
            if (member is not null && !IsFarFromAllPlayers(member.X, member.Z, UnobservedDistance))
            {
                BumpGroupMigrationTimer(groupId, tick, MigrationRetrySeconds);
                return;
            }
        }

        if (!TryPickMigrationArena(leader.ArenaIndex, tick, out int destArena, out ArenaEdge fromEdge))
        {
            BumpGroupMigrationTimer(groupId, tick, MigrationRetrySeconds);
            return;
        }

        // every member needs an unobserved landing spot in the destination
        int slot = 0;
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.Persona.GroupId != groupId || r.EntityId == 0)
                continue;
            Vector3 landing = ComputeMigrationLanding(destArena, fromEdge, slot++);
            if (!IsFarFromAllPlayers(landing.X, landing.Z, UnobservedDistance))
            {
                BumpGroupMigrationTimer(groupId, tick, MigrationRetrySeconds);
                return;
            }
        }

        slot = 0;
        bool anyMoved = false;
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.Persona.GroupId != groupId || r.EntityId == 0)
                continue;
            Vector3 landing = ComputeMigrationLanding(destArena, fromEdge, slot++);
            if (_context.RelocateAgent(r.EntityId, destArena, landing.X, landing.Z))
            {
                r.ArenaIndex = destArena;
                ResetWanderAnchor(r.EntityId);
                anyMoved = true;
            }
        }
        // The timer helper takes seconds. A successful move waits the full interval: 4 minutes →
        // 240 s → 12000 ticks at 50 ticks per second.
        BumpGroupMigrationTimer(groupId, tick, anyMoved ? (int)(s_migrationMinutes * 60f) : MigrationRetrySeconds);
    }

    private bool TryRelocateRoamer(RoamerRuntime roamer, AIAgentState agent, int tick, int memberIndex)
    {
        if (!IsFarFromAllPlayers(agent.X, agent.Z, UnobservedDistance))
            return false;

        if (!TryPickMigrationArena(roamer.ArenaIndex, tick, out int destArena, out ArenaEdge fromEdge))
            return false;

        Vector3 landing = ComputeMigrationLanding(destArena, fromEdge, memberIndex);
        if (!IsFarFromAllPlayers(landing.X, landing.Z, UnobservedDistance))
            return false;

        if (!_context.RelocateAgent(roamer.EntityId, destArena, landing.X, landing.Z))
            return false;

        roamer.ArenaIndex = destArena;
        ResetWanderAnchor(roamer.EntityId);
        return true;
    }

    /// <summary>Landing spot inside the pad on the edge the herd arrives from, with a rank fan so group members spread without colliding.</summary>
    /// <summary>
    /// Picks one of the arena's linked neighbours at random (deterministically per tick and
    /// arena). fromEdge is the destination's edge that faces the source, where the roamers
    /// arrive. False without a multi-arena world or when the arena has no linked neighbour.
    /// </summary>
    private bool TryPickMigrationArena(int sourceArena, int tick, out int destArena, out ArenaEdge fromEdge)
    {
        destArena = -1;
        fromEdge = default;
        if (_context.MultiArena is not { } layout)
            return false;

        var candidates = new List<(int Arena, ArenaEdge Edge)>();
        foreach (ArenaEdge edge in MultiArenaLayout.GetActivePadEdges(sourceArena))
        {
            if (layout.TryGetEdgeNeighbor(sourceArena, edge, out int neighbor))
                candidates.Add((neighbor, MultiArenaLayout.Opposite(edge)));
        }

        if (candidates.Count == 0)
            return false;
        var rng = _context.AuthoritativeRng.CreateScopedStream(0x4D494752u, tick, sourceArena);
        (destArena, fromEdge) = candidates[rng.NextInt(0, candidates.Count)];
        return true;
    }

    private Vector3 ComputeMigrationLanding(int destArena, ArenaEdge fromEdge, int memberIndex)
    {
        Vector3 center = _context.MultiArena.ArenaCenters[destArena];
        float arenaSize = _context.MultiArena.ArenaSizes[destArena];
        Vector3 pad = MultiArenaLayout.ComputePadPosition(center, arenaSize, fromEdge);
        float inDx = fromEdge switch { ArenaEdge.NegX => 1f, ArenaEdge.PosX => -1f, _ => 0f };
        float inDz = fromEdge switch { ArenaEdge.NegZ => 1f, ArenaEdge.PosZ => -1f, _ => 0f };

        // lead → 0, then +1, −1, +2, −2 … slots perpendicular to the arrival direction
        float offset = memberIndex == 0 ? 0f :
            ((memberIndex % 2 == 1 ? 1f : -1f) * ((memberIndex + 1) / 2) * 2.5f);
        // (inDz, −inDx) is the inward direction turned a quarter turn. For a NegX arrival (inward
        // +X) the fan runs along −Z/+Z.
        float perpX = inDz;
        float perpZ = -inDx;
        // The landing sits 4 units inside the pad along the inward direction, plus the sideways
        // fan offset.
        return new Vector3(pad.X + (inDx * 4f) + (perpX * offset),
                           0f,
                           pad.Z + (inDz * 4f) + (perpZ * offset));
    }

    private void ResetWanderAnchor(int entityId)
    {
        AIAgentState? a = _context.GetAgentIfExists(entityId);
        if (a is null) return;
        AIStateComponent st = a.State;
        st.GuardPosition = a.Position;        // wander around the new spot, not the old arena
        a.State = st;
    }

    private void BumpGroupMigrationTimer(byte groupId, int tick, int seconds)
    {
        int next = tick + seconds * _ticksPerSecond;
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.Persona.GroupId == groupId)
                r.NextMigrationTick = next;
        }
    }

    private bool IsFarFromAllPlayers(float x, float z, float radius)
    {
        float radiusSq = radius * radius;
        _context.ReadPlayers(_playerReadBuffer);
        foreach (PlayerState p in _playerReadBuffer)
        {
            if (p is null || !p.IsSpawned || !p.IsAlive)
                continue;
            float dx = p.X - x;
            float dz = p.Y - z;
            // Strict less-than: a player at exactly the radius still counts as far.
            if ((dx * dx) + (dz * dz) < radiusSq)
                return false;
        }
        return true;
    }

    private static ArenaEdge OppositeEdge(ArenaEdge edge) => edge switch
    {
        ArenaEdge.PosX => ArenaEdge.NegX,
        ArenaEdge.NegX => ArenaEdge.PosX,
        ArenaEdge.PosZ => ArenaEdge.NegZ,
        _ => ArenaEdge.PosZ
    };

    private int RollMoodEpochTicks(RoamerRuntime roamer, int tick)
    {
        var rng = _context.AuthoritativeRng.CreateScopedStream(
            4092485635u,
            tick,
            roamer.ArenaIndex,
            (int)roamer.Persona.PersonaId,
            0);
        // Span is at least 1 so equal min and max still work. For example, min 10 and max 30 with
        // a roll of 0.5 give 10 + 10 = 20 s = 1000 ticks at 50 ticks per second.
        int span = Math.Max(1, s_moodMaxSeconds - s_moodMinSeconds);
        int seconds = s_moodMinSeconds + (int)(rng.NextFloat() * span);
        return seconds * _ticksPerSecond;
    }

    // ---- Helpers ----

    private bool IsGroupLeader(RoamerRuntime roamer) =>
        roamer.Persona.GroupId == 0 || ResolveLeaderEntityId(roamer.Persona.GroupId) == roamer.EntityId;

    private int ResolveLeaderEntityId(byte groupId)
    {
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.Persona.GroupId == groupId && r.EntityId != 0)
                return r.EntityId;
        }
        return 0;
    }

    /// <summary>
    /// True once at least one player is actually spawned and alive. Only a real spawn arms
    /// the first-spawn grace window and the stagger timer.
    /// </summary>
    private bool AnyPlayerSpawned()
    {
        _context.ReadPlayers(_playerReadBuffer);
        foreach (PlayerState p in _playerReadBuffer)
        {
            if (p is not null && p.IsSpawned && p.IsAlive)
                return true;
        }
        return false;
    }

    /// <summary>True when a spawned, living player stands in the arena.</summary>
    private bool IsPlayerInArena(int arenaIndex)
    {
        _context.ReadPlayers(_playerReadBuffer);
        foreach (PlayerState p in _playerReadBuffer)
        {
            if (p is null || !p.IsSpawned || !p.IsAlive || p.ArenaIndex != arenaIndex)
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// An unclaimed arena (no player inside) chosen by the authoritative RNG. If every
    /// allowed arena currently has a player, falls back to the one whose center is
    /// farthest from its nearest player so the herd is still spread out.
    /// </summary>
    private int PickArenaAvoidingPlayers(int tick, uint salt)
    {
        int[] allowed = FreeRoamerCatalog.AllowedArenas;
        var rng = _context.AuthoritativeRng.CreateScopedStream(
            4092481538u, tick, (int)salt, 0, 0);

        int unclaimedCount = 0;
        foreach (int idx in allowed)
        {
            if (!IsPlayerInArena(idx))
                unclaimedCount++;
        }

        if (unclaimedCount > 0)
        {
            // The modulo keeps target in 0..unclaimedCount−1 even if the product rounds up to
            // unclaimedCount.
            int target = (int)(rng.NextFloat() * unclaimedCount) % unclaimedCount;
            foreach (int idx in allowed)
            {
                if (IsPlayerInArena(idx))
                    continue;
                // Post-decrement returns the target-th unclaimed arena in AllowedArenas order.
                if (target-- == 0)
                    return idx;
            }
        }

        // Every allowed arena is occupied (e.g. many players) — pick the one with the
        // greatest distance from its nearest player.
        int bestIndex = allowed[0];
        // The distances compared here are squared. Starting at −1 lets the first arena win even
        // when no player is spawned (distance stays float.MaxValue). Ties keep the earlier arena.
        float bestGap = -1f;
        foreach (int idx in allowed)
        {
            Vector3 center = _context.MultiArena.ArenaCenters[idx];
            float nearestPlayer = float.MaxValue;
            // Every player helper refills _playerReadBuffer, so none of them may be called while
            // another is iterating it.
            _context.ReadPlayers(_playerReadBuffer);
            foreach (PlayerState p in _playerReadBuffer)
            {
                if (p is null || !p.IsSpawned || !p.IsAlive)
                    continue;
                float dx = p.X - center.X;
                float dz = p.Y - center.Z;
                float d2 = (dx * dx) + (dz * dz);
                if (d2 < nearestPlayer) nearestPlayer = d2;
            }

            if (nearestPlayer > bestGap)
            {
                bestGap = nearestPlayer;
                bestIndex = idx;
            }
        }

        return bestIndex;
    }

    private void EnsureRoamerArenaAvoidsPlayers(RoamerRuntime roamer, int tick)
    {
        // Re-picks only when the arena is unassigned (−1) or now holds a player.
        if (roamer.ArenaIndex >= 0 && !IsPlayerInArena(roamer.ArenaIndex))
            return;
        roamer.ArenaIndex = PickArenaAvoidingPlayers(tick, salt: 300u + roamer.Persona.PersonaId);
    }

    private void RemoveExpiredCorpses(int tick)
    {
        // Iterating backwards keeps RemoveAt from skipping entries.
        for (int i = _pendingCorpses.Count - 1; i >= 0; i--)
        {
            if (tick - _pendingCorpses[i].DeadTick >= CorpseLingerTicks)
            {
                _context.RemoveAgent(_pendingCorpses[i].EntityId);
                _pendingCorpses.RemoveAt(i);
            }
        }
    }

    internal int AliveCountForTest()
    {
        int count = 0;
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.EntityId != 0)
                count++;
        }
        return count;
    }

    internal int GetEntityIdForTest(byte personaId)
    {
        foreach (RoamerRuntime r in _roamers)
        {
            if (r.Persona.PersonaId == personaId)
                return r.EntityId;
        }
        return 0;
    }

    internal static void SetEnabledForTest(bool enabled)
        => s_enabled = enabled;

    /// <summary>
    /// Runtime suppression: while set, all free roamers are despawned and none spawn.
    /// </summary>
    private static bool s_runtimeSuppressed;

    public static void SetRuntimeSuppressed(bool suppressed)
        => s_runtimeSuppressed = suppressed;

    /// <summary>
    /// EntityId 0 means not spawned, ArenaIndex −1 means unassigned, and RespawnAtTick 0 means no
    /// wait. ProvokeStartTick 0 means no player is in range.
    /// </summary>
    private sealed class RoamerRuntime
    {
        public FreeRoamerPersona Persona;
        public int EntityId;
        public int ArenaIndex = -1;
        public int RespawnAtTick;
        public int MoodEpochEndTick;
        public int NextMigrationTick;
        public float LastHealth;
        public int ProvokeStartTick;

        public RoamerRuntime(FreeRoamerPersona persona) => Persona = persona;
    }
}
