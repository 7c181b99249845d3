/*
 * Runs the authoritative simulation inside a Stride Game, where each fixed-step Update is one
 * simulation tick. That tick runs the stage order from SimulationTickSchedule through a
 * SimulationTickStageRunner, with the Physics stage split around Stride's own scene update.
 * Initialize builds the simulation systems through SimulationSystemsFactory. LoadContent then sets
 * up the optional server view (camera, lights, renderer, ImGui dashboard) and decides whether
 * physics bodies or kinematic movement are authoritative. RunAsync either pumps a 1x1 no-window
 * message loop on the caller's thread or runs the game loop on a dedicated thread, and Stop, the
 * caller's token or a window close ends it. Content reloads and tick stages share one lock so they
 * never overlap, and every snapshot is counted, hashed on interval ticks and re-raised as an
 * event.
 */
#define SIM_LOG_INFO
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using Stride.CommunityToolkit.Engine;
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Engine.Design;
using Stride.Games;
using Stride.Input;
using Stride.Physics;
using Stride.Rendering;
using Stride.Rendering.Compositing;
using Stride.Rendering.Lights;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Trade;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.GameData;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Rendering;
using BrileTec.Simulation.UI;
using BrileTec.Simulation.World;
using ImGuiNET = Hexa.NET.ImGui.ImGui;
using ImGuiWindowFlags = Hexa.NET.ImGui.ImGuiWindowFlags;
using ImGuiCond = Hexa.NET.ImGui.ImGuiCond;
using ImGuiStyleVar = Hexa.NET.ImGui.ImGuiStyleVar;
using ImGuiCol = Hexa.NET.ImGui.ImGuiCol;

namespace BrileTec.Simulation.Core;

/// <summary>
/// A Stride Game whose fixed-step Update is the simulation tick. It re-declares IDisposable, so
/// calls through that interface reach the public Dispose below, which hides Game's Dispose and
/// calls it last.
/// </summary>
public class StrideSimulationHost : Game, IDisposable
{
    /// <summary>
    /// Upper bound on how long RunAsync waits for the render thread to finish once its first wait
    /// has ended; after that the method carries on without it.
    /// </summary>
    private static readonly TimeSpan ShutdownWaitTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Computes the hash from a snapshot, the context and the systems in OnSnapshotGenerated.
    /// </summary>
    private readonly StateHashService _stateHashService = new();
    public event Action<WorldStateSnapshot>? SnapshotGenerated;
    /// <summary>
    /// Raised with the snapshot's tick and its hash, only on ticks that are multiples of
    /// StateHashIntervalTicks, and before SnapshotGenerated for the same snapshot.
    /// </summary>
    public event Action<int, ulong>? StateHashGenerated;
    /// <summary>
    /// Raised at the end of Initialize, after every system field and property below has been
    /// assigned.
    /// </summary>
    public event Action? SystemsInitialized;
    /// <summary>
    /// Ticks between state hashes. With the default of 10, ticks 10, 20, 30 and so on are hashed;
    /// zero or a negative value turns hashing off.
    /// </summary>
    public int StateHashIntervalTicks { get; set; } = DefaultStateHashIntervalTicks;

    private readonly SimulationContext _context;
    /// <summary>
    /// Guards the writes of _isRunning in RunAsync and OnExiting; the field is also volatile, so
    /// IsRunning reads it without the lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Held by ReloadContentFromDirectory and by RunAuthoritativeTickStages for a whole tick, so a
    /// content reload and a tick never interleave.
    /// </summary>
    private readonly object _contentReloadLock = new();
    /// <summary>
    /// Cancelled by Stop; RunAsync links it with the caller's token so that either one ends the
    /// run.
    /// </summary>
    private readonly CancellationTokenSource _internalCts = new();
    /// <summary>
    /// Completed with true in OnExiting; RunAsync cancels it at the start of each run.
    /// </summary>
    private readonly TaskCompletionSource<bool> _shutdownTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Restarted at the top of each Update to time that tick's work.
    /// </summary>
    private readonly Stopwatch _tickStopwatch = new();
    /// <summary>
    /// Counts stage exceptions per stage slot; RunStage records each failure in it and asks whether
    /// the stage has crossed the alert threshold.
    /// </summary>
    private readonly StageFailureLedger _stageFailureLedger = new(StageCount, StageFailureWindowTicks, StageFailureAlertThreshold);
    private readonly int _tickRate;
    /// <summary>
    /// Fixed for the host's lifetime; when false, renderer, camera, watchdog, HUD and Draw work are
    /// all skipped.
    /// </summary>
    private readonly bool _renderEnabled;
    /// <summary>
    /// True unless the environment variable ALDETO_SERVER_IMGUI equals "0" (case ignored), so an
    /// unset variable leaves the dashboard enabled.
    /// </summary>
    private readonly bool _enableServerImGui;
    /// <summary>
    /// True only when ALDETO_DISABLE_SERVER_OPTIMIZATION equals "1"; then every optimization mode
    /// request is coerced to Standard.
    /// </summary>
    private readonly bool _forceStandardOptimization;
    private volatile bool _isRunning;
    /// <summary>
    /// Linked token of the current run; the headless loop polls it each frame and the windowed run
    /// registers Exit on it.
    /// </summary>
    private CancellationToken _runToken;
    /// <summary>
    /// Length of one tick, 1 / ticksPerSecond seconds: 20 ms at the default 50 ticks per second.
    /// </summary>
    private readonly TimeSpan _targetTickSpan;
    /// <summary>
    /// 0 until the first Stop call, which swaps it to 1 with Interlocked so that only that call
    /// does the work.
    /// </summary>
    private int _stopRequested;
    /// <summary>
    /// Same one-shot pattern as _stopRequested, used by Dispose.
    /// </summary>
    private int _disposeRequested;
    /// <summary>
    /// Counted when a command is enqueued, not when a tick applies it.
    /// </summary>
    private int _totalCommandsProcessed;
    /// <summary>
    /// Incremented once for each snapshot the snapshot system raises.
    /// </summary>
    private int _totalSnapshotsSent;
    /// <summary>
    /// UTC start of the current run. It stays default until RunAsync first runs, which
    /// GetSummaryLine and BuildServerStatsSnapshot treat as not started.
    /// </summary>
    private DateTime _startTime;
    private int _diagnosticPrintCounter;
    private const int DiagnosticPrintInterval = 300;
    /// <summary>
    /// Sum of fixed tick spans, not wall time: after 1000 ticks at 50 ticks per second it is
    /// exactly 20 s, however long the ticks really took.
    /// </summary>
    private TimeSpan _totalElapsedTime;
    private const int DefaultRenderWidth = 720;
    private const int DefaultRenderHeight = 405;
    /// <summary>
    /// Ticks whose measured work took longer than one tick span.
    /// </summary>
    private long _slowTickCount;
    private long _totalTickCount;
    /// <summary>
    /// Longest measured tick in milliseconds since the host was created.
    /// </summary>
    private double _maxTickMs;
    /// <summary>
    /// Added to on every tick and reported with _totalTickCount in the summary line.
    /// </summary>
    private double _recentTickMsSum;
    /// <summary>
    /// Passed to the ledger as its window in ticks, next to the alert threshold of 5; RunStage's
    /// log messages quote this window.
    /// </summary>
    private const int StageFailureWindowTicks = 600;
    private const int StageFailureAlertThreshold = 5;
    /// <summary>
    /// Number of stage slots the ledger tracks; RunStage logs a failing stage whose index falls
    /// outside 0..13 without recording it.
    /// </summary>
    private const int StageCount = 14;
    private const int TickTimingWindow = 100;
    /// <summary>
    /// Last Update and Draw times in Environment.TickCount64 milliseconds, written and read with
    /// Interlocked; 0 means not yet recorded, which CheckRenderHeartbeat treats as no data.
    /// </summary>
    private long _lastUpdateHeartbeatMs;
    private long _lastDrawHeartbeatMs;
    /// <summary>
    /// Time of the last forced render rebuild, so that rebuilds are spaced at least
    /// RenderRecoveryCooldownMs apart.
    /// </summary>
    private long _lastRenderRecoveryMs;
    /// <summary>
    /// A draw heartbeat older than 3 s while Update is still fresh triggers a render rebuild.
    /// </summary>
    private const long RenderDrawStallThresholdMs = 3000;
    private const long RenderRecoveryCooldownMs = 5000;
    /// <summary>
    /// No watchdog checks run before this tick, 3 s at 50 ticks per second, so the first frames
    /// have time to arrive.
    /// </summary>
    private const int RenderWatchdogWarmupTicks = 150;
    /// <summary>
    /// Set in LoadContent to whether physics bodies drive authoritative movement; reported in the
    /// stats snapshot and on the dashboard.
    /// </summary>
    private bool _physicsEnabled;
    private bool _pendingWaveReset;
    private const int DefaultStateHashIntervalTicks = 10;
    /// <summary>
    /// The renderer and camera update on every Nth tick; ConfigureOptimizationMode sets these, and
    /// 1 means every tick.
    /// </summary>
    private int _rendererUpdateStrideTicks = 1;
    private int _cameraUpdateStrideTicks = 1;
    /// <summary>
    /// Set by each optimization mode change and by the dashboard toggle; a later mode change
    /// overwrites a dashboard choice.
    /// </summary>
    private bool _diagnosticsEnabled = true;

    // Simulation systems
    private readonly IPhysicsBodyDriver? _physicsDriver;
    /// <summary>
    /// Created in Initialize; the system fields below are cached members of it and stay null until
    /// then.
    /// </summary>
    private SimulationSystems? _systems;
    private SimulationTickStageRunner? _stageRunner;
    private InputSystem? _inputSystem;
    private AISystem? _aiSystem;
    private PhysicsMovementSystem? _physicsMovementSystem;
    private TowerSystem? _towerSystem;
    private ProjectileSystem? _projectileSystem;
    private DamageSystem? _damageSystem;
    private WaveSystem? _waveSystem;
    private StatsSystem? _statsSystem;
    private EquipmentSystem? _equipmentSystem;
    private ProgressionSystem? _progressionSystem;
    private NpcSystem? _npcSystem;
    private QuestSystem? _questSystem;
    private ShopSystem? _shopSystem;
    private CraftingSystem? _craftingSystem;
    private MaterialPickupSystem? _materialPickupSystem;
    private NeutralSpawnSystem? _neutralSpawnSystem;
    private TeleportSystem? _teleportSystem;
    private SettlementSystem? _settlementSystem;
    private TradeSystem? _tradeSystem;
    private MarketSystem? _marketSystem;

    /// <summary>
    /// Created with the host rather than by the factory and handed to
    /// SimulationSystemsFactory.Create, so EnsureStarterLoadout and the systems use the same
    /// instance.
    /// </summary>
    private readonly InventorySystem _inventorySystem = new(null);

    // Snapshot system
    private SnapshotSystem? _snapshotSystem;

    // Rendering
    private SimulationRenderer? _renderer;
    private CollisionShapeVisualizer? _collisionVisualizer;
    private ServerCameraController? _serverCameraController;
    /// <summary>
    /// Scene the current renderer was built for; EnsureRenderingHealth rebuilds the renderer when
    /// the active root scene is a different object.
    /// </summary>
    private Scene? _rendererScene;
    private Entity? _cameraEntity;
    private SimulationImGuiSystem? _imguiSystem;
    private ServerDashboard? _serverDashboard;
    /// <summary>
    /// Current mode, read by the F4 handler and the dashboard and written only through
    /// ConfigureOptimizationMode.
    /// </summary>
    private ServerOptimizationMode _optimizationMode;

    public SimulationContext Context => _context;
    public int CurrentTick => _context.CurrentTick;
    public int TickRate => _tickRate;
    public bool RenderEnabled => _renderEnabled;
    public bool IsRunning => _isRunning;
    public ulong LastAuthoritativeStateHash { get; private set; }
    /// <summary>
    /// Typed accessors for the systems; in spite of the null-forgiving operator, they return null
    /// before Initialize has run.
    /// </summary>
    public DamageSystem DamageSystem => _damageSystem!;
    public TowerSystem TowerSystem => _towerSystem!;
    public WaveSystem WaveSystem => _waveSystem!;
    public ProjectileSystem ProjectileSystem => _projectileSystem!;
    public InputSystem InputSystem => _inputSystem!;
    public ProgressionSystem ProgressionSystem => _progressionSystem!;
    public NpcSystem NpcSystem => _npcSystem!;
    public QuestSystem QuestSystem => _questSystem!;
    public ShopSystem ShopSystem => _shopSystem!;
    public CraftingSystem CraftingSystem => _craftingSystem!;
    public StatsSystem StatsSystem => _statsSystem!;
    public EquipmentSystem EquipmentSystem => _equipmentSystem!;
    public MaterialPickupSystem MaterialPickupSystem => _materialPickupSystem!;
    public NeutralSpawnSystem NeutralSpawnSystem => _neutralSpawnSystem!;
    public TeleportSystem TeleportSystem => _teleportSystem!;
    public SettlementSystem SettlementSystem => _settlementSystem!;
    public TradeSystem TradeSystem => _tradeSystem!;
    public MarketSystem MarketSystem => _marketSystem!;

    /// <param name="physicsDriver">The Stride/Bullet body driver; without one movement stays kinematic.</param>
    public StrideSimulationHost(int ticksPerSecond = 50, bool render = true, IPhysicsBodyDriver? physicsDriver = null)
    {
        _physicsDriver = physicsDriver;
        _tickRate = ticksPerSecond;
        _renderEnabled = render;
        _enableServerImGui = !string.Equals(Environment.GetEnvironmentVariable("ALDETO_SERVER_IMGUI"), "0", StringComparison.OrdinalIgnoreCase);
        _forceStandardOptimization = string.Equals(Environment.GetEnvironmentVariable("ALDETO_DISABLE_SERVER_OPTIMIZATION"), "1", StringComparison.OrdinalIgnoreCase);
        _context = new SimulationContext();
        // ticksPerSecond must be positive: with zero, 1.0 / 0 is infinite and TimeSpan.FromSeconds
        // throws.
        _targetTickSpan = TimeSpan.FromSeconds(1.0 / ticksPerSecond);

        // Rendering hosts and hosts under the override start in Standard, and a headless host
        // starts in Maximum. No log line is written for this initial choice; later changes through
        // SetOptimizationMode are logged.
        var initialMode = _forceStandardOptimization || render
            ? ServerOptimizationMode.Standard
            : ServerOptimizationMode.Maximum;
        ConfigureOptimizationMode(initialMode, logChange: false);

        if (_forceStandardOptimization)
        {
            SimLogger.Info("Server optimization override active: STANDARD mode locked.");
        }

        // Run on Stride's fixed-tick path at the simulation tick rate.
        IsFixedTimeStep = true;
        // Stride then calls Update at this fixed interval, which is why Update advances exactly
        // one tick and adds exactly one _targetTickSpan each time.
        TargetElapsedTime = _targetTickSpan;

        if (render)
        {
            // Initialize graphics device only when rendering is enabled.
            GraphicsDeviceManager.PreferredBackBufferWidth = DefaultRenderWidth;
            GraphicsDeviceManager.PreferredBackBufferHeight = DefaultRenderHeight;
        }
        else
        {
            // Headless mode still needs a Stride context/device for Stride.Core.Input and related infrastructure.
            // Keep the surface minimal so the headless server does not open a visible game window.
            GraphicsDeviceManager.PreferredBackBufferWidth = 1;
            GraphicsDeviceManager.PreferredBackBufferHeight = 1;
        }

        GraphicsDeviceManager.SynchronizeWithVerticalRetrace = _renderEnabled;
    }

    /// <summary>
    /// Returns comprehensive diagnostics about memory usage and system state.
    /// Useful for debugging memory leaks on the game server.
    /// </summary>
    public string GetDiagnostics()
    {
        // Builds the full multiline report from the live context and counters on each call.
        return SimulationStatusReporter.BuildDiagnostics(_context, _startTime, _tickRate, _totalSnapshotsSent, _totalCommandsProcessed);
    }

    /// <summary>
    /// Gets a one-line summary for dashboard probes without building or discarding the full multiline diagnostics report.
    /// </summary>
    public string GetSummaryLine()
    {
        // Before RunAsync has set a start time, the current time is used, so the reported uptime
        // is about zero rather than measured from DateTime's default.
        var startTime = _startTime == default ? DateTime.UtcNow : _startTime;
        return SimulationStatusReporter.BuildSummaryLine(
            _context,
            startTime,
            _tickRate,
            _totalCommandsProcessed,
            _totalSnapshotsSent,
            _totalTickCount,
            _recentTickMsSum,
            _maxTickMs,
            _slowTickCount,
            _projectileSystem?.ActiveProjectiles.Count ?? 0);
    }

    /// <summary>
    /// Loads content from dataDirectory, or from the default directory when it is null or blank,
    /// then rebuilds the state that depends on content. A failed load leaves simulation state
    /// untouched and returns an unsuccessful result.
    /// </summary>
    public ContentReloadResult ReloadContentFromDirectory(string? dataDirectory)
    {
        // Concurrent reload requests are serialized. The tick stages take the same lock, so a
        // tick does not run while a reload is partway through.
        lock (_contentReloadLock)
        {
            // On failure the out value holds the error text, which becomes the result's message.
            if (!GameContentLoader.TryLoadPhase1Content(dataDirectory, out var sourcePath))
            {
                SimLogger.Warn($"Content reload failed: {sourcePath}");
                return BuildContentReloadResult(
                    success: false,
                    message: sourcePath,
                    dataDirectory: dataDirectory);
            }

            // NPCs are cleared before the NPC system initializes, so its Initialize starts from an
            // empty set.
            _context.ClearNpcs();
            _npcSystem?.Initialize();
            // Pickups, spawned neutral agents and cached AI paths from the previous content are
            // dropped.
            _context.ClearWorldPickups();
            _neutralSpawnSystem?.ClearSpawnedAgents(_context);
            _aiSystem?.ClearAllPaths();

            // Each player's stats and UI slot projections are recomputed so that equipment and
            // inventory reflect the new templates.
            foreach (var player in _context.GetAllPlayers())
            {
                RecomputeDerivedPlayerState(player);
            }

            // Spatial grids are invalidated after every removal above.
            _context.InvalidateSpatialGrids();
            // Players get a short info message through the wave system; none is sent while the
            // systems do not exist yet.
            _waveSystem?.SendGameMessage(Shared.Events.GameMessageEvent.Info("Server content update applied.", duration: 3f, tick: _context.CurrentTick));

            SimLogger.Info($"Content reload applied at tick {_context.CurrentTick}: {sourcePath}");
            return BuildContentReloadResult(success: true, sourcePath, dataDirectory);
        }
    }

    /// <summary>
    /// Reads counts from the shared catalogs as they stand after the load attempt, so on failure
    /// they describe whatever content is still loaded.
    /// </summary>
    private ContentReloadResult BuildContentReloadResult(bool success, string message, string? dataDirectory)
    {
        var catalog = GameDataCatalog.Shared;
        var itemDatabase = Shared.Items.ItemTemplateDatabase.Shared;
        var contentHash = string.Empty;
        var contentVersion = string.Empty;
        // A relative directory is resolved against the current working directory by
        // Path.GetFullPath; null or blank falls back to the loader's default.
        var normalizedDirectory = string.IsNullOrWhiteSpace(dataDirectory)
            ? GameContentLoader.DefaultContentDirectory
            : Path.GetFullPath(dataDirectory);

        // Hash and version stay empty strings when no manifest can be read or built.
        if (GameDataContentManifestBuilder.TryReadOrBuild(normalizedDirectory, out var manifest, out _))
        {
            contentHash = manifest.ContentHash;
            contentVersion = manifest.ContentVersion;
        }

        return new ContentReloadResult(
            Success: success,
            Message: message,
            AppliedTick: _context.CurrentTick,
            AppliedAtUtc: DateTimeOffset.UtcNow,
            ItemTemplates: itemDatabase.All.Count,
            Classes: catalog.Classes.Count,
            Skills: catalog.Skills.Count,
            Creatures: catalog.Creatures.Count,
            Quests: catalog.Quests.Count,
            Npcs: catalog.Npcs.Count,
            Shops: catalog.Shops.Count,
            CraftingStations: catalog.CraftingStations.Count,
            CraftingRecipes: catalog.CraftingRecipes.Count,
            BuildPieces: catalog.BuildPieces.Count,
            MaterialPickups: catalog.MaterialPickups.Count,
            ContentHash: contentHash,
            ContentVersion: contentVersion,
            GameplayContractVersion: 1,
            ProtocolVersion: 2);
    }

    /// <summary>
    /// Builds a server stats snapshot for admin observability.
    /// </summary>
    private ServerStatsSnapshot BuildServerStatsSnapshot()
    {
        // Passed to the factory as a delegate, so it runs whenever a system asks for stats.
        // Players and agents count as alive only when both spawned and alive; towers need only
        // IsAlive.
        var players = _context.GetAllPlayers();
        var playerCount = players.Count;
        var aliveCount = 0;
        foreach (var player in players)
        {
            if (player.IsSpawned && player.IsAlive)
            {
                aliveCount++;
            }
        }

        var agents = _context.GetAllAgents();
        var agentCount = agents.Count;
        var aliveAgents = 0;
        foreach (var agent in agents)
        {
            if (agent.IsSpawned && agent.IsAlive)
            {
                aliveAgents++;
            }
        }

        var towers = _context.GetAllTowers();
        var towerCount = towers.Count;
        var aliveTowers = 0;
        foreach (var tower in towers)
        {
            if (tower.IsAlive)
            {
                aliveTowers++;
            }
        }

        var projectileCount = _projectileSystem?.ActiveProjectiles.Count ?? 0;

        // Uptime is 0 before a run has started.
        var uptime = _startTime != default ? (float)(DateTime.UtcNow - _startTime).TotalSeconds : 0f;
        var tickCount = _totalSnapshotsSent + 1;

        return new ServerStatsSnapshot(
            _tickRate,
            _physicsEnabled,
            _aiSystem?.IsActive ?? false,
            playerCount,
            aliveCount,
            agentCount,
            aliveAgents,
            towerCount,
            aliveTowers,
            projectileCount,
            _totalCommandsProcessed,
            tickCount,
            uptime);
    }

    /// <summary>
    /// Creates the simulation systems and their stage runner as the headless core does, before LoadContent.
    /// </summary>
    protected override void Initialize()
    {
        // Stride's own initialization runs first, then the systems are built over the shared
        // context and inventory system.
        base.Initialize();
        // _physicsDriver may be null here; LoadContent then leaves physics movement disabled.
        _systems = SimulationSystemsFactory.Create(_context, _physicsDriver!, _tickRate, BuildServerStatsSnapshot, _inventorySystem);
        _inputSystem = _systems.Input;
        _aiSystem = _systems.Ai;
        _physicsMovementSystem = _systems.PhysicsMovement;
        _towerSystem = _systems.Tower;
        _projectileSystem = _systems.Projectile;
        _damageSystem = _systems.Damage;
        _waveSystem = _systems.Wave;
        _statsSystem = _systems.Stats;
        _equipmentSystem = _systems.Equipment;
        _progressionSystem = _systems.Progression;
        _npcSystem = _systems.Npc;
        _questSystem = _systems.Quest;
        _shopSystem = _systems.Shop;
        _craftingSystem = _systems.Crafting;
        _materialPickupSystem = _systems.MaterialPickup;
        _neutralSpawnSystem = _systems.NeutralSpawn;
        _teleportSystem = _systems.Teleport;
        _settlementSystem = _systems.Settlement;
        _tradeSystem = _systems.Trade;
        _marketSystem = _systems.Market;
        _snapshotSystem = _systems.Snapshot;
        // Subscribed before any tick runs, so every snapshot is counted and checked for hashing;
        // Dispose removes this handler.
        _snapshotSystem.SnapshotGenerated += OnSnapshotGenerated;
        // The runner wraps the same systems and context; RunAuthoritativeTickStages calls it stage
        // by stage.
        _stageRunner = new SimulationTickStageRunner(_systems, _context);
        SystemsInitialized?.Invoke();
    }

    /// <summary>
    /// One authoritative tick per fixed step: the tick advances, the stages run (the Physics stage steps the Stride
    /// scene), a requested arena reset follows, then the timing, render and camera bookkeeping.
    /// </summary>
    protected override void Update(GameTime gameTime)
    {
        // Written before the tick's work, so CheckRenderHeartbeat later in this same call sees a
        // fresh update time.
        Interlocked.Exchange(ref _lastUpdateHeartbeatMs, Environment.TickCount64);
        _tickStopwatch.Restart();
        // The tick number advances before the stages run, so every stage in this update sees the
        // new tick; the first update runs tick 1.
        _context.CurrentTick++;
        // Simulation time advances by a fixed span, so stage timing does not depend on Stride's
        // measured frame time.
        _totalElapsedTime += _targetTickSpan;
        RunAuthoritativeTickStages(gameTime, new SimulationGameTime(_targetTickSpan, _totalElapsedTime));
        // An arena reset requested by input during the stages is applied after all of them, never
        // partway through a tick.
        if (_inputSystem!.ConsumePendingArenaReset())
        {
            _systems!.PerformArenaReset();
        }

        // The measured time includes the reset but not the renderer, camera or watchdog work
        // below.
        var tickMs = _tickStopwatch.Elapsed.TotalMilliseconds;
        _totalTickCount++;
        _recentTickMsSum += tickMs;
        _maxTickMs = Math.Max(_maxTickMs, tickMs);
        // At 50 ticks per second, a tick taking 23 ms exceeds the 20 ms span and counts as slow.
        if (tickMs > _targetTickSpan.TotalMilliseconds)
        {
            _slowTickCount++;
        }

        if (_renderEnabled)
        {
            // With a stride of 4 (Maximum mode), the renderer updates on ticks 4, 8, 12 and so on;
            // with a stride of 1 it updates every tick.
            if (_context.CurrentTick % _rendererUpdateStrideTicks == 0) _renderer?.Update();
            // The camera's delta time is scaled by its stride, so its speed stays the same: stride
            // 2 at 50 ticks per second passes 0.04 s every other tick.
            if (_context.CurrentTick % _cameraUpdateStrideTicks == 0) _serverCameraController?.Update((float)_targetTickSpan.TotalSeconds * _cameraUpdateStrideTicks);
            CheckRenderHeartbeat();
        }
    }

    protected override Task LoadContent()
    {
        // View setup is skipped for a headless host or when no graphics device exists; the physics
        // processor check below still runs.
        if (_renderEnabled && GraphicsDevice is not null)
        {
            SimLogger.Info("Setting up server rendering...");
            SetupRendering();

            // Create renderer
            var scene = SceneSystem.SceneInstance?.RootScene;
            // The camera check uses the scene as first found. When the root scene was missing,
            // hasCamera stays false, so SetupRendering runs a second time; its RemoveNamedEntity
            // calls keep that from duplicating the camera and lights.
            var hasCamera = scene is not null && scene.Entities.Any(entity => entity.Get<CameraComponent>() is not null);
            if (scene is null)
            {
                scene = new Scene();
                SceneSystem.SceneInstance = new SceneInstance(Services, scene, ExecutionMode.Runtime);
                SimLogger.Warn("Server root scene was null in LoadContent; created fallback scene instance and rebuilding rendering setup.");
                SetupRendering();
                scene = SceneSystem.SceneInstance?.RootScene;
            }

            if (scene is not null && !hasCamera)
            {
                SimLogger.Warn("Server scene has no camera after setup; rebuilding rendering setup.");
                SetupRendering();
                scene = SceneSystem.SceneInstance?.RootScene;
            }

            if (scene is not null)
            {
                // Renderer and _rendererScene are set together, so EnsureRenderingHealth can later
                // detect a scene change.
                _renderer = new SimulationRenderer(scene, GraphicsDevice, _context);
                _rendererScene = scene;
                SimLogger.Info("Server renderer created");

                // Force an initial renderer pass before the first draw.
                _renderer.Update();
                SimLogger.Info($"Server renderer primed. Scene entities={scene.Entities.Count}");

                _collisionVisualizer = new CollisionShapeVisualizer(scene, GraphicsDevice);
                SimLogger.Info("Collision visualizer created (F4 to toggle)");
            }

            // Create ImGui overlay after renderer is initialized, when no ImGui context exists yet.
            if (_enableServerImGui && ImGuiNET.GetCurrentContext().IsNull)
            {
                // The overlay is created only when no ImGui context exists yet, and
                // RenderServerHud becomes its per-frame UI callback.
                _imguiSystem = new SimulationImGuiSystem(Services, GraphicsDeviceManager);
                _imguiSystem.OnRenderUI = RenderServerHud;
                GameSystems.Add(_imguiSystem);
                SimLogger.Info("ImGui system added");

                // The dashboard reaches host state only through these delegates. The lambdas read
                // fields at call time, so they see systems and a camera controller that are
                // created or replaced later.
                _serverDashboard = new ServerDashboard(_context, new SimulationAdminActions
                {
                    IsAiActive = () => _aiSystem?.IsActive ?? false,
                    ToggleAi = ToggleAi,
                    ForceGc = ForceGarbageCollection,
                    SaveSnapshot = SaveSnapshotToDisk,
                    GetUptime = () => DateTime.UtcNow - _startTime,
                    IsPhysicsEnabled = () => _physicsEnabled,
                    IsRenderEnabled = () => _renderEnabled,
                    GetTickRate = () => _tickRate,
                    GetOptimizationMode = () => _optimizationMode,
                    SetOptimizationMode = SetOptimizationMode,
                    IsDiagnosticsEnabled = () => _diagnosticsEnabled,
                    SetDiagnosticsEnabled = SetDiagnosticsEnabled,
                    GetWaveSnapshotForArena = (arena) => _waveSystem?.GetSnapshotForArena(arena) ?? default,
                    GetSpatialGridStats = () => _context.GetSpatialGridStats(),
                    GetSummaryLine = GetSummaryLine,

                    // Dev camera controls
                    FollowPlayer = (id) => _serverCameraController?.SetFollowTarget(id),
                    ClearFollow = () => _serverCameraController?.ClearFollow(),
                    ResetCamera = () => _serverCameraController?.ResetToDefault(),
                    IsFollowingPlayer = (id) => _serverCameraController?.IsFollowing == true && _serverCameraController.FollowPlayerId == id,
                    GetFollowPlayerId = () => _serverCameraController?.FollowPlayerId ?? -1,
                    StartWave = () => _waveSystem?.StartWave(),
                });
                SimLogger.Info("Server dashboard created (F1 to toggle)");
            }
            else
            {
                SimLogger.Info("Skipping server ImGui overlay (ALDETO_SERVER_IMGUI=0 detected).");
            }
        }

        // Ensure the simulation scene has a physics processor on all platforms.
        // Without this, TriggerComponent entities do not process collisions and the
        // path-of-no-return barrier visuals never arrive on the client.
        var sceneInstance = SceneSystem.SceneInstance;
        // The first PhysicsProcessor already registered on the scene instance is reused; a new one
        // is added only when a scene instance and a graphics device exist and none is present.
        var physicsProcessor = sceneInstance?.Processors.OfType<PhysicsProcessor>().FirstOrDefault();

        if (sceneInstance is not null && GraphicsDevice is not null && physicsProcessor is null)
        {
            physicsProcessor = new PhysicsProcessor();
            sceneInstance.Processors.Add(physicsProcessor);
            SimLogger.Info("Physics processor added to simulation scene.");
        }

        if (physicsProcessor is not null)
        {
            // Suppress physics debug view; wireframes are handled by CollisionShapeVisualizer.
            var renderDebugViewProperty = physicsProcessor.GetType().GetProperty("RenderDebugView");
            // The property is looked up by reflection, so a Stride build without RenderDebugView
            // still works; it is set only when it exists and is writable.
            if (renderDebugViewProperty is not null && renderDebugViewProperty.CanWrite)
            {
                renderDebugViewProperty.SetValue(physicsProcessor, false);
                SimLogger.Info($"Physics processor configured: RenderDebugView=false (headless={!_renderEnabled})");
            }
            else
            {
                SimLogger.Info("Physics processor configured: RenderDebugView not available on this Stride version.");
            }
        }

        // Authoritative physics (Bullet rigid bodies) requires a physics processor and a body driver.
        // Without either, fall back to kinematic authoritative position.
        var physicsAvailable = physicsProcessor is not null && _physicsDriver is not null;
        // Initialize created the systems, so the movement system takes the result here.
        _physicsMovementSystem?.SetPhysicsEnabled(physicsAvailable);
        // Physics is authoritative only with both a processor and a body driver; otherwise the
        // movement system stays kinematic.
        _physicsEnabled = physicsAvailable;
        SimLogger.Info($"Authoritative physics movement: {(physicsAvailable ? "ENABLED" : "DISABLED (kinematic fallback)")}");

        return base.LoadContent();
    }

    private void SetupRendering()
    {
        // Builds or repairs the compositor, camera slot, root scene, camera, camera controller and
        // lights. LoadContent and EnsureRenderingHealth may call it several times, so it removes
        // its own named entities before adding new ones.
        SimLogger.Info("SetupRendering: Starting...");

        // Ensure compositor
        var compositor = SceneSystem.GraphicsCompositor;
        // A compositor with no render features counts as missing and is replaced by the toolkit's
        // default one.
        if (compositor is null || compositor.RenderFeatures.Count == 0)
        {
            this.AddGraphicsCompositor();
            compositor = SceneSystem.GraphicsCompositor;
        }

        SimLogger.Info($"SetupRendering: Compositor={compositor is not null}, RenderFeatures={compositor?.RenderFeatures.Count ?? 0}");
        if (compositor is not null)
        {
            // The clear color is applied recursively through the compositor's game renderer tree.
            SetCompositorClearColor(compositor.Game, new Color4(0.11764706f, 0.15686275f, 0.20392157f, 1.0f));
        }

        // Add camera slot
        if (compositor?.Cameras.Count == 0)
        {
            // A slot is added only when the compositor has none; otherwise the existing first slot
            // is reused below.
            compositor.Cameras.Add(new SceneCameraSlot { Name = "ServerCamera" });
            SimLogger.Info("SetupRendering: Added camera slot");
        }

        // Create scene
        if (SceneSystem.SceneInstance?.RootScene is null)
        {
            var newScene = new Scene();
            SceneSystem.SceneInstance = new SceneInstance(Services, newScene, ExecutionMode.Runtime);
            SimLogger.Info("SetupRendering: Created new scene");
        }

        var scene = SceneSystem.SceneInstance?.RootScene;
        SimLogger.Info($"SetupRendering: RootScene={scene is not null}, Entities={scene?.Entities.Count ?? 0}");

        // Ensure we always have a root scene to attach rendered entities to.
        if (scene is null)
        {
            // Reached only if setting the scene instance above still left no root scene.
            var fallbackScene = new Scene();
            SceneSystem.SceneInstance = new SceneInstance(Services, fallbackScene, ExecutionMode.Runtime);
            scene = fallbackScene;
            SimLogger.Warn("SetupRendering: RootScene was null after initialization; created fallback root scene.");
        }

        // Remove pre-existing server visual entities so rebuild paths (e.g. camera loss)
        // don't accumulate duplicate root entities in scene.Entities.
        RemoveNamedEntity(scene, "ServerCamera");
        RemoveNamedEntity(scene, "KeyLight");
        RemoveNamedEntity(scene, "FillLight");
        RemoveNamedEntity(scene, "AmbientLight");
        RemoveNamedEntity(scene, "CenterPointLight");

        // Create camera
        _cameraEntity = new Entity("ServerCamera");
        // Camera and lights scale with the larger of the two movement bounds, or with 210 units
        // when there is no arena layout.
        var maxArenaExtent = _context.ArenaLayout is not null
            ? MathF.Max(_context.ArenaLayout.MovementBounds.X, _context.ArenaLayout.MovementBounds.Y)
            : 210f;
        // With an extent of 210: height max(170, 241.5) = 241.5, forward offset max(18, 67.2) =
        // 67.2, and far plane max(700, 1050) = 1050. Smaller arenas are held at the minimums.
        var cameraHeight = MathF.Max(170f, maxArenaExtent * 1.15f);
        var cameraForwardOffset = MathF.Max(18f, maxArenaExtent * 0.32f);
        var cameraComponent = new CameraComponent
        {
            NearClipPlane = 0.1f,
            FarClipPlane = MathF.Max(700f, maxArenaExtent * 5f),
            VerticalFieldOfView = 60f,
        };
        // Overhead: look steeply down from a height
        _cameraEntity.Add(cameraComponent);
        _cameraEntity.Transform.Position = new Vector3(0, cameraHeight, cameraForwardOffset);
        _cameraEntity.Transform.Rotation = Quaternion.RotationX(MathUtil.DegreesToRadians(-76f));
        scene.Entities.Add(_cameraEntity);
        SimLogger.Info($"SetupRendering: Camera at ({_cameraEntity.Transform.Position})");

        // Create server camera controller (goes on the camera entity to update its transform)
        if (Input is not null)
        {
            // The controller is created only when Stride's input manager exists; the F1 and F4
            // handlers read the same Input.
            _serverCameraController = new ServerCameraController(_cameraEntity, Input);
            // Maps a player's 2D position (X, Y) onto the world XZ plane at height 0, and returns
            // null for an unknown id, so following a removed player yields no target.
            _serverCameraController.SetPlayerPositionResolver(playerId =>
            {
                var p = _context.GetPlayerIfExists(playerId);
                return p is null ? null : new Vector3(p.X, 0f, p.Y);
            });
            SimLogger.Info("SetupRendering: Camera controller created (WASD/Scroll/Home)");
        }

        // Link camera to slot
        if (compositor?.Cameras.Count > 0)
        {
            // The camera is bound to the first slot, which is the one added above when the
            // compositor had none.
            var slot = compositor.Cameras[0];
            cameraComponent.Slot = slot.ToSlotId();
            SimLogger.Info($"SetupRendering: Camera linked to slot '{slot.Name}'");
        }
        else
        {
            SimLogger.Warn("SetupRendering: No camera slots available!");
        }

        // Lights
        CreateLighting(scene);

        SimLogger.Info($"SetupRendering: Complete. Scene has {scene.Entities.Count} entities");
    }

    private void CreateLighting(Scene scene)
    {
        // Entity names here must match the RemoveNamedEntity calls in SetupRendering, or rebuilds
        // would stack extra lights. Light sizes scale with the same arena extent as the camera.
        var maxArenaExtent = _context.ArenaLayout is not null
            ? MathF.Max(_context.ArenaLayout.MovementBounds.X, _context.ArenaLayout.MovementBounds.Y)
            : 210f;

        // Key directional light
        var keyLight = new LightComponent
        {
            Type = new LightDirectional(),
            Intensity = 0.92f,
        };
        var keyEntity = new Entity("KeyLight");
        keyEntity.Add(keyLight);
        keyEntity.Transform.Rotation = Quaternion.RotationYawPitchRoll(
            MathUtil.DegreesToRadians(35), MathUtil.DegreesToRadians(-55), 0);
        scene.Entities.Add(keyEntity);

        // Fill light from opposite side
        var fillLight = new LightComponent
        {
            Type = new LightDirectional(),
            Intensity = 0.68f,
        };
        var fillEntity = new Entity("FillLight");
        fillEntity.Add(fillLight);
        fillEntity.Transform.Rotation = Quaternion.RotationYawPitchRoll(
            MathUtil.DegreesToRadians(-120), MathUtil.DegreesToRadians(-30), 0);
        scene.Entities.Add(fillEntity);

        // Ambient fill to keep all factions legible from the top-down camera.
        var ambientLight = new LightComponent
        {
            Type = new LightAmbient(),
            Intensity = 0.36f,
        };
        LightComponentExtensions.SetColor(ambientLight, new Color3(0.36f, 0.41f, 0.47f));
        var ambientEntity = new Entity("AmbientLight");
        ambientEntity.Add(ambientLight);
        scene.Entities.Add(ambientEntity);

        // Arena-wide point light so all islands receive direct illumination.
        var arenaFocusLight = new LightComponent
        {
            Type = new LightPoint
            {
                Radius = MathF.Max(300f, maxArenaExtent * 2.8f), // Scale radius with arena size
            },
            Intensity = 0.78f,
        };
        LightComponentExtensions.SetColor(arenaFocusLight, new Color3(1f, 0.95f, 0.88f));
        var arenaFocusEntity = new Entity("CenterPointLight");
        arenaFocusEntity.Add(arenaFocusLight);
        // With an extent of 210, the point light has radius max(300, 588) = 588 and sits at height
        // max(35, 73.5) = 73.5.
        arenaFocusEntity.Transform.Position = new Vector3(0, MathF.Max(35f, maxArenaExtent * 0.35f), 0); // Raise light proportionally
        scene.Entities.Add(arenaFocusEntity);
    }

    /// <summary>
    /// Walks the scene renderer tree: a ClearRenderer takes the color, a collection recurses into
    /// each child, a camera renderer recurses into its single child, and any other renderer type is
    /// left unchanged.
    /// </summary>
    private static void SetCompositorClearColor(ISceneRenderer? renderer, Color4 color)
    {
        if (renderer is null)
        {
            return;
        }

        if (renderer is ClearRenderer clearRenderer)
        {
            clearRenderer.Color = color;
            return;
        }

        if (renderer is SceneRendererCollection rendererCollection)
        {
            foreach (var child in rendererCollection.Children)
            {
                SetCompositorClearColor(child, color);
            }

            return;
        }

        if (renderer is SceneCameraRenderer cameraRenderer)
        {
            SetCompositorClearColor(cameraRenderer.Child, color);
        }
    }

    /// <summary>
    /// Removes every root entity whose name matches exactly (ordinal, case-sensitive); a null scene
    /// or a blank name does nothing.
    /// </summary>
    private static void RemoveNamedEntity(Scene? scene, string entityName)
    {
        if (scene is null || string.IsNullOrWhiteSpace(entityName))
        {
            return;
        }

        // Iterating from the end keeps the indices of unvisited entities valid after RemoveAt, so
        // adjacent duplicates are all removed.
        for (var i = scene.Entities.Count - 1; i >= 0; i--)
        {
            var entity = scene.Entities[i];
            if (entity is not null && string.Equals(entity.Name, entityName, StringComparison.Ordinal))
            {
                scene.Entities.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// With forceRebuild, runs SetupRendering unconditionally, then makes sure a root scene and a
    /// camera exist. It rebuilds the renderer when forced, when none exists, or when it is bound to
    /// another scene. Headless hosts and hosts without a graphics device return at once.
    /// </summary>
    private void EnsureRenderingHealth(bool forceRebuild = false)
    {
        if (!_renderEnabled || GraphicsDevice is null)
        {
            return;
        }

        if (forceRebuild)
        {
            SetupRendering();
        }

        var scene = SceneSystem.SceneInstance?.RootScene;
        if (scene is null)
        {
            SimLogger.Warn("Render health check: root scene missing; rebuilding rendering setup.");
            SetupRendering();
            scene = SceneSystem.SceneInstance?.RootScene;
        }

        if (scene is null)
        {
            return;
        }

        var hasCamera = scene.Entities.Any(entity => entity.Get<CameraComponent>() is not null);
        if (!hasCamera)
        {
            SimLogger.Warn("Render health check: camera missing from scene; rebuilding rendering setup.");
            SetupRendering();
            scene = SceneSystem.SceneInstance?.RootScene;

            if (scene is null)
            {
                return;
            }
        }

        // ReferenceEquals compares scene identity, so a newly created scene that replaced the old
        // one always rebinds the renderer.
        if (forceRebuild || _renderer is null || !ReferenceEquals(_rendererScene, scene))
        {
            _renderer = new SimulationRenderer(scene, GraphicsDevice, _context);
            _rendererScene = scene;
            _renderer.Update();
            SimLogger.Info(forceRebuild
                ? "Render health check: renderer rebuilt after draw heartbeat stall."
                : "Render health check: renderer rebound to active scene.");
        }
    }

    /// <summary>
    /// Called from Update on the tick path; compares that path's heartbeat with the one Draw
    /// writes.
    /// </summary>
    private void CheckRenderHeartbeat()
    {
        if (!_renderEnabled || _context.CurrentTick < RenderWatchdogWarmupTicks)
        {
            return;
        }

        var now = Environment.TickCount64;
        var updateHeartbeat = Interlocked.Read(ref _lastUpdateHeartbeatMs);
        var drawHeartbeat = Interlocked.Read(ref _lastDrawHeartbeatMs);

        // Until both Update and Draw have recorded a heartbeat, there is nothing to compare.
        if (updateHeartbeat <= 0 || drawHeartbeat <= 0)
        {
            return;
        }

        var updateAgeMs = now - updateHeartbeat;
        var drawAgeMs = now - drawHeartbeat;

        // If Update is stale, rendering is not safe to trust. If Draw is stale while Update is healthy,
        // we likely have transient graphics/device state loss and should refresh render pipeline.
        if (updateAgeMs > 750 || drawAgeMs < RenderDrawStallThresholdMs)
        {
            return;
        }

        // Example: update 20 ms old, draw 3200 ms old and last rebuild 6 s ago passes every check
        // and rebuilds; the same stall 2 s after a rebuild waits out the 5 s cooldown.
        var lastRecovery = Interlocked.Read(ref _lastRenderRecoveryMs);
        if (lastRecovery > 0 && now - lastRecovery < RenderRecoveryCooldownMs)
        {
            return;
        }

        // The recovery time is stamped before the rebuild, so a rebuild that throws still starts
        // the cooldown.
        Interlocked.Exchange(ref _lastRenderRecoveryMs, now);
        SimLogger.Warn($"Render heartbeat stale (drawAge={drawAgeMs}ms, updateAge={updateAgeMs}ms). Rebuilding render pipeline.");
        EnsureRenderingHealth(forceRebuild: true);
    }

    /// <summary>
    /// Runs as the ImGui system's OnRenderUI callback. It handles the F1 and F4 keys, then draws
    /// the hint bar when the dashboard is closed and the dashboard itself.
    /// </summary>
    private void RenderServerHud(GameTime gameTime)
    {
        // Calling ImGui outside a begun frame asserts.
        // This HUD must only render when a context is active.
        if (ImGuiNET.GetCurrentContext().IsNull)
        {
            return;
        }

        // F1 to toggle server dashboard
        if (_renderEnabled && Input?.IsKeyPressed(Keys.F1) == true)
        {
            _serverDashboard?.Toggle();
        }

        // F4 to toggle collision visualization
        if (_renderEnabled && Input?.IsKeyPressed(Keys.F4) == true)
        {
            // In Maximum mode F4 is refused; ConfigureOptimizationMode also hides the visualizer
            // whenever the mode is not Standard.
            if (_optimizationMode == ServerOptimizationMode.Maximum)
            {
                SimLogger.Info("Collision visualization is disabled in Maximum optimization mode.");
            }
            else
            {
                _collisionVisualizer?.Toggle();
                SimLogger.Info($"Collision visualization: {(_collisionVisualizer?.IsVisible == true ? "ON" : "OFF")}");
            }
        }

        // Show minimal hint bar when dashboard is closed
        if (_serverDashboard is not null && !_serverDashboard.IsOpen)
        {
            RenderMinimalServerHint();
        }

        // Render is called every frame whether the dashboard is open or not; the dashboard decides
        // what to draw.
        _serverDashboard?.Render();
    }

    private void RenderMinimalServerHint()
    {
        // Draws a one-line overlay in the top-right corner that ignores mouse and navigation
        // input.
        var io = ImGuiNET.GetIO();
        var windowSize = io.DisplaySize;

        var tickInfo = $"SERVER | Tick {_context.CurrentTick} | F1:Dashboard F4:Collision | WASD:Move Scroll:Zoom Home:Reset";
        var position = new System.Numerics.Vector2(windowSize.X - 10f, 10f);

        // The pivot (1, 0) makes the given position the window's top-right corner, 10 px in from
        // the right edge and the top.
        ImGuiNET.SetNextWindowPos(position, ImGuiCond.Always, new System.Numerics.Vector2(1.0f, 0.0f));
        ImGuiNET.SetNextWindowBgAlpha(0.75f);
        ImGuiNET.PushStyleColor(ImGuiCol.WindowBg, UITheme.Colors.ChildBackground);
        ImGuiNET.PushStyleColor(ImGuiCol.Border, UITheme.Colors.Border);
        ImGuiNET.PushStyleVar(ImGuiStyleVar.WindowRounding, 11f);
        ImGuiNET.PushStyleVar(ImGuiStyleVar.WindowBorderSize, 1f);
        ImGuiNET.PushStyleVar(ImGuiStyleVar.WindowPadding, UITheme.Sizes.WindowPadding);

        if (ImGuiNET.Begin("ServerMinimal##overlay", ImGuiWindowFlags.NoTitleBar |
            ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoScrollbar |
            ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoSavedSettings |
            ImGuiWindowFlags.NoMouseInputs | ImGuiWindowFlags.NoNavInputs | ImGuiWindowFlags.NoNavFocus))
        {
            ImGuiNET.TextColored(UITheme.Colors.AccentCyan, tickInfo);
        }

        // End is called even when Begin returns false, as ImGui requires, and the pop counts (3
        // style vars, 2 colors) must match the pushes above.
        ImGuiNET.End();
        ImGuiNET.PopStyleVar(3);
        ImGuiNET.PopStyleColor(2);
    }

    /// <summary>
    /// Handle window close or exit - shutdown host gracefully
    /// </summary>
    private void OnWindowClose(object? sender, EventArgs args)
    {
        // Hooked to Exiting by RunAsync for windowed runs only.
        SimLogger.Info("Window close requested - shutting down server");
        Stop();
    }

    /// <summary>
    /// Enable/pause AI system at runtime for admin control.
    /// </summary>
    private void ToggleAi()
    {
        if (_aiSystem is null)
        {
            SimLogger.Warn("[Admin] AI system not available.");
            return;
        }

        _aiSystem.IsActive = !_aiSystem.IsActive;
        var status = _aiSystem.IsActive ? "ENABLED" : "PAUSED";
        SimLogger.Info($"[Admin] AI system {status}.");
    }

    /// <summary>
    /// Trigger garbage collection manually for memory cleanup.
    /// </summary>
    private void ForceGarbageCollection()
    {
        // Collect runs on the calling thread, and WaitForPendingFinalizers blocks that thread
        // until the finalizer queue has drained.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        SimLogger.Info("[Admin] Garbage collection completed.");
    }

    /// <summary>
    /// Save current world state snapshot to disk for offline analysis.
    /// </summary>
    private void SaveSnapshotToDisk()
    {
        try
        {
            if (_snapshotSystem is null)
            {
                SimLogger.Warn("[Admin] Snapshot system not available.");
                return;
            }

            // The saved snapshot includes the arena layout and grid data.
            var snapshot = _snapshotSystem.BuildSnapshot(includeArenaLayout: true, includeGridSnapshot: true);
            var data = WorldStateSnapshotSerializer.ToBytes(snapshot);
            var baseDir = AppContext.BaseDirectory;
            var snapshotDir = Path.Combine(baseDir, "snapshots");
            Directory.CreateDirectory(snapshotDir);
            // File names carry the snapshot tick and the UTC time to the second, so two saves at
            // the same tick within the same second write to the same file.
            var fileName = $"snapshot_tick{snapshot.Tick}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.bin";
            var path = Path.Combine(snapshotDir, fileName);
            File.WriteAllBytes(path, data);
            SimLogger.Info($"[Admin] Snapshot saved to {path}");
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown to the dashboard.
            SimLogger.Warn($"[Admin] Failed to save snapshot: {ex.Message}");
        }
    }

    private void OnSnapshotGenerated(WorldStateSnapshot snapshot)
    {
        // Counts every snapshot, hashes it on interval ticks, then forwards it to subscribers.
        _totalSnapshotsSent++;

        // With the default interval of 10, snapshots at ticks 10 and 20 are hashed and one at tick
        // 15 is not.
        if (StateHashIntervalTicks > 0 && snapshot.Tick % StateHashIntervalTicks == 0)
        {
            LastAuthoritativeStateHash = _stateHashService.Compute(snapshot, _context, _systems!);
            StateHashGenerated?.Invoke(snapshot.Tick, LastAuthoritativeStateHash);
        }

        SnapshotGenerated?.Invoke(snapshot);
    }

    private void OnGameResetRequested()
    {
        SimLogger.Info("Game reset requested by wave system (victory achieved)");
        _pendingWaveReset = true;
    }

    /// <summary>
    /// Performs a full game reset: clears all entities and restarts the game.
    /// </summary>
    public void PerformFullReset()
    {
        // The context is reset first, then the systems that keep their own state, and the
        // navigation grids are recomputed last. This method takes no lock itself.
        SimLogger.Info("Performing full game reset...");

        // Reset simulation context (players, agents, towers)
        _context.Reset();

        // Reset wave system (it will start wave 1 after countdown)
        _waveSystem?.Reset();
        _neutralSpawnSystem?.Reset();

        // Clear AI paths
        _aiSystem?.ClearAllPaths();

        // Clear physics bodies
        _physicsMovementSystem?.ClearAllBodies();

        // Clear projectiles
        _projectileSystem?.ClearAll();

        // Recalculate navigation grid
        if (_context.NavigationGrid is not null)
        {
            // Both the single navigation grid and each per-arena grid are recomputed; null entries
            // in the arena array are skipped.
            _context.NavigationGrid.RecalculateAccessibility();
        }

        if (_context.ArenaGrids is not null)
        {
            foreach (var grid in _context.ArenaGrids)
            {
                grid?.RecalculateAccessibility();
            }
        }

        SimLogger.Info("Game reset complete - wave 1 will start automatically");
    }

    /// <summary>
    /// Run the fixed-rate simulation loop using Stride's GameBase.
    /// This integrates with Stride's engine loop properly.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // Use internal CTS so Stop() can actually cancel the running loop.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _internalCts.Token);

        // Only one run at a time; a second call while a run is active throws.
        if (IsRunning)
        {
            throw new InvalidOperationException("Simulation host is already running.");
        }

        lock (_lock)
        {
            _isRunning = true;
        }

        // Stored for the headless loop and for the Exit registration; it is valid only while
        // linkedCts is alive, that is, until this method returns.
        _runToken = linkedCts.Token;

        _startTime = DateTime.UtcNow;
        SimLogger.Info($"StrideSimulationHost.RunAsync called - isRunning={_isRunning}");

        cancellationToken.ThrowIfCancellationRequested();
        SimLogger.Info("Cancellation token OK");

        // Reset the shutdown signal for this run. This avoids sticky completion
        // from previous runs while still keeping Stop() well-defined.
        _shutdownTcs.TrySetCanceled();
        var shutdownSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        if (!_renderEnabled)
        {
            // A headless run executes synchronously on the calling thread until the loop ends, and
            // returns without the window-close and render-thread handling below.
            RunHeadlessNoWindowLoop();
            lock (_lock)
            {
                _isRunning = false;
            }
            SimLogger.Info("Headless simulation loop exited (callback-driven)");
            return;
        }

        EventHandler<EventArgs>? exitingHandler = OnWindowClose;
        // Closing the window raises Exiting, which calls Stop through OnWindowClose.
        Exiting += exitingHandler;
        // Stop() and the caller's token end the render thread's game loop.
        using var exitOnCancel = _runToken.Register(Exit);

        Task renderTask;

        SimLogger.Info("Starting render task via Run(null)...");
        // The game loop runs on its own thread; this method only awaits that thread's completion
        // task.
        renderTask = RunOnDedicatedRenderThreadAsync();
        SimLogger.Info($"Render task started - IsCompleted={renderTask.IsCompleted}");

        // Wait for either shutdown or render task completion (host applications often
        // return without blocking in Run).
        await Task.WhenAny(shutdownSignal.Task, renderTask).ConfigureAwait(false);

        // Also wait briefly for the render task to finish exiting, if it returned.
        // If Run returns immediately (no window), this is effectively a no-op.
        using (var cts = new CancellationTokenSource(ShutdownWaitTimeout))
        {
            try
            {
                // The wait is capped at ShutdownWaitTimeout; a timeout or any exception from the
                // task is swallowed here.
                await renderTask.WaitAsync(cts.Token).ConfigureAwait(false);
            }
            catch
            {
                // Ignore; Stop() is the shutdown mechanism.
            }
        }

        // Cleanup
        lock (_lock)
        {
            _isRunning = false;
        }

        // The handler is removed after the loop, so a later run does not subscribe it twice.
        Exiting -= exitingHandler;
        SimLogger.Info("Stride simulation loop exited");

        // A faulted render task is awaited once more, so its exception reaches the caller after
        // cleanup.
        if (renderTask.IsFaulted)
        {
            await renderTask.ConfigureAwait(false);
        }
    }

    private void RunHeadlessNoWindowLoop()
    {
        // Pump the game loop manually through a user-managed message loop.
        var context = CreateHeadlessNoWindowContext();

        IMessageLoop? loop = null;
        try
        {
            // With a caller-managed context, Run starts the game and returns instead of blocking,
            // leaving a per-frame run callback on the context.
            base.Run(context);

            var runCallback = context.RunCallback
                ?? throw new InvalidOperationException("Headless no-window context did not provide a run callback.");

            loop = Window?.CreateUserManagedMessageLoop()
                ?? throw new InvalidOperationException("Headless no-window context did not create a message loop.");

            // Pump message loop until Stop() is called or the service cancels.
            while (!_runToken.IsCancellationRequested && !IsExiting)
            {
                // NextFrame returning false means the message loop has ended, and pumping stops.
                if (!loop.NextFrame())
                {
                    break;
                }

                runCallback();
            }

            // If we exited by cancellation (not by IsExiting), make sure we tell the app loop to exit
            // and pump one final frame so Game.Run can perform its begin/exit cleanup path deterministically.
            if (!IsExiting)
            {
                // Exit is requested and one more frame is pumped so the game's exit path runs
                // before cleanup; if the message loop has already ended, no extra frame runs.
                Exit();
                if (loop.NextFrame())
                {
                    runCallback();
                }
            }
        }
        finally
        {
            // The message loop is disposed and the context's exit callback invoked even if Run or
            // a frame threw.
            loop?.Dispose();
            context.ExitCallback?.Invoke();
        }
    }

    private static GameContext CreateHeadlessNoWindowContext()
    {
        // A 1x1 SDL desktop context whose run loop is driven by the caller, as
        // RunHeadlessNoWindowLoop does.
        return GameContextFactory.NewGameContext(AppContextType.DesktopSDL, 1, 1, true);
    }

    private Task RunOnDedicatedRenderThreadAsync()
    {
        // Continuations run asynchronously, so code awaiting this task does not resume on the
        // render thread.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // base.Run blocks this thread for the whole game loop; its normal end or its exception
        // completes the task.
        var renderThread = new Thread(() =>
        {
            try
            {
                base.Run(null);
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        })
        {
            // As a background thread, it does not keep the process alive by itself.
            IsBackground = true,
            Name = "StrideSimulationRenderThread",
        };

#pragma warning disable CA1416
        try
        {
            // The apartment state must be set before Start; platforms without COM apartments
            // throw, and that is ignored.
            renderThread.SetApartmentState(ApartmentState.STA);
        }
        catch (PlatformNotSupportedException)
        {
            // Non-Windows platforms ignore apartment state.
        }
        catch (InvalidOperationException)
        {
            // Thread may have started already or apartment state is unavailable.
        }
#pragma warning restore CA1416

        renderThread.Start();
        return completion.Task;
    }

    /// <param name="gameTime">
    /// Stride's frame clock. Forwarded into <see cref="Game.Update"/> during the
    /// <see cref="SimulationTickStage.Physics"/> stage so Stride's scene update path
    /// receives a real <see cref="GameTime"/>.
    /// </param>
    private void RunAuthoritativeTickStages(GameTime gameTime, SimulationGameTime simTime)
    {
        // Each stage runs through the same SimulationTickStageRunner as HeadlessSimulationCore, in
        // the order given by AuthoritativeStageOrder; the host only splits Physics around the
        // Stride scene update.
        lock (_contentReloadLock)
        foreach (var stage in SimulationTickSchedule.AuthoritativeStageOrder)
        {
            // Every stage except Physics runs whole through the runner; this lambda captures
            // stage, so it cannot be static.
            if (stage != SimulationTickStage.Physics)
            {
                RunStage(stage, simTime, (h, t) => h._stageRunner!.ExecuteNonPhysics(stage, t));
                continue;
            }

            // Physics is split into steps, each in its own RunStage, so a failure in one step is
            // recorded and the next step still runs.
            RunStage(stage, simTime, static (h, t) => h._stageRunner!.RunPrePhysics(t));
            // Stride's scene update, which steps physics, runs outside RunStage, so an exception
            // from it leaves the tick rather than going to the stage ledger.
            base.Update(gameTime);
            // Keep CollisionShapeVisualizer aligned with just-stepped physics.
            RunStage(stage, simTime, static (h, _) => h._collisionVisualizer?.Update());
            // The positions are read back from the just-stepped bodies. If this moved
            // before base.Update, the authoritative state would lag one step behind
            // physics. Edge-walk crossings follow the sync, as in the runner's Execute.
            RunStage(stage, simTime, static (h, _) =>
            {
                h._stageRunner!.RunPostPhysicsSync();
                h._stageRunner.RunEdgeWalkCrossings();
            });
        }
    }

    /// <summary>
    /// Runs one stage body and turns any exception into a log entry, so a failing stage does not
    /// stop later stages or the tick. The host is passed in as an argument, which lets most bodies
    /// be static lambdas.
    /// </summary>
    private void RunStage(
        SimulationTickStage stage,
        SimulationGameTime simTime,
        Action<StrideSimulationHost, SimulationGameTime> body)
    {
        try
        {
            body(this, simTime);
        }
        catch (Exception ex)
        {
            // The stage's enum value is its slot in the ledger.
            int idx = (byte)stage;
            if (idx < 0 || idx >= StageCount)
            {
                SimLogger.Error($"Tick stage {stage} (idx {idx}) threw but is outside tracking range: {ex.Message}", ex);
                return;
            }

            var tick = _context.CurrentTick;
            // RecordFailure stores the failure at this tick and reports whether the stage now
            // counts as degraded; the warning is logged each time it does.
            var degraded = _stageFailureLedger.RecordFailure(idx, tick);

            SimLogger.Error(
                $"Tick stage {SimulationTickSchedule.FormatStage(stage)} threw at tick {tick}: {ex.GetType().Name}: {ex.Message} (stageFails={_stageFailureLedger.FailureCount(idx)} in last {StageFailureWindowTicks}t)",
                ex);

            if (degraded)
            {
                SimLogger.Warn(
                    $"Simulation degraded: stage {SimulationTickSchedule.FormatStage(stage)} failed {_stageFailureLedger.FailureCount(idx)} times within {StageFailureWindowTicks} ticks. Server keeps running; investigate stage logic.");
            }
        }
    }

    /// <summary>
    /// Entry point for the dashboard. With the override active, a non-Standard request is logged
    /// and turned into Standard before it is applied.
    /// </summary>
    private void SetOptimizationMode(ServerOptimizationMode mode)
    {
        if (_forceStandardOptimization && mode != ServerOptimizationMode.Standard)
        {
            SimLogger.Info("[Admin] Optimization mode changes are disabled for this hosted session. Keeping STANDARD.");
            mode = ServerOptimizationMode.Standard;
        }

        ConfigureOptimizationMode(mode, logChange: true);
    }

    private void SetDiagnosticsEnabled(bool enabled)
    {
        // Lasts only until the next mode change, which sets diagnostics to that mode's value.
        _diagnosticsEnabled = enabled;
        SimLogger.Info($"[Admin] Diagnostics logging {(enabled ? "ENABLED" : "DISABLED")}.");
    }

    /// <summary>
    /// Sets strides and diagnostics for a mode. Standard updates renderer and camera every tick
    /// with diagnostics on; Performance updates the renderer every 2nd tick and the camera every
    /// tick; Maximum updates the renderer every 4th tick and the camera every 2nd. Diagnostics are
    /// off in both Performance and Maximum. The override check repeats here so the constructor call
    /// is covered too.
    /// </summary>
    private void ConfigureOptimizationMode(ServerOptimizationMode mode, bool logChange)
    {
        if (_forceStandardOptimization && mode != ServerOptimizationMode.Standard)
        {
            mode = ServerOptimizationMode.Standard;
        }

        _optimizationMode = mode;

        switch (mode)
        {
            case ServerOptimizationMode.Standard:
                _rendererUpdateStrideTicks = 1;
                _cameraUpdateStrideTicks = 1;
                _diagnosticsEnabled = true;
                break;
            case ServerOptimizationMode.Performance:
                _rendererUpdateStrideTicks = 2;
                _cameraUpdateStrideTicks = 1;
                _diagnosticsEnabled = false;
                break;
            case ServerOptimizationMode.Maximum:
                _rendererUpdateStrideTicks = 4;
                _cameraUpdateStrideTicks = 2;
                _diagnosticsEnabled = false;
                break;
        }

        // Leaving Standard hides the collision visualizer, and RenderServerHud will not show it
        // again while in Maximum.
        if (mode != ServerOptimizationMode.Standard)
        {
            if (_collisionVisualizer?.IsVisible == true)
            {
                _collisionVisualizer.IsVisible = false;
            }
        }

        if (logChange)
        {
            SimLogger.Info($"[Admin] Optimization mode set to {mode} (render stride {_rendererUpdateStrideTicks}, camera stride {_cameraUpdateStrideTicks}, diagnostics {(_diagnosticsEnabled ? "ON" : "OFF")}).");
        }
    }

    /// <summary>
    /// Called each visual draw frame. The authoritative tick loop runs in simulation systems.
    /// </summary>
    protected override void Draw(GameTime gameTime)
    {
        // A headless host skips drawing entirely and never records a draw heartbeat.
        if (!_renderEnabled)
        {
            return;
        }

        base.Draw(gameTime);
        // Stamped only after base.Draw returns, so a draw that hangs or throws lets the heartbeat
        // age until CheckRenderHeartbeat rebuilds.
        Interlocked.Exchange(ref _lastDrawHeartbeatMs, Environment.TickCount64);
    }

    protected override void OnExiting(object sender, EventArgs args)
    {
        SimLogger.Info("OnExiting - simulation shutting down");
        // Marks the host as stopped as soon as the game starts exiting, before Stride's own exit
        // handling runs.
        lock (_lock)
        {
            _isRunning = false;
        }

        _shutdownTcs.TrySetResult(true);
        base.OnExiting(sender, args);
    }

    /// <summary>
    /// Enqueue a command to be processed on the next tick.
    /// </summary>
    public void EnqueueInput(ICommand command)
    {
        // Null is rejected; commands are keyed in the router by the tick they carry.
        if (command is null)
            throw new ArgumentNullException(nameof(command));

        _totalCommandsProcessed++;
        _context.InputRouter.Enqueue(command.Tick, command);
    }

    /// <summary>
    /// Minimal spawn helper for connection bring-up.
    /// </summary>
    public void EnsurePlayer(int playerId, string username, byte staffRole = 0)
    {
        // Negative ids throw. For a player who is already spawned, later calls only fill an empty
        // display name and overwrite the staff role.
        if (playerId < 0)
            throw new ArgumentOutOfRangeException(nameof(playerId), "Player ID must be non-negative.");

        var player = _context.GetOrCreatePlayer(playerId);

        // The first non-blank name sticks; a later username never replaces it.
        if (string.IsNullOrWhiteSpace(player.DisplayName) && !string.IsNullOrWhiteSpace(username))
            player.DisplayName = username;

        player.StaffRole = staffRole;

        if (!player.IsSpawned)
        {
            // An unspawned player is placed, set alive with zeroed velocity and input, and then
            // given a loadout.
            var spawn = ResolveInitialPlayerSpawn(playerId);

            player.X = spawn.x;
            player.Y = spawn.y;
            player.ArenaIndex = spawn.arenaIndex;
            player.IsSpawned = true;
            player.IsAlive = true;
            player.VelocityX = 0f;
            player.VelocityY = 0f;
            player.InputX = 0f;
            player.InputY = 0f;
            player.ClearInteractionContext();

            // Progression system handles starter loadout at the right time (after class selection).
            // If progression system exists, defer loadout to it. Otherwise, apply starter loadout now.
            if (_progressionSystem is not null)
            {
                _progressionSystem.InitializePlayer(player, _context.CurrentTick);
            }
            else
            {
                // Fallback: apply starter loadout directly when no progression system exists
                EnsureStarterLoadout(player);
            }

            // Stats and UI slots are recomputed after the loadout step so they include anything it
            // granted.
            RecomputeDerivedPlayerState(player);

            SimLogger.Event($"Player {playerId} ({player.DisplayName}) spawned at ({player.X:F1}, {player.Y:F1}) arena={player.ArenaIndex}");

            // Notify wave system that player joined this arena
            _waveSystem?.OnPlayerJoinedArena(playerId, player.ArenaIndex);
        }
    }

    /// <summary>
    /// Stats are recalculated before the inventory and equipment UI projections. A null player is
    /// ignored, and stats are skipped while systems do not exist yet.
    /// </summary>
    public void RecomputeDerivedPlayerState(PlayerState player)
    {
        if (player is null)
        {
            return;
        }

        _statsSystem?.RecalculatePlayerStats(player, _context.CurrentTick);
        player.ProjectInventoryToUiSlots();
        player.ProjectEquipmentToUiSlots();
    }

    /// <summary>
    /// Template ids and counts granted by EnsureStarterLoadout, in this order.
    /// </summary>
    private static readonly (int TemplateId, int Count)[] StarterLoadout = new[]
    {
        (1002, 1),
        (1040, 1),
        (1041, 1),
        (1006, 1)
    };

    private void EnsureStarterLoadout(PlayerState player)
    {
        // A missing slot array, or one whose length differs from player.Inventory, is replaced by
        // a fresh empty inventory of the right size.
        var inventory = player.InventoryState;
        if (inventory.Slots is null || inventory.Slots.Length != player.Inventory.Length)
        {
            inventory = Components.InventoryComponent.Create(player.Inventory.Length);
        }

        // Items are granted only when every slot is empty, so a player who already holds anything
        // gets nothing.
        var hasAnyItems = false;
        for (var i = 0; i < inventory.Slots.Length; i++)
        {
            if (!inventory.Slots[i].IsEmpty)
            {
                hasAnyItems = true;
                break;
            }
        }

        var grantedWeaponStyles = false;
        if (!hasAnyItems)
        {
            for (var i = 0; i < StarterLoadout.Length; i++)
            {
                var (templateId, count) = StarterLoadout[i];
                // allowPartial is false, so each entry is added whole or not at all.
                var added = _inventorySystem.AddItem(
                    ref inventory,
                    player.PlayerId,
                    templateId,
                    count,
                    allowPartial: false,
                    currentTick: _context.CurrentTick);

                // The loop stops at the first shortfall; entries added before it stay in the
                // inventory.
                if (added != count)
                {
                    SimLogger.Warn(
                        $"Starter inventory add failed for player {player.PlayerId}: template={templateId}, requested={count}, added={added}");
                    break;
                }

                // Becomes true once any entry has been added in full, which triggers the hint
                // message below.
                grantedWeaponStyles = true;
            }
        }

        // The possibly replaced and updated inventory is stored back on the player before the UI
        // slots are projected.
        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();

        if (grantedWeaponStyles)
        {
            _waveSystem?.SendGameMessage(Shared.Events.GameMessageEvent.Info(
                "New weapons unlocked. Right-click a weapon in the Inventory (I) to pick attack styles. Hold [Q] while attacking to use your secondary style.",
                duration: 6.5f,
                tick: _context.CurrentTick));
        }
    }

    private (float x, float y, int arenaIndex) ResolveInitialPlayerSpawn(int playerId)
    {
        // Tries three placements in order: a multi-arena layout with at least four grids, then the
        // single navigation grid in arena 0, then a fixed line along X.
        var layout = _context.MultiArena;
        var grids = _context.ArenaGrids;

        if (layout is not null && grids is not null && grids.Length >= 4)
        {
            var preferredArena = _context.GetPlayerIfExists(playerId);
            // An existing player's arena index in 0..3 is kept; otherwise the arena comes from the
            // id, so id 7 goes to arena 7 % 4 = 3.
            var arenaIndex = preferredArena is not null && preferredArena.ArenaIndex >= 0 && preferredArena.ArenaIndex < 4
                ? preferredArena.ArenaIndex
                : Math.Abs(playerId) % 4;

            var grid = grids[arenaIndex];

            if (grid != null)
            {
                // Grid positions use X and Z, and Z becomes the simulation's y.
                var spawn = grid.GetSpawnPositionForPlayer(playerId);

                float x = spawn.X;
                float y = spawn.Z;

                // Clamp to playable region first
                var clamped = layout.ClampToPlayableArea(x, y, arenaIndex);
                x = clamped.x;
                y = clamped.z;

                // Ensure the suggested spawn is not on a hazard/blocked cell — move
                // to the nearest valid cell within the playable area if needed.
                if (!grid.IsValidSpawnPosition(x, y))
                {
                    // A clamped spot on an invalid cell moves to the nearest valid cell within a
                    // search radius of 36 and is clamped again; when none is found, the arena
                    // center is used without clamping.
                    var nearest = grid.FindNearestValidCell(x, y, maxSearchRadius: 36);
                    if (nearest.HasValue)
                    {
                        x = nearest.Value.X;
                        y = nearest.Value.Z;
                        var nearestClamped = layout.ClampToPlayableArea(x, y, arenaIndex);
                        x = nearestClamped.x;
                        y = nearestClamped.z;
                    }
                    else
                    {
                        // As a last fallback, place the player at the arena center
                        var center = layout.ArenaCenters[arenaIndex];
                        x = center.X;
                        y = center.Z;
                    }
                }

                return (x, y, arenaIndex);
            }

            // An arena with a null grid spawns the player at its center.
            var arenaCenter = layout.ArenaCenters[arenaIndex];
            return (arenaCenter.X, arenaCenter.Z, arenaIndex);
        }

        // Without an arena layout, the navigation grid's spawn is used; with no grid at all, x =
        // (id - 1) * 3 and y = 0, so ids 1, 2 and 3 get x = 0, 3 and 6.
        var navGrid = _context.NavigationGrid;

        if (navGrid != null)
        {
            var spawn = navGrid.GetSpawnPositionForPlayer(playerId);
            float x = spawn.X;
            float y = spawn.Z;

            if (_context.ArenaLayout is not null)
            {
                var bounds = _context.ArenaLayout.MovementBounds;
                // Spawns stay one unit inside the movement bounds: bounds of 100 by 80 clamp x to
                // -99..99 and y to -79..79.
                x = Math.Clamp(x, -bounds.X + 1f, bounds.X - 1f);
                y = Math.Clamp(y, -bounds.Y + 1f, bounds.Y - 1f);
            }

            return (x, y, 0);
        }

        // Deterministic, collision-safe starter spawns even without a navigation grid.
        return ((playerId - 1) * 3f, 0f, 0);
    }

    public PlayerState? GetPlayerState(int playerId) => _context.GetPlayerIfExists(playerId);

    public bool RemovePlayer(int playerId)
    {
        // The wave system is told first, while the player's arena index can still be read.
        var player = _context.GetPlayerIfExists(playerId);
        if (player is not null && _waveSystem is not null)
        {
            _waveSystem.OnPlayerDisconnectedFromArena(playerId, player.ArenaIndex);
        }

        var removed = _context.RemovePlayer(playerId);
        if (removed)
        {
            SimLogger.Event($"Player {playerId} removed.");
        }
        return removed;
    }

    /// <summary>
    /// Does nothing before Initialize has created the wave system.
    /// </summary>
    public void StartWave() => _waveSystem?.StartWave();

    /// <summary>
    /// Request the game loop to stop. This is thread-safe and idempotent.
    /// The loop will exit gracefully at the next opportunity.
    /// </summary>
    public void Stop()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _stopRequested, 1) == 1)
        {
            return;
        }

        // A call made while no run is active sets the flag but cancels nothing.
        if (!_isRunning)
        {
            return;
        }

        SimLogger.Info("Stop() called - initiating shutdown");
        try
        {
            // Cancelling the internal source cancels the run's linked token, which ends the
            // headless loop or triggers Exit in a windowed run.
            _internalCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Host was disposed before run finished; safe to ignore.
        }
    }

    public new void Dispose()
    {
        // Runs once; repeated calls return immediately.
        if (Interlocked.Exchange(ref _disposeRequested, 1) == 1)
        {
            return;
        }

        SimLogger.Info("Dispose() called - cleaning up simulation host");
        // Stop is requested first so a running loop begins to exit, though Dispose does not wait
        // for it to finish.
        Stop();

        // Unsubscribe snapshot event handler
        if (_snapshotSystem is not null)
        {
            _snapshotSystem.SnapshotGenerated -= OnSnapshotGenerated;
        }

        // Dispose internal cancellation source
        try
        {
            // Exceptions here and from base disposal are swallowed so the remaining steps still
            // run.
            _internalCts.Dispose();
        }
        catch
        {
        }

        // Ensure graphics device and window are properly disposed
        try
        {
            base.Dispose(); // This calls GameBase.Dispose() which handles GraphicsDevice cleanup
        }
        catch
        {
        }

        SimLogger.Info("Simulation host disposed");
    }
}
