/*
 * Gives AI behavior handlers one shared per-tick toolkit. It covers movement (per-agent cached
 * paths, flow-field chasing, smoothed velocity with crowd separation), outside control orders,
 * target selection for creatures, bots and player minions, engagement facts, boss enrage and area
 * slams, and distance-based decision throttling. Every movement route ends in ApplySmoothMovement,
 * which only writes VelocityX and VelocityZ and never moves the position itself. State changes
 * append to StateChangedEvents, and paths live in CachedPaths and PathUpdateTick, so those
 * init-only collections must be supplied before any movement call. Spatial queries reuse scratch
 * lists that are cleared at the start of each query. Per-agent path and avenge data is dropped
 * through ClearAgentData.
 */
using CombatCore.Animation;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>
/// Shared state, services and low-level navigation/targeting utilities used by
/// every AI behavior handler. Behaviors borrow a context from the coordinator
/// for the duration of a tick; none of them own shared fields of their own.
/// </summary>
public sealed class AIBehaviorContext
{
    /// <summary>
    /// Starts far in the past so that the first blocked-fallback diagnostic is not held back by the
    /// 25-tick throttle in LogBlockedDirectFallback.
    /// </summary>
    private int _lastPathDiagTick = -1000;
    /// <summary>
    /// A cached path is reused while fewer than 20 ticks have passed since it was computed. For
    /// example, a path computed at tick 100 serves ticks 100 to 119 and is recomputed at tick 120.
    /// </summary>
    private const int PathRecheckInterval = 20;
    /// <summary>
    /// The separation radius is max(radius * 2.4, radius + 0.5). For radius 0.5 that is max(1.2,
    /// 1.0) = 1.2, and for radius 0.2 it is max(0.48, 0.7) = 0.7.
    /// </summary>
    private const float SeparationRadiusMultiplier = 2.4f;
    /// <summary>
    /// Scale of the unit separation vector added to the unit desired direction before
    /// renormalizing, so separation can bend a heading but never reverse it.
    /// </summary>
    private const float SeparationWeight = 0.55f;
    /// <summary>
    /// Also used throughout as a generic floor for tiny squared lengths and as a divide-by-zero
    /// guard for health and speed denominators.
    /// </summary>
    private const float SeparationEpsilon = 0.0001f;

    private static readonly bool DebugAiPathing = SimulationDebugFlags.DebugPhysicsVerbose;

    // Shared scratch lists for the AI's per-tick spatial queries. SpatialHash /
    // SpatialHashGrid3D queries append into a caller-supplied List; reusing these
    // (cleared each call) removes the per-agent allocations.
    private readonly List<(int, float)> _separationAgents = new(16);
    /// <summary>
    /// Each list below is cleared at the start of the query that fills it. Some are shared between
    /// methods (_hostileAgentQuery, _hostilePlayerQuery, _squadThreatQuery), so their contents are
    /// only meaningful until the next query of the same kind.
    /// </summary>
    private readonly List<(int, float)> _lodPlayerQuery = new(8);
    private readonly List<(int, float)> _hostilePlayerQuery = new(8);
    private readonly List<(int, float)> _hostileAgentQuery = new(8);
    /// <summary>
    /// Holds the filtered player candidates of TryFindDistributedHostilePlayer, which sorts them by
    /// entity id before picking one.
    /// </summary>
    private readonly List<(int EntityId, float CandidateDistanceSq)> _distributedPlayerScratch = new(8);
    private readonly List<(int, float)> _allyQuery = new(16);
    private readonly List<(int, float)> _slamQuery = new(8);
    private readonly List<(int, float)> _squadThreatQuery = new(8);
    /// <summary>
    /// Avenge latch keyed by agent entity id. It stores the player attacker chosen by
    /// TryGetAllyAvengeTarget and the tick at which that choice stops being reused.
    /// </summary>
    private readonly Dictionary<int, (int attackerId, int expiresAtTick)> _avenge = new();
    /// <summary>
    /// Per-arena flag meaning "a live, spawned player minion exists here". It is rebuilt at most
    /// once per simulation tick by HasAlivePlayerMinionInArena.
    /// </summary>
    private readonly Dictionary<int, bool> _minionPresenceByArena = new();
    /// <summary>
    /// Tick the minion-presence cache was built for. The value -1 forces a rebuild on the first
    /// lookup.
    /// </summary>
    private int _minionPresenceCacheTick = -1;
    // Creatures are tuned as formidable opponents: player-parity move speed
    // still felt too fast, so every AI-driven movement speed is scaled down.
    internal const float CreatureMoveSpeedScale = 0.75f;
    // Catch-up boost: a chaser lagging behind a fleeing player has its movement speed
    // doubled whenever the target is far away (distance > 25% of the arena size).
    private const float CatchUpFarArenaFraction = 0.25f;
    /// <summary>
    /// Applied when the target is farther than a quarter of the arena size. With the 50m fallback
    /// size, the boost starts beyond 12.5m.
    /// </summary>
    private const float CatchUpSpeedMultiplier = 2f;
    /// <summary>
    /// Arena size used when the multi-arena layout has no positive size for the agent's arena
    /// index.
    /// </summary>
    private const float DefaultArenaSizeFallback = 50f;

    // LOD distance tiers (squared, vs the nearest hostile player): tier0 re-decides every
    // tick (<= 20m), tier1 every 2nd tick (<= 45m), tier2 every 4th tick (beyond 45m).
    private const float LodTier0RangeSq = 400f;
    /// <summary>
    /// 2025 (45m squared). Hostiles between 20m and 45m give a decision period of 2.
    /// </summary>
    private const float LodTier1RangeSq = 45f * 45f;
    /// <summary>
    /// The query radius equals the tier-1 range, so any hostile beyond it is simply not found, and
    /// the agent falls into the every-4th-tick tier.
    /// </summary>
    private const float LodQueryRadius = 45f;

    // Escape-position probing: a flee target is considered blocked when the base
    // spot would lie inside an impassable navigation cell.
    private const float EscapeProbeDistance = 1.5f;

    // MOBA-lite avenge latch: an ally playing a protective role may pile onto the
    // hero that just hit a low-HP squadmate, for a short bounded window.
    private const int AvengeLatchTicks = 90;
    /// <summary>
    /// Minimum PackLoyalty for TryGetAllyAvengeTarget to consider avenging at all.
    /// </summary>
    private const float AvengeLoyaltyThreshold = 0.5f;

    /// <summary>
    /// Distance at which a MoveTo order counts as arrived and an attack-incapable agent stops
    /// following its commanded target.
    /// </summary>
    private const float ControlArrivalThreshold = 1.5f;

    // Courage-weighted balanced stance: a minion with courage c may preempt a
    // hostile that is closing within BalancedPreemptiveRadius * Clamp(1 + (c - 1) * 0.25, 0.8, 1.2).
    internal const float BalancedPreemptiveRadius = 12f;
    /// <summary>
    /// For example, courage 2 gives 1 + 1 * 0.25 = 1.25, clamped to 1.2, so the radius is 14.4m.
    /// Courage 0.5 gives 0.875, so the radius is 10.5m.
    /// </summary>
    internal const float BalancedCourageRadiusInfluence = 0.25f;

    // Window (ticks) in which a hit on the minion's owner still counts as an attack.
    private const int OwnerDefenseWindowTicks = 250;
    // Radius for detecting a hostile that is already committed to a strike.
    private const float ImminentThreatScanRadius = 16f;
    // Balanced stance also intercepts hostiles heading toward a squad member.
    private const float BalancedIntentScanRadius = 18f;

    // Services
    public SquadRegistry? Squads { get; init; }
    /// <summary>
    /// The nullable services are optional. EnemySkills and ProjectileSystem are not used here, and
    /// StatusEffects and Squads are null-checked before use.
    /// </summary>
    public EnemySkillRuntime? EnemySkills { get; set; }
    /// <summary>
    /// Required: almost every query and lookup in this class goes through Simulation.
    /// </summary>
    public SimulationContext Simulation { get; init; } = null!;
    public DamageSystem DamageSystem { get; init; } = null!;
    public bool EnableArmyCombat { get; init; }
    public StatusEffectSystem? StatusEffects { get; set; }
    public ProjectileSystem? ProjectileSystem { get; set; }

    /// <summary>
    /// Uses the creature template's damage type when the agent has a positive template id that
    /// GameData resolves. A null agent, or an unresolved or zero template, yields Physical.
    /// </summary>
    public DamageType ResolveDamageType(AIAgentState? agent)
    {
        if (agent != null && agent.CreatureTemplateId > 0
            && Simulation.GameData.TryGetCreature(agent.CreatureTemplateId, out var creature))
        {
            return creature.DamageType;
        }
        return DamageType.Physical;
    }

    /// <summary>
    /// In multi-arena mode, prefers the grid under the given position and falls back to the grid of
    /// arenaIndex. Without multi-arena, only the position is used and arenaIndex is ignored. The
    /// result can be null, which movement callers treat as open ground.
    /// </summary>
    public NavigationGrid? ResolveNavigationGrid(float worldX, float worldZ, int arenaIndex)
    {
        if (Simulation.MultiArena != null)
        {
            if (Simulation.TryResolveArenaGrid(worldX, worldZ, out _, out var grid) && grid != null)
            {
                return grid;
            }

            return Simulation.GetGridForArena(arenaIndex);
        }

        return Simulation.GetGridForPosition(worldX, worldZ);
    }

    // Result collections
    public List<AIStateChangedEvent> StateChangedEvents { get; init; } = null!;
    public List<AITargetChangedEvent> TargetChangedEvents { get; init; } = null!;
    public List<AIAttackEvent> AttackEvents { get; init; } = null!;
    /// <summary>
    /// Keyed by agent entity id. An empty list means no path was found, and the empty result stays
    /// cached until the next recheck.
    /// </summary>
    public Dictionary<int, List<System.Numerics.Vector3>> CachedPaths { get; init; } = null!;
    /// <summary>
    /// Tick at which each agent's cached path was last computed. It is read by MoveAlongPath to
    /// decide when to recompute.
    /// </summary>
    public Dictionary<int, int> PathUpdateTick { get; init; } = null!;

    // Diagnostic
    public AiCombatStats CombatStats { get; } = new AiCombatStats();

    // Positioning upgrade: safe-engagement integer distance contest (default ON).
    public bool EnableRangedStandoff { get; set; } = true;

    // Positioning upgrade: BFS flow fields for crowd chasing (default ON).
    private readonly FlowFieldCache _flowFields = new();
    /// <summary>
    /// When on, MoveTowardEntity tries the shared flow field before per-agent pathing for live
    /// player targets.
    /// </summary>
    public bool EnableFlowFields { get; set; } = true;

    // Archetype gameplay: engagement-stance decision layer and boss phases/abilities (default ON).
    public bool EnableEngagementStance { get; set; } = true;
    public bool EnableCreatureAbilities { get; set; } = true;

    // Toggle for moving while attacking under outside orders (default OFF).
    public bool EnableMoveWhileAttacking { get; set; }

    /// <summary>
    /// Resolves an agent's outside order state. <c>Pursue</c> means the order still leaves
    /// it able to attack its commanded target; <c>PursueAndStrike</c> is the same for an
    /// immediate attack order; <c>Handled</c> means the order owns movement/state;
    /// <c>None</c> defers to default AI behavior.
    /// </summary>
    public ControlDirective ApplyControlOverride(AIAgentState agent, int currentTick, bool supportsAttack, out int commandedTargetId)
    {
        // Cleared first so that every return path leaves the out value defined. Only the attack
        // and follow modes set it to a real id.
        commandedTargetId = 0;
        // An order is live while currentTick < ExpiresAtTick. For example, with ExpiresAtTick 100,
        // tick 99 still obeys and tick 100 returns None. An expired override is not removed here,
        // only ignored.
        if (agent.ControlOverride is not { } control || currentTick >= control.ExpiresAtTick)
        {
            return ControlDirective.None;
        }

        switch (control.Mode)
        {
            // Hold stops the agent in Idle every tick the order is live and claims movement, so
            // default behavior never runs.
            case AgentControlMode.Hold:
                if (agent.State.CurrentState != AIState.Idle)
                {
                    TransitionState(agent, AIState.Idle, currentTick);
                }

                ClearMovement(agent);
                return ControlDirective.Handled;
            case AgentControlMode.MoveTo:
            {
                // MoveTo targets a ground point at Y = 0 built from the order's X and Z.
                var destination = new System.Numerics.Vector3(control.DestX, 0f, control.DestZ);
                // Arrival ends movement but not the order, so the agent keeps re-entering this
                // branch and stays idle until the order expires.
                if (System.Numerics.Vector3.Distance(agent.Position, destination) <= ControlArrivalThreshold)
                {
                    if (agent.State.CurrentState != AIState.Idle)
                    {
                        TransitionState(agent, AIState.Idle, currentTick);
                    }

                    ClearMovement(agent);
                    return ControlDirective.Handled;
                }

                if (agent.State.CurrentState != AIState.Moving)
                {
                    TransitionState(agent, AIState.Moving, currentTick);
                }

                // Uses the normal cached-path walker at speed scale 1, so there is no catch-up
                // boost under a MoveTo order.
                MoveAlongPath(agent, destination, currentTick);
                return ControlDirective.Handled;
            }
            case AgentControlMode.Steer:
            {
                // In Steer mode, DestX and DestZ are read as a direction, not a point. A near-zero
                // vector (squared length ≤ 0.0001) means stop.
                var direction = new System.Numerics.Vector3(control.DestX, 0f, control.DestZ);
                if (direction.LengthSquared() <= SeparationEpsilon)
                {
                    if (agent.State.CurrentState != AIState.Idle)
                    {
                        TransitionState(agent, AIState.Idle, currentTick);
                    }

                    ClearMovement(agent);
                }
                else
                {
                    direction = System.Numerics.Vector3.Normalize(direction);
                    if (agent.State.CurrentState != AIState.Moving)
                    {
                        TransitionState(agent, AIState.Moving, currentTick);
                    }

                    // Steering bypasses pathfinding and uses the agent's plain move speed.
                    // Separation and the creature speed scale are still applied inside
                    // ApplySmoothMovement.
                    ApplySmoothMovement(agent, direction, agent.Agent.MoveSpeed);
                    // Faces a point 2m ahead along the steering direction so that the heading
                    // matches the commanded direction.
                    UpdateFacingDirection(agent, agent.Position + (direction * 2f));
                }

                return ControlDirective.Handled;
            }
            // The three targeted modes share handling. They differ only in the directive returned
            // to attack-capable agents.
            case AgentControlMode.AttackTarget:
            case AgentControlMode.Follow:
            case AgentControlMode.AttackNow:
                commandedTargetId = control.TargetEntityId;
                // An agent that cannot attack walks toward the commanded target until within 1.5m.
                // It stays idle when the target id is 0 or its position cannot be resolved in the
                // agent's arena.
                if (!supportsAttack)
                {
                    if (commandedTargetId != 0
                        && Simulation.TryGetEntityPosition(commandedTargetId, out var fallbackTargetPosition, agent.ArenaIndex)
                        && System.Numerics.Vector3.Distance(agent.Position, fallbackTargetPosition) > ControlArrivalThreshold)
                    {
                        if (agent.State.CurrentState != AIState.Moving)
                        {
                            TransitionState(agent, AIState.Moving, currentTick);
                        }

                        MoveAlongPath(agent, fallbackTargetPosition, currentTick);
                    }
                    else
                    {
                        if (agent.State.CurrentState != AIState.Idle)
                        {
                            TransitionState(agent, AIState.Idle, currentTick);
                        }

                        ClearMovement(agent);
                    }

                    return ControlDirective.Handled;
                }

                // For attack-capable agents, movement and state are left to the caller. AttackNow
                // asks for an immediate strike, while AttackTarget and Follow only pursue.
                return control.Mode == AgentControlMode.AttackNow
                    ? ControlDirective.PursueAndStrike
                    : ControlDirective.Pursue;
            default:
                return ControlDirective.None;
        }
    }

    /// <summary>
    /// Facing is kept horizontal and unit length. It is left unchanged when the target is within
    /// about 0.01m (squared length ≤ 0.0001), which avoids normalizing a zero vector.
    /// </summary>
    public void UpdateFacingDirection(AIAgentState agent, System.Numerics.Vector3 targetPosition)
    {
        System.Numerics.Vector3 toTarget = targetPosition - agent.Position;
        if (toTarget.LengthSquared() > SeparationEpsilon)
        {
            var state = agent.State;
            state.FacingDirection = System.Numerics.Vector3.Normalize(
                new System.Numerics.Vector3(toTarget.X, 0, toTarget.Z));
            agent.State = state;
        }
    }

    /// <summary>
    /// Follows a grid path toward the target. The path is recomputed only every PathRecheckInterval
    /// ticks, so between rechecks the agent walks a path computed for where the target was then.
    /// Only the final fallback waypoint uses the live target position.
    /// </summary>
    public void MoveAlongPath(AIAgentState agent, System.Numerics.Vector3 targetPosition, int currentTick, float speedScale = 1f)
    {
        var currentPos = agent.Position;
        var navGrid = ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);

        // Without a navigation grid, the agent moves in a straight line toward the target.
        if (navGrid == null)
        {
            ApplyDirectMovement(agent, targetPosition);
            return;
        }

        // Recomputes when there is no cached path, no recorded compute tick, or the recheck
        // interval has elapsed. The result is cached even when it is empty.
        if (!CachedPaths.TryGetValue(agent.EntityId, out var cachedPath) ||
            !PathUpdateTick.TryGetValue(agent.EntityId, out var lastUpdateTick) ||
            currentTick - lastUpdateTick >= PathRecheckInterval)
        {
            cachedPath = navGrid.FindPath(currentPos, targetPosition);
            CachedPaths[agent.EntityId] = cachedPath;
            PathUpdateTick[agent.EntityId] = currentTick;
        }

        if (cachedPath == null || cachedPath.Count == 0)
        {
            // With no usable path, a straight step is allowed only to an adjacent cell with no
            // wall in the way. Otherwise the agent stops for this tick.
            if (ShouldAllowDirectFallback(agent, targetPosition, navGrid))
            {
                ApplyDirectMovement(agent, targetPosition);
                return;
            }

            LogBlockedDirectFallback(agent, targetPosition, currentTick);
            ClearMovement(agent);
            return;
        }

        // Used when every path point is already within 0.8m, which makes the agent head straight
        // for the live target.
        var nextWaypoint = targetPosition;
        var nextWaypointIndex = -1;

        // Points are never removed from the cached path. Each tick scans from the start, and the
        // first point farther than 0.8m becomes the next waypoint, so nearer leading points count
        // as reached.
        for (int i = 0; i < cachedPath.Count; i++)
        {
            var distToPoint = System.Numerics.Vector3.Distance(currentPos, cachedPath[i]);
            if (distToPoint > 0.8f)
            {
                nextWaypointIndex = i;
                nextWaypoint = cachedPath[i];
                break;
            }
        }

        // Corner smoothing: near a waypoint that is not the last, the aim point slides toward the
        // following waypoint. The blend is 1 - d / 1.5, and the lerp uses half of it. For d = 0.9,
        // the blend is 0.4 and the aim is 20% of the way to the next waypoint. Because d > 0.8,
        // the shift never exceeds about 23%.
        if (nextWaypointIndex >= 0 && nextWaypointIndex < cachedPath.Count - 1)
        {
            var distToCurrentWaypoint = System.Numerics.Vector3.Distance(currentPos, cachedPath[nextWaypointIndex]);
            if (distToCurrentWaypoint < 1.5f)
            {
                var currentWp = cachedPath[nextWaypointIndex];
                var nextWp = cachedPath[nextWaypointIndex + 1];
                var blendFactor = 1f - (distToCurrentWaypoint / 1.5f);
                nextWaypoint = System.Numerics.Vector3.Lerp(currentWp, nextWp, blendFactor * 0.5f);
            }
        }

        var direction = nextWaypoint - currentPos;
        // Movement is planar, so height differences between path points and the agent are ignored.
        direction.Y = 0;

        // Stops when the aim point is within 0.1m horizontally (squared 0.01), which avoids
        // normalizing a near-zero vector.
        if (direction.LengthSquared() < 0.01f)
        {
            ClearMovement(agent);
            return;
        }

        direction = System.Numerics.Vector3.Normalize(direction);
        // speedScale carries the chase catch-up boost. ApplySmoothMovement then applies tempo and
        // creature scaling on top.
        ApplySmoothMovement(agent, direction, agent.Agent.MoveSpeed * speedScale);

        // Facing follows the movement direction rather than the final target.
        UpdateFacingDirection(agent, currentPos + direction * 2f);
    }

    /// <summary>
    /// Without a path, direct movement is only allowed toward a neighbouring grid cell
    /// and only when no wall lies between the agent and the target.
    /// </summary>
    private bool ShouldAllowDirectFallback(AIAgentState agent, System.Numerics.Vector3 targetPosition, NavigationGrid navGrid)
    {
        // Adjacency is measured in grid cells with Chebyshev distance ≤ 1, so the same cell and
        // all eight neighbours, diagonals included, qualify.
        var (agentCellX, agentCellZ) = navGrid.WorldToGrid(agent.X, agent.Z);
        var (targetCellX, targetCellZ) = navGrid.WorldToGrid(targetPosition.X, targetPosition.Z);
        bool adjacentCells = Math.Abs(agentCellX - targetCellX) <= 1 && Math.Abs(agentCellZ - targetCellZ) <= 1;
        if (!adjacentCells) return false;

        var layout = ResolveArenaLayout(agent.X, agent.Z, agent.ArenaIndex);
        // Without an arena layout there are no walls to test, so an adjacent-cell step is allowed.
        if (layout == null) return true;

        // The segment test uses the agent's radius, so a wall that would graze the agent's body
        // also blocks the fallback.
        return !WallCollisionHelper.IntersectsAnyWall(layout, agent.X, agent.Z, targetPosition.X, targetPosition.Z, agent.Radius);
    }

    /// <summary>
    /// Resolution order: the arena containing the position, then the arena at arenaIndex, then the
    /// single Simulation.ArenaLayout. The result may be null.
    /// </summary>
    internal ArenaLayout? ResolveArenaLayout(float worldX, float worldZ, int arenaIndex)
    {
        var multiArena = Simulation.MultiArena;
        if (multiArena != null)
        {
            int positionArena = multiArena.GetArenaIndex(worldX, worldZ);
            if (positionArena >= 0 && positionArena < multiArena.Arenas.Length)
            {
                return multiArena.Arenas[positionArena];
            }

            if (arenaIndex >= 0 && arenaIndex < multiArena.Arenas.Length)
            {
                return multiArena.Arenas[arenaIndex];
            }
        }

        return Simulation.ArenaLayout;
    }

    private void LogBlockedDirectFallback(AIAgentState agent, System.Numerics.Vector3 targetPosition, int currentTick)
    {
        // Runs only with the verbose physics debug flag and at most once per 25 ticks. The
        // timestamp is shared by all agents, so one agent's log suppresses every other agent's for
        // that window.
        if (!DebugAiPathing || currentTick - _lastPathDiagTick < 25) return;
        _lastPathDiagTick = currentTick;

        var layout = ResolveArenaLayout(agent.X, agent.Z, agent.ArenaIndex);
        string nearest = "none";
        // Reports the nearest static collider to help explain why the straight fallback was
        // refused.
        if (StaticCollisionProbe.TryFindNearest(layout, agent.X, agent.Z, agent.Radius, out var probe))
        {
            nearest = $"{StaticCollisionProbe.KindName(probe.Kind)} lowJumpable={probe.LowJumpable} "
                + $"center=({probe.Center.X:F1},{probe.Center.Z:F1}) size=({probe.Size.X:F1},{probe.Size.Z:F1}) "
                + $"gap={probe.SurfaceGap:F2} pen={probe.Penetration:F2}";
        }

        SimLogger.Info($"[AIPATHDBG] t={currentTick} agent {agent.EntityId} no path, direct fallback blocked "
            + $"arena={agent.ArenaIndex} pos=({agent.X:F1},{agent.Z:F1}) target=({targetPosition.X:F1},{targetPosition.Z:F1}) "
            + $"nearest={nearest}");
    }

    /// <summary>
    /// Advance is the default whenever squads are off, the registry is missing, or the agent has no
    /// squad.
    /// </summary>
    public SquadTactic GetSquadTactic(AIAgentState agent)
    {
        if (Squads == null || !Squads.EnableSquads) return SquadTactic.Advance;
        var squad = Squads.GetSquadOf(agent.EntityId);
        return squad?.Tactic ?? SquadTactic.Advance;
    }

    /// <summary>
    /// A no-op when the agent is already in newState, so repeated calls from per-tick branches emit
    /// no duplicate events.
    /// </summary>
    public void TransitionState(AIAgentState agent, AIState newState, int currentTick)
    {
        if (agent.State.CurrentState == newState) return;
        var oldState = agent.State.CurrentState;
        var state = agent.State;
        state.TransitionTo(newState, currentTick);
        agent.State = state;
        // The event records the facing after the transition, together with the old and new states.
        StateChangedEvents.Add(new AIStateChangedEvent(
            agent.EntityId, oldState, newState, agent.State.FacingDirection, currentTick));
    }

    /// <summary>
    /// Only horizontal velocity is zeroed. AI state and facing are left as they are.
    /// </summary>
    public void ClearMovement(AIAgentState agent)
    {
        agent.VelocityX = 0f;
        agent.VelocityZ = 0f;
    }

    /// <summary>
    /// Drops the per-agent path cache, path tick and avenge latch. Flow fields and the
    /// minion-presence cache are not affected.
    /// </summary>
    public void ClearAgentData(int agentId)
    {
        CachedPaths.Remove(agentId);
        PathUpdateTick.Remove(agentId);
        _avenge.Remove(agentId);
    }

    public void ClearFlowFields() => _flowFields.Clear();

    /// <summary>
    /// Chaser movement catch-up speed scale: whenever the chaser's target (and
    /// thus the target it may be following) is farther than a fraction of the
    /// arena size, the movement speed is doubled. Per-tick flow-field lookups
    /// read the live target position each frame, so the next frame's velocity
    /// follows the player — the chaser adapts in real time rather than locking
    /// onto a past position.
    /// </summary>
    public void MoveTowardEntity(AIAgentState agent, int targetId, System.Numerics.Vector3 targetPosition, int currentTick)
    {
        // Computed once, so the flow-field branch and the path fallback both run at the same
        // boosted or normal speed.
        float speedScale = ResolveChaseCatchUpScale(agent, targetPosition);

        // Within the agent's own arena, chase along a BFS flow field rooted at the
        // target. Crowds converge instead of each agent re-pathing independently,
        // and the lookup stays valid while the target keeps moving. Any failure
        // falls back to the per-agent path.
        if (EnableFlowFields && targetId != 0)
        {
            // Flow fields are used only when the target id resolves to a living player. Agent
            // targets, and any failed lookup, fall through to MoveAlongPath.
            var player = Simulation.GetPlayerIfExists(targetId);
            if (player != null && player.IsAlive)
            {
                var navGrid = ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
                // The flow direction is two-dimensional (X, Y) and is mapped onto world X and Z
                // below. A near-zero direction counts as a failed lookup.
                if (navGrid != null && _flowFields.TryGetChaseDirection(navGrid, targetId, targetPosition, agent.Position, currentTick, out var flowDir)
                    && flowDir.LengthSquared() > 1e-6f)
                {
                    var desired = new System.Numerics.Vector3(flowDir.X, 0f, flowDir.Y);
                    ApplySmoothMovement(agent, desired, agent.Agent.MoveSpeed * speedScale);
                    UpdateFacingDirection(agent, agent.Position + desired * 2f);
                    return;
                }
            }
        }

        MoveAlongPath(agent, targetPosition, currentTick, speedScale);
    }

    /// <summary>
    /// Catch-up speed scale (x2) applied whenever the chase target is farther than
    /// <see cref="CatchUpFarArenaFraction"/> of the agent's arena size; otherwise 1.0.
    /// </summary>
    private float ResolveChaseCatchUpScale(AIAgentState agent, System.Numerics.Vector3 targetPosition)
    {
        // For example, with an arena size of 60, the threshold is 15 (225 squared). A target 12
        // along X and 10 along Z gives 244 > 225, so the speed doubles. The comparison is strict,
        // so exactly 15m stays at 1.
        var arenaSize = ResolveArenaSize(agent.ArenaIndex);
        var threshold = arenaSize * CatchUpFarArenaFraction;
        var dx = targetPosition.X - agent.X;
        var dz = targetPosition.Z - agent.Z;
        return (dx * dx) + (dz * dz) > (threshold * threshold) ? CatchUpSpeedMultiplier : 1f;
    }

    /// <summary>
    /// Arena size for an arena index from the multi-arena layout, falling back to
    /// 50m when the layout/arena cannot be resolved.
    /// </summary>
    private float ResolveArenaSize(int arenaIndex)
    {
        var multiArena = Simulation.MultiArena;
        // Uses the layout's size only for a valid index with a positive entry. Otherwise the 50m
        // fallback applies.
        if (multiArena != null && arenaIndex >= 0 && arenaIndex < multiArena.ArenaSizes.Length
            && multiArena.ArenaSizes[arenaIndex] > 0f)
        {
            return multiArena.ArenaSizes[arenaIndex];
        }
        return DefaultArenaSizeFallback;
    }

    /// <summary>
    /// Sets velocity from a desired direction. First separation bends the direction, then the speed
    /// is tempo-scaled for attacking and multiplied by 0.75, then the heading is blended 80% toward
    /// the desired direction. Only the direction is smoothed: the speed jumps straight to the
    /// target value with no acceleration ramp.
    /// </summary>
    public void ApplySmoothMovement(AIAgentState agent, System.Numerics.Vector3 desiredDirection, float targetSpeed)
    {
        var separation = ComputeSeparation(agent);
        if (separation.LengthSquared() > SeparationEpsilon)
        {
            // For example, desired (1, 0, 0) plus separation (0, 0, 1) * 0.55 gives (1, 0, 0.55),
            // which normalizes to about (0.876, 0, 0.482). Both inputs are unit length, and the
            // weight is below 1, so the sum cannot cancel to zero.
            desiredDirection = System.Numerics.Vector3.Normalize(desiredDirection + separation * SeparationWeight);
        }
        targetSpeed = CombatTempoTuning.ScaleMovementSpeed(targetSpeed, agent.AttackPhase.IsAttacking);
        // Creature tuning: every AI-driven movement line runs at 3/4 player parity.
        targetSpeed *= CreatureMoveSpeedScale;

        var currentVelocity = new System.Numerics.Vector3(agent.VelocityX, 0, agent.VelocityZ);
        float currentSpeed = currentVelocity.Length();

        // Below 0.1 speed the current heading is unreliable, so the desired direction is used for
        // both ends of the blend.
        System.Numerics.Vector3 currentDirection;
        if (currentSpeed > 0.1f)
        {
            currentDirection = currentVelocity / currentSpeed;
        }
        else
        {
            currentDirection = desiredDirection;
        }

        // The result is 0.2 * current + 0.8 * desired. Even a full reversal, from (-1, 0, 0) to
        // (1, 0, 0), gives (0.6, 0, 0), so turning happens within a single call.
        var blendedDirection = System.Numerics.Vector3.Lerp(currentDirection, desiredDirection, 0.8f);
        if (blendedDirection.LengthSquared() > 0.001f)
        {
            blendedDirection = System.Numerics.Vector3.Normalize(blendedDirection);
        }
        else
        {
            blendedDirection = desiredDirection;
        }

        // The velocity magnitude equals targetSpeed after scaling, whatever speed the agent had
        // before.
        agent.VelocityX = blendedDirection.X * targetSpeed;
        agent.VelocityZ = blendedDirection.Z * targetSpeed;
    }

    /// <summary>
    /// Straight-line movement at the agent's unscaled MoveSpeed. Unlike MoveAlongPath, it ignores
    /// speedScale and does not update facing.
    /// </summary>
    public void ApplyDirectMovement(AIAgentState agent, System.Numerics.Vector3 targetPosition)
    {
        var direction = targetPosition - agent.Position;
        direction.Y = 0;

        // Stops within 0.1m horizontally of the target.
        if (direction.LengthSquared() < 0.01f)
        {
            ClearMovement(agent);
            return;
        }

        direction = System.Numerics.Vector3.Normalize(direction);
        ApplySmoothMovement(agent, direction, agent.Agent.MoveSpeed);
    }

    /// <summary>
    /// Repulsion from nearby live agents. Each neighbour adds its offset divided by the squared
    /// distance, which is a unit vector divided by the distance, so one 0.5m away pushes twice as
    /// hard as one 1m away. The sum is normalized, so only its direction matters.
    /// </summary>
    public System.Numerics.Vector3 ComputeSeparation(AIAgentState agent)
    {
        var position = agent.Position;
        // Radius is floored at 0.01, so zero-radius agents still get a small positive separation
        // radius.
        float radius = System.MathF.Max(agent.Radius, 0.01f);
        float separationRadius = System.MathF.Max(radius * SeparationRadiusMultiplier, radius + 0.5f);

        var separation = System.Numerics.Vector3.Zero;
        _separationAgents.Clear();
        // The query excludes the agent itself by id. Agents from any team and any arena within
        // range are included.
        Simulation.QueryAgentsInRadius(position, separationRadius, _separationAgents, agent.EntityId);
        foreach (var (otherId, _) in _separationAgents)
        {
            var other = Simulation.GetAgentIfExists(otherId);
            if (other == null || !other.IsAlive || !other.IsSpawned) continue;

            float dx = position.X - other.X;
            float dz = position.Z - other.Z;
            float distSq = dx * dx + dz * dz;
            // Neighbours at the same spot are skipped because they give no usable direction and
            // would divide by near zero.
            if (distSq <= SeparationEpsilon) continue;

            float invDistSq = 1f / distSq;
            separation.X += dx * invDistSq;
            separation.Z += dz * invDistSq;
        }

        // Pushes that cancel out, or an empty neighbourhood, give zero. ApplySmoothMovement then
        // leaves the desired direction unbent.
        if (separation.LengthSquared() <= SeparationEpsilon)
            return System.Numerics.Vector3.Zero;

        separation.Y = 0;
        return System.Numerics.Vector3.Normalize(separation);
    }

    // ---- Player-minion diplomacy ---------------------------------------------------

    /// <summary>True for agents summoned by a player (DiplomacyResolver faction rule).</summary>
    private static bool IsPlayerMinion(AIAgentState agent) =>
        BrileTec.Simulation.Diplomacy.DiplomacyResolver.IsPlayerMinion(agent);

    private bool TryResolveMinionOwner(AIAgentState agent, out PlayerState owner) =>
        BrileTec.Simulation.Diplomacy.DiplomacyResolver.TryResolveMinionOwner(Simulation, agent, out owner);

    private bool AreMinionOwnersHostile(AIAgentState agent, AIAgentState candidate) =>
        BrileTec.Simulation.Diplomacy.DiplomacyResolver.AreMinionOwnersHostile(Simulation, agent, candidate);

    /// <summary>
    /// Uses a team comparison only, with no minion diplomacy. It returns 0 when no hostile player
    /// is within 100m in the given arena.
    /// </summary>
    public int FindNearestPlayer(System.Numerics.Vector3 position, int selfEntityId, int selfTeamId, int arenaIndex)
    {
        return TryFindNearestPlayer(position, selfEntityId, selfTeamId, arenaIndex, out int nearestPlayer, out _)
            ? nearestPlayer
            : 0;
    }

    /// <summary>
    /// Companions skip players entirely. Managed bots take a deterministic per-bot player pick
    /// instead of the nearest. Other agents take the nearest player by diplomacy. When the army
    /// gate below is open, a nearer hostile agent can replace the player. Ties go to the lower
    /// entity id. With nothing found, the agent falls back to retaliating against its last
    /// attacker.
    /// </summary>
    public int FindNearestHostile(AIAgentState agent)
    {
        if (agent == null) return 0;

        int nearestTarget = 0;
        float nearestDistanceSq = float.MaxValue;

        if (!agent.IsCompanion)
        {
            bool foundPlayer = agent.IsManagedBot
                ? TryFindDistributedHostilePlayer(agent, out int playerTarget, out float playerDistanceSq)
                : TryFindNearestPlayer(
                        agent.Position,
                        agent.EntityId,
                        agent.TeamId,
                        agent.ArenaIndex,
                        out playerTarget,
                        out playerDistanceSq,
                        agent);
            if (foundPlayer)
            {
                nearestTarget = playerTarget;
                nearestDistanceSq = playerDistanceSq;
            }
        }

        // Agent-vs-agent targets are considered with army combat on, for player minions,
        // or while a player minion is alive in the same arena.
        bool enableArmyCombat = EnableArmyCombat
            || IsPlayerMinion(agent)
            || HasAlivePlayerMinionInArena(agent.ArenaIndex);
        if (!enableArmyCombat)
        {
            if (nearestTarget == 0) return ResolveRetaliationTarget(agent);
            return nearestTarget;
        }

        _hostileAgentQuery.Clear();
        // Agent candidates are searched within a fixed 100m and must share the agent's arena and
        // pass the diplomacy hostility check.
        Simulation.QueryAgentsInRadius(agent.Position, 100f, _hostileAgentQuery, agent.EntityId);
        foreach (var (otherId, otherDistanceSq) in _hostileAgentQuery)
        {
            var other = Simulation.GetAgentIfExists(otherId);
            if (other == null || !other.IsAlive || !other.IsSpawned) continue;
            if (other.ArenaIndex != agent.ArenaIndex) continue;
            if (!DiplomacyResolver.IsAgentHostileToAgent(Simulation, agent, other, EnableArmyCombat)) continue;

            if (IsNearerCandidate(otherDistanceSq, otherId, nearestDistanceSq, nearestTarget))
            {
                nearestDistanceSq = otherDistanceSq;
                nearestTarget = otherId;
            }
        }

        if (nearestTarget == 0) return ResolveRetaliationTarget(agent);
        return nearestTarget;
    }

    /// <summary>
    /// Returns the agent's last damage source only when it is a live, spawned agent in the same
    /// arena that diplomacy marks as opposed. A player damage source is not returned here.
    /// </summary>
    private int ResolveRetaliationTarget(AIAgentState agent)
    {
        if (agent.LastDamageSourceId == 0) return 0;
        var source = Simulation.GetAgentIfExists(agent.LastDamageSourceId);
        if (source == null || !source.IsAlive || !source.IsSpawned) return 0;
        if (source.ArenaIndex != agent.ArenaIndex) return 0;
        if (!DiplomacyResolver.AreAgentsOpposed(Simulation, agent, source)) return 0;
        return source.EntityId;
    }

    /// <summary>
    /// Stance-aware target selection (player bot minions only):
    /// Defensive fights back — last attacker, then anything that attacked the owner in
    /// the last few seconds, then a hostile already committed to a strike on the squad.
    /// Balanced does the same, then intercepts threats aimed at the squad and preempts
    /// hostiles closing in.
    /// Offensive (and non-minions) chase the nearest hostile, same as <see cref="FindNearestHostile"/>.
    /// </summary>
    public int ResolveSquadStanceTarget(AIAgentState agent, int currentTick)
    {
        // Stances only change target choice for player minions. Everything else uses plain
        // nearest-hostile selection.
        if (!IsPlayerMinion(agent))
        {
            return FindNearestHostile(agent);
        }

        // Offensive, and any stance other than Defensive or Balanced, chase the nearest hostile.
        return agent.EffectiveSquadStance(currentTick) switch
        {
            SquadStance.Defensive => ResolveDefensiveTarget(agent, currentTick),
            SquadStance.Balanced => ResolveBalancedTarget(agent, currentTick),
            _ => FindNearestHostile(agent),
        };
    }

    /// <summary>
    /// Priority: whoever struck the minion, then whoever struck its owner within the window, then
    /// the nearest hostile mid-strike on the squad. The first non-zero id wins.
    /// </summary>
    private int ResolveDefensiveTarget(AIAgentState agent, int currentTick)
    {
        int retribution = ResolveMinionSelfRetaliation(agent);
        if (retribution != 0) return retribution;

        int ownerThreat = ResolveOwnerDefenseTarget(agent, currentTick);
        if (ownerThreat != 0) return ownerThreat;

        return FindImminentSquadThreat(agent);
    }

    private int ResolveBalancedTarget(AIAgentState agent, int currentTick)
    {
        int defensive = ResolveDefensiveTarget(agent, currentTick);
        if (defensive != 0) return defensive;

        // Interception: a hostile aiming at the minion, its owner or a squadmate.
        int intercepted = FindSquadThreatByIntent(agent);
        if (intercepted != 0) return intercepted;

        // Courage widens the preemptive reach: brave minions engage hostiles that are
        // closing in, cautious ones stay hunkered down until they are right on top.
        float effectiveCourage = agent.Courage * agent.MoraleCourageScale(currentTick);
        float preemptiveRadius = ResolveBalancedPreemptiveRadius(effectiveCourage);
        float preemptiveRadiusSq = preemptiveRadius * preemptiveRadius;

        int nearestApproaching = 0;
        float nearestApproachingSq = float.MaxValue;
        int nearestWindingUp = 0;
        float nearestWindingUpSq = float.MaxValue;

        _squadThreatQuery.Clear();
        // The query radius is the courage-scaled radius, so hostiles beyond it are never
        // preempted.
        Simulation.QueryAgentsInRadius(agent.Position, preemptiveRadius, _squadThreatQuery, agent.EntityId);
        foreach (var (otherId, distanceSq) in _squadThreatQuery)
        {
            var other = Simulation.GetAgentIfExists(otherId);
            if (!IsHostileAgentCandidate(agent, other)) continue;

            // Hostiles in their Recovery phase fill a separate slot and are chosen ahead of the
            // nearest hostile regardless of distance.
            if (other!.AttackPhase.CurrentPhase == AttackPhase.Recovery
                && IsNearerCandidate(distanceSq, otherId, nearestWindingUpSq, nearestWindingUp))
            {
                nearestWindingUpSq = distanceSq;
                nearestWindingUp = otherId;
            }

            if (IsNearerCandidate(distanceSq, otherId, nearestApproachingSq, nearestApproaching))
            {
                nearestApproachingSq = distanceSq;
                nearestApproaching = otherId;
            }
        }

        // A hostile in its recovery window is preferred; otherwise the nearest hostile
        // inside the pursuit radius, a player taking precedence when it is nearer.
        if (TryFindNearestPlayer(agent.Position, agent.EntityId, agent.TeamId, agent.ArenaIndex, out int player, out float playerDistanceSq, agent)
            && playerDistanceSq <= preemptiveRadiusSq
            && playerDistanceSq < nearestApproachingSq)
        {
            nearestApproaching = player;
        }

        return nearestWindingUp != 0 ? nearestWindingUp : nearestApproaching;
    }

    /// <summary>
    /// Pursuit radius for the Balanced stance, scaled by courage around the neutral value
    /// (c=1) with an influence of ±25%: the result lands in [0.8, 1.2] of the base radius.
    /// </summary>
    internal static float ResolveBalancedPreemptiveRadius(float effectiveCourage) =>
        BalancedPreemptiveRadius * Math.Clamp(
            1f + ((effectiveCourage - 1f) * BalancedCourageRadiusInfluence), 0.8f, 1.2f);

    // Retribution beats defense: a hostile that struck the minion itself takes priority
    // over every defensive target, even ones that merely threaten the owner.
    private int ResolveMinionSelfRetaliation(AIAgentState agent)
    {
        // A hostile agent source is handled first. The code below covers a player source, which
        // ResolveRetaliationTarget does not return.
        int retaliation = ResolveRetaliationTarget(agent);
        if (retaliation != 0) return retaliation;

        int source = agent.LastDamageSourceId;
        // The owner can never become a retaliation target, even after it damaged its own minion.
        if (source == 0 || !TryResolveMinionOwner(agent, out var owner) || source == owner.PlayerId)
        {
            return 0;
        }

        var player = Simulation.GetPlayerIfExists(source);
        // The attacking player must be alive, spawned, in the same arena and hostile to the owner
        // under minion diplomacy.
        if (player != null && player.IsAlive && player.IsSpawned && player.ArenaIndex == agent.ArenaIndex
            && BrileTec.Simulation.Diplomacy.DiplomacyResolver.IsMinionTargetHostile(Simulation, owner, source, player.Team, targetOwnerId: 0))
        {
            return source;
        }

        return 0;
    }

    /// <summary>
    /// The owner's last attacker counts while currentTick - LastAttackedTick ≤ 250. For example, a
    /// hit at tick 1000 is defended through tick 1250. A negative LastAttackedTick means the owner
    /// was never attacked.
    /// </summary>
    private int ResolveOwnerDefenseTarget(AIAgentState agent, int currentTick)
    {
        if (!TryResolveMinionOwner(agent, out var owner)) return 0;
        if (owner.LastAttackedTick < 0
            || currentTick - owner.LastAttackedTick > OwnerDefenseWindowTicks)
        {
            return 0;
        }

        int attackerId = owner.LastAttackerId;
        // The minion never targets itself, even if it was recorded as the owner's attacker.
        if (attackerId == 0 || attackerId == agent.EntityId) return 0;

        var attackerAgent = Simulation.GetAgentIfExists(attackerId);
        // When the id resolves to an agent, the player branch is not tried, even if the agent
        // fails the checks.
        if (attackerAgent != null)
        {
            // Sibling minions of the same owner are excluded before the diplomacy check.
            if (attackerAgent is { IsAlive: true, IsSpawned: true }
                && attackerAgent.ArenaIndex == agent.ArenaIndex
                && !(IsPlayerMinion(attackerAgent) && attackerAgent.OwnerPlayerId == agent.OwnerPlayerId)
                && BrileTec.Simulation.Diplomacy.DiplomacyResolver.AreAgentsOpposed(Simulation, agent, attackerAgent))
            {
                return attackerId;
            }
            return 0;
        }

        var attackerPlayer = Simulation.GetPlayerIfExists(attackerId);
        // A player attacker must be alive, spawned, in the same arena, not the owner, and hostile
        // to the owner.
        if (attackerPlayer != null && attackerPlayer.IsAlive && attackerPlayer.IsSpawned
            && attackerPlayer.ArenaIndex == agent.ArenaIndex
            && attackerId != owner.PlayerId
            && BrileTec.Simulation.Diplomacy.DiplomacyResolver.IsMinionTargetHostile(Simulation, owner, attackerId, attackerPlayer.Team, targetOwnerId: 0))
        {
            return attackerId;
        }
        return 0;
    }

    // Imminent threat: a hostile already locked into a strike on the minion or its owner,
    // within melee+projectile reach. Checked in both defensive stances.
    private int FindImminentSquadThreat(AIAgentState agent) =>
        FindNearestSquadThreat(agent, ImminentThreatScanRadius, requireWindupLock: true);

    // Balanced-only intent prediction: a hostile whose target is already the minion or
    // its owner (pursuit line), even outside the immediate strike window.
    private int FindSquadThreatByIntent(AIAgentState agent) =>
        FindNearestSquadThreat(agent, BalancedIntentScanRadius, requireWindupLock: false);

    /// <summary>
    /// Nearest hostile threatening the squad. In windup-lock mode the hostile must be in Windup or
    /// Active with its locked target in the squad. In intent mode either its current target or its
    /// locked target in the squad is enough, in any phase.
    /// </summary>
    private int FindNearestSquadThreat(AIAgentState agent, float radius, bool requireWindupLock)
    {
        int nearestThreat = 0;
        float nearestDistanceSq = float.MaxValue;

        _squadThreatQuery.Clear();
        Simulation.QueryAgentsInRadius(agent.Position, radius, _squadThreatQuery, agent.EntityId);
        foreach (var (otherId, otherDistanceSq) in _squadThreatQuery)
        {
            var other = Simulation.GetAgentIfExists(otherId);
            if (!IsHostileAgentCandidate(agent, other)) continue;

            bool lockedOnSquad = requireWindupLock
                ? other!.AttackPhase.CurrentPhase is AttackPhase.Windup or AttackPhase.Active
                    && IsThreatToSquad(agent, other.AttackPhase.LockedTargetId)
                : IsThreatToSquad(agent, other!.State.TargetEntityId)
                    || IsThreatToSquad(agent, other.AttackPhase.LockedTargetId);
            if (!lockedOnSquad) continue;

            if (IsNearerCandidate(otherDistanceSq, otherId, nearestDistanceSq, nearestThreat))
            {
                nearestDistanceSq = otherDistanceSq;
                nearestThreat = otherId;
            }
        }

        return nearestThreat;
    }

    /// <summary>True when a targeted entity is the minion's own owner or one of its squad members.</summary>
    private bool IsThreatToSquad(AIAgentState minion, int threatenedId)
    {
        // Id 0 means no target and never counts as a threat.
        if (threatenedId == 0) return false;
        // The id is compared against both the minion's own entity id and its owner's player id.
        if (threatenedId == minion.EntityId || threatenedId == minion.OwnerPlayerId) return true;
        var otherAgent = Simulation.GetAgentIfExists(threatenedId);
        // Other minions count as squad when they are player minions with the same owner.
        return otherAgent != null && IsPlayerMinion(otherAgent) && otherAgent.OwnerPlayerId == minion.OwnerPlayerId;
    }

    /// <summary>
    /// Null-safe hostility filter: alive, spawned, same arena and hostile by diplomacy. Callers
    /// rely on a true result to use the candidate with the null-forgiving operator.
    /// </summary>
    private bool IsHostileAgentCandidate(AIAgentState agent, AIAgentState? candidate)
    {
        if (candidate == null || !candidate.IsAlive || !candidate.IsSpawned) return false;
        if (candidate.ArenaIndex != agent.ArenaIndex) return false;
        return DiplomacyResolver.IsAgentHostileToAgent(Simulation, agent, candidate, EnableArmyCombat);
    }

    /// <summary>
    /// Roamers take a distributed player pick, then any nearer agent within 40m. Agents are
    /// filtered by team only, not by diplomacy, and world-anchored agents are skipped. Ties go to
    /// the lower id.
    /// </summary>
    public bool TryFindRoamerTarget(AIAgentState agent, out int targetId)
    {
        targetId = 0;
        if (agent == null) return false;

        int nearestTarget = 0;
        float nearestDistanceSq = float.MaxValue;
        if (TryFindDistributedHostilePlayer(agent, out int playerTarget, out float playerDistanceSq))
        {
            nearestTarget = playerTarget;
            nearestDistanceSq = playerDistanceSq;
        }

        _hostileAgentQuery.Clear();
        Simulation.QueryAgentsInRadius(agent.Position, 40f, _hostileAgentQuery, agent.EntityId);
        foreach (var (otherId, otherDistanceSq) in _hostileAgentQuery)
        {
            var other = Simulation.GetAgentIfExists(otherId);
            if (other == null || !other.IsAlive || !other.IsSpawned) continue;
            if (other.ArenaIndex != agent.ArenaIndex) continue;
            if (other.TeamId == agent.TeamId) continue;
            if (other.IsWorldAnchored) continue;

            if (IsNearerCandidate(otherDistanceSq, otherId, nearestDistanceSq, nearestTarget))
            {
                nearestDistanceSq = otherDistanceSq;
                nearestTarget = otherId;
            }
        }

        targetId = nearestTarget;
        return nearestTarget != 0;
    }

    /// <summary>
    /// Searches 100m for the nearest living, spawned player in the arena. Hostility comes from
    /// minion diplomacy when an agent is given, or from a team comparison otherwise. The agent's
    /// own id is skipped in case it appears among players.
    /// </summary>
    private bool TryFindNearestPlayer(
        System.Numerics.Vector3 position,
        int selfEntityId,
        int selfTeamId,
        int arenaIndex,
        out int nearestPlayer,
        out float nearestDistanceSq,
        AIAgentState? minionForDiplomacy = null)
    {
        _hostilePlayerQuery.Clear();
        Simulation.QueryPlayersInRadius(position, 100f, _hostilePlayerQuery);

        nearestPlayer = 0;
        nearestDistanceSq = float.MaxValue;

        foreach (var (otherId, otherDistanceSq) in _hostilePlayerQuery)
        {
            if (otherId == selfEntityId) continue;
            var other = Simulation.GetPlayerIfExists(otherId);
            if (other == null || !other.IsAlive || !other.IsSpawned) continue;
            bool hostile = minionForDiplomacy != null
                ? BrileTec.Simulation.Diplomacy.DiplomacyResolver.CanAgentDamagePlayer(Simulation, minionForDiplomacy, other)
                : other.TeamId != selfTeamId;
            if (!hostile) continue;
            if (other.ArenaIndex != arenaIndex) continue;

            if (IsNearerCandidate(otherDistanceSq, otherId, nearestDistanceSq, nearestPlayer))
            {
                nearestDistanceSq = otherDistanceSq;
                nearestPlayer = otherId;
            }
        }

        // nearestDistanceSq stays at float.MaxValue when nothing is found.
        return nearestPlayer != 0;
    }

    /// <summary>
    /// Spreads bots across hostile players instead of all taking the nearest. Candidates are sorted
    /// by id and indexed by the bot's id modulo their count. For example, bot 17 with players 3, 8
    /// and 12 gets 17 % 3 = 2, which is player 12. The distance returned belongs to the chosen
    /// player and need not be the nearest.
    /// </summary>
    private bool TryFindDistributedHostilePlayer(AIAgentState agent, out int chosenPlayer, out float chosenDistanceSq)
    {
        chosenPlayer = 0;
        chosenDistanceSq = float.MaxValue;

        float maxAggroRange = agent.Agent.AggroRange;
        // AggroRange limits candidates only when it lies in (0, 100). Otherwise every player
        // within the 100m query qualifies.
        float maxAggroRangeSq = maxAggroRange > 0f && maxAggroRange < 100f
            ? maxAggroRange * maxAggroRange
            : float.MaxValue;

        _hostilePlayerQuery.Clear();
        Simulation.QueryPlayersInRadius(agent.Position, 100f, _hostilePlayerQuery);

        _distributedPlayerScratch.Clear();
        foreach (var (otherId, otherDistanceSq) in _hostilePlayerQuery)
        {
            if (otherId == agent.EntityId) continue;
            if (otherDistanceSq > maxAggroRangeSq) continue;
            var other = Simulation.GetPlayerIfExists(otherId);
            if (other == null || !other.IsAlive || !other.IsSpawned) continue;
            // Diplomacy gate: skip teammates.
            if (other.TeamId == agent.TeamId) continue;
            if (other.ArenaIndex != agent.ArenaIndex) continue;
            _distributedPlayerScratch.Add((otherId, otherDistanceSq));
        }

        if (_distributedPlayerScratch.Count == 0)
            return false;

        if (_distributedPlayerScratch.Count == 1)
        {
            var only = _distributedPlayerScratch[0];
            chosenPlayer = only.EntityId;
            chosenDistanceSq = only.CandidateDistanceSq;
            return true;
        }

        // Sorting by id makes the pick independent of the spatial-query order, so a bot keeps the
        // same target while the candidate set is unchanged.
        _distributedPlayerScratch.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));
        // The unsigned cast keeps the index non-negative even for a negative entity id.
        int index = (int)((uint)agent.EntityId % (uint)_distributedPlayerScratch.Count);
        var selected = _distributedPlayerScratch[index];
        chosenPlayer = selected.EntityId;
        chosenDistanceSq = selected.CandidateDistanceSq;
        return true;
    }

    /// <summary>
    /// Scans all agents once per simulation tick and caches which arenas hold a live player minion.
    /// Later calls in the same tick only read the dictionary.
    /// </summary>
    private bool HasAlivePlayerMinionInArena(int arenaIndex)
    {
        int tick = Simulation.CurrentTick;
        if (_minionPresenceCacheTick != tick)
        {
            _minionPresenceByArena.Clear();
            foreach (var agent in Simulation.GetAllAgents())
            {
                if (agent == null || !agent.IsAlive || !agent.IsSpawned) continue;
                if (!IsPlayerMinion(agent)) continue;
                _minionPresenceByArena[agent.ArenaIndex] = true;
            }

            _minionPresenceCacheTick = tick;
        }

        return _minionPresenceByArena.TryGetValue(arenaIndex, out bool hasMinion) && hasMinion;
    }

    /// <summary>
    /// A non-leader, non-minion squad member adopts its leader's current target when squads are
    /// enabled and the leader is alive. The target itself is not checked for being alive or in
    /// range.
    /// </summary>
    public bool TryGetFollowerTarget(AIAgentState agent, out int targetId)
    {
        targetId = 0;
        if (Squads == null || !Squads.EnableSquads) return false;
        if (IsPlayerMinion(agent)) return false;

        var squad = Squads.GetSquadOf(agent.EntityId);
        if (squad == null || squad.LeaderId == agent.EntityId) return false;

        var leader = Simulation.GetAgentIfExists(squad.LeaderId);
        if (leader == null || !leader.IsAlive) return false;

        int leaderTarget = leader.State.TargetEntityId;
        if (leaderTarget == 0) return false;

        targetId = leaderTarget;
        return true;
    }

    /// <summary>
    /// Pure facts the engagement-stance decision-maker needs about one (agent, threat)
    /// pairing. Keeping EngagementPolicy free of entity lookups is what makes it
    /// unit-testable; this is the single place those lookups are resolved.
    /// </summary>
    public EngagementFacts BuildEngagementFacts(AIAgentState agent, int threatId, System.Numerics.Vector3 threatPosition, float effectiveAttackRange)
    {
        // Max health is floored at a tiny positive value, so a zero maximum gives a huge ratio
        // instead of a division by zero.
        float maxHealth = MathF.Max(agent.Vitals.MaxHealth, SeparationEpsilon);
        float healthPct = agent.Vitals.Health / maxHealth;
        float threatDistance = System.Numerics.Vector3.Distance(agent.Position, threatPosition);

        float threatMoveSpeed = ResolveThreatMoveSpeed(threatId);
        // For example, agent speed 4 against a player with speed 3, which counts as 6, gives a
        // ratio of about 0.67, so the agent reads as slower.
        float speedRatio = agent.Agent.MoveSpeed / MathF.Max(threatMoveSpeed, SeparationEpsilon);

        // Allies are same-team, same-arena, live agents within 7m, with the agent itself excluded.
        int nearbyAllies = CountNearbyAllies(agent, 7f);
        bool blocked = IsEscapeBlocked(agent, threatPosition);

        return new EngagementFacts(
            healthPct,
            threatDistance,
            effectiveAttackRange,
            speedRatio,
            nearbyAllies,
            agent.Courage * agent.MoraleCourageScale(Simulation.CurrentTick),
            agent.Agent.FleeHealthRatio,
            blocked,
            agent.NeverFlee);
    }

    // Morale-forced avenge: a fresh (non-expired) avenge target flagged by the morale
    // system, unless the agent is a player minion in the defensive stance.
    public bool TryGetMoraleAvengeTarget(AIAgentState agent, int currentTick, out int targetId)
    {
        targetId = 0;
        // The morale avenge target is honored only before MoraleExpiresAtTick. Defensive player
        // minions ignore it.
        if (agent.MoraleAvengeTargetId == 0 || currentTick >= agent.MoraleExpiresAtTick) return false;
        if (IsPlayerMinion(agent)
            && agent.EffectiveSquadStance(currentTick) == SquadStance.Defensive)
        {
            return false;
        }

        // Only agent targets qualify. They must be alive, spawned, opposed by diplomacy and in the
        // same arena.
        var agentTarget = Simulation.GetAgentIfExists(agent.MoraleAvengeTargetId);
        if (agentTarget is { IsAlive: true, IsSpawned: true }
            && BrileTec.Simulation.Diplomacy.DiplomacyResolver.AreAgentsOpposed(Simulation, agent, agentTarget)
            && agentTarget.ArenaIndex == agent.ArenaIndex)
        {
            targetId = agentTarget.EntityId;
            return true;
        }

        return false;
    }

    private float ResolveThreatMoveSpeed(int threatId)
    {
        // Unknown or zero threats get a neutral speed of 1.
        if (threatId == 0) return 1f;

        var player = Simulation.GetPlayerIfExists(threatId);
        // The id is tried as a player before an agent. A player's speed is doubled, and both kinds
        // are floored at 0.01.
        if (player != null) return MathF.Max(0.01f, player.MoveSpeed * 2f);

        var threatAgent = Simulation.GetAgentIfExists(threatId);
        if (threatAgent != null) return MathF.Max(0.01f, threatAgent.Agent.MoveSpeed);

        return 1f;
    }

    /// <summary>
    /// Counts live, spawned agents of the same team and arena within the radius. The agent itself
    /// is excluded by the query.
    /// </summary>
    public int CountNearbyAllies(AIAgentState agent, float radius)
    {
        _allyQuery.Clear();
        Simulation.QueryAgentsInRadius(agent.Position, radius, _allyQuery, agent.EntityId);
        int count = 0;
        foreach (var (candidateId, _) in _allyQuery)
        {
            var candidate = Simulation.GetAgentIfExists(candidateId);
            if (candidate == null || !candidate.IsAlive || !candidate.IsSpawned) continue;
            if (candidate.ArenaIndex != agent.ArenaIndex) continue;
            if (candidate.TeamId != agent.TeamId) continue;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Probes one point 1.5m directly away from the threat. Without a navigation grid, escape is
    /// never reported as blocked.
    /// </summary>
    public bool IsEscapeBlocked(AIAgentState agent, System.Numerics.Vector3 threatPosition)
    {
        var navGrid = ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
        if (navGrid == null) return false;

        var away = agent.Position - threatPosition;
        away.Y = 0f;
        // When the agent and the threat coincide, the probe direction defaults to +Z.
        away = away.LengthSquared() < SeparationEpsilon
            ? System.Numerics.Vector3.UnitZ
            : System.Numerics.Vector3.Normalize(away);

        var probe = agent.Position + away * EscapeProbeDistance;
        return !navGrid.IsWalkable(probe.X, probe.Z);
    }

    /// <summary>
    /// Protective squadmates with PackLoyalty ≥ 0.5 avenge an ally under 60% health by targeting
    /// the player who last damaged it. The choice is latched for 90 ticks and reused while that
    /// player is alive. For example, a latch set at tick 500 is reused through tick 589.
    /// </summary>
    public bool TryGetAllyAvengeTarget(AIAgentState agent, int currentTick, out int attackerId)
    {
        attackerId = 0;
        if (agent.PackLoyalty < AvengeLoyaltyThreshold || Squads == null || !Squads.EnableSquads)
        {
            return false;
        }

        if (_avenge.TryGetValue(agent.EntityId, out var cached) && currentTick < cached.expiresAtTick)
        {
            var cachedAttacker = Simulation.GetPlayerIfExists(cached.attackerId);
            if (cachedAttacker != null && cachedAttacker.IsAlive)
            {
                attackerId = cached.attackerId;
                return true;
            }
            // A latched attacker that is missing or dead clears the latch, and a fresh scan
            // follows.
            _avenge.Remove(agent.EntityId);
        }

        var squad = Squads.GetSquadOf(agent.EntityId);
        if (squad == null) return false;

        foreach (int memberId in squad.Members)
        {
            if (memberId == agent.EntityId) continue;
            var ally = Simulation.GetAgentIfExists(memberId);
            if (ally == null || !ally.IsAlive) continue;

            float maxHealth = MathF.Max(ally.Vitals.MaxHealth, SeparationEpsilon);
            // Allies at or above 60% health are skipped. For example, 59 out of 100 qualifies and
            // 60 does not.
            if (ally.Vitals.Health / maxHealth >= 0.6f) continue;

            int sourceId = ally.LastDamageSourceId;
            if (sourceId == 0) continue;

            // Only player attackers are avenged. An ally hurt by an agent is skipped.
            var attacker = Simulation.GetPlayerIfExists(sourceId);
            if (attacker == null || !attacker.IsAlive) continue;

            attackerId = sourceId;
            // The first qualifying ally, in squad member order, decides the avenge target.
            _avenge[agent.EntityId] = (sourceId, currentTick + AvengeLatchTicks);
            return true;
        }

        return false;
    }

    /// <summary>
    /// One-shot enrage for ability-bearing agents once health drops to 50% or less of a positive
    /// maximum. It sets BossPhase to 1, so a later call returns false at once.
    /// </summary>
    public bool TryEnterBossPhase(AIAgentState agent, int currentTick)
    {
        if (agent.BossPhase != 0
            || agent.Ability == CreatureAbilityType.None
            || agent.Vitals.MaxHealth <= 0f
            || agent.Vitals.Health <= 0f
            || agent.Vitals.Health > agent.Vitals.MaxHealth * 0.5f)
        {
            return false;
        }

        agent.BossPhase = 1;
        // A non-positive cooldown falls back to the tuned boss default, and the result is cut to
        // 60% with a minimum of 1 tick. For example, 200 ticks become 120.
        int baseCooldown = agent.AbilityCooldownTicks > 0 ? agent.AbilityCooldownTicks : BossAbilityTuning.BossCooldownTicks;
        agent.AbilityCooldownTicks = Math.Max(1, (int)(baseCooldown * 0.6f));
        // Min only ever pulls the next slam earlier, never later.
        agent.AbilityCooldownEndTick = Math.Min(
            agent.AbilityCooldownEndTick,
            currentTick + BossAbilityTuning.EnrageFirstSlamDelayTicks);

        // Self-applied haste with magnitude 0.25. It is skipped when no status effect system is
        // attached.
        StatusEffects?.ApplyEffect(
            agent.EntityId,
            agent.EntityId,
            StatusEffectType.Haste,
            BossAbilityTuning.EnrageHasteTicks,
            0.25f,
            currentTick,
            StatusEffectStackMode.Refresh,
            applyTimeTicks: 0);
        return true;
    }

    /// <summary>
    /// Hits every live, spawned, damageable player in the same arena within the radius. Damage is
    /// queued in DamageSystem rather than applied immediately, and a stun follows only when
    /// stunTicks is positive.
    /// </summary>
    public void ApplyAreaSlam(AIAgentState agent, float radius, float damage, int stunTicks, int currentTick)
    {
        _slamQuery.Clear();
        // Only players are queried, so other agents inside the radius take no slam damage.
        Simulation.QueryPlayersInRadius(agent.Position, radius, _slamQuery);
        var damageType = ResolveDamageType(agent);
        foreach (var (playerId, _) in _slamQuery)
        {
            var player = Simulation.GetPlayerIfExists(playerId);
            if (player == null || !player.IsAlive || !player.IsSpawned) continue;
            if (player.ArenaIndex != agent.ArenaIndex) continue;
            if (!BrileTec.Simulation.Diplomacy.DiplomacyResolver.CanAgentDamagePlayer(Simulation, agent, player)) continue;

            DamageSystem.QueueDamage(playerId, agent.EntityId, damage, damageType, DamageSourceKind.Ability);
            var dir = new System.Numerics.Vector3(player.X - agent.X, 0f, player.Y - agent.Z);
            KnockbackUtility.ApplyToEntity(Simulation, playerId, dir, AttackImpulseProfile.AIMelee, currentTick);
            if (stunTicks > 0)
            {
                StatusEffects?.ApplyEffect(
                    playerId,
                    agent.EntityId,
                    StatusEffectType.Stun,
                    stunTicks,
                    1f,
                    currentTick,
                    StatusEffectStackMode.Refresh,
                    applyTimeTicks: 0);
            }
        }
    }

    // Ranked lookup helpers --------------------------------------------
    private static bool IsNearerCandidate(float distanceSq, int entityId, float nearestDistanceSq, int nearestId)
    {
        return float.IsFinite(distanceSq)
            && distanceSq >= 0f
            && (nearestId == 0
                || distanceSq < nearestDistanceSq
                || (distanceSq == nearestDistanceSq && entityId < nearestId));
    }

    /// <summary>
    /// Distance-LOD decision period for an AI agent, in simulation ticks: 1 = full
    /// rate (mid-attack, under an active outside order, or a hostile within 20m),
    /// 2 = every other tick (within 45m), 4 = every fourth tick (agents elsewhere).
    /// </summary>
    public int GetDecisionPeriod(AIAgentState agent)
    {
        // Agents under an active outside order must stay exact, re-deciding every tick.
        if (agent.AttackPhase.IsAttacking
            || agent.ControlOverride is { } control
                && Simulation.CurrentTick < control.ExpiresAtTick)
        {
            return 1;
        }

        float nearestHostileDistanceSq = NearestHostileDistanceSq(agent);
        // 400 is 20m squared.
        if (nearestHostileDistanceSq <= LodTier0RangeSq) return 1;
        if (nearestHostileDistanceSq <= LodTier1RangeSq) return 2;
        return 4;
    }

    /// <summary>
    /// Squared distance to the nearest hostile alive player within
    /// <see cref="LodQueryRadius"/> (spatial-hash query, no allocations); float.MaxValue
    /// when none. With army combat on, other hostile agents count too — the same gate
    /// as <see cref="FindNearestHostile"/>.
    /// </summary>
    private float NearestHostileDistanceSq(AIAgentState agent)
    {
        _lodPlayerQuery.Clear();
        Simulation.QueryPlayersInRadius(agent.Position, LodQueryRadius, _lodPlayerQuery);
        float nearest = float.MaxValue;
        foreach (var (playerId, playerDistanceSq) in _lodPlayerQuery)
        {
            var player = Simulation.GetPlayerIfExists(playerId);
            // Diplomacy gate mirrors FindNearestHostile's player loop.
            if (agent.IsCompanion) continue;
            if (player == null || !player.IsAlive || !player.IsSpawned) continue;
            if (!BrileTec.Simulation.Diplomacy.DiplomacyResolver.CanAgentDamagePlayer(Simulation, agent, player)) continue;
            if (player.ArenaIndex != agent.ArenaIndex) continue;
            if (!float.IsFinite(playerDistanceSq) || playerDistanceSq < 0f || playerDistanceSq >= nearest) continue;
            if (playerDistanceSq <= LodTier0RangeSq) return playerDistanceSq;
            nearest = playerDistanceSq;
        }

        // The same gate as FindNearestHostile for counting agents as hostiles. Here agents are
        // only searched within the 45m LOD radius, not 100m.
        bool enableArmyCombat = EnableArmyCombat
            || IsPlayerMinion(agent)
            || HasAlivePlayerMinionInArena(agent.ArenaIndex);
        if (enableArmyCombat)
        {
            _hostileAgentQuery.Clear();
            Simulation.QueryAgentsInRadius(agent.Position, LodQueryRadius, _hostileAgentQuery, agent.EntityId);
            foreach (var (otherId, otherDistanceSq) in _hostileAgentQuery)
            {
                var other = Simulation.GetAgentIfExists(otherId);
                if (!IsHostileAgentCandidate(agent, other)) continue;
                if (!float.IsFinite(otherDistanceSq) || otherDistanceSq < 0f || otherDistanceSq >= nearest) continue;
                if (otherDistanceSq <= LodTier0RangeSq) return otherDistanceSq;
                nearest = otherDistanceSq;
            }
        }

        return nearest;
    }
}
