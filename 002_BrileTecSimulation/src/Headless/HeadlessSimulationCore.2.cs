/*
 * Drives the authoritative simulation one tick per call with no timers or network loop, for tests
 * and offline runs. Queued mutations run first, then the tick counter and elapsed game time
 * advance, then every stage in the authoritative schedule runs in order. Any arena resets
 * requested during the tick are carried out at the end. Snapshot events from the systems are
 * counted, turned into state hashes at a set interval and passed on to subscribers. Dispose only
 * unsubscribes from the system events.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Headless;

/// <summary>
/// Simulation driver without timers or network loop. Every <see cref="Step()"/>
/// call advances the game clock by exactly one tick.
/// </summary>
public sealed class HeadlessSimulationCore : IDisposable
{
    private readonly SimulationContext _context;
    private readonly SimulationSystems _systems;
    private readonly SimulationTickStageRunner _stageRunner;
    private readonly StateHashService _stateHashService = new();
    private readonly ConcurrentQueue<Action> _mutationQueue = new();
    private readonly TimeSpan _tickSpan;
    private readonly int _tickRate;

    private TimeSpan _elapsed;
    private bool _pendingWaveReset;
    private int _totalCommandsEnqueued;
    private int _totalSnapshots;

    public HeadlessSimulationCore(ulong seed, int tickRate = 50, bool enableArmyCombat = false)
    {
        // Zero or a negative rate would give an infinite or negative tick span below.
        if (tickRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(tickRate));

        _tickRate = tickRate;
        // At the default 50 Hz, each tick adds 20 ms of game time.
        _tickSpan = TimeSpan.FromSeconds(1d / tickRate);
        _context = new SimulationContext(seed);
        _systems = SimulationSystemsFactory.Create(
            _context,
            null,
            tickRate,
            BuildDeterministicStats,
            new InventorySystem(null),
            1,
            enableArmyCombat);
        // Physics movement is turned off for the whole headless run.
        _systems.PhysicsMovement.SetPhysicsEnabled(false);
        _stageRunner = new SimulationTickStageRunner(_systems, _context);

        _systems.Wave.GameResetRequested += OnGameResetRequested;
        _systems.Snapshot.SnapshotGenerated += OnSnapshotGenerated;
    }

    /// <summary>Fires after each snapshot tick so the driver can persist/publish deltas.</summary>
    public event Action<WorldStateSnapshot> SnapshotGenerated;

    /// <summary>
    /// Fires every <see cref="StateHashIntervalTicks"/> ticks with the tick and the authoritative
    /// state hash.
    /// </summary>
    public event Action<int, ulong> StateHashGenerated;

    /// <summary>Last computed state hash; stays 0 until the first hash interval elapses.</summary>
    public ulong LastStateHash { get; private set; }

    /// <summary>How often (in ticks, 0 = disabled) the authoritative state hash is computed and published.</summary>
    public int StateHashIntervalTicks { get; set; } = 10;

    public int CurrentTick => _context.CurrentTick;
    public int TickRate => _tickRate;
    public SimulationContext Context => _context;
    public SimulationSystems Systems => _systems;

    public void EnqueueInput(ICommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The counter is updated atomically so inputs can be queued from other threads, and the
        // stats reporter reads its running total.
        Interlocked.Increment(ref _totalCommandsEnqueued);
        // Commands are routed by the tick they carry, not by the tick at which they are queued.
        _context.InputRouter.Enqueue(command.Tick, command);
    }

    public void EnqueueMutation(Action mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        _mutationQueue.Enqueue(mutation);
    }

    public bool EnsurePlayer(int playerId, string username)
        => _systems.EnsurePlayer(playerId, username, 0, false);

    public void Step()
    {
        // Only the mutations present at the start are drained, so a mutation that queues another
        // one defers it to the next step instead of looping forever.
        var mutationCount = _mutationQueue.Count;
        for (var i = 0; i < mutationCount && _mutationQueue.TryDequeue(out var mutation); i++)
            mutation();

        // Mutations above still see the previous tick, and every stage sees the new tick.
        _context.CurrentTick++;
        _elapsed += _tickSpan;
        var gameTime = new SimulationGameTime(_tickSpan, _elapsed);

        foreach (var stage in SimulationTickSchedule.AuthoritativeStageOrder)
            _stageRunner.Execute(stage, gameTime);

        // A wave reset requested mid-tick is deferred by a flag until all stages have finished.
        if (_pendingWaveReset)
        {
            _pendingWaveReset = false;
            _systems.PerformArenaReset();
        }

        // A full reset requested through input is checked separately, so one step can perform two
        // arena resets.
        if (_systems.Input.ConsumePendingFullReset())
            _systems.PerformArenaReset();
    }

    public void Step(int ticks)
    {
        // Zero ticks does nothing, and a negative count throws.
        ArgumentOutOfRangeException.ThrowIfNegative(ticks);
        for (var i = 0; i < ticks; i++)
            Step();
    }

    private void OnGameResetRequested() => _pendingWaveReset = true;

    private void OnSnapshotGenerated(WorldStateSnapshot snapshot)
    {
        _totalSnapshots++;
        // With the default interval of 10, hashes are made on ticks 10, 20, 30 and so on. The hash
        // is computed and published before snapshot subscribers are told.
        if (StateHashIntervalTicks > 0 && snapshot.Tick % StateHashIntervalTicks == 0)
        {
            LastStateHash = _stateHashService.Compute(snapshot, _context, _systems);
            StateHashGenerated?.Invoke(snapshot.Tick, LastStateHash);
        }
        SnapshotGenerated?.Invoke(snapshot);
    }

    /// <summary>
    /// Handed to the systems factory as a callback, and it builds its figures only from simulation
    /// state so they stay deterministic. Players and agents count only if both spawned and alive,
    /// while towers need only be alive.
    /// </summary>
    private ServerStatsSnapshot BuildDeterministicStats()
    {
        var players = _context.GetAllPlayers();
        var aliveSpawnedPlayers = 0;
        foreach (var player in players)
        {
            if (player.IsSpawned && player.IsAlive)
                aliveSpawnedPlayers++;
        }

        var agents = _context.GetAllAgents();
        var aliveAgents = 0;
        foreach (var agent in agents)
        {
            if (agent.IsSpawned && agent.IsAlive)
                aliveAgents++;
        }

        var towers = _context.GetAllTowers();
        var aliveTowers = 0;
        foreach (var tower in towers)
        {
            if (tower.IsAlive)
                aliveTowers++;
        }

        // At 50 Hz, tick 125 reports 2.5 game seconds.
        return new ServerStatsSnapshot(
            TickHz: _tickRate,
            IsWarmingUp: false,
            IsCombatStarted: _systems.Ai.IsActive,
            TotalPlayers: players.Count,
            SpawnedPlayers: aliveSpawnedPlayers,
            TotalAgents: agents.Count,
            SpawnedAgents: aliveAgents,
            TotalTowers: towers.Count,
            AliveTowers: aliveTowers,
            ActiveProjectiles: _systems.Projectile.ActiveProjectiles.Count,
            PendingInputQueueSize: _totalCommandsEnqueued,
            PublishedSnapshotCount: _totalSnapshots + 1,
            GameClockSeconds: _context.CurrentTick / (float)_tickRate);
    }

    public void Dispose()
    {
        _systems.Wave.GameResetRequested -= OnGameResetRequested;
        _systems.Snapshot.SnapshotGenerated -= OnSnapshotGenerated;
    }
}
