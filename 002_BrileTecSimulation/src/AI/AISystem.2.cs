using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.AI
{
    /// <summary>
    /// Main AI system.
    /// Processes all AI entities deterministically.
    /// </summary>
    public sealed class AISystem
    {
        private readonly SimulationContext _simulation;
        private readonly Dictionary<AIBehaviorType, IAIBehavior> _behaviors = new();
        private readonly AIBehaviorContext _behaviorContext;
        private readonly List<AIAgentState> _agentReadBuffer = new();

        // Squad coordinator: per-arena army keep/wave/breach machine.
        private readonly SquadRegistry _squads = new();
        private System.Func<int, int>? _directorWaveNumber;
        private System.Action<SquadArenaSummary>? _onWaveDirectorRequested;
        private int[]? _directorLastWave;

        // Event buffers
        private readonly List<AIStateChangedEvent> _stateChangedEvents = new();
        private readonly List<AITargetChangedEvent> _targetChangedEvents = new();
        private readonly List<AIAttackEvent> _attackEvents = new();
        
        public bool IsActive { get; set; } = true;
        public bool EnableLodScheduling { get; set; } = true;

        public int Priority => 120;
        public int ActiveAgentCount { get; private set; }
        public bool EnableEngagementStance
        {
            get => _behaviorContext.EnableEngagementStance;
            set => _behaviorContext.EnableEngagementStance = value;
        }
        public bool EnableCreatureAbilities
        {
            get => _behaviorContext.EnableCreatureAbilities;
            set => _behaviorContext.EnableCreatureAbilities = value;
        }
        /// <summary>
        /// Toggle for the move-while-attacking behavior, stored on the behavior context.
        /// </summary>
        public bool EnableMoveWhileAttacking
        {
            get => _behaviorContext.EnableMoveWhileAttacking;
            set => _behaviorContext.EnableMoveWhileAttacking = value;
        }
        /// <summary>
        /// Toggle for the ranged-mob standoff/strafe behavior, stored on the
        /// behavior context.
        /// </summary>
        public bool EnableRangedStandoff
        {
            get => _behaviorContext.EnableRangedStandoff;
            set => _behaviorContext.EnableRangedStandoff = value;
        }
        /// <summary>
        /// Accumulated AI combat-behavior metrics for the profiling panel
        /// (windup/shot counts, engage distance, retreat activation).
        /// </summary>
        public AiCombatStats CombatStats => _behaviorContext.CombatStats;
        /// <summary>
        /// Number of AI agents that received a behavior decision during the last
        /// <see cref="Update"/>.
        /// </summary>
        public int DecisionsThisTick { get; private set; }

        /// <summary>
        /// Arena squad coordinator (observation + command seam). Simulation-thread
        /// only.
        /// </summary>
        public SquadRegistry Squads => _squads;

        /// <summary>
        /// Live accessor for the per-agent path cache kept by the behaviors.
        /// Simulation-thread only.
        /// </summary>
        public IReadOnlyDictionary<int, List<Vector3>> CachedPaths => _behaviorContext.CachedPaths;

        /// <summary>
        /// True once <see cref="ConfigureSquadDirector"/> has attached a wave callback.
        /// </summary>
        public bool SquadDirectorEnabled => !(_onWaveDirectorRequested is null);

        /// <summary>
        /// Opt the system into the wave director: each tick every arena's wave number
        /// is polled through <paramref name="waveNumberForArena"/>, and on each rise
        /// to a positive wave <paramref name="onWaveStart"/> is called with a fresh
        /// <see cref="SquadArenaSummary"/> for that arena. Simulation-thread call.
        /// </summary>
        public void ConfigureSquadDirector(Func<int, int> waveNumberForArena, Action<SquadArenaSummary> onWaveStart)
        {
            _directorWaveNumber = waveNumberForArena ?? throw new ArgumentNullException(nameof(waveNumberForArena));
            _onWaveDirectorRequested = onWaveStart ?? throw new ArgumentNullException(nameof(onWaveStart));
            // Nine slots are polled, covering arena indices 0 to 8. A new array starts every arena
            // at wave 0, so the next positive wave fires the callback.
            _directorLastWave = new int[9];
        }

        public AISystem(
            SimulationContext context,
            DamageSystem damageSystem,
            bool enableArmyCombat = false)
        {
            // The behavior context is shared by every behavior. Its event lists are the same
            // instances this system clears and publishes each tick.
            _simulation = context ?? throw new ArgumentNullException(nameof(context));
            _behaviorContext = new AIBehaviorContext
            {
                Simulation = context,
                DamageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem)),
                StateChangedEvents = _stateChangedEvents,
                TargetChangedEvents = _targetChangedEvents,
                AttackEvents = _attackEvents,
                CachedPaths = new Dictionary<int, List<Vector3>>(),
                PathUpdateTick = new Dictionary<int, int>(),
                // Squad coordinator shared with behaviors.
                Squads = _squads,
                EnableArmyCombat = enableArmyCombat
            };
            
            // Register behaviors
            _behaviors[AIBehaviorType.Aggressive] = new AggressiveBehavior();
            _behaviors[AIBehaviorType.Neutral] = new NeutralBehavior();
            _behaviors[AIBehaviorType.Creature] = new CreatureBehavior();
            _behaviors[AIBehaviorType.FreeRoamer] = new FreeRoamerBehavior();
        }
        
        public void SetStatusEffectSystem(StatusEffectSystem statusEffectSystem)
        {
            _behaviorContext.StatusEffects = statusEffectSystem;
        }

        /// <summary>Attaches the projectile system to the behavior context.</summary>
        public void SetProjectileSystem(Building.ProjectileSystem projectileSystem) => _behaviorContext.ProjectileSystem = projectileSystem;

        /// <summary>Attaches the enemy skill runtime to the behavior context.</summary>
        public void SetEnemySkillRuntime(Skills.EnemySkillRuntime runtime) => _behaviorContext.EnemySkills = runtime;

        /// <summary>
        /// Snapshot of the cached agent paths, keyed by entity id. Empty paths and
        /// entries whose agent no longer exists or is not alive are filtered out.
        /// The returned arrays are copies of the cached paths.
        /// </summary>
        public IReadOnlyDictionary<int, Vector3[]> GetCachedPathsSnapshot()
        {
            var live = _behaviorContext.CachedPaths;
            if (live.Count == 0) return new Dictionary<int, Vector3[]>(0);
            var snapshot = new Dictionary<int, Vector3[]>(live.Count);
            foreach (var kv in live)
            {
                if (kv.Value is null || kv.Value.Count == 0) continue;
                // Skip stale keys left behind by despawned agents.
                var entityState = _simulation.GetAgentIfExists(kv.Key);
                if (entityState is null || !entityState.IsAlive) continue;
                snapshot[kv.Key] = kv.Value.ToArray();
            }
            return snapshot;
        }
        
        /// <summary>
        /// Clears cached path for a specific agent.
        /// </summary>
        public void ClearAgentPath(int agentId)
        {
            _behaviorContext.ClearAgentData(agentId);
            // Besides the cached path, the agent is also dropped from squad rosters and from every
            // behavior's per-agent data.
            _squads.RemoveAgent(agentId); // drop deleted-agent ghosts from army rosters
            foreach (var behavior in _behaviors.Values)
            {
                behavior.ClearAgentData(agentId);
            }
        }

        public void ClearAllPaths()
        {
            _behaviorContext.CachedPaths.Clear();
            _behaviorContext.PathUpdateTick.Clear();
            _behaviorContext.ClearFlowFields();
            _squads.Clear();
            // Remembered waves go back to 0, so any arena already at a positive wave fires its
            // callback again on the next poll.
            if (_directorLastWave is not null) Array.Clear(_directorLastWave);
        }

        /// <summary>
        /// Main update method.
        /// </summary>
        public void Update(SimulationGameTime gameTime)
        {
            // When inactive, the event lists from the last active tick are left as they were and
            // no counters change.
            if (!IsActive) return;

            // The events buffered for this tick replace the previous tick's events, which stay
            // readable through the Get methods until the next update.
            _stateChangedEvents.Clear();
            _targetChangedEvents.Clear();
            _attackEvents.Clear();

            int activeCount = 0;
            int decisionsThisTick = 0;
            int currentTick = _simulation.CurrentTick;
            
            // Bring every entity's arena index up to date before the agents are
            // read; entities affected by the reconcile get their path data cleared.
            _simulation.ReconcileEntityArenaIndices(ClearAgentPath);

            // Read agent buffer once per tick. All subsequent reads come from this
            // single snapshot.
            _simulation.ReadAgents(_agentReadBuffer);
            var readEntities = _agentReadBuffer;

            // Squad coordinator maintenance: prune deleted-agent ghosts and
            // evaluate per-arena army status.
            _squads.Maintain(readEntities, currentTick);

            // Squad tactical AI.
            _squads.UpdateTactics(_simulation, currentTick);

            // Wave director: raise the wave bell for arenas whose wave number rose.
            if (_onWaveDirectorRequested is not null) PollWaveDirector();

            for (int i = 0; i < readEntities.Count; i++)
            {
                var agentState = readEntities[i];
                // Skipped agents do not count toward ActiveAgentCount.
                if (!agentState.Agent.IsActive || !agentState.IsAlive)
                    continue;

                // The attack phase is captured before the behavior runs, so a Strike-to-Recovery
                // rollover caused by this tick's update can be detected below.
                var prevPhase = agentState.AttackPhase;

                // Dead agents are moved into the Dead state once and not driven further.
                if (agentState.Vitals.IsDead)
                {
                    // The Dead transition and the path clear happen only once. Later ticks just
                    // skip the agent.
                    if (agentState.State.CurrentState != AIState.Dead)
                    {
                        _behaviorContext.TransitionState(agentState, AIState.Dead, currentTick);
                        ClearAgentPath(agentState.EntityId);
                    }
                    continue;
                }

                // Decrement attack cooldown
                if (agentState.State.AttackCooldownRemaining > 0)
                {
                    // The state is copied out, changed and written back because it is a struct
                    // held behind a property.
                    var aiState = agentState.State;
                    aiState.AttackCooldownRemaining--;
                    agentState.State = aiState;
                }

                if (_behaviors.TryGetValue(agentState.Agent.BehaviorType, out var behavior))
                {
                    // LOD scheduling: agents not due a decision this tick keep their
                    // previous decision.
                    int period = EnableLodScheduling ? _behaviorContext.GetDecisionPeriod(agentState) : 1;
                    // With period N, an agent decides once every N ticks. Adding the entity id
                    // staggers agents across ticks, e.g. with period 4, id 5 decides on ticks 3,
                    // 7, 11 and so on.
                    bool decisionDue = period <= 1 || ((currentTick + agentState.EntityId) % period) == 0;
                    if (decisionDue)
                    {
                        behavior.Update(agentState, _behaviorContext, currentTick);
                        ++decisionsThisTick;
                    }
                }
                else
                {
                    // An agent with no registered behavior has its movement cleared, so it stays
                    // still instead of keeping a stale move.
                    _behaviorContext.ClearMovement(agentState);
                }

                // Record the tick on which a strike rolled over into recovery.
                if (prevPhase.CurrentPhase == AttackPhase.Strike
                    && agentState.AttackPhase.CurrentPhase == AttackPhase.Recovery
                    && agentState.AttackPhase.PhaseStartTick == currentTick)
                {
                    // The PhaseStartTick check counts only a rollover that started on this tick.
                    agentState.LastAttackCommitTick = currentTick;
                }

                activeCount++;
            }
            
            ActiveAgentCount = activeCount;
            DecisionsThisTick = decisionsThisTick;

            // Deliver events after processing
            foreach (var evt in _stateChangedEvents)
            {
                // Events are published only after every agent has been processed, so handlers see
                // the whole tick's results.
                StateChanged?.Invoke(evt);
            }
            
            foreach (var evt in _targetChangedEvents)
            {
                TargetChanged?.Invoke(evt);
            }
            
            foreach (var evt in _attackEvents)
            {
                AttackExecuted?.Invoke(evt);
            }
        }

        // Polls every arena's wave number and raises the wave bell on a rise to a
        // positive wave. A drop (counter reset) only updates the remembered value.
        private void PollWaveDirector()
        {
            var last = _directorLastWave;
            var getWave = _directorWaveNumber;
            var requestWave = _onWaveDirectorRequested;
            // If any of the three fields is null the poll does nothing. All three are set together
            // by ConfigureSquadDirector.
            if (last is null || getWave is null || requestWave is null) return;
            for (int ai = 0; ai < last.Length; ai++)
            {
                int w;
                // A throwing wave lookup skips that arena for this tick and leaves its remembered
                // wave unchanged, so it is retried next tick.
                try { w = getWave(ai); }
                catch { continue; }
                if (w == last[ai]) continue;
                // When the wave drops, the lower value is stored without firing, e.g. going from 5
                // to 1 fires nothing, but a later 1 to 2 does.
                if (w < last[ai]) { last[ai] = w; continue; } // wave counter reset (new session)
                last[ai] = w;
                // The remembered value is updated before the summary is built, so a failure below
                // does not retry the same wave.
                if (w <= 0) continue; // "between waves" marker — nothing to provision
                SquadArenaSummary summary;
                try { summary = _squads.BuildArenaSummary(_simulation, ai, w); }
                catch { continue; }
                try { requestWave(summary); }
                catch { /* a bad director hook must not break the sim tick */ }
            }
        }

        public IReadOnlyList<AIStateChangedEvent> GetStateChangedEvents() => _stateChangedEvents;
        public IReadOnlyList<AITargetChangedEvent> GetTargetChangedEvents() => _targetChangedEvents;
        public IReadOnlyList<AIAttackEvent> GetAttackEvents() => _attackEvents;

        public event Action<AIStateChangedEvent>? StateChanged;
        public event Action<AITargetChangedEvent>? TargetChanged;
        public event Action<AIAttackEvent>? AttackExecuted;
    }

    /// <summary>
    /// Tuning for the boss and mini-boss ground-slam ability.
    /// </summary>
    public static class BossAbilityTuning
    {
        /// <summary>World-unit slam radius around the caster.</summary>
        public const float GroundSlamRadius = 4f;

        /// <summary>Damage multiplier applied to the slam.</summary>
        public const float GroundSlamDamageMultiplier = 1.5f;

        /// <summary>Range within which the slam may be cast.</summary>
        public const float GroundSlamCastRange = 5.5f;

        /// <summary>Boss-only: enrage starts once health drops below this fraction.</summary>
        public const float EnragePhaseHealthFraction = 0.5f;
        /// <summary>Cooldown multiplier applied while enraged.</summary>
        public const float EnrageCooldownMultiplier = 0.6f;
        /// <summary>Action-speed haste magnitude applied on enrage.</summary>
        public const float EnrageHasteMagnitude = 0.25f;

        /// <summary>Default wind-up beat (boss + mini-boss).</summary>
        public static readonly int GroundSlamWindupTicks = 21;

        /// <summary>Default strike beat.</summary>
        public static readonly int GroundSlamStrikeTicks = 3;
        /// <summary>Default recovery beat.</summary>
        public static readonly int GroundSlamRecoveryTicks = 11;

        /// <summary>
        /// Stun window on direct slam contact.
        /// </summary>
        public static readonly int GroundSlamStunTicks = 15;

        /// <summary>
        /// Boss slam cooldown.
        /// </summary>
        public static readonly int BossCooldownTicks = 130;
        /// <summary>Mini-boss slam cooldown.</summary>
        public static readonly int MiniBossCooldownTicks = 180;
        /// <summary>Delay before the boss's first cast.</summary>
        public static readonly int FirstCastDelayTicks = 70;
        /// <summary>Duration of the haste applied when the boss crosses the enrage threshold.</summary>
        public static readonly int EnrageHasteTicks = 75;
        /// <summary>Post-enrage delay before the first slam.</summary>
        public static readonly int EnrageFirstSlamDelayTicks = 22;
    }
}
