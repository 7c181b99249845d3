/*
 * Holds the shared state and helpers that the AI behaviours call while they update agents: path
 * following over cached A* routes or shared flow fields, velocity steering with separation,
 * yielding and march cohesion, target choice for monsters, roamers and player minions, and
 * handling of player tactical orders and remote control overrides. Nearly every method writes its
 * result straight onto the AIAgentState it is given (velocity, FSM state, positioning plan, order
 * status) rather than returning it. Query lists are instance fields reused by every call, so each
 * query overwrites the previous one's results. Several caches are keyed on Simulation.CurrentTick
 * (separation heading, largest agent radius, minion presence, decision roster) and rebuild on the
 * first call of a new tick. ClearAgentData drops one agent's entries and ClearFlowFields resets
 * the shared caches.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Attacks;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;
using SimulationPerf = BrileTec.Simulation.Core.SimulationPerfClock;

namespace BrileTec.Simulation.AI.Behaviors
{
    /// <summary>
    /// Context shared between AI behaviors and the FSM.
    /// Holds state references (simulation, damage, effects) plus
    /// the pathfinding / targeting helpers that more than one
    /// leaf behavior needs.
    /// </summary>
    public sealed class AIBehaviorContext
    {
        // Recalculate the path only every 20 ticks so a moving target
        // doesn't invalidate the cached path on every frame.
        private const int PathRecheckInterval = 20;
        /// <summary>
        /// Used three ways: the blend weight of the separation push in ApplySmoothMovement, the
        /// extra search margin for an idle agent in ComputeSeparation, and the speed scale a
        /// yielding agent gets in YieldTo.
        /// </summary>
        private const float SeparationWeight = 0.55f;
        /// <summary>
        /// Squared-length threshold below which a vector counts as zero; also serves as the floor
        /// for divisors such as max health and threat speed, so those ratios never divide by zero.
        /// </summary>
        private const float SeparationEpsilon = 0.0001f;
        /// <summary>
        /// Each tick the separation heading moves 30% of the way toward the new push, and an agent
        /// whose squared speed is over 0.1 searches 0.3 units farther for neighbours.
        /// </summary>
        private const float SeparationHeadingSmoothing = 0.3f;
        /// <summary>
        /// Applied to every AI target speed in ApplySmoothMovement, after tempo scaling and before
        /// the speed envelope clamp, so every movement path gets the same reduction.
        /// </summary>
        internal const float CreatureMoveSpeedScale = 0.6375f;
        /// <summary>
        /// Catch-up range is max(AttackRange + 3, min(8, arenaSize * 0.25)); with arena size 50 and
        /// attack range 2 that is max(5, min(8, 12.5)) = 8 units.
        /// </summary>
        private const float CatchUpFarArenaFraction = 0.25f;
        /// <summary>
        /// Speed multiplier for a chaser whose target is beyond the catch-up range; a multiplier
        /// above 1 also sets RunRequested.
        /// </summary>
        private const float CatchUpSpeedMultiplier = 1.6f;
        /// <summary>
        /// Arena size used when there is no multi-arena setup or the stored size is not positive.
        /// </summary>
        private const float DefaultArenaSizeFallback = 50f;
        /// <summary>
        /// Hostiles within 20 units force a decision every tick; within 45 units every second tick.
        /// Both ranges are compared as squared distances.
        /// </summary>
        private const float LodTier0RangeSq = 20f * 20f;
        private const float LodTier1RangeSq = 45f * 45f;
        /// <summary>
        /// Matches the tier-1 range so the agent scan in NearestHostileDistanceSq cannot miss
        /// anything that would change the tier.
        /// </summary>
        private const float LodQueryRadius = 45f;
        /// <summary>
        /// An arena with this many active agents or fewer skips level-of-detail and every agent in
        /// it decides each tick.
        /// </summary>
        internal const int FullPrecisionPopulationLimit = 32;
        /// <summary>
        /// IsEscapeBlocked tests the single grid point this far from the agent on the side away
        /// from the threat.
        /// </summary>
        private const float EscapeProbeDistance = 1.5f;
        /// <summary>
        /// Once an ally's attacker is latched, TryGetAllyAvengeTarget keeps returning it for 90
        /// ticks while that player stays alive.
        /// </summary>
        private const int AvengeLatchTicks = 90;
        /// <summary>
        /// Agents with PackLoyalty below 0.5 never take up an ally's attacker.
        /// </summary>
        private const float AvengeLoyaltyThreshold = 0.5f;
        /// <summary>
        /// Distance at which MoveTo overrides and non-attacking follow commands count as arrived
        /// and switch the agent to Idle.
        /// </summary>
        private const float ControlArrivalThreshold = 1.5f;
        /// <summary>
        /// Base Balanced-stance preemptive scan radius; ResolveBalancedPreemptiveRadius scales it
        /// by effective courage.
        /// </summary>
        internal const float BalancedPreemptiveRadius = 12f;
        /// <summary>
        /// Each point of effective courage above or below 1 changes the radius by 25%, before the
        /// [0.8, 1.2] clamp.
        /// </summary>
        internal const float BalancedCourageRadiusInfluence = 0.25f;
        /// <summary>Window after the owner was last attacked in which minions defend it.</summary>
        private const int OwnerDefenseWindowTicks = 25 * 10;

        /// <summary>
        /// Short radius used by Defensive stance to catch only an already visible
        /// imminent strike; it is not a passive proximity response.
        /// </summary>
        private const float ImminentThreatScanRadius = 16f;

        /// <summary>
        /// Balanced stance horizon for hostiles that are targeting the squad.
        /// </summary>
        private const float BalancedIntentScanRadius = 18f;

        /// <summary>
        /// Read once when the type initialises; later changes to the debug flag do not turn
        /// blocked-path logging on or off.
        /// </summary>
        private static readonly bool DebugAiPathing = SimulationDebugFlags.DebugPhysicsVerbose;

        /// <summary>
        /// Neighbour buffer shared by the Balanced preemptive scan and FindNearestSquadThreat; each
        /// one clears it before querying.
        /// </summary>
        private readonly List<(int id, float distance)> _squadThreatQuery = new List<(int id, float distance)>(8);
        /// <summary>
        /// Maps an agent id to its latched avenge target and the tick at which that latch expires.
        /// </summary>
        private readonly Dictionary<int, (int attacker, int expiresAt)> _avenge = new();
        /// <summary>
        /// Per-arena flag saying at least one live, spawned player minion exists; valid only for
        /// the tick stored in _minionPresenceCacheTick.
        /// </summary>
        private readonly Dictionary<int, bool> _minionPresenceByArena = new();
        /// <summary>
        /// -1 never matches a real tick, so the first lookup builds the minion presence map.
        /// </summary>
        private int _minionPresenceCacheTick = -1;
        /// <summary>
        /// Per-agent tactical observations; SelectOrderTarget reads committed-defender counts from
        /// it, and entries are removed in ClearAgentData and wiped in ClearFlowFields.
        /// </summary>
        public TacticalObservation TacticalObservations { get; internal set; } = new();
        internal BoundedNavigationReachability FiringReachability { get; } = new();
        public bool EnableRangedStandoff { get; set; } = true;
        public bool EnableArcherSalvo { get; set; } = true;
        internal AiArcherSalvo Salvo { get; } = new();
        /// <summary>
        /// Per agent: the key the cached path was built for, the exact list instance it belongs to,
        /// and how far along that list the agent has progressed.
        /// </summary>
        private readonly Dictionary<int, (PathCacheKey Key, List<global::System.Numerics.Vector3> Path, int Index)> _pathCacheKeys = new();
        /// <summary>
        /// Flow fields are shared by every agent chasing the same source; PrepareDecisionPopulation
        /// prunes them to the currently alive, spawned players.
        /// </summary>
        private readonly FlowFieldCache _flowFields = new();

        /// <summary>Registry for enemy-skill telegraphs and timed effects.</summary>
        public global::BrileTec.Simulation.Skills.EnemySkillRuntime EnemySkills { get; set; }

        /// <summary>Optional group-flow layer. The calibrated A* cache below remains as fallback.</summary>
        public bool EnableFlowFields { get; set; } = true;

        /// <summary>Enables tactical stance and engagement facts for combat motion.</summary>
        public bool EnableEngagementStance { get; set; } = true;

        /// <summary>Reads generic creature abilities as a separate keyed source of attacks.</summary>
        public bool EnableCreatureAbilities { get; set; } = true;

        /// <summary>Allows movement integration to continue while attack-phase semantics remain active.</summary>
        public bool EnableMoveWhileAttacking { get; set; } = true;

        /// <summary>
        /// Per-agent courage state; BuildEngagementFacts reads its fear scale and ClearAgentData
        /// clears the agent's entry.
        /// </summary>
        internal CourageCycle Courage { get; } = new();
        private readonly List<(int id, float d2)> _formationNeighbors = new();
        private readonly List<(int id, float d2)> _perceptionAllies = new(32);
        private readonly SquadPositioningPlanner _positioningPlanner = new();
        private readonly List<(int id, float d2)> _approachNeighbors = new(32);
        private readonly HashSet<int> _approachSectors = new();
        /// <summary>
        /// Tick at which _largestAgentRadius was last computed; int.MinValue forces a recompute on
        /// next use.
        /// </summary>
        private int _spacingRadiusTick = int.MinValue;
        private readonly List<AIAgentState> _spacingActors = new(32);
        /// <summary>
        /// Largest radius among live, spawned agents this tick; it widens the separation query so a
        /// big neighbour whose centre lies outside the agent's own margin is still found.
        /// </summary>
        private float _largestAgentRadius = 0.5f;
        private readonly List<(int id, float distanceSq)> _orderCandidates = new(64);
        private readonly List<(int id, float distanceSq)> _orderPlayers = new(16);
        /// <summary>
        /// Start value -1000 lets the first blocked-path diagnostic print at once; after that, one
        /// per 25 ticks across all agents.
        /// </summary>
        private int _lastPathDiagTick = -1000;
        /// <summary>
        /// Count of active, live, spawned agents per arena, rebuilt once per tick;
        /// GetDecisionPeriod compares it with FullPrecisionPopulationLimit.
        /// </summary>
        private readonly Dictionary<int, int> _decisionPopulationByArena = new();
        private readonly List<PlayerState> _decisionPlayers = new(8);
        /// <summary>
        /// Ids of alive, spawned players; passed to the flow field cache so fields for other
        /// sources are dropped.
        /// </summary>
        private readonly HashSet<int> _flowSourceIds = new HashSet<int>();
        private readonly List<AIAgentState> _decisionAgentReadBuffer = new List<AIAgentState>(32);
        /// <summary>
        /// Tick of the last decision-roster capture; EnsureDecisionScheduling rebuilds the roster
        /// when this differs from the current tick.
        /// </summary>
        private int _decisionRosterTick = int.MinValue;
        /// <summary>
        /// Neighbour buffer for ComputeSeparation.
        /// </summary>
        private readonly List<(int id, float distanceSq)> _separationAgents = new List<(int id, float distanceSq)>(16);
        /// <summary>
        /// Last smoothed separation heading per agent; also returned on repeated calls within the
        /// same tick.
        /// </summary>
        private readonly Dictionary<int, global::System.Numerics.Vector3> _separationSmoothing = new();
        /// <summary>
        /// Tick at which each agent's separation was last computed.
        /// </summary>
        private readonly Dictionary<int, int> _separationTicks = new();

        /// <summary>
        /// Player query buffer shared by TryFindNearestPlayer, TryFindDistributedHostilePlayer and
        /// SelectAutonomousTarget; each clears it first.
        /// </summary>
        private readonly List<(int id, float distanceSq)> _hostilePlayerQuery = new(8);
        /// <summary>
        /// Agent query buffer shared by roaming, LOD and autonomous target scans.
        /// </summary>
        private readonly List<(int id, float distanceSq)> _hostileAgentQuery = new(8);
        private readonly List<(int id, float distanceSq)> _distributedPlayerScratch = new(8);
        private readonly List<(int id, float distanceSq)> _allyQuery = new(16);
        private readonly List<(int id, float distanceSq)> _slamQuery = new(8);

        /// <summary>
        /// Incremented each time PrepareDecisionPopulation rebuilds the roster.
        /// </summary>
        internal int DecisionRosterCaptureCount { get; private set; }
        /// <summary>
        /// Reset when the roster is rebuilt and incremented once for each player checked in
        /// NearestHostileDistanceSq during the tick.
        /// </summary>
        internal int DecisionPlayerCandidatesThisTick { get; private set; }

        public SimulationContext Simulation { get; init; }
        public DamageSystem DamageSystem { get; init; }
        public bool EnableArmyCombat { get; init; }

        /// <summary>Optional; used by boss enrage to apply an attack-speed buff.</summary>
        public StatusEffectSystem StatusEffects { get; set; }

        /// <summary>Optional; used to resolve enemy-projectile impact damage.</summary>
        public global::BrileTec.Simulation.Building.ProjectileSystem ProjectileSystem { get; set; }

        /// <summary>
        /// Counters live on the simulation, so ComputeSeparation and ApplyPersonalSpace add to
        /// simulation-wide totals.
        /// </summary>
        public AiCombatStats CombatStats => Simulation.AiCombatStats;

        public List<AIStateChangedEvent> StateChangedEvents { get; init; }
        public List<AITargetChangedEvent> TargetChangedEvents { get; init; }
        /// <summary>Per-attack-start events captured this tick and surfaced to HistoryRecorder
        /// so /enemylog can report each AI swing. Cleared between ticks by the env loop.</summary>
        public List<AIAttackEvent> AttackEvents { get; init; }
        /// <summary>
        /// Public per-agent path store; MoveAlongPath only trusts an entry whose list instance also
        /// matches _pathCacheKeys, so a list put here from outside causes a recompute.
        /// </summary>
        public Dictionary<int, List<global::System.Numerics.Vector3>> CachedPaths { get; init; }
        /// <summary>
        /// Tick at which each agent's path was computed; MoveAlongPath uses it for the 20-tick
        /// recheck.
        /// </summary>
        public Dictionary<int, int> PathUpdateTick { get; init; }

        /// <summary>Optional squad coordination — null in tests that don't need it.</summary>
        public SquadRegistry Squads { get; init; }

        /// <summary>Damage type of the agent's creature template; Normal when it is unknown.</summary>
        public global::CombatCore.Damage.DamageType ResolveDamageType(AIAgentState agent)
        {
            // Falls back to Normal for a null agent, a template id of zero or less, or a template
            // the game data does not know.
            return agent != null
                && agent.CreatureTemplateId > 0
                && Simulation.GameData.TryGetCreature(agent.CreatureTemplateId, out CreatureDefinition d)
                ? d.DamageType
                : global::CombatCore.Damage.DamageType.Normal;
        }

        /// <summary>
        /// Per-agent grid selection. Unarena'd sims (unit tests) fall back to the
        /// shared <see cref="SimulationContext.Grid"/> via GetGridForPosition.
        /// </summary>
        public NavigationGrid ResolveNavigationGrid(float worldX, float worldZ, int arenaIndex)
        {
            // With multiple arenas the grid under the world position wins; the arena index is used
            // only when the position maps to no grid.
            if (Simulation.MultiArena != null)
            {
                if (Simulation.TryResolveArenaGrid(worldX, worldZ, out _, out NavigationGrid navigationGrid)
                    && navigationGrid != null)
                {
                    return navigationGrid;
                }

                return Simulation.GetGridForArena(arenaIndex);
            }

            // Without multiple arenas the grid comes from the position alone and arenaIndex is
            // ignored.
            return Simulation.GetGridForPosition(worldX, worldZ);
        }

        /// <summary>
        /// No-op when the agent is already in newState, so no duplicate state-changed event is
        /// raised. Callers therefore do not need to check the state first, though several do.
        /// </summary>
        public void TransitionState(AIAgentState agent, AIState newState, int currentTick)
        {
            if (agent.State.CurrentState == newState)
            {
                return;
            }

            // Captured before the transition so the event can report both the old and the new
            // state.
            var oldState = agent.State.CurrentState;
            // agent.State is read, changed and assigned back, the pattern used for agent.State
            // throughout this class, so the transition lands on the agent.
            var state = agent.State;
            state.TransitionTo(newState, currentTick);
            agent.State = state;

            // Facing is read after the transition, so the event carries the facing the agent has
            // in its new state.
            StateChangedEvents.Add(new AIStateChangedEvent(
                agent.EntityId,
                oldState,
                newState,
                agent.State.FacingDirection,
                currentTick));
        }

        /// <summary>
        /// The standard stop: zeroes horizontal velocity and both run flags. MoveOrder and
        /// ApplyStandingPosition later test for zero velocity to detect that no movement was found.
        /// </summary>
        public void ClearMovement(AIAgentState agent)
        {
            agent.RunRequested = false;
            agent.IsRunning = false;
            agent.VelocityX = 0;
            agent.VelocityZ = 0;
        }

        /// <summary>
        /// Removes every per-agent entry for agentId. Dictionary.Remove on a missing key is a
        /// no-op, so calling this for an agent with no entries is harmless.
        /// </summary>
        public void ClearAgentData(int agentId)
        {
            CachedPaths.Remove(agentId);
            PathUpdateTick.Remove(agentId);
            _pathCacheKeys.Remove(agentId);
            _avenge.Remove(agentId);
            _separationSmoothing.Remove(agentId);
            _separationTicks.Remove(agentId);
            Courage.Clear(agentId);
            Salvo.Clear(agentId);
            TacticalObservations.Remove(agentId);

            // Flow fields are shared per target, not per agent; they are cleared
            // by ClearFlowFields.
        }

        /// <summary>Drop flow fields. Called when the grid changes or arena resets.</summary>
        public void ClearFlowFields()
        {
            // Beyond flow fields this drops the positioning planner, tactical observations,
            // separation and path-progress caches, and resets both tick stamps to int.MinValue, so
            // the spacing radius and decision roster are rebuilt on next use.
            _flowFields.Clear();
            _positioningPlanner.Clear();
            _spacingRadiusTick = int.MinValue;
            TacticalObservations.Clear();
            _separationTicks.Clear();
            _separationSmoothing.Clear();
            _pathCacheKeys.Clear();
            _decisionRosterTick = int.MinValue;
            _decisionPlayers.Clear();
            _flowSourceIds.Clear();
            _decisionAgentReadBuffer.Clear();
            _decisionPopulationByArena.Clear();
        }

        /// <summary>
        /// Handles explicit remote-client movement ownership before threat scans or baseline AI.
        /// Returns a compact directive so authority changes stay exclusive per tick.
        /// </summary>
        public ControlDirective ApplyControlOverride(AIAgentState agent, int currentTick, bool supportsAttack, out int commandedTargetId)
        {
            // Ordering: a tactical order takes full precedence over a control override. An
            // override is ignored from its ExpiresAtTick on, which returns None so baseline AI
            // runs. Handled means movement for this tick is settled here. Pursue and
            // PursueAndStrike hand the commanded target back to the caller.
            commandedTargetId = 0;
            if (agent.TacticalOrder != null)
            {
                return ApplyTacticalOrder(agent, currentTick, supportsAttack, out commandedTargetId);
            }
            AgentControlOverride? nullableOverride = agent.ControlOverride;
            // The expiry test is inclusive, so an override that expires at tick 100 is still
            // active at tick 99 and gone at tick 100.
            if (!nullableOverride.HasValue || currentTick >= nullableOverride.Value.ExpiresAtTick)
            {
                return ControlDirective.None;
            }

            AgentControlOverride controlOverride = nullableOverride.Value;
            switch (controlOverride.Mode)
            {
                // Hold stops the agent in place and keeps it Idle for as long as the override
                // lasts.
                case AgentControlMode.Hold:
                    if (agent.State.CurrentState != AIState.Idle)
                    {
                        TransitionState(agent, AIState.Idle, currentTick);
                    }
                    ClearMovement(agent);
                    return ControlDirective.Handled;

                case AgentControlMode.MoveTo:
                    // MoveTo reads DestX/DestZ as a world point on the ground plane; Y is zeroed,
                    // so the arrival distance below also includes the agent's own Y offset.
                    Vector3 moveDestination = new Vector3(controlOverride.DestX, 0f, controlOverride.DestZ);
                    float distance = Vector3.Distance(agent.Position, moveDestination);
                    // Within 1.5 units the agent counts as arrived, goes Idle and stops.
                    if (distance <= ControlArrivalThreshold)
                    {
                        if (agent.State.CurrentState != AIState.Idle)
                        {
                            TransitionState(agent, AIState.Idle, currentTick);
                        }
                        ClearMovement(agent);
                        return ControlDirective.Handled;
                    }

                    if (agent.State.CurrentState != AIState.Chase)
                    {
                        TransitionState(agent, AIState.Chase, currentTick);
                    }
                    // Uses the cached-path route at normal speed, with no catch-up scaling.
                    MoveAlongPath(agent, moveDestination, currentTick);
                    return ControlDirective.Handled;

                case AgentControlMode.Steer:
                    // Steer reuses DestX/DestZ as a direction rather than a destination; its
                    // length only matters for the zero check below.
                    Vector3 steerDirection = new Vector3(controlOverride.DestX, 0f, controlOverride.DestZ);
                    // A zero or near-zero direction (squared length ≤ 0.0001) means stop.
                    if (steerDirection.LengthSquared() <= SeparationEpsilon)
                    {
                        if (agent.State.CurrentState != AIState.Idle)
                        {
                            TransitionState(agent, AIState.Idle, currentTick);
                        }
                        ClearMovement(agent);
                        return ControlDirective.Handled;
                    }

                    steerDirection = Vector3.Normalize(steerDirection);
                    if (agent.State.CurrentState != AIState.Chase)
                    {
                        TransitionState(agent, AIState.Chase, currentTick);
                    }
                    // Runs at plain MoveSpeed through ApplySmoothMovement and faces 2 units ahead
                    // along the steer direction.
                    ApplySmoothMovement(agent, steerDirection, agent.Agent.MoveSpeed);
                    UpdateFacingDirection(agent, agent.Position + steerDirection * 2f);
                    return ControlDirective.Handled;

                case AgentControlMode.AttackTarget:
                case AgentControlMode.Follow:
                case AgentControlMode.AttackNow:
                    // The commanded target is passed out even in the Handled branch below, so
                    // callers see which entity is being followed.
                    commandedTargetId = controlOverride.TargetEntityId;
                    // An agent that cannot attack follows the target until it is within 1.5 units
                    // and then idles; a zero, missing or other-arena target also leaves it idle.
                    if (!supportsAttack)
                    {
                        if (commandedTargetId != 0
                            && Simulation.TryGetEntityPosition(commandedTargetId, out Vector3 nonAttackChasePosition, agent.ArenaIndex)
                            && Vector3.Distance(agent.Position, nonAttackChasePosition) > ControlArrivalThreshold)
                        {
                            if (agent.State.CurrentState != AIState.Chase)
                            {
                                TransitionState(agent, AIState.Chase, currentTick);
                            }
                            MoveAlongPath(agent, nonAttackChasePosition, currentTick);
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

                    // Only AttackNow asks the caller to strike; AttackTarget and Follow only
                    // pursue.
                    return controlOverride.Mode == AgentControlMode.AttackNow
                        ? ControlDirective.PursueAndStrike
                        : ControlDirective.Pursue;

                // An unrecognised mode leaves the agent to baseline AI.
                default:
                    return ControlDirective.None;
            }
        }

        /// <summary>
        /// Facing is frozen during Preparing and Strike so a committed swing keeps its direction.
        /// Only the XZ part of the offset is used, and a target closer than 0.01 units keeps the
        /// old facing.
        /// </summary>
        public void UpdateFacingDirection(AIAgentState agent, Vector3 targetPosition)
        {
            if (agent.AttackPhase.CurrentPhase == AttackPhase.Preparing ||
                agent.AttackPhase.CurrentPhase == AttackPhase.Strike)
            {
                return;
            }

            Vector3 direction = targetPosition - agent.Position;
            if (direction.LengthSquared() > SeparationEpsilon)
            {
                var state = agent.State;
                state.FacingDirection = Vector3.Normalize(new Vector3(direction.X, 0, direction.Z));
                agent.State = state;
            }
        }

        /// <summary>
        /// Steer toward the next path waypoint instead of the final target.
        /// If the target moves, the path is re-calculated every PathRecheckInterval ticks.
        /// </summary>
        public void MoveAlongPath(AIAgentState agent, Vector3 targetPosition, int currentTick, float speedScale = 1f)
        {
            // RunRequested is set on every call from the speed scale, so a later call at scale 1
            // clears it.
            agent.RunRequested = speedScale > 1f;
            var agentPos = agent.Position;
            var navGrid = ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
            // Without a grid the agent walks straight at the target.
            if (navGrid == null)
            {
                ApplyDirectMovement(agent, targetPosition, speedScale);
                return;
            }

            // The key combines grid instance, topology revision and goal cell. A target that moves
            // inside the same cell keeps the key, so the path is reused until the recheck interval
            // runs out.
            long topologyRevision = navGrid.CaptureTopologyRevision();
            var (goalX, goalZ) = navGrid.WorldToGrid(targetPosition.X, targetPosition.Z);
            var pathKey = new PathCacheKey(navGrid, topologyRevision, goalX, goalZ);

            // Recompute when there is no path or key, the key changed, the stored list is not the
            // one the key was made for, the stamp is missing, the tick went backwards, or 20 or
            // more ticks have passed. Example: a path built at tick 100 toward an unchanged cell
            // is reused through tick 119 and rebuilt at tick 120.
            if (!CachedPaths.TryGetValue(agent.EntityId, out var path) ||
                (!_pathCacheKeys.TryGetValue(agent.EntityId, out var cachedPath) ||
                 cachedPath.Key != pathKey ||
                 !ReferenceEquals(cachedPath.Path, path) ||
                 !PathUpdateTick.TryGetValue(agent.EntityId, out int lastUpdate) ||
                 currentTick < lastUpdate ||
                 currentTick - lastUpdate >= PathRecheckInterval))
            {
                path = navGrid.FindPath(agentPos, targetPosition);
                CachedPaths[agent.EntityId] = path;
                PathUpdateTick[agent.EntityId] = currentTick;
                // A fresh path restarts waypoint progress at index 0.
                cachedPath = (pathKey, path, 0);
                _pathCacheKeys[agent.EntityId] = cachedPath;
            }

            // A missing or empty path allows direct movement only across adjacent cells with a
            // clear line; otherwise the agent stops and the blockage may be logged.
            if (path == null || path.Count == 0)
            {
                // Near the arrival radius and the grid finds no step -> treat as direct move
                if (ShouldAllowDirectFallback(agent, targetPosition, navGrid))
                {
                    ApplyDirectMovement(agent, targetPosition, speedScale);
                    return;
                }

                LogBlockedDirectFallback(agent, targetPosition, currentTick);
                ClearMovement(agent);
                return;
            }

            // Pick the first waypoint that's still far from us
            var nextWaypoint = targetPosition;
            int nextWaypointIndex = -1;
            // Starts from the stored progress index, so waypoints already passed on earlier ticks
            // are not looked at again.
            int index = cachedPath.Index;
            // Skips waypoints within 0.8 units and moves the progress index past them. If all are
            // skipped, the index ends at path.Count and the agent heads to the target itself.
            for (int i = index; i < path.Count; i++)
            {
                float dist = Vector3.Distance(agentPos, path[i]);
                if (dist > 0.8f)
                {
                    nextWaypointIndex = i;
                    nextWaypoint = path[i];
                    break;
                }

                index = i + 1;
            }

            // Saves progress even when the path was not recomputed, so the next tick resumes at
            // the first waypoint that is still far.
            _pathCacheKeys[agent.EntityId] = (pathKey, path, index);

            // Look-ahead: blend toward next-next waypoint when near current waypoint
            if (nextWaypointIndex >= 0 && nextWaypointIndex < path.Count - 1)
            {
                float distToCurrent = Vector3.Distance(agentPos, path[nextWaypointIndex]);
                if (distToCurrent < 1.5f)
                {
                    var current = path[nextWaypointIndex];
                    var nextNext = path[nextWaypointIndex + 1];
                    float blendFactor = 1f - (distToCurrent / 1.5f);  // 0 at threshold, 1 at current waypoint
                    nextWaypoint = Vector3.Lerp(current, nextNext, blendFactor * 0.5f);  // cap blend at 50%
                }
            }

            var direction = nextWaypoint - agentPos;
            direction.Y = 0;
            // A target under 0.1 units away in XZ stops the agent instead of normalising a
            // near-zero vector.
            if (direction.LengthSquared() < 0.01f)
            {
                ClearMovement(agent);
                return;
            }

            direction = Vector3.Normalize(direction);
            // Facing is aimed 2 units along the travel direction, not at the waypoint itself.
            ApplySmoothMovement(agent, direction, agent.Agent.MoveSpeed * speedScale);
            UpdateFacingDirection(agent, agentPos + direction * 2f);
        }

        /// <summary>
        /// Allows straight-line movement only when agent and goal are in the same or a neighbouring
        /// grid cell (at most one cell apart on each axis). It also needs no wall in the way at the
        /// agent's radius and no world object blocking at the sampled ground heights.
        /// </summary>
        private bool ShouldAllowDirectFallback(AIAgentState agent, Vector3 targetPosition, NavigationGrid navGrid)
        {
            // Only one-step direct fallback across adjacent grid cells; never bypass the grid
            // when A* finds no path in normal open play.
            var (agentGridX, agentGridZ) = navGrid.WorldToGrid(agent.X, agent.Z);
            var (goalGridX, goalGridZ) = navGrid.WorldToGrid(targetPosition.X, targetPosition.Z);
            bool nearAdjacent = Math.Abs(agentGridX - goalGridX) <= 1 && Math.Abs(agentGridZ - goalGridZ) <= 1;
            if (!nearAdjacent)
            {
                return false;
            }

            // With no arena layout there are no walls to test, so an adjacent target is always
            // allowed.
            var arenaLayout = ResolveArenaLayout(agent.X, agent.Z, agent.ArenaIndex);
            if (arenaLayout == null)
            {
                return true;
            }

            if (!WallCollisionHelper.IntersectsAnyWall(
                    arenaLayout,
                    agent.X,
                    agent.Z,
                    targetPosition.X,
                    targetPosition.Z,
                    agent.Radius))
            {
                // World objects are tested against the simulation-wide ArenaLayout for the agent's
                // arena. A null value allows the move; otherwise both endpoints use ground heights
                // sampled at their own XZ.
                var obstacles = Simulation.ArenaLayout;
                return obstacles == null || !WorldObjectCollision.IsMovementBlocked(
                    obstacles,
                    agent.ArenaIndex,
                    new Vector3(agent.X,
                        WorldObjectGround.Sample(Simulation.MultiArena, agent.ArenaIndex, agent.X, agent.Z),
                        agent.Z),
                    new Vector3(targetPosition.X,
                        WorldObjectGround.Sample(Simulation.MultiArena, agent.ArenaIndex, targetPosition.X, targetPosition.Z),
                        targetPosition.Z),
                    agent.Radius,
                    agent.Height);
            }

            return false;
        }

        /// <summary>
        /// Prefers the arena under the world position, then the given arena index, then the single
        /// simulation layout; out-of-range indices from either source fall through.
        /// </summary>
        internal ArenaLayout ResolveArenaLayout(float worldX, float worldZ, int arenaIndex)
        {
            var multi = Simulation.MultiArena;
            if (multi != null)
            {
                int layoutIndex = multi.GetArenaIndex(worldX, worldZ);
                if (layoutIndex >= 0 && layoutIndex < multi.Arenas.Length)
                {
                    return multi.Arenas[layoutIndex];
                }

                if (arenaIndex >= 0 && arenaIndex < multi.Arenas.Length)
                {
                    return multi.Arenas[arenaIndex];
                }
            }

            return Simulation.ArenaLayout;
        }

        /// <summary>
        /// Throttle state is shared, so with several stuck agents only the first one in any 25-tick
        /// window is logged.
        /// </summary>
        private void LogBlockedDirectFallback(AIAgentState agent, Vector3 targetPosition, int currentTick)
        {
            // Periodic diagnostic: when an agent stalls because A* has no green path and the
            // direct line to the target is wall-blocked, surface what's in the way. Throttled
            // so a stuck agent doesn't flood logs.
            if (!DebugAiPathing || currentTick - _lastPathDiagTick < 25)
            {
                return;
            }
            _lastPathDiagTick = currentTick;
            var arenaLayout = ResolveArenaLayout(agent.X, agent.Z, agent.ArenaIndex);
            string nearestName = "none";
            if (StaticCollisionProbe.TryFindNearest(arenaLayout, agent.X, agent.Z, agent.Radius, out StaticCollisionProbeResult hit))
            {
                nearestName = $"{StaticCollisionProbe.KindName(hit.Kind)} lowJumpable={hit.LowJumpable} " +
                              $"center=({hit.Center.X:F1},{hit.Center.Z:F1}) size=({hit.Size.X:F1},{hit.Size.Z:F1}) " +
                              $"gap={hit.SurfaceGap:F2} pen={hit.Penetration:F2}";
            }
            SimLogger.Info($"[AIPATHDBG] t={currentTick} agent {agent.EntityId} no path, direct fallback blocked " +
                           $"arena={agent.ArenaIndex} pos=({agent.X:F1},{agent.Z:F1}) target=({targetPosition.X:F1},{targetPosition.Z:F1}) " +
                           $"nearest={nearestName}");
        }

        /// <summary>
        /// Order of choice: a melee approach slot next to the target, then a shared flow field for
        /// a player target in the same arena, then per-agent A*. The melee branch moves at scale 1,
        /// so catch-up speed applies only to the last two.
        /// </summary>
        public void MoveTowardEntity(AIAgentState agent, int targetId, Vector3 targetPosition, int currentTick)
        {
            // Keep the agent's footprint outside its exact melee reach instead of
            // relying on Arrive's osillating equilibrium at that range.
            if (TryMeleeApproach(agent, targetId, targetPosition, currentTick, out Vector3 approachDestination))
            {
                ApplyDirectMovement(agent, approachDestination);
                return;
            }

            // A chaser that has fallen far behind its target gets a bounded
            // catch-up speed scale.
            float chaseSpeedScale = ResolveChaseCatchUpScale(agent, targetPosition);
            agent.RunRequested = chaseSpeedScale > 1f;

            // Optional flow-field path: shared per target/arena. Per-agent A* remains
            // the fallback.
            if (EnableFlowFields && targetId != 0)
            {
                // Flow fields are followed only toward alive, spawned players in the agent's own
                // arena; agent targets always use A*.
                var targetPlayer = Simulation.GetPlayerIfExists(targetId);
                if (targetPlayer != null && targetPlayer.IsAlive && targetPlayer.IsSpawned
                    && targetPlayer.ArenaIndex == agent.ArenaIndex)
                {
                    var navGrid = ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
                    if (navGrid != null
                        && _flowFields.TryGetChaseDirection(navGrid, targetId, targetPosition, agent.Position, currentTick, out var flowDir)
                        && flowDir.LengthSquared() > 1e-6f)
                    {
                        // The flow direction is a 2D ground vector whose Y component becomes world
                        // Z.
                        var dir = new Vector3(flowDir.X, 0f, flowDir.Y);
                        ApplySmoothMovement(agent, dir, agent.Agent.MoveSpeed * chaseSpeedScale);
                        UpdateFacingDirection(agent, agent.Position + dir * 2f);
                        return;
                    }
                }
            }

            MoveAlongPath(agent, targetPosition, currentTick, chaseSpeedScale);
        }

        /// <summary>
        /// Returns the catch-up speed multiplier when the target is beyond the
        /// judgment range, otherwise 1.
        /// </summary>
        private float ResolveChaseCatchUpScale(AIAgentState agent, Vector3 targetPosition)
        {
            // Example: attack range 2 in a 20-unit arena gives max(5, min(8, 5)) = 5, so a target
            // 6 units away gets the 1.6 catch-up multiplier.
            var judgmentRange = MathF.Max(
                agent.Agent.AttackRange + 3f,
                MathF.Min(8f, ResolveArenaSize(agent.ArenaIndex) * CatchUpFarArenaFraction));
            float dx = targetPosition.X - agent.X;
            float dz = targetPosition.Z - agent.Z;
            // Compared in squared XZ distance, so height differences do not count.
            if (dx * dx + dz * dz <= judgmentRange * judgmentRange)
            {
                return 1f;
            }

            // Acceleration limits still own the actual velocity ramp.
            return CatchUpSpeedMultiplier;
        }

        /// <summary>
        /// Falls back to 50 for a missing multi-arena setup, an index out of range, or a
        /// non-positive stored size.
        /// </summary>
        private float ResolveArenaSize(int arenaIndex)
        {
            var multiArena = Simulation.MultiArena;
            if (multiArena != null
                && arenaIndex >= 0
                && arenaIndex < multiArena.ArenaSizes.Length
                && multiArena.ArenaSizes[arenaIndex] > 0f)
            {
                return multiArena.ArenaSizes[arenaIndex];
            }

            return DefaultArenaSizeFallback;
        }

        /// <summary>
        /// Every AI movement ends here. In order: flee boost, march cohesion, separation, yield
        /// slowdown, attack-phase limits, tempo and creature scaling, envelope clamp, gait choice,
        /// 80% heading smoothing, gradual braking, then the sprint cap. Only velocity and IsRunning
        /// are written.
        /// </summary>
        public void ApplySmoothMovement(AIAgentState agent, Vector3 desiredDirection, float targetSpeed)
        {
            // The local named player is true only in the Flee state; fleeing agents get the run
            // multiplier and ask to run.
            bool player = agent.State.CurrentState == AIState.Flee;
            if (player)
            {
                targetSpeed *= PlayerRunTuning.RunSpeedMultiplier;
            }

            // Attacking agents never switch to running, whatever was requested.
            bool shouldRun = !agent.AttackPhase.IsAttacking && (player || agent.RunRequested);

            // March cohesion before final separation.
            desiredDirection = ApplyMarchCohesion(agent, desiredDirection);
            var separation = ComputeSeparation(agent);
            // ComputeSeparation must run first because it resets YieldSpeedScale to 1 and YieldTo
            // may lower it. On a repeated call in the same tick the cached heading is returned
            // without a reset, so the first call's scale stays.
            if (CanAdjustPosition(agent, Simulation.CurrentTick))
            {
                targetSpeed *= agent.Positioning.YieldSpeedScale;
            }

            // Example: desired (1,0,0) plus separation (0,0,1) × 0.55 is (1,0,0.55), normalised to
            // about (0.876,0,0.482).
            if (separation.LengthSquared() > SeparationEpsilon)
            {
                desiredDirection = Vector3.Normalize(desiredDirection + separation * SeparationWeight);
            }

            // While attacking, movement either stops or is capped at base MoveSpeed, which drops
            // any catch-up or flee boost.
            if (agent.AttackPhase.IsAttacking)
            {
                if (!EnableMoveWhileAttacking || !agent.CanMoveWhileAttacking)
                {
                    targetSpeed = 0f;
                }
                else
                {
                    targetSpeed = MathF.Min(targetSpeed, agent.Agent.MoveSpeed);
                }
            }

            // Same presentation-tempo scalar as synchronized agents.
            targetSpeed = CombatCore.Animation.CombatTempoTuning.ScaleMovementSpeed(
                targetSpeed, agent.AttackPhase.IsAttacking);

            // Constant creature speed scale; every AI motion entry funnels here.
            targetSpeed *= CreatureMoveSpeedScale;
            // Clamped against the agent's raw walk speed before the gait decision, so
            // ResolveRunGait sees the final target speed.
            targetSpeed = AiSpeedEnvelope.ClampTargetSpeed(
                targetSpeed, ActorLocomotionPolicy.RawWalkSpeed(agent));
            agent.IsRunning = ActorLocomotionPolicy.ResolveRunGait(
                shouldRun,
                agent.IsRunning,
                targetSpeed,
                ActorLocomotionPolicy.WalkSpeed(agent),
                agent.RunEntrySpeedRatio);
            var currentVelocity = new Vector3(agent.VelocityX, 0, agent.VelocityZ);
            float currentLength = currentVelocity.Length();
            // An agent moving faster than 0.1 keeps its current heading as the starting point; a
            // slower one turns to the desired direction at once.
            Vector3 currentHeading = currentLength > 0.1f ? currentVelocity / currentLength : desiredDirection;
            // 80% toward the desired direction per call. Example: heading (1,0,0) and desired
            // (0,0,1) give (0.2,0,0.8), normalised to about (0.243,0,0.970).
            var smoothedDirection = Vector3.Lerp(currentHeading, desiredDirection, 0.8f);
            var direction = smoothedDirection.LengthSquared() > 0.001f
                ? Vector3.Normalize(smoothedDirection)
                : desiredDirection;

            float walkSpeed = ActorLocomotionPolicy.WalkSpeed(agent);
            // Braking applies only above 1.025 × walk speed and not while attacking. Example: walk
            // speed 2, current speed 4, target 1: the target becomes max(1, 4 − 0.4) = 3.6 this
            // tick, so speed falls by 0.4 per call.
            if (!agent.AttackPhase.IsAttacking && currentLength > walkSpeed * 1.025f && targetSpeed < currentLength)
            {
                // Momentum above walking pace brakes gradually instead of stopping at once.
                targetSpeed = MathF.Max(targetSpeed, currentLength - MathF.Max(1f, walkSpeed) * 0.2f);
            }

            // The sprint cap is applied last, so neither braking nor boosts can go past it.
            targetSpeed = MathF.Min(targetSpeed, AiSpeedEnvelope.SprintCap());

            agent.VelocityX = direction.X * targetSpeed;
            agent.VelocityZ = direction.Z * targetSpeed;
        }

        /// <summary>
        /// Convenience overload at normal speed, used for melee approach slots and short clear
        /// standing moves.
        /// </summary>
        public void ApplyDirectMovement(AIAgentState agent, Vector3 targetPosition)
        {
            ApplyDirectMovement(agent, targetPosition, 1f);
        }

        /// <summary>
        /// Straight-line movement with no grid check of its own; callers have already checked the
        /// path or accepted an adjacent-cell fallback. Targets under 0.1 units away stop the agent.
        /// </summary>
        public void ApplyDirectMovement(AIAgentState agent, Vector3 targetPosition, float speedScale)
        {
            Vector3 direction = targetPosition - agent.Position;
            direction.Y = 0;
            if (direction.LengthSquared() < 0.01f)
            {
                ClearMovement(agent);
                return;
            }

            direction = Vector3.Normalize(direction);
            ApplySmoothMovement(agent, direction, agent.Agent.MoveSpeed * speedScale);
        }

        /// <summary>
        /// Steering force away from nearby units, combining two complementary jobs:
        ///
        ///   - **Personal space** — a pairwise push whenever two units overlap, so no one sits
        ///     on top of anyone else.
        ///   - **Yielding** — a same-battle unit of lower passage priority steps aside
        ///     for a moving neighbour that would otherwise run into it.
        ///
        /// The result is computed once per agent per tick and smoothed over ticks.
        /// </summary>
        public Vector3 ComputeSeparation(AIAgentState agent)
        {
            // Computed at most once per agent per tick. A second call in the same tick returns the
            // smoothed heading stored by the first, or zero if the first produced nothing.
            int tick = Simulation.CurrentTick;
            // The same line stamps the current tick after the cache check, so the work below runs
            // only on the first call of a tick.
            if (_separationTicks.TryGetValue(agent.EntityId, out int cachedTick) &&
                tick == cachedTick) return _separationSmoothing.TryGetValue(agent.EntityId, out Vector3 cached) ? cached : Vector3.Zero; _separationTicks[agent.EntityId] = tick;
            // Time and counts are added to CombatStats so spacing cost and overlap depth can be
            // measured.
            long perfStart = SimulationPerf.Timestamp();
            CombatStats.SpacingQueries++;
            var agentPos = agent.Position;
            // Floor of 0.01 keeps a zero or negative radius from collapsing the search area.
            float ownRadius = MathF.Max(agent.Radius, 0.01f);
            // PreparePositioning normally fills the largest radius for the tick; if it has not
            // run, this reads all agents once and computes it here.
            if (_spacingRadiusTick != tick)
            {
                Simulation.ReadAgents(_spacingActors);
                UpdateSpacingRadius(_spacingActors, tick);
            }
            bool hasTacticalTarget = agent.State.TargetEntityId != 0;
            bool isMarching = agent.VelocityX * agent.VelocityX + agent.VelocityZ * agent.VelocityZ > 0.01f;
            float largestRadius = _largestAgentRadius;
            // Force margin: 0.22 when the agent has a target, 0.35 when moving (squared speed over
            // 0.01), otherwise 0.55. Engaged agents thus accept closer neighbours than idle ones.
            float forceMargin = hasTacticalTarget ? 0.22f : isMarching ? 0.35f : SeparationWeight;
            float headingClearance = agent.VelocityX * agent.VelocityX + agent.VelocityZ * agent.VelocityZ > 0.1f
                ? SeparationHeadingSmoothing
                : 0f;
            // Example: own radius 0.5, largest radius 0.8, idle and still: 0.5 + 0.8 + 0.55 + 0 =
            // 1.85 units. Engaged and moving quickly: 0.5 + 0.8 + 0.22 + 0.3 = 1.82.
            float searchRadius = ownRadius + largestRadius + forceMargin + headingClearance;
            // Reset before the neighbour loop; a yield inside YieldTo can lower it for this tick.
            agent.Positioning.YieldSpeedScale = 1f;
            var fleeSeparation = Vector3.Zero;
            Simulation.QueryAgentsInRadius(agentPos, searchRadius, _separationAgents, agent.EntityId);
            foreach (var entry in _separationAgents)
            {
                int otherId = entry.id;
                var other = Simulation.GetAgentIfExists(otherId);
                // Dead, unspawned, missing or other-arena neighbours give no push.
                if (other == null || !other.IsAlive || !other.IsSpawned || other.ArenaIndex != agent.ArenaIndex)
                {
                    continue;
                }

                float diffX = agentPos.X - other.X;
                float diffZ = agentPos.Z - other.Z;
                float distance2 = diffX * diffX + diffZ * diffZ;
                // Diplomacy is only consulted when team or owner differ; same team and same owner
                // are treated as not opposed without the call.
                bool opposed = (agent.TeamId != other.TeamId || agent.OwnerPlayerId != other.OwnerPlayerId)
                    && DiplomacyResolver.AreAgentsOpposed(Simulation, agent, other);
                // The flag is set when the neighbour is this agent's target or is opposed to it,
                // so enemies in combat are spaced by a different rule than friends.
                Vector2 spacingForce = PersonalSpacePolicy.Force(
                    agent.EntityId,
                    other.EntityId,
                    new Vector2(diffX, diffZ),
                    ownRadius,
                    other.Radius,
                    agent.State.TargetEntityId == other.EntityId || opposed,
                    out float deficit,
                    forceMargin);
                // Yielding adds a sideways step on top of the overlap push; it is zero for opposed
                // or other-battle neighbours.
                spacingForce += YieldTo(agent, other, tick, opposed);
                if (deficit > 0f)
                {
                    CombatStats.SpacingNeighbors++;
                    CombatStats.SpacingDeficitSum += deficit;
                }
                fleeSeparation.X += spacingForce.X;
                fleeSeparation.Z += spacingForce.Y;
            }
            CombatStats.SpacingWorkTicks += SimulationPerf.ElapsedTicks(perfStart);
            // When no yield happened this tick and the yield window is over, the wait stamp is
            // cleared so PassagePriority stops treating the agent as stalled.
            if (agent.Positioning.YieldSpeedScale == 1f && tick >= agent.Positioning.YieldUntilTick)
            {
                agent.Positioning.YieldWaitSinceTick = -1;
            }

            // A negligible total drops the smoothing history, so the next push starts fresh
            // instead of blending from an old heading.
            if (fleeSeparation.LengthSquared() <= SeparationEpsilon)
            {
                _separationSmoothing.Remove(agent.EntityId);
                return Vector3.Zero;
            }

            fleeSeparation.Y = 0f;
            // Sums longer than 1 are normalised and weaker ones kept as they are, so a light push
            // stays light and a strong one is capped at unit length.
            var heading = fleeSeparation.LengthSquared() > 1f
                ? Vector3.Normalize(fleeSeparation)
                : fleeSeparation;
            if (_separationSmoothing.TryGetValue(agent.EntityId, out Vector3 previousHeading))
            {
                // Example: previous (1,0,0) and new (0,0,1) give (0.7,0,0.3), so the push turns
                // over several ticks instead of flipping at once.
                heading = previousHeading + (heading - previousHeading) * SeparationHeadingSmoothing;
                heading.Y = 0f;
                if (heading.LengthSquared() <= SeparationEpsilon)
                {
                    _separationSmoothing.Remove(agent.EntityId);
                    return Vector3.Zero;
                }
            }

            _separationSmoothing[agent.EntityId] = heading;
            return heading;
        }

        /// <summary>
        /// These three wrappers send minion and ownership questions to DiplomacyResolver so the
        /// rest of the class has one place to call.
        /// </summary>
        private static bool IsPlayerMinion(AIAgentState agent)
        {
            return DiplomacyResolver.IsPlayerMinion(agent);
        }

        private bool TryResolveMinionOwner(AIAgentState agent, out PlayerState owner)
        {
            return DiplomacyResolver.TryResolveMinionOwner(Simulation, agent, out owner);
        }

        private bool AreMinionOwnersHostile(AIAgentState agent, AIAgentState candidate)
        {
            return DiplomacyResolver.AreMinionOwnersHostile(Simulation, agent, candidate);
        }

        /// <summary>
        /// Scan all players (any team except own) and return the nearest alive one within 100 units.
        /// </summary>
        public int FindNearestPlayer(Vector3 position, int selfEntityId, int selfTeamId, int arenaIndex)
        {
            // Returns 0 when no hostile player is within 100 units in the same arena.
            return TryFindNearestPlayer(position, selfEntityId, selfTeamId, arenaIndex,
                out int nearestPlayer, out _) ? nearestPlayer : 0;
        }

        /// <summary>
        /// A live cart scene can supply an encounter target that replaces normal selection;
        /// otherwise the scored autonomous choice is used.
        /// </summary>
        public int FindNearestHostile(AIAgentState agent)
        {
            if (agent == null) return 0;
            return (Simulation.LastCartScene?.TrySelectEncounterTarget(agent, out int objectiveTargetId) ?? false)
                ? objectiveTargetId
                : SelectAutonomousTarget(agent);
        }

        /// <summary>
        /// Retaliation only returns agents: a player as the last damage source gives 0 here. It
        /// also needs the source alive, spawned, in the same arena and opposed.
        /// </summary>
        private int ResolveRetaliationTarget(AIAgentState agent)
        {
            if (agent.LastDamageSourceId == 0) return 0;
            var source = Simulation.GetAgentIfExists(agent.LastDamageSourceId);
            return source != null && source.IsAlive && source.IsSpawned
                && source.ArenaIndex == agent.ArenaIndex
                && DiplomacyResolver.AreAgentsOpposed(Simulation, agent, source)
                ? source.EntityId
                : 0;
        }

        /// <summary>
        /// Player-derived minions obey their persistent squad stance. Legacy and
        /// monster AI retain their previous private retaliation/nearest behavior.
        /// </summary>
        public int ResolveSquadStanceTarget(AIAgentState agent, int currentTick)
        {
            // Agents that are not player minions skip stances and use the normal hostile search.
            // Minions in a stance other than Defensive or Balanced do too.
            if (!IsPlayerMinion(agent))
            {
                return FindNearestHostile(agent);
            }

            return agent.EffectiveSquadStance(currentTick) switch
            {
                SquadStance.Defensive => ResolveDefensiveTarget(agent, currentTick),
                SquadStance.Balanced => ResolveBalancedTarget(agent, currentTick),
                _ => FindNearestHostile(agent)
            };
        }

        /// <summary>
        /// Priority: whoever last hurt this minion, then whoever recently attacked its owner, then
        /// the nearest hostile already winding up or striking at the squad within 16 units. Returns
        /// 0 if none applies.
        /// </summary>
        private int ResolveDefensiveTarget(AIAgentState agent, int currentTick)
        {
            int retaliation = ResolveMinionSelfRetaliation(agent);
            if (retaliation != 0) return retaliation;

            int ownerDefense = ResolveOwnerDefenseTarget(agent, currentTick);
            if (ownerDefense != 0) return ownerDefense;

            return FindImminentSquadThreat(agent);
        }

        /// <summary>
        /// Balanced first tries every Defensive answer, then any hostile targeting the squad within
        /// 18 units, and only then a preemptive proximity target.
        /// </summary>
        private int ResolveBalancedTarget(AIAgentState agent, int currentTick)
        {
            int defensive = ResolveDefensiveTarget(agent, currentTick);
            if (defensive != 0) return defensive;

            int intended = FindSquadThreatByIntent(agent);
            if (intended != 0) return intended;

            // Effective courage, reduced while injured, scales the preemptive radius.
            float courage = agent.Courage * agent.MoraleCourageScale(currentTick) *
                (agent.Injuries.Any ? 0.75f : 1f);
            float radius = ResolveBalancedPreemptiveRadius(courage);
            float radiusSq = radius * radius;
            int closest = 0;
            float closestDistanceSq = float.MaxValue;
            int recovery = 0;
            float recoveryDistanceSq = float.MaxValue;
            // Shared buffer; cleared here because FindNearestSquadThreat also fills it.
            _squadThreatQuery.Clear();
            Simulation.QueryAgentsInRadius(
                agent.Position,
                radius,
                _squadThreatQuery,
                agent.EntityId);
            foreach (var (id, distanceSq) in _squadThreatQuery)
            {
                var candidate = Simulation.GetAgentIfExists(id);
                if (candidate == null || !IsHostileAgentCandidate(agent, candidate))
                {
                    continue;
                }

                // A hostile in its recovery phase is tracked separately and, if present, wins over
                // the nearest hostile.
                if (candidate.AttackPhase.CurrentPhase == AttackPhase.Recovery
                    && IsNearerCandidate(distanceSq, id, recoveryDistanceSq, recovery))
                {
                    recoveryDistanceSq = distanceSq;
                    recovery = id;
                }

                if (IsNearerCandidate(distanceSq, id, closestDistanceSq, closest))
                {
                    closestDistanceSq = distanceSq;
                    closest = id;
                }
            }

            // Players participate in the same proximity comparison as minions.
            if (TryFindNearestPlayer(agent.Position, agent.EntityId, agent.TeamId, agent.ArenaIndex,
                    out int nearestPlayer, out float nearestPlayerDistanceSq, agent)
                && nearestPlayerDistanceSq <= radiusSq
                && nearestPlayerDistanceSq < closestDistanceSq)
            {
                closest = nearestPlayer;
            }

            // Recovery target first, otherwise the closest hostile agent or player, otherwise 0.
            return recovery != 0 ? recovery : closest;
        }

        /// <summary>
        /// Courage extends the resting Balanced view of an already visible attacker.
        /// HP-sensitive effective Courage scales that reach through [0.8, 1.2].
        /// </summary>
        internal static float ResolveBalancedPreemptiveRadius(float effectiveCourage)
        {
            // Example: effective courage 1.4 gives 1 + 0.4 × 0.25 = 1.1, or 13.2 units. Courage
            // 0.5 gives 0.875, or 10.5 units. Courage 3 would give 1.5 but is clamped to 1.2, or
            // 14.4 units.
            return BalancedPreemptiveRadius
                * Math.Clamp(
                    1f + (effectiveCourage - 1f) * BalancedCourageRadiusInfluence,
                    0.8f,
                    1.2f);
        }

        /// <summary>
        /// First an opposed agent that hurt this minion, then a player attacker, provided it is not
        /// the owner, is alive, spawned, in the same arena and hostile to the owner.
        /// </summary>
        private int ResolveMinionSelfRetaliation(AIAgentState agent)
        {
            int attacker = ResolveRetaliationTarget(agent);
            if (attacker != 0) return attacker;

            int id = agent.LastDamageSourceId;
            // With no resolvable owner a player attacker is ignored, and damage from the owner
            // itself never makes the owner a target.
            if (id == 0 || !TryResolveMinionOwner(agent, out PlayerState owner) || id == owner.PlayerId) return 0;

            var player = Simulation.GetPlayerIfExists(id);
            return player != null && player.IsAlive && player.IsSpawned && player.ArenaIndex == agent.ArenaIndex
                && DiplomacyResolver.IsMinionTargetHostile(Simulation, owner, id, player.Team) ? id : 0;
        }

        /// <summary>
        /// Only within 250 ticks after the owner was last attacked; a negative LastAttackedTick
        /// means the owner has not been attacked.
        /// </summary>
        private int ResolveOwnerDefenseTarget(AIAgentState agent, int currentTick)
        {
            if (!TryResolveMinionOwner(agent, out PlayerState owner)) return 0;
            if (owner.LastAttackedTick < 0 || currentTick - owner.LastAttackedTick > OwnerDefenseWindowTicks) return 0;

            int id = owner.LastAttackerId;
            // An attack on the owner by this minion itself is ignored.
            if (id == 0 || id == agent.EntityId) return 0;
            var agentTarget = Simulation.GetAgentIfExists(id);
            if (agentTarget != null)
            {
                // An agent attacker must be live in this arena and opposed, and must not be a
                // minion of the same owner, so friendly fire inside one squad never turns minions
                // on each other.
                return agentTarget.IsAlive && agentTarget.IsSpawned && agentTarget.ArenaIndex == agent.ArenaIndex
                    && (!IsPlayerMinion(agentTarget) || agentTarget.OwnerPlayerId != agent.OwnerPlayerId)
                    && DiplomacyResolver.AreAgentsOpposed(Simulation, agent, agentTarget) ? id : 0;
            }

            // A player attacker is checked with the owner's diplomacy, and the owner itself is
            // excluded.
            var player = Simulation.GetPlayerIfExists(id);
            return player != null && player.IsAlive && player.IsSpawned && player.ArenaIndex == agent.ArenaIndex
                && id != owner.PlayerId
                && DiplomacyResolver.IsMinionTargetHostile(Simulation, owner, id, player.Team) ? id : 0;
        }

        private int FindImminentSquadThreat(AIAgentState agent)
        {
            return FindNearestSquadThreat(agent, ImminentThreatScanRadius, true);
        }

        private int FindSquadThreatByIntent(AIAgentState agent)
        {
            return FindNearestSquadThreat(agent, BalancedIntentScanRadius, false);
        }

        /// <summary>
        /// Nearest hostile within radius that threatens the squad, ties to the lower id. With
        /// requireWindupLock only a Preparing or Striking attack locked on the squad counts.
        /// Without it, either the candidate's chosen target or its locked attack target may be
        /// squad.
        /// </summary>
        private int FindNearestSquadThreat(AIAgentState agent, float radius, bool requireWindupLock)
        {
            int closest = 0;
            float closestDistanceSq = float.MaxValue;
            _squadThreatQuery.Clear();
            Simulation.QueryAgentsInRadius(
                agent.Position,
                radius,
                _squadThreatQuery,
                agent.EntityId);
            foreach (var (id, distanceSq) in _squadThreatQuery)
            {
                var candidate = Simulation.GetAgentIfExists(id);
                if (candidate == null || !IsHostileAgentCandidate(agent, candidate))
                {
                    continue;
                }

                bool targetsSquad = requireWindupLock
                    ? candidate.AttackPhase.CurrentPhase is AttackPhase.Preparing or AttackPhase.Strike &&
                        IsThreatToSquad(agent, candidate.AttackPhase.LockedTargetId)
                    : IsThreatToSquad(agent, candidate.State.TargetEntityId) ||
                        IsThreatToSquad(agent, candidate.AttackPhase.LockedTargetId);
                if (targetsSquad && IsNearerCandidate(distanceSq, id, closestDistanceSq, closest))
                {
                    closestDistanceSq = distanceSq;
                    closest = id;
                }
            }

            return closest;
        }

        /// <summary>
        /// Counts as a threat if aimed at this minion, its owner, or another player minion of the
        /// same owner; id 0 is never a threat.
        /// </summary>
        private bool IsThreatToSquad(AIAgentState minion, int threatenedId)
        {
            if (threatenedId == 0) return false;
            if (threatenedId == minion.EntityId || threatenedId == minion.OwnerPlayerId) return true;

            var ally = Simulation.GetAgentIfExists(threatenedId);
            return ally != null && IsPlayerMinion(ally) && ally.OwnerPlayerId == minion.OwnerPlayerId;
        }

        /// <summary>
        /// Basic liveness and arena checks before diplomacy; the army-combat flag is passed on so
        /// hostility between agents follows it.
        /// </summary>
        private bool IsHostileAgentCandidate(AIAgentState agent, AIAgentState candidate)
        {
            if (!candidate.IsAlive || !candidate.IsSpawned) return false;
            if (candidate.ArenaIndex != agent.ArenaIndex) return false;
            return DiplomacyResolver.IsAgentHostileToAgent(
                Simulation,
                agent,
                candidate,
                EnableArmyCombat);
        }

        /// <summary>
        /// Bounded roaming query that distributes players by the acting agent
        /// identity and otherwise picks the nearest hostile agent.
        /// </summary>
        public bool TryFindRoamerTarget(AIAgentState agent, out int targetId)
        {
            // Starts from a distributed hostile player as the baseline, then lets any nearer agent
            // within 40 units replace it. Agents count as hostile only by differing TeamId, and
            // world-anchored agents are skipped.
            targetId = 0;
            if (agent == null) return false;

            int closest = 0;
            float closestDistanceSq = float.MaxValue;
            if (TryFindDistributedHostilePlayer(agent, out int playerTargetId, out float playerDistanceSq))
            {
                closest = playerTargetId;
                closestDistanceSq = playerDistanceSq;
            }

            _hostileAgentQuery.Clear();
            Simulation.QueryAgentsInRadius(
                agent.Position,
                40f,
                _hostileAgentQuery,
                agent.EntityId);
            foreach (var (id, distanceSq) in _hostileAgentQuery)
            {
                var candidate = Simulation.GetAgentIfExists(id);
                if (candidate == null || !candidate.IsAlive || !candidate.IsSpawned ||
                    candidate.ArenaIndex != agent.ArenaIndex || candidate.TeamId == agent.TeamId ||
                    candidate.IsWorldAnchored)
                {
                    continue;
                }

                if (IsNearerCandidate(distanceSq, id, closestDistanceSq, closest))
                {
                    closestDistanceSq = distanceSq;
                    closest = id;
                }
            }

            targetId = closest;
            return closest != 0;
        }

        /// <summary>
        /// Scans players within 100 units. When minionForDiplomacy is given, hostility uses the
        /// minion's damage rules; otherwise any different team counts. Wave participation filters
        /// first.
        /// </summary>
        private bool TryFindNearestPlayer(
            Vector3 position,
            int selfEntityId,
            int selfTeamId,
            int arenaIndex,
            out int nearestPlayer,
            out float nearestDistanceSq,
            AIAgentState minionForDiplomacy = null)
        {
            _hostilePlayerQuery.Clear();
            Simulation.QueryPlayersInRadius(position, 100f, _hostilePlayerQuery);
            nearestPlayer = 0;
            nearestDistanceSq = float.MaxValue;

            foreach (var (entityId, distanceSq) in _hostilePlayerQuery)
            {
                if (entityId == selfEntityId) continue;
                var player = Simulation.GetPlayerIfExists(entityId);
                if (player == null || !player.IsAlive || !player.IsSpawned) continue;
                if (!Simulation.WaveParticipation.Allows(
                        Simulation,
                        selfEntityId,
                        entityId,
                        DamageSourceKind.Unspecified))
                {
                    continue;
                }
                bool hostile = minionForDiplomacy != null
                    ? DiplomacyResolver.CanAgentDamagePlayer(Simulation, minionForDiplomacy, player)
                    : player.TeamId != selfTeamId;
                if (!hostile) continue;
                if (player.ArenaIndex != arenaIndex) continue;

                if (IsNearerCandidate(distanceSq, entityId, nearestDistanceSq, nearestPlayer))
                {
                    nearestDistanceSq = distanceSq;
                    nearestPlayer = entityId;
                }
            }

            return nearestPlayer != 0;
        }

        /// <summary>
        /// Spreads roamers over the eligible players instead of all piling onto the nearest. An
        /// aggro range of zero, negative or 100 and over leaves the full 100-unit scan.
        /// </summary>
        private bool TryFindDistributedHostilePlayer(
            AIAgentState agent,
            out int chosenPlayer,
            out float chosenDistanceSq)
        {
            chosenPlayer = 0;
            chosenDistanceSq = float.MaxValue;
            float worldAggro = agent.Agent.AggroRange;
            float aggroSq = worldAggro > 0f && worldAggro < 100f
                ? worldAggro * worldAggro
                : float.MaxValue;

            // 100 units is the detection cap; a smaller aggro range narrows it.
            _hostilePlayerQuery.Clear();
            Simulation.QueryPlayersInRadius(agent.Position, 100f, _hostilePlayerQuery);
            _distributedPlayerScratch.Clear();
            foreach (var (entityId, distanceSq) in _hostilePlayerQuery)
            {
                if (entityId == agent.EntityId || distanceSq > aggroSq) continue;
                var player = Simulation.GetPlayerIfExists(entityId);
                if (player != null && player.IsAlive && player.IsSpawned &&
                    player.TeamId != agent.TeamId && player.ArenaIndex == agent.ArenaIndex &&
                    Simulation.WaveParticipation.Allows(
                        Simulation,
                        agent.EntityId,
                        entityId,
                        DamageSourceKind.Unspecified))
                {
                    _distributedPlayerScratch.Add((entityId, distanceSq));
                }
            }

            // With one candidate no sorting or ranking is needed.
            if (_distributedPlayerScratch.Count == 0) return false;
            if (_distributedPlayerScratch.Count == 1)
            {
                var single = _distributedPlayerScratch[0];
                chosenPlayer = single.id;
                chosenDistanceSq = single.distanceSq;
                return true;
            }

            // Candidates are sorted by id for deterministic rank selection. A stable
            // acting-agent offset spreads simultaneous wave starts over the players.
            _distributedPlayerScratch.Sort(static (a, b) => a.id.CompareTo(b.id));
            // The unsigned cast keeps the rank non-negative for any id. Example: candidates sorted
            // as ids 7, 12, 30 and agent id 101 give 101 % 3 = 2, so player 30 is chosen whatever
            // its distance.
            int rank = (int)((uint)agent.EntityId % (uint)_distributedPlayerScratch.Count);
            var selected = _distributedPlayerScratch[rank];
            chosenPlayer = selected.id;
            chosenDistanceSq = selected.distanceSq;
            return true;
        }

        /// <summary>
        /// Rebuilt once per tick from all agents unless PrepareDecisionPopulation already filled it
        /// for this tick.
        /// </summary>
        private bool HasAlivePlayerMinionInArena(int arenaIndex)
        {
            // Neutral hostiles may react to player minions within their local scan.
            // Presence is captured for all arenas once per tick.
            int tick = Simulation.CurrentTick;
            if (_minionPresenceCacheTick != tick)
            {
                _minionPresenceByArena.Clear();
                foreach (var actor in Simulation.GetAllAgents())
                {
                    if (actor != null && actor.IsAlive && actor.IsSpawned && IsPlayerMinion(actor))
                    {
                        _minionPresenceByArena[actor.ArenaIndex] = true;
                    }
                }
                _minionPresenceCacheTick = tick;
            }
            return _minionPresenceByArena.TryGetValue(arenaIndex, out bool present) && present;
        }

        /// <summary>
        /// Returns the alive leader's current target when this agent is a
        /// squad follower and the leader is engaging someone. Lets followers
        /// piggyback the leader's aggro instead of each picking its own
        /// nearest enemy.
        /// </summary>
        public bool TryGetFollowerTarget(AIAgentState agent, out int targetId)
        {
            // Disabled squads, player minions, lone agents and leaders return false. A follower
            // takes the leader's target only when the registry allows it and the target is alive
            // in the follower's arena.
            targetId = 0;
            if (Squads == null || !Squads.EnableSquads) return false;
            if (IsPlayerMinion(agent))
            {
                // Persistent squads own retaliation and defense; formation members do
                // not adopt each other's target.
                return false;
            }
            var squad = Squads.GetSquadOf(agent.EntityId);
            if (squad == null || squad.LeaderId == agent.EntityId) return false;

            var leader = Simulation.GetAgentIfExists(squad.LeaderId);
            if (leader == null || !Squads.CanInheritTarget(squad, agent, leader, Simulation.CurrentTick)) return false;

            int leaderTarget = leader.State.TargetEntityId;
            if (leaderTarget == 0) return false;
            if (!Simulation.TryGetLiveEntityPosition(leaderTarget, out _, agent.ArenaIndex)) return false;

            targetId = leaderTarget;
            return true;
        }

        /// <summary>
        /// Cancels a windup whose locked target is no longer alive, so the swing
        /// is not launched at nothing. True only when this tick cancelled
        /// a real windup.
        /// </summary>
        public bool TryAbandonWindupOnDeadTarget(AIAgentState agent, int currentTick)
        {
            // Only a windup in Preparing with a locked target is eligible, and not while a special
            // ability is pending. A target with a live position in the arena keeps the swing
            // going.
            var attack = agent.AttackPhase;
            if (attack.CurrentPhase != AttackPhase.Preparing ||
                attack.LockedTargetId == 0 ||
                agent.PendingAbility != SpecialAbilityId.None ||
                Simulation.TryGetLiveEntityPosition(attack.LockedTargetId, out _, agent.ArenaIndex))
            {
                return false;
            }

            // The attack state is written back only when the interrupt succeeds, so a refused
            // interrupt leaves the windup unchanged.
            if (!attack.TryInterrupt(currentTick)) return false;
            agent.AttackPhase = attack;
            return true;
        }

        /// <summary>
        /// Returns the active tactic of this agent's squad. Used by aggressive
        /// agents to know when to hold back (KiteAndHarass) or rush in (Rush).
        /// </summary>
        public SquadTactic GetSquadTactic(AIAgentState agent)
        {
            // Defaults to Advance with squads off, for lone agents, or for a squad without a
            // tactic.
            if (Squads == null || !Squads.EnableSquads) return SquadTactic.Advance;
            var squad = Squads.GetSquadOf(agent.EntityId);
            return squad?.Tactic ?? SquadTactic.Advance;
        }

        /// <summary>
        /// Collects the numbers the engagement stance reads. Example: walk speed 2 against a threat
        /// walking at 4 gives speedRatio 0.5. Allies are same-team agents within 7 units, and
        /// courage is reduced to 75% while injured.
        /// </summary>
        public EngagementFacts BuildEngagementFacts(AIAgentState agent, int threatId, Vector3 threatPosition, float effectiveAttackRange)
        {
            float maxHp = MathF.Max(agent.Vitals.MaxHealth, SeparationEpsilon);
            float healthRatio = agent.Vitals.Health / maxHp;
            float distance = Vector3.Distance(agent.Position, threatPosition);
            float threatSpeed = ResolveThreatMoveSpeed(threatId);
            float speedRatio = ActorLocomotionPolicy.WalkSpeed(agent)
                / MathF.Max(threatSpeed, SeparationEpsilon);
            int allies = CountNearbyAllies(agent, 7f);
            bool blocked = IsEscapeBlocked(agent, threatPosition);
            return new EngagementFacts(
                healthRatio, distance, effectiveAttackRange, speedRatio, allies,
                agent.Courage * agent.MoraleCourageScale(Simulation.CurrentTick) * (agent.Injuries.Any
                    ? 0.75f : 1f),
                agent.Agent.FleeHealthRatio, blocked,
                agent.NeverFlee || agent.Agent.FleeHealthRatio <= 0f, Courage.FearScale(agent.EntityId));
        }

        /// <summary>
        /// The grievance lasts until MoraleExpiresAtTick. It must point at a live, opposed agent in
        /// the same arena, and Defensive player minions ignore it.
        /// </summary>
        public bool TryGetMoraleAvengeTarget(AIAgentState agent, int currentTick, out int targetId)
        {
            targetId = 0;
            if (agent.MoraleAvengeTargetId == 0 || currentTick >= agent.MoraleExpiresAtTick) return false;

            // Defensive minions answer only their own retaliation or owner defense,
            // not a stored morale grievance.
            if (IsPlayerMinion(agent) && agent.EffectiveSquadStance(currentTick) == SquadStance.Defensive)
                return false;

            var target = Simulation.GetAgentIfExists(agent.MoraleAvengeTargetId);
            if (target != null && target.IsAlive && target.IsSpawned && DiplomacyResolver.AreAgentsOpposed(Simulation, agent, target) && target.ArenaIndex == agent.ArenaIndex)
            {
                targetId = target.EntityId;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unknown or zero ids count as speed 1; known entities have their walk speed floored at
        /// 0.01 so the speed ratio cannot divide by zero.
        /// </summary>
        private float ResolveThreatMoveSpeed(int threatId)
        {
            if (threatId == 0) return 1f;
            var player = Simulation.GetPlayerIfExists(threatId);
            if (player != null)
            {
                return MathF.Max(0.01f, ActorLocomotionPolicy.WalkSpeed(player));
            }
            var agent = Simulation.GetAgentIfExists(threatId);
            return agent != null
                ? MathF.Max(0.01f, ActorLocomotionPolicy.WalkSpeed(agent))
                : 1f;
        }

        /// <summary>
        /// Counts live, spawned agents of the same team and arena within the radius; diplomacy is
        /// not consulted.
        /// </summary>
        public int CountNearbyAllies(AIAgentState agent, float radius)
        {
            _allyQuery.Clear();
            Simulation.QueryAgentsInRadius(agent.Position, radius, _allyQuery, agent.EntityId);
            int count = 0;
            foreach (var (otherId, _) in _allyQuery)
            {
                var other = Simulation.GetAgentIfExists(otherId);
                if (other != null && other.IsAlive && other.IsSpawned
                    && other.ArenaIndex == agent.ArenaIndex && other.TeamId == agent.TeamId)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Without a grid the escape always counts as open. When agent and threat coincide the
        /// probe goes along +Z.
        /// </summary>
        public bool IsEscapeBlocked(AIAgentState agent, Vector3 threatPosition)
        {
            var navGrid = ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
            if (navGrid == null) return false;

            var awayDir = agent.Position - threatPosition;
            awayDir.Y = 0;
            awayDir = awayDir.LengthSquared() < SeparationEpsilon ? Vector3.UnitZ : Vector3.Normalize(awayDir);
            var probeTarget = agent.Position + awayDir * EscapeProbeDistance;
            return !navGrid.IsWalkable(probeTarget.X, probeTarget.Z);
        }

        /// <summary>
        /// Only loyal squad agents avenge. A live latch is honoured first. Otherwise the first
        /// squad member below 60% health whose last damage came from a live player sets a 90-tick
        /// latch on that player.
        /// </summary>
        public bool TryGetAllyAvengeTarget(AIAgentState agent, int currentTick, out int attackerId)
        {
            attackerId = 0;
            if (agent.PackLoyalty < AvengeLoyaltyThreshold || Squads == null || !Squads.EnableSquads) return false;

            if (_avenge.TryGetValue(agent.EntityId, out var latch) && currentTick < latch.expiresAt)
            {
                var latched = Simulation.GetPlayerIfExists(latch.attacker);
                if (latched != null && latched.IsAlive)
                {
                    attackerId = latch.attacker;
                    return true;
                }

                // A latch whose player died is dropped so a new attacker can be searched for
                // below.
                _avenge.Remove(agent.EntityId);
            }

            var squad = Squads.GetSquadOf(agent.EntityId);
            if (squad == null) return false;

            foreach (int memberId in squad.Members)
            {
                if (memberId == agent.EntityId) continue;
                var ally = Simulation.GetAgentIfExists(memberId);
                if (ally == null || !ally.IsAlive) continue;

                float maxHp = MathF.Max(ally.Vitals.MaxHealth, SeparationEpsilon);
                if (ally.Vitals.Health / maxHp >= 0.6f) continue;

                int lastAttacker = ally.LastDamageSourceId;
                if (lastAttacker == 0) continue;
                var enemy = Simulation.GetPlayerIfExists(lastAttacker);
                if (enemy != null && enemy.IsAlive)
                {
                    attackerId = lastAttacker;
                    _avenge[agent.EntityId] = (lastAttacker, currentTick + AvengeLatchTicks);
                    return true;
                }
            }

            return false;
        }

        public bool TryEnterBossPhase(AIAgentState agent, int currentTick)
        {
            // Entered once: an agent already in a boss phase, without an ability, or with
            // non-positive health values is skipped, and the switch happens at or below half
            // health.
            if (agent.BossPhase != 0 || agent.Ability == SpecialAbilityId.None || agent.Vitals.MaxHealth <= 0f || agent.Vitals.Health <= 0f) return false;
            if (agent.Vitals.Health > agent.Vitals.MaxHealth * 0.5f) return false;

            agent.BossPhase = 1;

            // Example: a cooldown of 100 ticks becomes max(1, 60) = 60. Agents without a cooldown
            // start from the boss default.
            int cooldown = agent.AbilityCooldownTicks > 0 ? agent.AbilityCooldownTicks : BossAbilityTuning.BossCooldownTicks;
            agent.AbilityCooldownTicks = Math.Max(1, (int)(cooldown * 0.6f));

            // Brings the next ability use forward to no later than the first-slam delay, but never
            // pushes an earlier end tick back.
            agent.AbilityCooldownEndTick = Math.Min(agent.AbilityCooldownEndTick, currentTick + BossAbilityTuning.EnrageFirstSlamDelayTicks);

            // Self-applied haste; skipped when no status effect system is attached.
            StatusEffects?.ApplyEffect(agent.EntityId, agent.EntityId, BossAbilityTuning.EnrageStatusType, BossAbilityTuning.EnrageHasteTicks, BossAbilityTuning.EnrageHasteMagnitude, currentTick);

            return true;
        }

        /// <summary>
        /// Applies damage and knockback to all players within <paramref name="radius"/> of
        /// the agent. Used by boss Shockwave. Line of sight is not checked —
        /// players can avoid the slam by moving out of radius.
        /// </summary>
        public void ApplyAreaSlam(AIAgentState agent, float radius, float damage, int stunTicks, int currentTick)
        {
            // Hits every live, spawned, damageable player in the same arena within radius. Damage
            // is queued, so it lands when the damage system processes its queue.
            _slamQuery.Clear();
            Simulation.QueryPlayersInRadius(agent.Position, radius, _slamQuery);
            var slamType = ResolveDamageType(agent);

            foreach (var (entityId, _) in _slamQuery)
            {
                var player = Simulation.GetPlayerIfExists(entityId);
                if (player == null || !player.IsAlive || !player.IsSpawned) continue;
                if (player.ArenaIndex != agent.ArenaIndex) continue;
                if (!DiplomacyResolver.CanAgentDamagePlayer(Simulation, agent, player)) continue;

                // Slam queues its damage directly with a heavy impact profile.
                DamageSystem.QueueDamage(entityId, agent.EntityId, damage, slamType, DamageSourceKind.Creature, false, CombatCore.Damage.DamageImpactProfile.Heavy);

                // Player Y is paired with agent Z here, as in the other player distance checks in
                // this class, so the push points outward across the ground plane.
                Vector3 awayDir = new Vector3(player.X - agent.X, 0, player.Y - agent.Z);
                KnockbackUtility.ApplyToEntity(
                    Simulation,
                    entityId,
                    awayDir,
                    AttackImpulseProfile.AIMelee,
                    currentTick);

                // Stun is applied only for a positive duration and only when a status effect
                // system is present.
                if (stunTicks > 0)
                {
                    StatusEffects?.ApplyEffect(entityId, agent.EntityId, CombatCore.Status.StatusEffectType.Stun, stunTicks, 1f, currentTick);
                }
            }
        }

        /// <summary>
        /// Accepts the first valid candidate when none is chosen, then strictly nearer ones, with
        /// equal distances going to the lower id so results do not depend on query order. NaN,
        /// infinite and negative distances are rejected.
        /// </summary>
        private static bool IsNearerCandidate(
            float distanceSq,
            int entityId,
            float nearestDistanceSq,
            int nearestId)
        {
            if (!float.IsFinite(distanceSq) || distanceSq < 0f) return false;
            return nearestId == 0 || distanceSq < nearestDistanceSq ||
                (distanceSq == nearestDistanceSq && entityId < nearestId);
        }

        /// <summary>
        /// Batch entry point: copies the player list and rebuilds the roster for this tick so later
        /// GetDecisionPeriod calls need no reads of their own.
        /// </summary>
        internal void PrepareDecisionScheduling(
            IReadOnlyList<AIAgentState> agents,
            IReadOnlyList<PlayerState> players,
            int tick)
        {
            _decisionPlayers.Clear();
            for (int i = 0; i < players.Count; i++) _decisionPlayers.Add(players[i]);
            PrepareDecisionPopulation(agents, tick);
        }

        /// <summary>
        /// Prunes flow fields to alive, spawned players, then counts active agents per arena and
        /// refills minion presence from the same pass. Both per-tick caches are stamped with this
        /// tick.
        /// </summary>
        private void PrepareDecisionPopulation(IReadOnlyList<AIAgentState> agents, int tick)
        {
            _flowSourceIds.Clear();
            foreach (var player in _decisionPlayers)
            {
                if (player.IsAlive && player.IsSpawned) _flowSourceIds.Add(player.PlayerId);
            }
            _flowFields.RetainSources(_flowSourceIds);

            _decisionPopulationByArena.Clear();
            _minionPresenceByArena.Clear();
            for (int i = 0; i < agents.Count; i++)
            {
                var actor = agents[i];
                if (!actor.IsAlive || !actor.IsSpawned) continue;
                if (IsPlayerMinion(actor)) _minionPresenceByArena[actor.ArenaIndex] = true;
                // Eligibility is local liveness and on/off presence, not an aggro level.
                if (!actor.Agent.IsActive) continue;
                _decisionPopulationByArena.TryGetValue(actor.ArenaIndex, out int active);
                _decisionPopulationByArena[actor.ArenaIndex] = active + 1;
            }
            _minionPresenceCacheTick = tick;
            _decisionRosterTick = tick;
            DecisionRosterCaptureCount++;
            DecisionPlayerCandidatesThisTick = 0;
        }

        /// <summary>
        /// Lazy fallback when no batch preparation ran this tick: reads players and agents from the
        /// simulation and rebuilds the roster.
        /// </summary>
        private void EnsureDecisionScheduling()
        {
            if (_decisionRosterTick == Simulation.CurrentTick) return;
            Simulation.ReadPlayers(_decisionPlayers);
            Simulation.ReadAgents(_decisionAgentReadBuffer);
            PrepareDecisionPopulation(_decisionAgentReadBuffer, Simulation.CurrentTick);
        }

        /// <summary>
        /// Distant combat-idle identities publish on a deterministic cadence while
        /// their existing motion state continues to advance every tick.
        /// </summary>
        public int GetDecisionPeriod(AIAgentState agent)
        {
            // Precise, ability-using, attacking, ordered or remotely controlled
            // agents always decide every tick.
            bool localControl = agent.ControlOverride is AgentControlOverride agentControl
                && Simulation.CurrentTick < agentControl.ExpiresAtTick;
            // Any of these conditions forces a decision every tick: precision flag, companion,
            // never-flee, archetype ids 4 through 7, an ability or pending ability or skill, an
            // order, an active attack, or an unexpired control override.
            if (agent.AlwaysPrecise || agent.IsCompanion || agent.NeverFlee
                || agent.ArchetypeId is >= 4 and <= 7
                || agent.Ability != SpecialAbilityId.None
                || agent.PendingAbility != SpecialAbilityId.None
                || agent.EnemySkills?.Pending != null
                || agent.TacticalOrder != null
                || agent.AttackPhase.IsAttacking
                || localControl)
            {
                return 1;
            }

            EnsureDecisionScheduling();
            // Arenas with 32 or fewer active agents, or without a count, decide every tick.
            if (!_decisionPopulationByArena.TryGetValue(agent.ArenaIndex, out int population)
                || population <= FullPrecisionPopulationLimit)
            {
                return 1;
            }

            float nearestHostileDistanceSq = NearestHostileDistanceSq(agent);
            if (nearestHostileDistanceSq <= LodTier0RangeSq)
            {
                return 1;
            }

            if (nearestHostileDistanceSq <= LodTier1RangeSq)
            {
                return 2;
            }

            // Idle agents without a target far from any hostile decide least often.
            bool canSampleIdlePerimeter = agent.State.TargetEntityId == 0 &&
                agent.State.CurrentState is AIState.Idle or AIState.Calm;
            // Example: in an arena with 40 active agents, a hostile 30 units away gives period 2.
            // With no hostile within 45 units, an idle or calm agent without a target gets 8, and
            // any other agent gets 4.
            return canSampleIdlePerimeter ? 8 : 4;
        }

        /// <summary>
        /// Returns the squared distance to the nearest hostile within 45 units, or float.MaxValue.
        /// It stops early once a hit is inside the 20-unit tier, since closer hits would not change
        /// the decision period.
        /// </summary>
        private float NearestHostileDistanceSq(AIAgentState agent)
        {
            float best = float.MaxValue;
            // Companions never treat players as hostile here.
            if (!agent.IsCompanion)
            {
                foreach (var player in _decisionPlayers)
                {
                    DecisionPlayerCandidatesThisTick++;
                    float dx = player.X - agent.X;
                    float dz = player.Y - agent.Z;
                    float d2 = dx * dx + dz * dz;
                    // Players are filtered by distance before the liveness and diplomacy checks,
                    // so far players cost only the arithmetic.
                    if (!float.IsFinite(d2) || d2 < 0f || d2 >= best) continue;
                    if (d2 > LodTier1RangeSq) continue;
                    if (player.IsAlive && player.IsSpawned && player.ArenaIndex == agent.ArenaIndex
                        && DiplomacyResolver.CanAgentDamagePlayer(Simulation, agent, player))
                    {
                        if (d2 <= LodTier0RangeSq) return d2;
                        best = d2;
                    }
                }
            }

            // Agents are scanned only when army combat is on, the agent is a player minion, or a
            // live player minion is in its arena.
            if (EnableArmyCombat || IsPlayerMinion(agent) || HasAlivePlayerMinionInArena(agent.ArenaIndex))
            {
                _hostileAgentQuery.Clear();
                Simulation.QueryAgentsInRadius(agent.Position, LodQueryRadius, _hostileAgentQuery, agent.EntityId);
                foreach (var (id, d2) in _hostileAgentQuery)
                {
                    if (!float.IsFinite(d2) || d2 < 0f || d2 >= best) continue;
                    var candidate = Simulation.GetAgentIfExists(id);
                    if (candidate == null || !IsHostileAgentCandidate(agent, candidate)) continue;
                    if (d2 <= LodTier0RangeSq) return d2;
                    best = d2;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the agent's formation slot around anchor. It falls back to the column slot when
        /// the first slot is unreachable, or to the agent's own position when both are blocked.
        /// SlotBlocked records that last case for callers.
        /// </summary>
        public Vector3 FormationDestination(AIAgentState agent, Vector3 anchor)
        {
            if (agent.PlayerSquadId == 0
                || (agent.SquadPositionMode == SquadPositionMode.Hold && agent.TacticalOrder == null))
            {
                // No formation offset outside a player squad or while holding
                // without an order.
                agent.Positioning.SlotBlocked = false;
                return anchor;
            }
            var slot = agent.Positioning;
            // Example: radius 0.5 in Open formation needs at least 1 + 1.5 = 2.5 units; a
            // configured spacing of 3 wins over that.
            float personalSpace = slot.Formation == SquadFormation.Open ? 1.5f : 1.2f;
            float spacing = MathF.Max(agent.SquadFormationSpacing, agent.Radius * 2f + personalSpace);
            var offset = slot.Count > 0
                ? LooseFormation.OrganizedOffset(slot.Slot, slot.Count, spacing, slot.Heading, slot.Formation == SquadFormation.Column)
                : LooseFormation.Offset(agent.SquadFormationSlot, spacing);
            var candidate = new Vector3(anchor.X + offset.X, anchor.Y, anchor.Z + offset.Y);
            var candidateXZ = new Vector2(candidate.X, candidate.Z);
            int tick = Simulation.CurrentTick;
            // Reuse the last reachability check for 10 ticks while the slot stays
            // within half a unit of the checked candidate.
            if (tick - slot.SlotCheckTick < 10 && Vector2.DistanceSquared(candidateXZ, slot.SlotCandidate) <= 0.25f)
            {
                if (slot.SlotBlocked) return agent.Position;
                if (!slot.SlotUsesColumn) return candidate;
                // When the cached result chose the column slot, that offset is rebuilt around the
                // current anchor.
                offset = LooseFormation.OrganizedOffset(slot.Slot, Math.Max(1, slot.Count), spacing, slot.Heading, true);
                return new Vector3(anchor.X + offset.X, anchor.Y, anchor.Z + offset.Y);
            }

            // A new check records its candidate and clears both flags so a stale blocked or column
            // result cannot survive.
            slot.SlotCheckTick = tick;
            slot.SlotCandidate = candidateXZ;
            slot.SlotBlocked = false;
            slot.SlotUsesColumn = false;
            if (IsPositioningPathClear(agent, anchor, candidate))
                return candidate;
            // If the assigned slot is not reachable, try the column slot; hold
            // if neither is passable.
            offset = LooseFormation.OrganizedOffset(slot.Slot, Math.Max(1, slot.Count), spacing, slot.Heading, true);
            candidate = new Vector3(anchor.X + offset.X, anchor.Y, anchor.Z + offset.Y);
            if (IsPositioningPathClear(agent, anchor, candidate))
            {
                slot.SlotUsesColumn = true;
                return candidate;
            }
            slot.SlotBlocked = true;
            return agent.Position;
        }

        /// <summary>
        /// Always true outside a player squad, with no target, or in Free mode. Otherwise both the
        /// target and the agent must stay near the guard point, and a missing owner or protected
        /// ally makes it false.
        /// </summary>
        public bool WithinStandingLeash(AIAgentState agent, int targetId)
        {
            if (agent.PlayerSquadId == 0 || targetId == 0 || agent.SquadPositionMode == SquadPositionMode.Free)
                return true;
            var guard = new Vector3(agent.SquadHomeX, agent.Position.Y, agent.SquadHomeZ);
            int anchorId = agent.SquadPositionMode == SquadPositionMode.FollowOwner ? agent.OwnerPlayerId
                : agent.SquadPositionMode == SquadPositionMode.ProtectAlly ? agent.SquadProtectTargetId : 0;
            if (anchorId > 0 && !Simulation.TryGetLiveEntityPosition(anchorId, out guard, agent.ArenaIndex))
                return false;
            // Leash: Hold uses max(2, attack range), GuardHome 8, other modes 12. The agent may
            // stray 2 units past the leash, so with a leash of 8 a target 8 units from home is
            // allowed while the agent is within 10.
            float leash = agent.SquadPositionMode == SquadPositionMode.Hold ? MathF.Max(2f, agent.Agent.AttackRange)
                : agent.SquadPositionMode == SquadPositionMode.GuardHome ? 8f : 12f;
            return Simulation.TryGetLiveEntityPosition(targetId, out var target, agent.ArenaIndex) &&
                   Vector3.DistanceSquared(guard, target) <= leash * leash &&
                   Vector3.DistanceSquared(guard, agent.Position) <= (leash + 2f) * (leash + 2f);
        }

        /// <summary>
        /// Picks a destination from the standing mode, moves toward its formation slot, and sets
        /// StandingOrderStatus to Holding, Moving or Blocked. Without a destination or once in
        /// place, the agent goes Idle and stops.
        /// </summary>
        public void ApplyStandingPosition(AIAgentState agent, int tick)
        {
            agent.StandingOrderStatus = TacticalOrderStatus.Holding;
            Vector3? destination = null;
            if (agent.SquadPositionMode == SquadPositionMode.FollowOwner && agent.OwnerPlayerId > 0
                && Simulation.TryGetLiveEntityPosition(agent.OwnerPlayerId, out var owner, agent.ArenaIndex))
                destination = owner;
            else if (agent.SquadPositionMode == SquadPositionMode.ProtectAlly
                && TryProtectedPosition(agent, agent.SquadProtectTargetId, out var protectedPos))
                destination = protectedPos;
            else if (agent.SquadPositionMode is SquadPositionMode.Hold or SquadPositionMode.GuardHome)
                destination = new Vector3(agent.SquadHomeX, agent.Position.Y, agent.SquadHomeZ);
            // Follow and protect modes with nothing to follow report Blocked, but still fall
            // through to idle below.
            if (destination == null && (agent.SquadPositionMode == SquadPositionMode.FollowOwner || agent.SquadPositionMode == SquadPositionMode.ProtectAlly))
                agent.StandingOrderStatus = TacticalOrderStatus.Blocked;

            // A roaming squad member without a destination rejoins its nearest
            // squadmate once that one is more than 8 units away.
            if (destination == null && agent.PlayerSquadId > 0
                && agent.SquadPositionMode == SquadPositionMode.Free)
            {
                // A Free squad member rejoins its nearest live squadmate in the same battle when
                // that one is farther than 8 units. Otherwise it drifts to the open-formation
                // centre if it is part of a group.
                _formationNeighbors.Clear();
                Simulation.QueryAgentsInRadius(agent.Position, 24f, _formationNeighbors, agent.EntityId);
                AIAgentState nearest = null;
                float best = float.MaxValue;
                foreach (var (id, d2) in _formationNeighbors)
                {
                    var other = Simulation.GetAgentIfExists(id);
                    if (other == null || !other.IsAlive || !other.IsSpawned
                        || other.OwnerPlayerId != agent.OwnerPlayerId
                        || other.PlayerSquadId != agent.PlayerSquadId
                        || other.ArenaIndex != agent.ArenaIndex
                        || other.BattleId != agent.BattleId) continue;
                    if (d2 < best || (d2 == best && id < (nearest?.EntityId ?? int.MaxValue)))
                    {
                        nearest = other;
                        best = d2;
                    }
                }
                if (nearest != null && best > 8f * 8f)
                {
                    destination = nearest.Position;
                }
                else if (agent.Positioning.Count > 1
                    && agent.Positioning.Formation == SquadFormation.Open)
                {
                    destination = new Vector3(
                        agent.Positioning.Center.X,
                        agent.Position.Y,
                        agent.Positioning.Center.Y);
                }
            }
            if (destination.HasValue)
            {
                var slot = FormationDestination(agent, destination.Value);
                if (agent.Positioning.SlotBlocked)
                {
                    ClearMovement(agent);
                    agent.StandingOrderStatus = TacticalOrderStatus.Blocked;
                    return;
                }
                // Hold settles within 1 unit of its slot; other modes within 0.65.
                float holdRadius = agent.SquadPositionMode == SquadPositionMode.Hold ? 1f : 0.65f;
                if (Vector3.DistanceSquared(agent.Position, slot) > holdRadius * holdRadius)
                {
                    if (agent.State.CurrentState != AIState.Chase)
                        TransitionState(agent, AIState.Chase, tick);
                    // A slot within 12 units with a clear straight line is walked directly;
                    // otherwise the cached A* route is used.
                    if (Vector3.DistanceSquared(agent.Position, slot) <= 12f * 12f
                        && IsPositioningPathClear(agent, agent.Position, slot))
                        ApplyDirectMovement(agent, slot);
                    else
                        MoveAlongPath(agent, slot, tick);
                    // Zero velocity after the move call means no movement could be found, which is
                    // reported as Blocked.
                    agent.StandingOrderStatus = agent.VelocityX == 0 && agent.VelocityZ == 0
                        ? TacticalOrderStatus.Blocked
                        : TacticalOrderStatus.Moving;
                    return;
                }
            }
            if (agent.State.CurrentState != AIState.Idle)
                TransitionState(agent, AIState.Idle, tick);
            ClearMovement(agent);
        }

        /// <summary>
        /// Quiet-time behaviour. An idle agent in a group moves into its skirmish slot when that
        /// slot is reachable; otherwise it slowly turns toward its group heading or an idle yaw.
        /// </summary>
        internal void ApplyNaturalIdle(AIAgentState agent, int tick)
        {
            // Only a settled, unengaged and unordered agent with no hostile
            // within 12 units drifts into its idle slot and heading.
            if (agent.AttackPhase.CurrentPhase != AttackPhase.Steady ||
                agent.EnemySkills?.Pending != null ||
                agent.StatusEffects.IsMovementBlocked() ||
                agent.State.TargetEntityId != 0 ||
                NearestHostileDistanceSq(agent) < 12f * 12f ||
                agent.TacticalOrder?.Order.Kind == TacticalOrderKind.Stop ||
                (agent.ControlOverride is AgentControlOverride naturalControl &&
                    tick < naturalControl.ExpiresAtTick) ||
                (agent.State.CurrentState != AIState.Idle &&
                    agent.State.CurrentState != AIState.Calm) ||
                agent.VelocityX * agent.VelocityX +
                    agent.VelocityZ * agent.VelocityZ > 0.0001f)
            {
                return;
            }

            if (agent.PlayerSquadId == 0 && agent.Positioning.Count > 1
                && agent.Positioning.Formation == SquadFormation.Open)
            {
                // Move into the assigned skirmish slot only when it is reachable.
                var followerPosition = agent.Positioning;
                // Unsquadded open groups use radius × 2 + 1.5 spacing with no column layout.
                var offset = LooseFormation.OrganizedOffset(
                    followerPosition.Slot,
                    followerPosition.Count,
                    agent.Radius * 2f + 1.5f,
                    followerPosition.Heading,
                    false);
                var destination = new Vector3(
                    followerPosition.Center.X + offset.X,
                    agent.Position.Y,
                    followerPosition.Center.Y + offset.Y);
                // Moves only when more than 0.65 units from the slot and the straight line there
                // is clear; otherwise it stays and turns.
                if (Vector3.DistanceSquared(agent.Position, destination) > 0.65f * 0.65f
                    && IsPositioningPathClear(agent, agent.Position, destination))
                {
                    MoveAlongPath(agent, destination, tick);
                    return;
                }
            }

            // Group heading is a 2D vector whose Y component is world Z, so Atan2(X, Y) gives the
            // same yaw convention as the facing below.
            float yaw = agent.Positioning.Count > 1
                ? MathF.Atan2(agent.Positioning.Heading.X, agent.Positioning.Heading.Y)
                : LooseFormation.IdleYaw(agent.EntityId, tick);

            var state = agent.State;
            float current = MathF.Atan2(state.FacingDirection.X, state.FacingDirection.Z);
            // The remainder wraps the error into [−π, π] so the turn takes the short way round.
            float error = MathF.IEEERemainder(yaw - current, MathF.PI * 2f);
            // Turns at most 0.025 radians per call; an error of 1 radian takes 40 calls to close.
            float angle = current + Math.Clamp(error, -0.025f, 0.025f);
            state.FacingDirection = new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle));
            agent.State = state;
        }

        /// <summary>
        /// Scores every observable, damageable hostile within the agent's sight radius, clamped to
        /// [8, 100]. If nothing scores, it falls back to an observable retaliation target.
        /// </summary>
        private int SelectAutonomousTarget(AIAgentState agent)
        {
            float radius = Math.Clamp(MathF.Max(agent.Agent.VisionRange, agent.Agent.AggroRange), 8f, 100f);
            int selected = 0; float best = float.NegativeInfinity;

            _hostileAgentQuery.Clear();
            _hostilePlayerQuery.Clear();
            if (!agent.IsCompanion) Simulation.QueryPlayersInRadius(agent.Position, radius, _hostilePlayerQuery);
            // Agents are scanned only with army combat or when player minions are involved.
            if (EnableArmyCombat || IsPlayerMinion(agent) || HasAlivePlayerMinionInArena(agent.ArenaIndex))
            {
                Simulation.QueryAgentsInRadius(agent.Position, radius, _hostileAgentQuery, agent.EntityId);
            }

            // The distance passed in is squared, so the score is 10 minus the true distance.
            // Example: a candidate at squared distance 16 starts at 6.
            void Evaluate(int id, float distance)
            {
                if (!DiplomacyResolver.CanAgentDamageEntity(Simulation, agent, id) ||
                    !CanObserve(agent, id, out _)) return;
                var agentTarget = Simulation.GetAgentIfExists(id);
                if (agentTarget != null && !DiplomacyResolver.IsAgentHostileToAgent(
                        Simulation, agent, agentTarget, EnableArmyCombat)) return;
                // Weighting: proximity, self-defense, owner defense.
                float score = 10f - MathF.Sqrt(distance);
                if (agentTarget != null)
                {
                    int targetOfTarget = agentTarget.AttackPhase.IsAttacking
                        ? agentTarget.AttackPhase.LockedTargetId
                        : agentTarget.State.TargetEntityId;
                    // Caution adds up to 3 for a hostile aimed at this agent, and loyalty up to 4
                    // for one aimed at its owner; only the first matching case is added.
                    if (targetOfTarget == agent.EntityId)
                    {
                        score += 3f * agent.Personality.Caution;
                    }
                    else if (agent.OwnerPlayerId > 0 && targetOfTarget == agent.OwnerPlayerId)
                    {
                        score += 4f * agent.Personality.Loyalty;
                    }
                }
                // A small bonus for the current target so near-equal scores do not switch targets
                // every decision.
                if (id == agent.State.TargetEntityId) score += 1f;

                // Managed bots get a stable per-pair jitter so they spread over targets.
                if (agent.IsManagedBot)
                {
                    // Managed bots get a per-pair offset of up to 3, so different bots favour
                    // different targets.
                    score += RangedPositioning.Hash01(agent.EntityId ^ id, 42602u) * 3f;
                }

                // Total order independent of entity iteration: higher effective
                // score first; exact float ties by lower id.
                if (score > best || (score == best && id < selected))
                {
                    best = score;
                    selected = id;
                }
            }

            foreach (var (id, d2) in _hostilePlayerQuery) Evaluate(id, d2);
            foreach (var (id, d2) in _hostileAgentQuery) Evaluate(id, d2);

            if (selected == 0)
            {
                int retaliation = ResolveRetaliationTarget(agent);
                if (retaliation > 0 && CanObserve(agent, retaliation, out _))
                {
                    return retaliation;
                }
            }

            return selected;
        }

        /// <summary>
        /// A target is visible when it is in the same battle (if it is an agent), alive in the
        /// agent's arena, within the clamped sight radius, and, when a layout exists, its centre is
        /// not occluded.
        /// </summary>
        public bool CanObserve(AIAgentState agent, int targetId, out Vector3 position)
        {
            position = default;
            // Agents of another battle are never observed as targets.
            var candidateAgent = Simulation.GetAgentIfExists(targetId);
            if (candidateAgent != null && candidateAgent.BattleId != agent.BattleId) return false;
            if (!Simulation.TryGetLiveEntityPosition(targetId, out position, agent.ArenaIndex)) return false;
            float radius = Math.Clamp(MathF.Max(agent.Agent.VisionRange, agent.Agent.AggroRange), 8f, 100f);
            if (Vector3.DistanceSquared(agent.Position, position) > radius * radius) return false;
            var layout = ResolveArenaLayout(agent.X, agent.Z, agent.ArenaIndex);
            return layout == null || VisibilityOcclusionPolicy.IsCenterVisible(
                layout, Simulation.MultiArena, agent.X, agent.Z, position.X, position.Z);
        }

        /// <summary>
        /// Returns true only while searching. A visible target refreshes the memory. An unseen
        /// target starts a search at the last known position until the search window ends. After
        /// that, an engaged nearby ally can pass on what it sees.
        /// </summary>
        public bool SearchIfUnseen(AIAgentState agent, ref int targetId, int tick)
        {
            var perception = agent.Perception;
            if (targetId > 0 && CanObserve(agent, targetId, out var observed))
            {
                perception.Record(targetId, observed, tick, true);
                return false;
            }

            targetId = 0;
            // Search duration is clamped to [25, 250] ticks. Example: with duration 25 and the
            // target last seen at tick 100, searching continues through tick 124.
            int duration = Math.Clamp(agent.Agent.SearchDurationTicks, 25, OwnerDefenseWindowTicks);
            if (perception.TargetId > 0 && tick - perception.ObservedTick < duration)
            {
                perception.Awareness = CombatAwareness.Searching;
                var state = agent.State;
                state.TargetEntityId = 0;
                state.LastKnownTargetPosition = perception.LastKnownPosition;
                agent.State = state;
                TransitionState(agent, AIState.Searching, tick);
                // Walks to the last known position and stops within 1 unit of it.
                if (Vector3.DistanceSquared(agent.Position, perception.LastKnownPosition) > 1f)
                {
                    MoveAlongPath(agent, perception.LastKnownPosition, tick);
                }
                else
                {
                    ClearMovement(agent);
                }
                return true;
            }

            if (perception.TargetId != 0)
            {
                perception.TargetId = 0;
                perception.Awareness = CombatAwareness.Disengaged;
            }

            // Ally alerts are checked at most every 10 ticks per agent.
            if (tick - perception.LastAlertTick < 10) return false;
            perception.LastAlertTick = tick;
            _perceptionAllies.Clear();
            Simulation.QueryAgentsInRadius(agent.Position, 8f, _perceptionAllies, agent.EntityId);
            foreach (var (allyId, _) in _perceptionAllies)
            {
                var ally = Simulation.GetAgentIfExists(allyId);
                // Only a live, friendly ally in the same battle within 8 units that saw its target
                // this tick or last tick, and whose target this agent could damage, passes it on.
                // The first match wins.
                if (ally != null && ally.IsAlive && ally.IsSpawned
                    && ally.ArenaIndex == agent.ArenaIndex && ally.BattleId == agent.BattleId
                    && !DiplomacyResolver.AreAgentsOpposed(Simulation, agent, ally)
                    && ally.Perception.Awareness == CombatAwareness.Engaged
                    && ally.Perception.ObservedTick >= tick - 1
                    && DiplomacyResolver.CanAgentDamageEntity(Simulation, agent, ally.Perception.TargetId))
                {
                    perception.Record(ally.Perception.TargetId, ally.Perception.LastKnownPosition, ally.Perception.ObservedTick, false);
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Batch setup: sets the spacing radius for the tick before the planner runs, so separation
        /// queries during planning use the current value.
        /// </summary>
        internal void PreparePositioning(IReadOnlyList<AIAgentState> agents, int tick)
        {
            UpdateSpacingRadius(agents, tick);
            _positioningPlanner.Update(agents, this, tick);
        }

        /// <summary>
        /// Updates the largest live agent radius from one actor snapshot per tick;
        /// it bounds the separation neighbour query.
        /// </summary>
        private void UpdateSpacingRadius(IReadOnlyList<AIAgentState> agents, int tick)
        {
            if (_spacingRadiusTick == tick) return;
            _spacingRadiusTick = tick;
            // Starts from 0.01 instead of 0, so an empty or all-dead roster still gives a positive
            // radius. Non-finite radii are skipped.
            _largestAgentRadius = 0.01f;
            for (int i = 0; i < agents.Count; i++)
            {
                var actor = agents[i];
                if (!actor.IsAlive || !actor.IsSpawned || !float.IsFinite(actor.Radius)) continue;
                _largestAgentRadius = MathF.Max(_largestAgentRadius, actor.Radius);
            }
        }

        /// <summary>
        /// Straight-line clearance for the actor's footprint: walls, then world objects, then grid
        /// samples every 0.5 units (at least 1, at most 64). Each sample checks the centre and four
        /// points at the actor's radius. Example: 3 units gives 6 samples; 40 units gives 64
        /// samples about 0.625 apart.
        /// </summary>
        internal bool IsPositioningPathClear(AIAgentState actor, Vector3 from, Vector3 to)
        {
            // Non-finite destinations count as blocked before any geometry is touched.
            if (!float.IsFinite(to.X) || !float.IsFinite(to.Z)) return false;
            var navGrid = ResolveNavigationGrid(actor.X, actor.Z, actor.ArenaIndex);
            var arena = ResolveArenaLayout(actor.X, actor.Z, actor.ArenaIndex);
            if (arena != null && WallCollisionHelper.IntersectsAnyWall(arena, from.X, from.Z, to.X, to.Z, actor.Radius))
                return false;
            var obstacles = Simulation.ArenaLayout;
            if (obstacles != null && WorldObjectCollision.IsMovementBlocked(
                obstacles,
                actor.ArenaIndex,
                new Vector3(from.X, WorldObjectGround.Sample(Simulation.MultiArena, actor.ArenaIndex, from.X, from.Z), from.Z),
                new Vector3(to.X, WorldObjectGround.Sample(Simulation.MultiArena, actor.ArenaIndex, to.X, to.Z), to.Z),
                actor.Radius,
                actor.Height))
                return false;
            int steps = System.Math.Clamp((int)MathF.Ceiling(Vector3.Distance(from, to) / 0.5f), 1, 64);
            for (int i = 1; i <= steps; i++)
            {
                var p = Vector3.Lerp(from, to, i / (float)steps);
                if (navGrid != null && (!navGrid.IsWalkable(p.X, p.Z) || !navGrid.IsWalkable(p.X + actor.Radius, p.Z)
                    || !navGrid.IsWalkable(p.X - actor.Radius, p.Z) || !navGrid.IsWalkable(p.X, p.Z + actor.Radius)
                    || !navGrid.IsWalkable(p.X, p.Z - actor.Radius)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True only for an agent free to shuffle: steady attack phase, no pending skill, movement
        /// not blocked, no Hold or Stop order, no live control override, and not in Hold mode
        /// unless an order is active.
        /// </summary>
        private static bool CanAdjustPosition(AIAgentState actor, int tick)
        {
            return actor.AttackPhase.CurrentPhase == AttackPhase.Steady
                && actor.EnemySkills?.Pending == null
                && !actor.StatusEffects.IsMovementBlocked()
                && actor.TacticalOrder is not { Order.Kind: TacticalOrderKind.Hold or TacticalOrderKind.Stop }
                && (actor.ControlOverride is not AgentControlOverride control
                    || tick >= control.ExpiresAtTick)
                && (actor.SquadPositionMode != SquadPositionMode.Hold || actor.TacticalOrder != null);
        }

        /// <summary>
        /// Health counts through its square root, attack damage scales from 50% to 100% with health
        /// fraction. Example: 100/100 HP and 10 damage give 10 + 10 = 20; at 25/100 HP, 5 + 10 ×
        /// 0.625 = 11.25.
        /// </summary>
        private static float PassagePower(AIAgentState actor)
        {
            return MathF.Sqrt(MathF.Max(0f, actor.Vitals.Health)) +
                MathF.Max(0f, actor.Agent.AttackDamage) *
                (0.5f + 0.5f * Math.Clamp(actor.Vitals.Health / MathF.Max(1f, actor.Vitals.MaxHealth), 0f, 1f));
        }

        /// <summary>
        /// Positive means actor passes first. Checked in order: stalled 50 or more ticks, engaged
        /// melee role, larger radius, higher passage power, then lower entity id. Swapping the pair
        /// flips the sign, so exactly one of two agents yields.
        /// </summary>
        private static int PassagePriority(AIAgentState actor, AIAgentState other, int tick)
        {
            bool actorStalled = actor.Positioning.YieldWaitSinceTick >= 0 &&
                tick - actor.Positioning.YieldWaitSinceTick >= 50;
            bool otherStalled = other.Positioning.YieldWaitSinceTick >= 0 &&
                tick - other.Positioning.YieldWaitSinceTick >= 50;
            if (actorStalled != otherStalled) return actorStalled ? 1 : -1;
            bool actorFacing = actor.Positioning.Role == SquadCombatRole.Melee && actor.State.TargetEntityId != 0;
            bool otherFacing = other.Positioning.Role == SquadCombatRole.Melee && other.State.TargetEntityId != 0;
            if (actorFacing != otherFacing) return actorFacing ? 1 : -1;
            // Larger footprint first, then survivability, then the lower entity id
            // decide the commutative total order.
            int footprint = (actor.Radius * actor.Radius).CompareTo(other.Radius * other.Radius);
            if (footprint != 0) return footprint;
            int power = PassagePower(actor).CompareTo(PassagePower(other));
            return power == 0 ? other.EntityId.CompareTo(actor.EntityId) : power;
        }

        /// <summary>
        /// The lower-priority agent steps aside for a same-battle, non-opposed neighbour moving
        /// faster than about 0.32 units per tick whose path would bring them within their radii
        /// plus 0.35.
        /// </summary>
        private Vector2 YieldTo(AIAgentState actor, AIAgentState other, int tick, bool opposed)
        {
            if (opposed || actor.BattleId != other.BattleId) return Vector2.Zero;
            var actorVelocity = new Vector2(actor.VelocityX, actor.VelocityZ);
            var otherVelocity = new Vector2(other.VelocityX, other.VelocityZ);
            if (otherVelocity.LengthSquared() < 0.1f || PassagePriority(actor, other, tick) >= 0 ||
                !CanAdjustPosition(actor, tick) || !CanAdjustPosition(other, tick))
                return Vector2.Zero;
            var offset = new Vector2(other.X - actor.X, other.Z - actor.Z);
            var relative = actorVelocity - otherVelocity;
            float relativeSpeed = relative.LengthSquared();
            // t is the clamped time of closest approach along the relative motion, limited to [0,
            // 0.6]; the miss distance is then offset minus relative × t.
            float t = relativeSpeed > 0.001f ? Math.Clamp(Vector2.Dot(offset, relative) / relativeSpeed, 0f, 0.6f) : 0f;
            float gap = actor.Radius + other.Radius + 0.35f;
            // No yield when the pair is moving apart or the projected miss clears the gap.
            if (Vector2.Dot(offset, relative) <= 0f || (offset - relative * t).LengthSquared() > gap * gap)
                return Vector2.Zero;
            var plan = actor.Positioning;
            // A new side step is chosen only for a new neighbour or after the previous one
            // expires; the choice is then kept for 25 ticks.
            if (plan.YieldOtherId != other.EntityId || tick >= plan.YieldUntilTick)
            {
                var otherHeading = Vector2.Normalize(otherVelocity);
                var left = new Vector2(-otherHeading.Y, otherHeading.X);
                // Tries the left of the neighbour's heading first, at most 0.8 units away, then
                // the right; if neither is clear there is no yield.
                var destination = actor.Position + new Vector3(left.X, 0f, left.Y) * MathF.Min(0.8f, gap);
                if (!IsPositioningPathClear(actor, actor.Position, destination))
                {
                    left = -left;
                    destination = actor.Position + new Vector3(left.X, 0f, left.Y) * MathF.Min(0.8f, gap);
                    if (!IsPositioningPathClear(actor, actor.Position, destination))
                        return Vector2.Zero;
                }
                plan.YieldOtherId = other.EntityId; plan.YieldUntilTick = tick + 25; plan.YieldDirection = left;
            }
            // Records when waiting began so PassagePriority can promote an agent stalled for 50
            // ticks.
            if (plan.YieldWaitSinceTick < 0) plan.YieldWaitSinceTick = tick;
            plan.YieldSpeedScale = SeparationWeight;
            // The delayed actor still owns forward force; this bounded lateral
            // reservation and scale provide passage without teleporting.
            return plan.YieldDirection * 0.9f;
        }

        /// <summary>
        /// For melee agents within 12 units of an observable, reachable target: picks a free sector
        /// on a ring around the target and returns that point as the destination. The choice is
        /// remembered for 10 ticks so allies spread out instead of stacking.
        /// </summary>
        internal bool TryMeleeApproach(AIAgentState actor, int targetId, Vector3 target, int tick, out Vector3 destination)
        {
            destination = default;
            Simulation.GameData.Creatures.TryGetValue(actor.CreatureTemplateId, out CreatureDefinition profile);
            if (SquadRoleClassifier.Classify(profile, Simulation.GameData.Skills, actor.EquippedWeaponType) != SquadCombatRole.Melee ||
                targetId == 0 || actor.EquippedWeaponType == WeaponType.Bow ||
                !CanAdjustPosition(actor, tick) ||
                !DiplomacyResolver.CanAgentDamageEntity(Simulation, actor, targetId) ||
                !CanObserve(actor, targetId, out _) || !WithinStandingLeash(actor, targetId))
                return false;
            // Targets that are not agents use a default footprint.
            float targetFootprint = Simulation.GetAgentIfExists(targetId)?.Radius ?? 0.55f;
            float reach = MeleeGeometry.ResolveAIMeleeReach(
                actor.Agent.AttackRange, targetFootprint);
            if (Vector3.DistanceSquared(actor.Position, target) > 12f * 12f)
                return false;
            var plan = actor.Positioning;
            // A remembered slot is reused while its target has moved under 0.25 units and the path
            // there is still clear.
            if (plan.ApproachTargetId == targetId && tick < plan.ApproachUntilTick &&
                Vector2.DistanceSquared(plan.ApproachAnchor, new Vector2(target.X, target.Z)) <= 0.25f * 0.25f)
            {
                var remembered = new Vector3(plan.ApproachPosition.X, target.Y, plan.ApproachPosition.Y);
                if (IsPositioningPathClear(actor, actor.Position, remembered))
                {
                    destination = remembered; plan.Activity = SquadActivity.Attacking; return true;
                }
            }
            // Agents evaluate the same small generated candidate set around the target;
            // sectors already claimed by allies are skipped, and a clear farther ring
            // can win when it is shorter.
            float desired = MathF.Max(actor.Radius + targetFootprint + 0.025f, reach * 0.8f);
            // Example: desired 1.2 and radius 0.5 give Tau × 1.2 / 1.25 ≈ 6.03, so 6 sectors; the
            // count is clamped to [3, 24].
            int sectors = Math.Clamp((int)(MathF.Tau * desired / (actor.Radius * 2f + 0.25f)), 3, 24);
            _approachSectors.Clear(); _approachNeighbors.Clear();
            // Sectors claimed by friendly, same-battle allies with an active approach on the same
            // target are skipped.
            Simulation.QueryAgentsInRadius(target, desired + 5f, _approachNeighbors, actor.EntityId);
            foreach (var (otherId, _) in _approachNeighbors)
            {
                var other = Simulation.GetAgentIfExists(otherId);
                if (other != null && other.IsAlive && other.IsSpawned && other.ArenaIndex == actor.ArenaIndex && other.BattleId == actor.BattleId
                    && !DiplomacyResolver.AreAgentsOpposed(Simulation, actor, other)
                    && other.Positioning.ApproachTargetId == targetId && tick < other.Positioning.ApproachUntilTick)
                    _approachSectors.Add(other.Positioning.ApproachSector);
            }
            int selected = -1; float bestScore = float.PositiveInfinity;
            // Passes 0 to sectors−1 use the inner ring; the next set use a ring one body width
            // plus 0.35 farther out. Each outer pass costs an extra 25, so it wins only when inner
            // points are blocked, claimed or much farther.
            for (int pass = 0; pass < sectors * 2; pass++)
            {
                if (_approachSectors.Contains(pass)) continue;
                float angle = (pass % sectors) * MathF.Tau / sectors;
                float ring = desired + (pass / sectors) * (actor.Radius * 2f + 0.35f);
                var point = new Vector3(target.X + MathF.Cos(angle) * ring, target.Y,
                    target.Z + MathF.Sin(angle) * ring);
                float cost = Vector3.DistanceSquared(actor.Position, point) + (pass / sectors) * 25f;
                // The agent's own previous sector costs half, so it keeps its slot unless another
                // one is clearly better.
                if (plan.ApproachTargetId == targetId && plan.ApproachSector == pass && tick < plan.ApproachUntilTick) cost *= 0.5f;
                // Cost is checked before the path, so clearance is sampled only for points that
                // could win.
                if (cost >= bestScore || !IsPositioningPathClear(actor, actor.Position, point)) continue;
                selected = pass; bestScore = cost; destination = point;
            }
            if (selected < 0) return false;
            // The claim is refreshed for 10 ticks with the chosen sector, position and target
            // anchor, which both reuse and allies' sector skipping read.
            plan.ApproachTargetId = targetId; plan.ApproachSector = selected; plan.ApproachUntilTick = tick + 10;
            plan.ApproachPosition = new Vector2(destination.X, destination.Z);
            plan.Activity = SquadActivity.Attacking;
            plan.ApproachAnchor = new Vector2(target.X, target.Z);
            return true;
        }

        /// <summary>
        /// Only for unsquadded column members marching toward a target more than 12 units away:
        /// adds a 0.35-weighted pull toward the agent's assigned column slot, 2 units ahead of
        /// centre. The pull is kept only if the next half unit is clear.
        /// </summary>
        private Vector3 ApplyMarchCohesion(AIAgentState actor, Vector3 routeDirection)
        {
            var plan = actor.Positioning;
            if (actor.PlayerSquadId != 0 || plan.Count < 2 || plan.Formation is not SquadFormation.Column ||
                !CanAdjustPosition(actor, Simulation.CurrentTick) || actor.State.TargetEntityId == 0 ||
                !Simulation.TryGetLiveEntityPosition(actor.State.TargetEntityId, out var target, actor.ArenaIndex) ||
                Vector3.DistanceSquared(actor.Position, target) <= 12f * 12f)
                return routeDirection;
            var offset = LooseFormation.OrganizedOffset(plan.Slot, plan.Count, actor.Radius * 2f + 1.2f, plan.Heading,
                plan.Formation == SquadFormation.Column);
            var assigned = plan.Center + offset + plan.Heading * 2f;
            var toward = assigned - new Vector2(actor.X, actor.Z);
            // Within 0.2 units of the slot the route direction is kept unchanged.
            if (toward.LengthSquared() < 0.04f) return routeDirection;
            toward = Vector2.Normalize(toward);
            var direction = routeDirection + new Vector3(toward.X, 0f, toward.Y) * 0.35f;
            if (direction.LengthSquared() < 0.001f) return routeDirection;
            direction = Vector3.Normalize(direction);
            return IsPositioningPathClear(actor, actor.Position, actor.Position + direction * 0.5f) ? direction : routeDirection;
        }

        /// <summary>
        /// Picks one squad activity in priority order: attacking, blocked, yielding, approaching,
        /// regrouping, moving, forming, then defending or waiting from the standing mode.
        /// </summary>
        internal static SquadActivity ObservedActivity(AIAgentState actor, int tick)
        {
            var attack = actor.AttackPhase;
            if (attack.IsAttacking || actor.EnemySkills?.Pending != null) return SquadActivity.Attacking;
            if (actor.TacticalOrder?.Status == TacticalOrderStatus.Blocked ||
                actor.TacticalOrder == null && actor.StandingOrderStatus == TacticalOrderStatus.Blocked) return SquadActivity.Blocked;
            if (actor.Positioning.YieldSpeedScale < 1f && tick < actor.Positioning.YieldUntilTick) return SquadActivity.Yielding;
            // An approach claim still active for the current target counts as attacking even
            // before a swing starts.
            if (actor.Positioning.Activity == SquadActivity.Attacking && actor.Positioning.ApproachTargetId == actor.State.TargetEntityId && tick < actor.Positioning.ApproachUntilTick)
                return SquadActivity.Attacking;
            bool moving = actor.VelocityX * actor.VelocityX + actor.VelocityZ * actor.VelocityZ > 0.01f;
            if (actor.SquadRegroupExpiryTick > tick) return SquadActivity.Regrouping;
            if (actor.State.CurrentState is AIState.Searching or AIState.Flee || actor.TacticalOrder?.Order.Kind is TacticalOrderKind.Move)
                return SquadActivity.Moving;
            if (moving)
                return actor.State.TargetEntityId == 0 && actor.Positioning.Formation == SquadFormation.Open
                    ? SquadActivity.Forming : SquadActivity.Moving;
            return actor.SquadPositionMode is SquadPositionMode.Hold or SquadPositionMode.GuardHome or SquadPositionMode.ProtectAlly
                ? SquadActivity.Defending : SquadActivity.Waiting;
        }

        /// <summary>
        /// Nudges only a stationary, adjustable agent apart from overlapping neighbours. Speed is
        /// min(0.65, 0.2 × MoveSpeed), and nothing moves if the probe point is not walkable.
        /// </summary>
        internal void ApplyPersonalSpace(AIAgentState agent, int tick)
        {
            if (!CanAdjustPosition(agent, tick) || !agent.IsAlive || !agent.IsSpawned || agent.AttackPhase.CurrentPhase != AttackPhase.Steady ||
                agent.EnemySkills?.Pending != null || agent.StatusEffects.IsMovementBlocked() ||
                agent.TacticalOrder?.Order.Kind == TacticalOrderKind.Stop ||
                agent.TacticalOrder?.Status is TacticalOrderStatus.Evading or TacticalOrderStatus.Blocked ||
                agent.VelocityX * agent.VelocityX + agent.VelocityZ * agent.VelocityZ > 0.01f) return;
            var separation = ComputeSeparation(agent);
            // Pushes with squared length under 0.0025 are ignored so resting agents do not jitter.
            if (separation.LengthSquared() < 0.0025f) return;
            float speed = MathF.Min(0.65f, agent.Agent.MoveSpeed * 0.2f);
            // Probe distance is 2% of the speed along the push. Example: speed 0.65 and a unit
            // push probe 0.013 units ahead.
            var destination = agent.Position + separation * (speed * 0.02f);
            var grid = ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
            if (grid != null && !grid.IsWalkable(destination.X, destination.Z)) return;
            agent.VelocityX = separation.X * speed; agent.VelocityZ = separation.Z * speed;
            CombatStats.SpacingAdjustments++;
        }

        /// <summary>
        /// Player orders: ownership or battle changes block the order. An imminent strike triggers
        /// a short evade. A lost owner falls back to guarding the last anchor. Otherwise each order
        /// kind either moves or holds itself, or names a target to engage.
        /// </summary>
        private ControlDirective ApplyTacticalOrder(AIAgentState agent, int tick, bool supportsAttack, out int targetId)
        {
            var state = agent.TacticalOrder; targetId = 0;
            if (state.OwnerId != agent.OwnerPlayerId || state.Order.BattleId != agent.BattleId)
                return HoldOrder(agent, state, TacticalOrderStatus.Blocked, "Control ownership changed");
            var controller = Simulation.GetPlayerIfExists(state.OwnerId);
            bool ownerLost = controller == null || !controller.IsAlive || !controller.IsSpawned;
            // An evade lasts 8 ticks and cannot start again for 35 ticks after it begins.
            if (tick < state.EvadeUntilTick)
                return MoveOrder(agent, state, state.EvadeDestination, tick, TacticalOrderStatus.Evading, "Immediate incoming strike");
            if (tick >= state.EvadeReadyTick && TryEmergencyEvade(agent, tick, out var evade))
            {
                state.EvadeDestination = evade; state.EvadeUntilTick = tick + 8; state.EvadeReadyTick = tick + 35;
                return MoveOrder(agent, state, evade, tick, TacticalOrderStatus.Evading, "Immediate incoming strike");
            }
            // With the owner gone, the agent returns to within 6 units of the last anchor (36
            // squared) and fights only targets within 6 units of it.
            if (ownerLost)
            {
                if (Vector2.DistanceSquared(new Vector2(agent.X, agent.Z), state.Anchor) > 36f)
                    return MoveOrder(agent, state, state.Anchor, tick, TacticalOrderStatus.Protecting, "Return to last anchor");
                targetId = supportsAttack ? SelectOrderTarget(agent, state.Anchor, 6f, tick) : 0;
                if (targetId == 0) return MoveOrder(agent, state, state.Anchor, tick, TacticalOrderStatus.Protecting, "Defend last anchor");
            }
            else switch (state.Order.Kind)
            {
                case TacticalOrderKind.Move:
                    return MoveOrder(agent, state, state.Order.Destination, tick, TacticalOrderStatus.Moving, "Player destination");
                case TacticalOrderKind.Stop:
                    return HoldOrder(agent, state, TacticalOrderStatus.Holding, "Stopped by player");
                case TacticalOrderKind.Focus:
                    // Focus needs a target that is damageable, observed, within 35 units and in
                    // line of sight; otherwise the order holds as Blocked.
                    if (!supportsAttack || !OrderTargetVisible(agent, state.Order.TargetId))
                        return HoldOrder(agent, state, TacticalOrderStatus.Blocked, "Focus target unavailable or unseen");
                    targetId = state.Order.TargetId; break;
                case TacticalOrderKind.Protect:
                    // Without a live protected ally there is nothing to guard; hold.
                    if (!TryProtectedPosition(agent, state.Order.TargetId, out var protectedPosition))
                        return HoldOrder(agent, state, TacticalOrderStatus.Blocked, "Protected ally unavailable");
                    // The anchor follows the protected ally each tick, so the 6-unit guard ring
                    // moves with it.
                    state.Anchor = new Vector2(protectedPosition.X, protectedPosition.Z);
                    if (Vector2.DistanceSquared(new Vector2(agent.X, agent.Z), state.Anchor) > 36f)
                        return MoveOrder(agent, state, state.Anchor, tick, TacticalOrderStatus.Protecting, "Follow protected ally");
                    targetId = supportsAttack ? SelectOrderTarget(agent, state.Anchor, 6f, tick) : 0;
                    if (targetId == 0) return MoveOrder(agent, state, state.Anchor, tick, TacticalOrderStatus.Protecting, "Guard protected ally");
                    break;
                case TacticalOrderKind.Hold:
                    // Hold keeps the agent within 1 unit of its anchor before it will engage.
                    if (Vector2.DistanceSquared(new Vector2(agent.X, agent.Z), state.Anchor) > 1f)
                        return MoveOrder(agent, state, state.Anchor, tick, TacticalOrderStatus.Holding, "Return to hold anchor");
                    // A Hold engages only targets within its own attack range of the anchor, at
                    // least 1 unit.
                    targetId = supportsAttack ? SelectOrderTarget(agent, state.Anchor, MathF.Max(1f, agent.Agent.AttackRange), tick) : 0;
                    if (targetId == 0) return HoldOrder(agent, state, TacticalOrderStatus.Holding, "Hold anchor");
                    break;
                case TacticalOrderKind.AttackMove:
                    // Attack-move scans 10 units around the agent itself, not around the
                    // destination.
                    targetId = supportsAttack ? SelectOrderTarget(agent, new Vector2(agent.X, agent.Z), 10f, tick) : 0;
                    if (targetId == 0)
                        return MoveOrder(agent, state, state.Order.Destination, tick, TacticalOrderStatus.Moving, "Attack-move destination");
                    break;
            }

            state.Status = TacticalOrderStatus.Engaging;
            state.Reason = "Engage within player order";
            // TargetChosenTick is reset only on a change, which gives SelectOrderTarget its
            // 25-tick stickiness bonus.
            if (state.TargetId != targetId) state.TargetChosenTick = tick;
            state.TargetId = targetId;
            // An enemy skill starting on the chosen target takes the tick; otherwise the caller
            // pursues and strikes.
            if (EnemySkills?.TryBegin(agent, this, targetId, tick) == true) return ControlDirective.Handled;
            return ControlDirective.PursueAndStrike;
        }

        /// <summary>
        /// Writes status and reason, clears both the order target and the FSM target, and stops the
        /// agent; always Handled.
        /// </summary>
        private ControlDirective HoldOrder(AIAgentState agent, TacticalOrderState state, TacticalOrderStatus status, string reason)
        {
            state.Status = status; state.Reason = reason; state.TargetId = 0;
            var ai = agent.State; ai.TargetEntityId = 0; agent.State = ai; ClearMovement(agent);
            return ControlDirective.Handled;
        }

        /// <summary>
        /// Move, attack-move and protect orders aim at their formation slot instead of the raw
        /// point, except while evading. An unreachable slot blocks the order.
        /// </summary>
        private ControlDirective MoveOrder(AIAgentState agent, TacticalOrderState state, Vector2 destination, int tick, TacticalOrderStatus status, string reason)
        {
            if (status != TacticalOrderStatus.Evading && state.Order.Kind is TacticalOrderKind.Move or TacticalOrderKind.AttackMove
                or TacticalOrderKind.Protect)
            {
                var slot = FormationDestination(agent, new Vector3(destination.X, agent.Position.Y, destination.Y));
                if (agent.Positioning.SlotBlocked)
                    return HoldOrder(agent, state, TacticalOrderStatus.Blocked, "Formation slot is not reachable");
                destination = new Vector2(slot.X, slot.Z);
            }
            // HoldOrder is reused to record status and reason and to stop the agent before moving,
            // so a failed path leaves it stationary.
            HoldOrder(agent, state, status, reason);
            // Within 1 unit counts as arrived.
            if (Vector2.DistanceSquared(new Vector2(agent.X, agent.Z), destination) <= 1f)
            {
                // Arriving within 1 unit turns an active order into Holding with the reason
                // "arrived", which the squad registry scores as a success. Other statuses keep
                // their own.
                if (status == TacticalOrderStatus.Moving) { state.Status = TacticalOrderStatus.Holding; state.Reason = "arrived"; }
                return ControlDirective.Handled;
            }
            var grid = ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
            // Destination walkability is checked first, which gives a clearer block reason than a
            // failed path.
            if (grid != null && !grid.IsWalkable(destination.X, destination.Y))
            {
                state.Status = TacticalOrderStatus.Blocked; state.Reason = "Destination is not walkable";
                return ControlDirective.Handled;
            }
            MoveAlongPath(agent, new Vector3(destination.X, agent.Position.Y, destination.Y), tick);
            // Zero velocity after path following means no reachable path was found.
            if (agent.VelocityX == 0 && agent.VelocityZ == 0)
            {
                state.Status = TacticalOrderStatus.Blocked; state.Reason = "No reachable path";
            }
            return ControlDirective.Handled;
        }

        /// <summary>
        /// Same battle for agents, damageable, observable, within 35 units and, with a layout, a
        /// clear wall line of sight.
        /// </summary>
        private bool OrderTargetVisible(AIAgentState agent, int id)
        {
            // Agents of another battle are never valid order targets.
            var targetAgent = Simulation.GetAgentIfExists(id);
            if (targetAgent != null && targetAgent.BattleId != agent.BattleId) return false;
            if (!DiplomacyResolver.CanAgentDamageEntity(Simulation, agent, id) || !CanObserve(agent, id, out var p) ||
                Vector3.DistanceSquared(agent.Position, p) > 35f * 35f) return false;
            var layout = ResolveArenaLayout(agent.X, agent.Z, agent.ArenaIndex);
            return layout == null || WallCollisionHelper.HasLineOfSight(layout, agent.X, agent.Z, p.X, p.Z);
        }

        /// <summary>
        /// Protectable means a live, spawned player in the same arena whom the agent cannot damage,
        /// or a live, non-opposed agent in the same battle and arena. Player Y again serves as
        /// world Z.
        /// </summary>
        private bool TryProtectedPosition(AIAgentState agent, int id, out Vector3 position)
        {
            position = default;
            var player = Simulation.GetPlayerIfExists(id);
            if (player != null && player.IsAlive && player.IsSpawned && player.ArenaIndex == agent.ArenaIndex
                && !DiplomacyResolver.CanAgentDamagePlayer(Simulation, agent, player))
            {
                position = new Vector3(player.X, 0f, player.Y);
                return true;
            }
            var ally = Simulation.GetAgentIfExists(id);
            if (ally != null && ally.IsAlive && ally.IsSpawned && ally.ArenaIndex == agent.ArenaIndex
                && ally.BattleId == agent.BattleId
                && !DiplomacyResolver.AreAgentsOpposed(Simulation, agent, ally))
            {
                position = ally.Position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scores visible targets within radius of the anchor. Example: at 5 units, 10 − 2 = 8,
        /// minus 1.25 per committed defender (at most 6), plus threat and finishing bonuses
        /// weighted by strategy. Ties go to the lower id.
        /// </summary>
        private int SelectOrderTarget(AIAgentState agent, Vector2 anchor, float radius, int tick)
        {
            var order = agent.TacticalOrder.Order;
            var strategy = order.Strategy;
            // Defensive strategy weights threats 1.5× and finishing 0.5×; Aggressive weights
            // threats 0.5× and finishing 4×.
            float threatWeight = strategy switch { ArmyStrategy.Defensive => 1.5f, ArmyStrategy.Aggressive => 0.5f, _ => 1f };
            float finishWeight = strategy switch { ArmyStrategy.Defensive => 0.5f, ArmyStrategy.Aggressive => 4f, _ => 1f };
            // Refreshes observations before scoring so the committed-defender counts match this
            // tick.
            TacticalObservations.Observe(agent, this, tick);
            _orderCandidates.Clear(); _orderPlayers.Clear();
            var center = new Vector3(anchor.X, 0f, anchor.Y);
            Simulation.QueryAgentsInRadius(center, radius, _orderCandidates, agent.EntityId);
            Simulation.QueryPlayersInRadius(center, radius, _orderPlayers);
            int selected = 0; float best = float.NegativeInfinity;
            void Evaluate(int id, float distanceSq)
            {
                if (distanceSq > radius * radius || !OrderTargetVisible(agent, id)) return;
                float score = 10f - MathF.Sqrt(distanceSq) * 0.4f;
                score -= Math.Min(6, TacticalObservations.CommittedDefenders(agent.EntityId, id)) * 1.25f;
                var targetAgent = Simulation.GetAgentIfExists(id);
                if (targetAgent != null)
                {
                    int targetOfTarget = targetAgent.AttackPhase.IsAttacking ? targetAgent.AttackPhase.LockedTargetId : targetAgent.State.TargetEntityId;
                    // Threat to self grows as health falls: at half health it is 6 × caution × 1.5
                    // × weight.
                    if (targetOfTarget == agent.EntityId) score += 6f * agent.Personality.Caution * (2f - agent.Vitals.Health / MathF.Max(1f, agent.Vitals.MaxHealth)) * threatWeight;
                    else if (targetOfTarget == agent.OwnerPlayerId) score += 7f * agent.Personality.Loyalty * threatWeight;
                    else if (Simulation.GetPlayerIfExists(targetOfTarget) is { } targetPlayer && !DiplomacyResolver.CanAgentDamagePlayer(Simulation, agent, targetPlayer))
                        score += 5f * agent.Personality.Loyalty * threatWeight;
                    score += 2f * (1f - targetAgent.Vitals.Health / MathF.Max(1f, targetAgent.Vitals.MaxHealth)) * agent.Personality.Aggression * finishWeight;
                }
                // Keeping the current target adds 4 within 25 ticks of choosing it and 2 after, so
                // switches are damped.
                if (agent.TacticalOrder.TargetId == id) score += tick - agent.TacticalOrder.TargetChosenTick < 25 ? 4 : 2;
                if (score > best || (score == best && id < selected))
                {
                    best = score; selected = id;
                }
            }
            // Enumerate the query buffers directly: no target or
            // mixed list is created inside the attack-move scan.
            foreach (var (id, distanceSq) in _orderCandidates) Evaluate(id, distanceSq);
            foreach (var (id, distanceSq) in _orderPlayers) Evaluate(id, distanceSq);
            return selected;
        }

        /// <summary>
        /// Finds an opposed same-battle agent within 5 units whose attack is locked on this agent
        /// and lands within 10 ticks. The escape point is 1.5 units straight away from it.
        /// </summary>
        private bool TryEmergencyEvade(AIAgentState agent, int tick, out Vector2 destination)
        {
            destination = default;
            _orderCandidates.Clear();
            Simulation.QueryAgentsInRadius(agent.Position, 5f, _orderCandidates, agent.EntityId);
            foreach (var (id, distanceSq) in _orderCandidates)
            {
                var attacker = Simulation.GetAgentIfExists(id);
                if (attacker == null || !attacker.IsAlive || attacker.ArenaIndex != agent.ArenaIndex
                    || attacker.BattleId != agent.BattleId
                    || !DiplomacyResolver.AreAgentsOpposed(Simulation, agent, attacker)
                    || attacker.AttackPhase.LockedTargetId != agent.EntityId
                    || attacker.AttackPhase.CurrentPhase is not (AttackPhase.Preparing or AttackPhase.Strike)
                    || distanceSq > (attacker.Agent.AttackRange + agent.Radius) * (attacker.Agent.AttackRange + agent.Radius))
                    continue;
                // Example: a windup that started at tick 100 with 8 windup and 4 strike ticks
                // lands at 112; at tick 102 the gap is 10, so evasion starts.
                int impactTick = attacker.AttackPhase.PhaseStartTick + (attacker.AttackPhase.CurrentPhase == AttackPhase.Preparing
                    ? attacker.AttackPhase.WindupTicks + attacker.AttackPhase.StrikeTicks
                    : attacker.AttackPhase.StrikeTicks);
                if (impactTick - tick > 10) continue;
                var away = new Vector2(agent.X - attacker.X, agent.Z - attacker.Z);
                if (away.LengthSquared() < 0.001f) away = Vector2.UnitX;
                destination = new Vector2(agent.X, agent.Z) + Vector2.Normalize(away) * 1.5f;
                var grid = ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
                // The first qualifying attacker decides the result; if its escape point is not
                // walkable, no other attacker is tried.
                return grid == null || grid.IsWalkable(destination.X, destination.Y);
            }
            return false;
        }

        /// <summary>
        /// Applied after movement: Hold keeps the agent within 1 unit of its anchor, Protect within
        /// 6, Stop at the anchor. Velocity is cleared when the agent is outside that radius and not
        /// heading back in; other orders and evading agents are not limited.
        /// </summary>
        internal void EnforceOrderMovement(AIAgentState agent)
        {
            var state = agent.TacticalOrder;
            if (state == null || state.Status == TacticalOrderStatus.Evading)
                return;
            float radius = state.Order.Kind switch { TacticalOrderKind.Hold => 1f, TacticalOrderKind.Stop => 0f, TacticalOrderKind.Protect => 6f, _ => float.PositiveInfinity };
            if (!float.IsFinite(radius)) return;
            var offset = new Vector2(agent.X, agent.Z) - state.Anchor;
            if (offset.LengthSquared() >= radius * radius && Vector2.Dot(offset, new Vector2(agent.VelocityX, agent.VelocityZ)) >= 0f)
                ClearMovement(agent);
        }

        /// <summary>
        /// Record struct equality compares the grid reference, revision and goal cell, so any of
        /// them changing forces a new path.
        /// </summary>
        private readonly record struct PathCacheKey(NavigationGrid Grid, long TopologyRevision, int GoalX, int GoalZ);
    }
}
