/*
 * Runs the simulation without a host loop on a deterministic fixed-step clock. Each Step runs the
 * queued authority callbacks, advances the tick, runs every authoritative stage in schedule order,
 * then handles a pending arena reset and finishes portable combat imports. Inputs enter through
 * EnqueueInput, which can also feed an optional required recording together with dispatched
 * commands and state hashes taken from generated snapshots. A required recording must start on a
 * fresh world with the matching profile. After that, all input must come from the starting thread
 * between ticks, and any breach or failed step marks the recording invalid so it can no longer be
 * completed.
 */
namespace BrileTec.Simulation.Headless;

using System;
using BrileTec.Shared.Combat;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Items;
using BrileTec.Shared.Physics;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Replay;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.WorldLab;

public sealed class HeadlessSimulationCore : IDisposable
{
    private readonly SimulationContext _context;
    private readonly SimulationSystems _systems;
    private readonly SimulationTickStageRunner _stageRunner;
    private readonly StateHashService _stateHashService = new();
    /// <summary>
    /// Concurrent, so callbacks can be queued from any thread; they run only at the start of the
    /// next Step.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<System.Action> _mutationQueue = new();
    private readonly TimeSpan _tickSpan;
    private readonly int _tickRate;
    /// <summary>
    /// Grows by one tick span per step; at 50 ticks per second each step adds 20 ms, so three steps
    /// give 60 ms.
    /// </summary>
    private TimeSpan _elapsed;
    /// <summary>
    /// Counts every accepted command; any nonzero value blocks starting a required recording.
    /// </summary>
    private int _totalCommandsEnqueued;
    private int _totalSnapshots;
    /// <summary>
    /// Non-null once a required recording has started. It turns on the thread and stepping checks
    /// and causes authority callbacks to be refused.
    /// </summary>
    private CommandLogWriter? _requiredRecorder;
    private int _recordingOwner;
    private bool _stepping;
    /// <summary>
    /// Set by any boundary breach, refused callback or failed step, and never cleared; once set,
    /// completion throws.
    /// </summary>
    private bool _recordingInvalid;
    private bool _recordingCompleted;

    /// <summary>
    /// Overload for callers with a non-null profile; it forwards with no item templates.
    /// </summary>
    public HeadlessSimulationCore(
        ulong seed,
        int tickRate,
        bool enableArmyCombat,
        SimulationRuntimeProfile runtimeProfile)
        : this(
            seed,
            tickRate,
            enableArmyCombat,
            runtimeProfile,
            null)
    {
    }

    /// <summary>
    /// Builds a fresh context from the seed and optional item templates, at 50 ticks per second by
    /// default.
    /// </summary>
    public HeadlessSimulationCore(
        ulong seed,
        int tickRate = 50,
        bool enableArmyCombat = false,
        SimulationRuntimeProfile? runtimeProfile = null,
        IItemTemplateProvider? itemTemplates = null)
        : this(
            new SimulationContext(seed, itemTemplates),
            tickRate,
            enableArmyCombat,
            runtimeProfile)
    {
    }

    internal HeadlessSimulationCore(
        SimulationContext context,
        int tickRate,
        bool enableArmyCombat,
        SimulationRuntimeProfile? runtimeProfile)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (tickRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(tickRate));
        // Rejects a context that has already ticked or holds players or agents, because the clock
        // and recording start from tick 0 on an empty world.
        if (context.CurrentTick != 0 ||
            context.GetAllPlayers().Count != 0 ||
            context.GetAllAgents().Count != 0)
            throw new ArgumentException(
                "A headless core requires a fresh simulation context.",
                nameof(context));
        // A missing profile falls back to the default, but any profile, including the default,
        // needs a non-blank id.
        RuntimeProfile = runtimeProfile ??
                         SimulationRuntimeProfile.Default;
        if (string.IsNullOrWhiteSpace(RuntimeProfile.Id))
            throw new ArgumentException(
                "A runtime profile requires a stable identity.",
                nameof(runtimeProfile));

        _tickRate = tickRate;
        _tickSpan = TimeSpan.FromSeconds(1.0 / tickRate);
        _context = context;
        // Stats come from BuildDeterministicStats, so reported values depend only on context and
        // system state.
        _systems = SimulationSystemsFactory.Create(
            _context,
            null,
            tickRate,
            BuildDeterministicStats,
            new InventorySystem(_context.ItemTemplates),
            1,
            enableArmyCombat: enableArmyCombat,
            RuntimeProfile);
        // Headless simulation stays on the deterministic fixed-step clock.
        _systems.PhysicsMovement.SetPhysicsEnabled(false);
        _stageRunner = new SimulationTickStageRunner(
            _systems,
            _context,
            RuntimeProfile);
        // Undone in Dispose; without that, the systems would keep this core reachable through the
        // event.
        _systems.Snapshot.SnapshotGenerated += OnSnapshotGenerated;
        // Portable combat commands enter through EnqueueInput, so they are checked, counted and
        // recorded like any other input.
        _context.ConfigurePortableCombatIngress(EnqueueInput);
    }

    public event Action<WorldStateSnapshot>? SnapshotGenerated;
    public event Action<ICommand>? CommandEnqueued;

    /// <summary>The immutable identity and stage graph of this headless run.</summary>
    public SimulationRuntimeProfile RuntimeProfile { get; }

    /// <summary>
    /// Emitted every <see cref="StateHashIntervalTicks"/> ticks with (tick, combinedHash).
    /// Subscribe to capture determinism baselines.
    /// </summary>
    public event Action<int, ulong>? StateHashGenerated;

    /// <summary>Most recent combined hash (0 until the first hash interval fires).</summary>
    public ulong LastStateHash { get; private set; }

    /// <summary>How often (in ticks) to compute the state hash. Default 10 ticks. 0 = disabled.</summary>
    public int StateHashIntervalTicks { get; set; } = 10;

    public int CurrentTick => _context.CurrentTick;
    public int TickRate => _tickRate;
    public SimulationContext Context => _context;
    public SimulationSystems Systems => _systems;

    public void EnqueueInput(ICommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The boundary check runs first, so a rejected command is not broadcast, recorded, counted
        // or routed.
        RequireRecordingBoundary();
        CommandEnqueued?.Invoke(command);
        // The log stores the current tick at acceptance, while the router schedules the command by
        // its own Tick.
        _requiredRecorder?.RecordAcceptedCommand(CurrentTick, command);
        Interlocked.Increment(ref _totalCommandsEnqueued);
        _context.InputRouter.Enqueue(command.Tick, command);
    }

    /// <summary>
    /// Queue an authority callback for the next tick boundary.
    /// </summary>
    public void EnqueueMutation(System.Action mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        // Arbitrary callbacks cannot be written to a command log, so trying one during a recording
        // invalidates it and throws.
        if (_requiredRecorder != null)
        {
            _recordingInvalid = true;
            throw new InvalidOperationException(
                "A required experiment cannot record arbitrary authority callbacks.");
        }
        _mutationQueue.Enqueue(mutation);
    }

    public bool EnsurePlayer(int playerId, string username)
    {
        RequireRecordingBoundary();
        var spawned = _systems.EnsurePlayer(
            playerId,
            username,
            staffRole: 0,
            isHostOperator: false);
        // The join is recorded only when the call reports a spawn.
        if (spawned)
            _requiredRecorder?.RecordPlayerJoin(CurrentTick, playerId, username);
        return spawned;
    }

    /// <summary>
    /// Starts a world-start scenario (the world laboratory) on this fresh world, seeded with the
    /// core's seed. Its setup commands go through <see cref="EnqueueInput"/> for the first tick.
    /// </summary>
    public WorldLabWorld StartWorldScenario(WorldStartScenarioDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        RequireRecordingBoundary();
        // EnqueueInput is passed as the command sink, so scenario setup commands are recorded like
        // other input.
        return WorldLabWorld.Start(_context, _systems, definition, _context.RegionContext.Seed, EnqueueInput);
    }

    public void StartRequiredRecording(string path, CommandLogIdentity identity)
    {
        // Refuses a second recording, any earlier tick, command, pending callback or player, and a
        // profile id that differs from the identity's.
        if (_requiredRecorder != null || CurrentTick != 0 ||
            _totalCommandsEnqueued != 0 || !_mutationQueue.IsEmpty ||
            _context.GetAllPlayers().Count != 0 ||
            RuntimeProfile.Id != identity.ProfileId)
            throw new InvalidOperationException(
                "Required recording must start on a fresh empty world with the declared profile.");
        _requiredRecorder = CommandLogWriter.CreateRequired(
            path, _context.RegionContext.Seed, _tickRate, identity);
        // Only this thread may send input or step from now on; see RequireRecordingBoundary.
        _recordingOwner = Environment.CurrentManagedThreadId;
        // The recording's hash interval replaces the current one, so hashes land on the ticks the
        // log declares.
        StateHashIntervalTicks = identity.HashIntervalTicks;
        _context.InputRouter.CommandsDequeued +=
            _requiredRecorder.RecordDispatchedCommands;
    }

    public void CompleteRequiredRecording()
    {
        // After completion, any further input or Step fails the boundary check and marks the
        // recording invalid.
        RequireRecordingBoundary();
        if (_requiredRecorder == null || _recordingInvalid)
            throw new InvalidOperationException(
                "No valid required recording can be completed.");
        _requiredRecorder.CompleteRequired(CurrentTick);
        _recordingCompleted = true;
    }

    private void RequireRecordingBoundary()
    {
        // Without a recording nothing is checked. With one, calls during a step, after completion
        // or from another thread are refused.
        if (_requiredRecorder != null && (_stepping ||
            _recordingCompleted ||
            Environment.CurrentManagedThreadId != _recordingOwner))
        {
            _recordingInvalid = true;
            throw new InvalidOperationException(
                "Required experiment ingress belongs to the owner between ticks.");
        }
    }

    public void Step()
    {
        RequireRecordingBoundary();
        // While this is set, any input sent from inside a stage or callback is rejected during a
        // recording.
        _stepping = true;
        try
        {
        // Counted first so callbacks queued during the drain wait for the next step; with three
        // queued and one adding a fourth, only three run.
        var loggedMutationCount = _mutationQueue.Count;
        for (var i = 0;
             i < loggedMutationCount && _mutationQueue.TryDequeue(out var mutation);
             i++)
            mutation();

        // The tick advances before the stages run, so the first Step runs as tick 1.
        _context.CurrentTick++;
        _elapsed += _tickSpan;
        var gameTime = new SimulationGameTime(_tickSpan, _elapsed);
        foreach (var stage in SimulationTickSchedule.AuthoritativeStageOrder)
            _stageRunner.Execute(stage, gameTime);

        // A pending arena reset runs only after every stage of the tick has finished.
        if (_systems.Input.ConsumePendingArenaReset())
            _systems.PerformArenaReset();
        _context.CompletePortableCombatImports();
        }
        catch
        {
            // Any exception invalidates the recording and is rethrown; the finally clause clears
            // the stepping flag either way.
            _recordingInvalid = true;
            throw;
        }
        finally { _stepping = false; }
    }

    public void Step(int ticks)
    {
        // Negative counts throw; zero does nothing.
        ArgumentOutOfRangeException.ThrowIfNegative(ticks);
        for (var i = 0; i < ticks; i++)
            Step();
    }

    private void OnSnapshotGenerated(WorldStateSnapshot snapshot)
    {
        // Counted before subscribers run, so the next stats build sees this snapshot.
        _totalSnapshots++;
        SnapshotGenerated?.Invoke(snapshot);

        // State hash: lightweight determinism probe. Skip when interval is 0.
        if (StateHashIntervalTicks > 0 &&
            snapshot.Tick % StateHashIntervalTicks == 0)
        {
            LastStateHash = _stateHashService.Compute(snapshot, _context, _systems);
            _requiredRecorder?.RecordRequiredHash(snapshot.Tick, LastStateHash);
            StateHashGenerated?.Invoke(snapshot.Tick, LastStateHash);
        }
    }

    /// <summary>
    /// Built only from the context and systems, with elapsed time taken from the tick count and not
    /// a wall clock.
    /// </summary>
    private ServerStatsSnapshot BuildDeterministicStats()
    {
        var players = _context.GetAllPlayers();
        var connectedPlayers = players.Count;
        var livingPlayers = 0;
        foreach (var player in players)
            if (player.IsSpawned && player.IsAlive)
                livingPlayers++;

        var agents = _context.GetAllAgents();
        var activeAgents = agents.Count;
        var livingAgents = 0;
        foreach (var agent in agents)
            if (agent.IsSpawned && agent.IsAlive)
                livingAgents++;

        var towers = _context.GetAllTowers();
        var towerCount = towers.Count;
        var livingTowers = 0;
        foreach (var tower in towers)
            if (tower.IsAlive)
                livingTowers++;

        // Uptime is tick divided by tick rate; tick 150 at 50 ticks per second reports 3 seconds.
        return new ServerStatsSnapshot(
            _tickRate,
            false,
            _systems.Ai.IsActive,
            connectedPlayers,
            livingPlayers,
            activeAgents,
            livingAgents,
            towerCount,
            livingTowers,
            _systems.Projectile.GetActiveProjectileCount(),
            _totalCommandsEnqueued,
            _totalSnapshots + 1,
            _context.CurrentTick / (float)_tickRate);
    }

    public void Dispose()
    {
        // Detaches and disposes the writer without completing it, so an unfinished recording stays
        // incomplete.
        if (_requiredRecorder != null)
        {
            _context.InputRouter.CommandsDequeued -=
                _requiredRecorder.RecordDispatchedCommands;
            _requiredRecorder.Dispose();
        }
        _context.StopPortableCombatImports();
        _systems.Snapshot.SnapshotGenerated -= OnSnapshotGenerated;
    }
}
