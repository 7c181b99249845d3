using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Deterministic AI runtime that updates AI decisions via direct call.
/// All events are deterministic, results are read back via deterministic accessors.
/// </summary>
public sealed class AISystem
{
    /// <summary>
    /// Logical clock guard for once-per-fault (rate-limited) director logging.
    /// The sentinel <see cref="int.MinValue"/> marks "never logged" and is
    /// always allowed.
    /// </summary>
    private const int DirectorFaultLogIntervalTicks = 500;

    private readonly SimulationContext _simulation;
    private readonly AIBehaviorContext _behaviorContext;
    private readonly Dictionary<AIBehaviorType, IAIBehavior> _behaviors = new();
    private readonly SquadRegistry _squads = new();

    /// <summary>
    /// Optional squad-AI director (see <see cref="ConfigureSquadDirector"/>).
    /// Null keeps the old behavior: squads form lazily on a wave's first tick.
    /// </summary>
    private Func<int, int>? _directorWaveNumber;
    private Action<SquadArenaSummary>? _onWaveDirectorRequested;
    /// <summary>
    /// Last wave number the director acted on, per arena index; null until the director is
    /// configured.
    /// </summary>
    private int[]? _directorLastWave;

    /// <summary>
    /// Refilled every tick rather than reallocated; contents are only meaningful during Update.
    /// </summary>
    private readonly List<PlayerState> _squadOwnerReadBuffer = new();
    private readonly List<AIAgentState> _agentReadBuffer = new();
    /// <summary>
    /// These three lists are handed to the behavior context by reference, so behaviors append to
    /// them directly and the getters return them live.
    /// </summary>
    private readonly List<AIStateChangedEvent> _stateChangedEvents = new();
    private readonly List<AITargetChangedEvent> _targetChangedEvents = new();
    private readonly List<AIAttackEvent> _attackEvents = new();

    public int ActiveAgentCount { get; private set; }

    /// <summary>Agents that decided this tick. With <see cref="EnableLodScheduling"/>
    /// on, agents decide only on their LOD cadence.</summary>
    public int DecisionsThisTick { get; private set; }

    /// <summary>
    /// Toggles the mobile-creature engagement stance and personal space
    /// system-wide. Default on; a debugging A/B can turn it off without
    /// rebuilding behavior state.
    /// </summary>
    public bool EnableEngagementStance
    {
        get => _behaviorContext.EnableEngagementStance;
        set => _behaviorContext.EnableEngagementStance = value;
    }

    /// <summary>
    /// Toggles special creature abilities (the ground slam). Default on.
    /// Debug-only; any production exposure belongs in settings.
    /// </summary>
    public bool EnableCreatureAbilities
    {
        get => _behaviorContext.EnableCreatureAbilities;
        set => _behaviorContext.EnableCreatureAbilities = value;
    }

    /// <summary>
    /// Toggles aggressive move-and-shoot: melee chasers keep closing while
    /// their attack is still recovering, walking archers hold their walk
    /// through strike and recovery, and the standoff shooter shoots on the
    /// move. Default on; off restores the strictly stop-to-act cadence.
    /// Debug-only knob; any production exposure belongs in settings.
    /// </summary>
    public bool EnableMoveWhileAttacking
    {
        get => _behaviorContext.EnableMoveWhileAttacking;
        set => _behaviorContext.EnableMoveWhileAttacking = value;
    }

    /// <summary>
    /// Toggles the ranged standoff cadence: archers close to their own range,
    /// shoot on the MOVE (accent walk), and back off to reloads. Default on;
    /// off restores the strictly stop-to-shoot cadence. Debug-only knob; any
    /// production exposure belongs in settings.
    /// </summary>
    public bool EnableRangedStandoff
    {
        get => _behaviorContext.EnableRangedStandoff;
        set => _behaviorContext.EnableRangedStandoff = value;
    }

    /// <summary>
    /// Toggles periodic run-up volleys: standoff archers make a point-blank
    /// salvo pass and retreat. Default on. Debug-only knob.
    /// </summary>
    public bool EnableArcherSalvo
    {
        get => _behaviorContext.EnableArcherSalvo;
        set => _behaviorContext.EnableArcherSalvo = value;
    }

    /// <summary>
    /// Shared by reference with the behavior context; retune values in place
    /// rather than replacing the instance.
    /// </summary>
    public AiCombatStats CombatStats => _behaviorContext.CombatStats;

    /// <summary>
    /// Per-AI courage cycle state, exposed for the simulation's own tests.
    /// </summary>
    internal CourageCycle CourageCycle => _behaviorContext.Courage;

    /// <summary>
    /// Test-only seam: replaces the tactical observation capture so a test can
    /// install a fake.
    /// </summary>
    internal void SetTacticalObservationCaptureForTests(ITacticalObservationCapture capture)
        => _behaviorContext.TacticalObservations = new TacticalObservation(capture);

    /// <summary>
    /// Read-only view of the live squad state, keyed by squad id. Updated by
    /// every <see cref="Update"/> pass.
    /// </summary>
    public SquadRegistry Squads => _squads;

    /// <summary>True once <see cref="ConfigureSquadDirector"/> has been called.</summary>
    public bool SquadDirectorEnabled => _onWaveDirectorRequested is not null;

    /// <summary>
    /// Enables the squad-AI director: once per fresh wave per arena, the
    /// system builds the arena's live tactical summary and reports it to the
    /// host exactly one time (<paramref name="onWaveStart"/>).
    /// </summary>
    /// <param name="waveNumberForArena">
    /// The host's authoritative wave number for an arena index, 0 when the
    /// arena has no active wave. Sampled every <see cref="Update"/> pass; a
    /// transition from a positive number to 0 re-arms the arena.
    /// </param>
    public void ConfigureSquadDirector(
        Func<int, int> waveNumberForArena,
        Action<SquadArenaSummary> onWaveStart)
    {
        _directorWaveNumber = waveNumberForArena ?? throw new ArgumentNullException(nameof(waveNumberForArena));
        _onWaveDirectorRequested = onWaveStart ?? throw new ArgumentNullException(nameof(onWaveStart));
        // Ten arena slots, indices 0 to 9; higher arena indices are never polled. Starting at zero
        // means a wave already running is reported on the next pass, and reconfiguring resets that
        // memory.
        _directorLastWave = new int[10];
    }

    /// <summary>Cached sim-grid paths, keyed by agent id.</summary>
    public IReadOnlyDictionary<int, List<Vector3>> CachedPaths => _behaviorContext.CachedPaths;

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// LOD scheduling of the AI decision loop. When true, agents re-decide
    /// only every <see cref="AIBehaviorContext.GetDecisionPeriod"/> ticks
    /// (phase-spread by EntityId). When false every agent decides every tick.
    /// </summary>
    public bool EnableLodScheduling { get; set; } = true;

    public AISystem(
        SimulationContext context,
        DamageSystem damageSystem,
        bool enableArmyCombat = false,
        StatusEffectSystem? statusEffectSystem = null,
        ProjectileSystem? projectileSystem = null,
        EnemySkillRuntime? enemySkillRuntime = null)
    {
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
            Squads = _squads,
            EnableArmyCombat = enableArmyCombat,
            StatusEffects = statusEffectSystem,
            ProjectileSystem = projectileSystem,
            EnemySkills = enemySkillRuntime,
        };

        // Behavior types missing from this map are never updated; their agents have movement
        // cleared each tick.
        _behaviors[AIBehaviorType.Aggressive] = new AggressiveBehavior();
        _behaviors[AIBehaviorType.Neutral] = new NeutralBehavior();
        _behaviors[AIBehaviorType.Creature] = new CreatureBehavior();
        _behaviors[AIBehaviorType.FreeRoamer] = new FreeRoamerBehavior();
    }

    /// <summary>
    /// Returns a flat snapshot of the AI's cached paths for diagnostics.
    /// Each key maps to positions in the agent's world coordinates. Paths of
    /// missing or dead agents are left out.
    /// </summary>
    public IReadOnlyDictionary<int, Vector3[]> GetCachedPathsSnapshot()
    {
        var src = _behaviorContext.CachedPaths;
        if (src.Count == 0)
        {
            // The caller gets a new, independent dictionary even when there is nothing to copy.
            return new Dictionary<int, Vector3[]>(0);
        }

        var snapshot = new Dictionary<int, Vector3[]>(src.Count);
        foreach (var kv in src)
        {
            if (kv.Value == null || kv.Value.Count == 0)
            {
                continue;
            }

            var state = _simulation.GetAgentIfExists(kv.Key);
            if (state == null || !state.IsAlive)
            {
                continue;
            }

            // Defensive copy: the AI runtime mutates these lists in place.
            snapshot[kv.Key] = kv.Value.ToArray();
        }

        return snapshot;
    }

    /// <summary>
    /// Removes the cached path and all per-agent AI data for a single agent,
    /// including its squad membership.
    /// </summary>
    public void ClearAgentPath(int agentId)
    {
        // Also passed as the arena reconcile callback and called on death, so it runs for agents
        // that may hold no AI data.
        _behaviorContext.ClearAgentData(agentId);
        _squads.RemoveAgent(agentId);
        foreach (var behavior in _behaviors.Values)
        {
            behavior.ClearAgentData(agentId);
        }
    }

    /// <summary>
    /// Removes every cached enemy path, the flow fields, the squads and the
    /// director's per-arena wave memory, so a fresh wave always re-forms its
    /// squads.
    /// </summary>
    public void ClearAllPaths()
    {
        _behaviorContext.CachedPaths.Clear();
        _behaviorContext.PathUpdateTick.Clear();
        _behaviorContext.ClearFlowFields();
        _squads.Clear();
        // Zeroing the wave memory makes any still-running positive wave report again on the next
        // poll.
        if (_directorLastWave is not null)
        {
            Array.Clear(_directorLastWave);
        }
    }

    public void Update(SimulationGameTime gameTime)
    {
        // While inactive, the previous active tick's events and counters stay readable unchanged.
        if (!IsActive)
        {
            return;
        }

        // Cleared only at the start of an active pass; lists returned by the getters are
        // overwritten then.
        _stateChangedEvents.Clear();
        _targetChangedEvents.Clear();
        _attackEvents.Clear();

        int activeCount = 0;
        int decisions = 0;
        int currentTick = _simulation.CurrentTick;

        // Runs before the agent read, so data cleared through the callback is gone before this
        // tick's decisions.
        _simulation.ReconcileEntityArenaIndices(ClearAgentPath);
        _simulation.ReadAgents(_agentReadBuffer);
        var agents = _agentReadBuffer;
        _simulation.ReadPlayers(_squadOwnerReadBuffer);
        _behaviorContext.PrepareDecisionScheduling(agents, _squadOwnerReadBuffer, currentTick);
        foreach (var owner in _squadOwnerReadBuffer)
        {
            owner.PlayerSquads.Maintain(_simulation, owner, agents);
        }

        // Released exactly at its expiry before the AI pass, restoring the
        // suspended squad order.
        foreach (var agent in agents)
        {
            // An expiry tick of 0 means no regroup is pending.
            if (agent.SquadRegroupExpiryTick > 0 && currentTick >= agent.SquadRegroupExpiryTick)
            {
                agent.TacticalOrder = agent.SuspendedSquadOrder;
                agent.SuspendedSquadOrder = null;
                agent.SquadRegroupExpiryTick = 0;
            }
        }

        // Squads re-form before the per-agent pass so a freshly stamped squad id
        // is seen by this tick's decisions.
        _squads.Maintain(agents, currentTick);
        // Tactics update after membership is maintained, and the director polls after both, so a
        // wave summary reflects this tick's squads.
        _squads.UpdateTactics(_simulation, currentTick);

        _behaviorContext.PreparePositioning(agents, currentTick);
        if (_onWaveDirectorRequested is not null)
        {
            PollWaveDirector();
        }

        foreach (var agent in agents)
        {
            // Inactive or not-alive agents are not counted in ActiveAgentCount.
            if (!agent.Agent.IsActive || !agent.IsAlive)
            {
                continue;
            }

            // Read before the behavior update; compared after it to detect the strike-to-recovery
            // edge.
            var previousAttack = agent.AttackPhase;

            // Dead vitals move the agent to Dead once and drop its AI data; the agent is then
            // skipped and not counted as active.
            if (agent.Vitals.IsDead)
            {
                if (agent.State.CurrentState != AIState.Dead)
                {
                    _behaviorContext.TransitionState(agent, AIState.Dead, currentTick);
                    ClearAgentPath(agent.EntityId);
                }

                continue;
            }

            // The cooldown ticks down every tick, including ticks on which the agent does not
            // decide.
            if (agent.State.AttackCooldownRemaining > 0)
            {
                var aiStateForCooldown = agent.State;
                aiStateForCooldown.AttackCooldownRemaining--;
                agent.State = aiStateForCooldown;
            }

            // Behavior traits observed at the current position BEFORE decisions,
            // so they read this tick's hits, charges and dodge windows. Both
            // run every tick, including ticks on which the agent does not decide.
            CreatureTraitRuntime.Track(agent, _behaviorContext, currentTick);
            // A dodge counts as both active and a decision, and skips the behavior and the
            // attack-commit check below.
            if (CreatureTraitRuntime.Dodge(agent, _behaviorContext, currentTick))
            {
                // Reflex, not a decision: the creature keeps its intentions.
                activeCount++;
                decisions++;
                continue;
            }

            if (_behaviors.TryGetValue(agent.Agent.BehaviorType, out var behavior))
            {
                // LOD scheduling: agents re-decide only every
                // GetDecisionPeriod(agent) ticks, phase-spread by EntityId so
                // re-decides don't all land on one tick.
                int decisionPeriod = EnableLodScheduling ? _behaviorContext.GetDecisionPeriod(agent) : 1;
                // Example: with period 4, EntityId 7 decides on ticks 1, 5, 9 and so on, while
                // EntityId 8 decides on ticks 0, 4, 8.
                if (decisionPeriod <= 1 || ((currentTick + agent.EntityId) % decisionPeriod == 0))
                {
                    // A cart escort or an authored approach takes precedence over the behavior; a
                    // null scene counts as not handled.
                    if (_simulation.LastCartScene?.TryUpdateEscort(agent, _behaviorContext, currentTick) != true
                        && !AuthoredApproachBehavior.TryUpdate(agent, _behaviorContext, currentTick))
                    {
                        behavior.Update(agent, _behaviorContext, currentTick);
                    }
                    // These post-passes run whichever path set velocity; order enforcement runs
                    // last among them, before the idle test reads velocity.
                    _behaviorContext.ApplyPersonalSpace(agent, currentTick);
                    _behaviorContext.ApplyNaturalIdle(agent, currentTick);
                    _behaviorContext.EnforceOrderMovement(agent);
                    // Only fire enemy skills when the behavior produced no movement
                    // intent and the agent has no order, or a stationary one that
                    // is not executing.
                    bool isIdle = agent.VelocityX == 0f && agent.VelocityZ == 0f;
                    bool orderAllowsSkills = agent.TacticalOrder is null
                        || agent.TacticalOrder.Order.Kind is TacticalOrderKind.Stop or TacticalOrderKind.Hold;
                    if (isIdle && orderAllowsSkills
                        && (agent.TacticalOrder is null || agent.TacticalOrder.Status != TacticalOrderStatus.Engaging))
                    {
                        // No preferred target (0): the runtime picks the skill's target itself.
                        _behaviorContext.EnemySkills?.TryBegin(agent, _behaviorContext, targetId: 0, currentTick);
                    }
                    // Counted even when the escort or approach path handled the agent.
                    decisions++;
                }
            }
            else
            {
                // Unmapped behavior types stand still but still count as active.
                _behaviorContext.ClearMovement(agent);
            }

            // Set only on the tick the phase flips from strike to recovery; the start-tick check
            // rejects a recovery that began earlier.
            if (previousAttack.CurrentPhase == AttackPhase.Strike && agent.AttackPhase.CurrentPhase == AttackPhase.Recovery && agent.AttackPhase.PhaseStartTick == currentTick)
            {
                agent.LastAttackCommitTick = currentTick;
            }

            activeCount++;
        }

        ActiveAgentCount = activeCount;
        DecisionsThisTick = decisions;
    }

    /// <summary>
    /// Edge-detects each configured arena's authoritative wave number against
    /// the last number the director acted on (0 = idle, re-arms a finished
    /// arena). A fresh wave runs the director exactly once.
    /// Arenas iterate in fixed index order — deterministic.
    /// </summary>
    private void PollWaveDirector()
    {
        int[]? lastWave = _directorLastWave;
        Func<int, int>? waveNumberForArena = _directorWaveNumber;
        Action<SquadArenaSummary>? onWaveDirectorRequested = _onWaveDirectorRequested;
        if (lastWave is null || waveNumberForArena is null || onWaveDirectorRequested is null)
        {
            return;
        }

        for (int arenaIndex = 0; arenaIndex < lastWave.Length; arenaIndex++)
        {
            // A throwing provider callback must not escape the core update;
            // the arena retries on the next wave edge.
            int waveNumber;
            try
            {
                // On a throw the arena's memory is left unchanged, so a later successful lookup of
                // the same wave still reports it.
                waveNumber = waveNumberForArena(arenaIndex);
            }
            catch (Exception ex)
            {
                LogDirectorFault("wave lookup", arenaIndex, ex);
                continue;
            }
            if (waveNumber == lastWave[arenaIndex])
            {
                continue;
            }

            // Any drop, including to 0, updates the memory without a report; a later rise then
            // counts as a fresh wave.
            if (waveNumber < lastWave[arenaIndex])
            {
                // Wave ended or the counter was reset — re-arm silently
                // without inventing a wave-start.
                lastWave[arenaIndex] = waveNumber;
                continue;
            }

            // Recorded before the summary is built, so a failing summary or callback is not
            // retried for this wave.
            lastWave[arenaIndex] = waveNumber;
            // A rise that ends at zero or below, such as -2 to 0, is recorded but not reported.
            if (waveNumber <= 0)
            {
                // No active wave.
                continue;
            }

            SquadArenaSummary summary;
            try
            {
                summary = _squads.BuildArenaSummary(_simulation, arenaIndex, waveNumber);
            }
            catch (Exception ex)
            {
                LogDirectorFault("arena summary", arenaIndex, ex);
                continue;
            }

            try
            {
                onWaveDirectorRequested(summary);
            }
            catch (Exception ex)
            {
                LogDirectorFault("callback", arenaIndex, ex);
            }
        }
    }

    private void LogDirectorFault(string stage, int arena, Exception ex)
    {
        int tick = _simulation.CurrentTick;
        if (!TryRecordDirectorFault(tick))
        {
            return; // a wedged director re-fires every wave tick; log once per window
        }
        SimLogger.Warn(
            $"Squad director {stage} failed for arena {arena} at tick {tick}; " +
            "the director is skipped for this wave.", ex);
    }

    /// <summary>
    /// Once-per-fault window guard: logs the first fault of a run and at most
    /// one per <see cref="DirectorFaultLogIntervalTicks"/> thereafter, so a
    /// persistent director throw cannot spam console and log file. A backwards
    /// clock (fresh simulation) re-arms.
    /// </summary>
    internal bool TryRecordDirectorFault(int tick)
    {
        // Example with the 500-tick window: a fault logged at tick 1000 suppresses faults at ticks
        // 1000 to 1499, and tick 1500 logs again. The long cast keeps the difference exact across
        // the full int range.
        if (_directorFaultLoggedTick != int.MinValue
            && tick >= _directorFaultLoggedTick
            && (long)tick - _directorFaultLoggedTick < DirectorFaultLogIntervalTicks)
        {
            return false;
        }
        // Every logged fault restarts the window; suppressed faults do not.
        _directorFaultLoggedTick = tick;
        return true;
    }

    private int _directorFaultLoggedTick = int.MinValue;

    public IReadOnlyList<AIStateChangedEvent> GetStateChangedEvents()
    {
        // Live list shared with the behaviors; it is cleared at the start of the next active
        // Update.
        return _stateChangedEvents;
    }

    public IReadOnlyList<AITargetChangedEvent> GetTargetChangedEvents()
    {
        return _targetChangedEvents;
    }

    public IReadOnlyList<AIAttackEvent> GetAttackEvents()
    {
        return _attackEvents;
    }
}
