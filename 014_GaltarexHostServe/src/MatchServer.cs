using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BrileTec.Simulation.Snapshot;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// The listen-server side of a Galtarex match: one match broadcast to the connected Master
/// and the Challengers over length-prefixed envelopes on TCP. The shared
/// <see cref="MatchSession"/> is ticked here and the same frames go out to every client.
///
/// The <see cref="MatchClock"/>, the <see cref="MatchSession"/> and the client registry are
/// touched from the game thread only; socket accepts and reads run on their own tasks and
/// hand their work over through the main-thread dispatcher. <see cref="RunAsync"/> is the
/// game thread for the daemon and <see cref="RunTicks"/> stands in for it in-process (the
/// integration tests).
/// </summary>
public sealed class MatchServer : IDisposable
{
    /// <summary>
    /// The HUD goes out on change every tick and unconditionally every this many ticks
    /// (5 Hz at 50 Hz).
    /// </summary>
    private const int HudEveryTicks = 10; // 5 Hz @ 50 Hz

    /// <summary>The exit code when the match tick itself failed.</summary>
    public const int FaultedExitCode = 5;

    /// <summary>
    /// This caps how many counted messages (pings, challenger moves, skill casts) one client gets
    /// per server step; extra ones are counted in DroppedInputs and discarded.
    /// </summary>
    private const int MaxInputsPerBatch = 2;

    /// <summary>The room heartbeat cadence: 5 s at the 50 Hz tick.</summary>
    private const int AnnounceEveryTicks = 250;

    private static readonly TimeSpan EndLinger = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ShortLinger = TimeSpan.FromMilliseconds(250);

    private readonly ServeOptions _options;
    private readonly GaltarexTelemetryConfig _telemetry;
    private readonly ScenarioDefinition _scenario;
    private readonly MatchSession _session;
    private readonly MatchMonitor _monitor;
    private readonly long _silenceTimeoutTicks;
    private readonly long _handshakeTimeoutTicks;
    private readonly long _startDelayTicks;
    private readonly MainThreadDispatcher _dispatcher = new();
    private readonly List<RemoteClient> _clients = new();
    private readonly List<(int SeatId, string Name, string? GolgufusUserId, string Kind)> _humanSeats = new();
    private readonly RoomSeatPlan? _plan;
    private readonly int _openSeats;
    private readonly MatchClock _clock = new(MatchSimulation.DefaultTickRate);
    private RoomAnnouncer? _announcer;
    private TcpListener? _listener;
    private PrizeBreakdown? _settlement;
    private bool _started;
    private bool _startRequested;
    private bool _endBroadcast;
    private long _startDeadlineTick;
    private string _lastHudSignature = string.Empty;

    public MatchServer(
        ServeOptions options,
        ScenarioDefinition scenario,
        GaltarexTelemetryConfig? telemetry = null,
        GaltarexSocialConfig? social = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentNullException.ThrowIfNull(scenario);
        _telemetry = telemetry ?? new GaltarexTelemetryConfig();
        _plan = options.SeatPlan;
        if (_plan != null)
        {
            // A plan with more seats than the scenario has challenger slots cannot be
            // applied; otherwise it is redrawn onto the scenario.
            if (_plan.Seats.Count > scenario.Challengers.Slots)
                throw new InvalidOperationException(
                    $"The seat plan names {_plan.Seats.Count} seat(s) but scenario "
                    + $"'{scenario.Name}' has {scenario.Challengers.Slots} challenger slot(s) "
                    + "— shorten the plan or pick a bigger scenario.");
            scenario = ApplySeatPlan(scenario, _plan);
        }
        _scenario = scenario;
        _openSeats = _plan?.OpenSeatCount ?? scenario.Challengers.Slots;
        _session = MatchSession.Create(scenario, options.Seed, social, new GaltarexPilotsConfig { Enabled = true });
        _monitor = MatchMonitor.For(_session, options.HeartbeatSeconds, _clock);
        _silenceTimeoutTicks = MatchClock.SecondsToTicks((float)options.SilenceTimeoutSeconds, MatchSimulation.DefaultTickRate);
        _handshakeTimeoutTicks = MatchClock.SecondsToTicks((float)options.HandshakeTimeoutSeconds, MatchSimulation.DefaultTickRate);
        _startDelayTicks = MatchClock.SecondsToTicks((float)options.StartDelaySeconds, MatchSimulation.DefaultTickRate);
    }

    /// <summary>
    /// The same scenario with its challenger table taken from the plan: the open seats come
    /// first and stay empty, the bot seats after them take the plan's class/difficulty,
    /// falling back to the scenario's bot defaults.
    /// </summary>
    private static ScenarioDefinition ApplySeatPlan(ScenarioDefinition scenario, RoomSeatPlan plan)
    {
        var authored = scenario.Challengers.BotPilots ?? new ScenarioBotPilots();
        var defaults = authored.Defaults;
        var seats = new ScenarioBotPilotSeat[plan.Seats.Count];
        // Bot seats are written starting after the open seats, so indices 0..OpenSeatCount-1 stay
        // null. With 2 open seats and 3 bot seats, for example, bots land at 2, 3 and 4. This
        // holds only if the plan lists every non-bot intent as open; otherwise a slot near the end
        // stays null.
        var index = plan.OpenSeatCount;
        foreach (var intent in plan.Seats)
        {
            if (intent.Kind != SeatIntentKind.Bot)
                continue;
            seats[index++] = new ScenarioBotPilotSeat
            {
                ClassId = intent.ClassId ?? defaults.ClassId,
                Difficulty = intent.Difficulty ?? defaults.Difficulty,
            };
        }
        return scenario with
        {
            Challengers = scenario.Challengers with
            {
                Slots = plan.Seats.Count,
                FillWithBots = true,
                BotPilots = authored with { Seats = seats },
            },
        };
    }

    /// <summary>
    /// The port actually bound — the requested one, or the OS-assigned ephemeral port when
    /// the config asked for 0. Set by <see cref="Start"/>.
    /// </summary>
    public int BoundPort { get; private set; }

    /// <summary>The server tick counter — counts every game-thread step, lobby included.</summary>
    public long ServerTick { get; private set; }

    public MatchOutcome Outcome => _session.Outcome;
    public bool MatchStarted => _started;
    public IReadOnlyList<RemoteClient> Clients => _clients;

    /// <summary>
    /// Binds the listener and starts accepting. Split out of <see cref="RunAsync"/> so a
    /// test (or an embedding host) can read <see cref="BoundPort"/> before driving.
    /// </summary>
    public void Start()
    {
        if (_listener != null)
            return;
        _listener = new TcpListener(IPAddress.Any, _options.Port);
        _listener.Start();
        BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop runs off the game thread and hands each connection over through the
        // dispatcher.
        _ = Task.Run(AcceptLoopAsync);

        // The startup banner.
        Console.WriteLine($"SERVE listening port={BoundPort} scenario={_scenario.Name} "
                        + $"(id={_scenario.Id} rev={_scenario.Revision}) "
                        + $"seed={_options.Seed?.ToString() ?? "authored"} "
                        + $"snapshotEvery={_options.SnapshotIntervalTicks} wire=v1 "
                        + $"simCore={MatchSimulation.SimCoreToken[..8]}…");
        Console.WriteLine($"SERVE join with: Galtarex.Game --join <this-host>:{BoundPort} --role master");
        if (_plan != null)
            Console.WriteLine($"SERVE seats: {_plan} ({_plan.OpenSeatCount} open, {_plan.BotSeatCount} bot)");
        Console.WriteLine(_options.BotsOnly
            ? "SERVE bots-only: the match starts immediately, so joins will be refused with MATCH_STARTED."
            : _options.ManualStart
                ? "SERVE lobby: manual start — the match begins when the Master sends StartMatch. No authentication — LAN/self-host only (no real gold)."
                : $"SERVE lobby: waiting for the Master, then {_options.WaitChallengers} challenger(s) "
                + $"or {_options.StartDelaySeconds:0.#}s. No authentication — LAN/self-host only (no real gold).");
        var announceHost = _options.AnnounceHost;
        if (announceHost != null)
        {
            _announcer = new RoomAnnouncer(announceHost, _options.AnnouncePort, _dispatcher);
            Console.WriteLine($"SERVE room={_options.RoomId} announcing to {announceHost}:{_options.AnnouncePort}");
            AnnounceStatus();
        }
    }

    /// <summary>
    /// The daemon loop — the game thread. 50 Hz through a <see cref="PeriodicTimer"/>;
    /// each iteration advances the clock and runs the resulting fixed ticks, then checks the
    /// exit conditions. Cancelling announces the abort, lingers briefly so the clients can
    /// read the MatchEnded frame, and returns the abort exit code.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        Start();
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        var watch = Stopwatch.StartNew();
        var lastSeconds = 0d;
        DateTime? lingerUntil = null;
        var exitAfterReached = false;
        var faulted = false;

        while (true)
        {
            try
            {
                if (!await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                    break;
            }
            catch (OperationCanceledException)
            {
                AbortMatch("server shutting down");
                // The cancel path lingers for ShortLinger so that clients receive the ABORT and
                // MatchEnded frames before the sockets close.
                lingerUntil ??= DateTime.UtcNow + ShortLinger;
                await DrainUntilAsync(lingerUntil.Value).ConfigureAwait(false);
                break;
            }

            var seconds = watch.Elapsed.TotalSeconds;
            try
            {
                // Elapsed wall time feeds the clock, which turns it into whole 50 Hz ticks. A late
                // timer wake-up therefore runs several ticks in one Step.
                Step(_clock.Advance((float)(seconds - lastSeconds)));
            }
            catch (Exception exception)
            {
                // A match that cannot tick has lost its only authority: say so, give the
                // clients a moment to read the ABORT, and exit with the faulted code.
                faulted = true;
                LoggingBootstrap.Error($"the match tick failed: {exception}");
                AbortMatch($"the match failed: {exception.GetType().Name} — {exception.Message}");
                lingerUntil ??= DateTime.UtcNow + EndLinger;
                await DrainUntilAsync(lingerUntil.Value).ConfigureAwait(false);
                break;
            }
            lastSeconds = seconds;

            // The tick limit counts server ticks, lobby included, and applies only while the match
            // is unfinished. Exit code 0 follows.
            if (!_session.IsFinished && _options.ExitAfterTicks > 0 && ServerTick >= _options.ExitAfterTicks)
            {
                exitAfterReached = true;
                AbortMatch("exit-after-ticks reached");
            }

            // The linger deadline is set once; later iterations keep pumping until it passes.
            if ((_session.IsFinished || exitAfterReached) && lingerUntil == null)
                lingerUntil = DateTime.UtcNow + (exitAfterReached ? ShortLinger : EndLinger);
            if (lingerUntil != null && DateTime.UtcNow >= lingerUntil)
                break;
        }

        // The run's ledger — written before the teardown.
        WriteRunSummary();
        Shutdown();
        if (faulted)
            return FaultedExitCode;
        // The exit codes are 0 for a Master win or the tick limit, 3 for a challengers win, and 4
        // for any other outcome, such as an abort.
        return exitAfterReached
            ? 0
            : Outcome == MatchOutcome.MasterWon ? 0
            : Outcome == MatchOutcome.ChallengersWon ? 3
            : 4;
    }

    /// <summary>
    /// Keeps the main-thread dispatcher pumping (so disconnects and late messages still land)
    /// until the deadline passes.
    /// </summary>
    private async Task DrainUntilAsync(DateTime until)
    {
        while (DateTime.UtcNow < until)
        {
            _dispatcher.Drain();
            await Task.Delay(10).ConfigureAwait(false);
        }
        _dispatcher.Drain();
    }

    /// <summary>
    /// Writes the run's ledger from wherever the loop ended — a finished match, a hard
    /// limit, or a cancellation. Never written mid-run: telemetry must not be able to stall
    /// the tick.
    /// </summary>
    private void WriteRunSummary()
    {
        if (!_telemetry.Enabled)
            return;
        var path = _monitor.WriteSummary(_telemetry.ResolveDirectory(), _scenario,
            _options.Seed ?? _scenario.Arena.RngSeed, _session.World.BuildChallengerResults(), _settlement);
        if (path != null)
            Console.WriteLine("  SUMMARY " + path);
    }

    /// <summary>Runs N ticks synchronously, in process — the integration tests' stand-in for the <see cref="RunAsync"/> loop.</summary>
    public void RunTicks(int ticks)
    {
        Start();
        for (var i = 0; i < ticks; i++)
            Step(1);
    }

    /// <summary>
    /// Ends the match by ABORT: broadcasts the notice and the end of the match. Idempotent —
    /// once a match has ended, aborting is a no-op.
    /// </summary>
    public void AbortMatch(string reason)
    {
        if (_session.IsFinished)
            return;
        // The notice is broadcast before Abort, and the end frame after it, so clients read the
        // reason ahead of MatchEnded.
        if (TryEncodeJson(WireOpcode.ServerNotice, new ServerNotice { Code = "ABORT", Message = reason }, out var frame))
            Broadcast(frame);
        _session.Abort();
        BroadcastEndOnce();
    }

    /// <summary>
    /// Tears the listener down without waiting — for an embedder or a test.
    /// </summary>
    public void Dispose()
    {
        Shutdown();
        _monitor.Dispose();
        _session.Dispose();
    }

    // ------------------------------------------------------------------
    // The game thread.
    // ------------------------------------------------------------------

    private void Step(int ticks)
    {
        // At least one tick is always counted, even when the clock yields zero. That keeps the
        // silence, handshake and announce clocks moving on an idle frame.
        ServerTick += Math.Max(1, ticks);
        // The per-tick flood cap resets here, before the dispatcher delivers this step's queued
        // frames, so each step allows at most MaxInputsPerBatch counted messages per client.
        foreach (var client in _clients)
            client.InputsThisTick = 0;

        // Queued socket work is drained before the start gate is checked, so a join or a
        // StartMatch that arrived since the last step is seen on this same step.
        _dispatcher.Drain();
        TryStartMatch();

        if (_announcer != null && ServerTick % AnnounceEveryTicks == 0)
            AnnounceStatus();

        if (!_started || _session.IsFinished)
        {
            // Pre-start and post-finish ticks are not the match: no ticking, no snapshot.
            // The lobby HUD still goes out when it changes.
            BroadcastHud(true);
            DropStaleClients();
            return;
        }
        // After a hitch the clock can return several ticks at once. They all run here, and the
        // loop stops early if the match finishes partway through.
        for (var i = 0; i < ticks && !_session.IsFinished; i++)
        {
            _session.Tick(1);
            // A snapshot goes out only when the session tick is a multiple of the interval. An
            // interval of 0 would make this a division by zero.
            if (_session.CurrentTick % _options.SnapshotIntervalTicks == 0)
                BroadcastSnapshot();
            // The HUD is forced out every HudEveryTicks session ticks; on the other ticks it goes
            // out only when its signature changed.
            BroadcastHud(onlyIfChanged: _session.CurrentTick % HudEveryTicks != 0);
        }

        if (_session.IsFinished)
            BroadcastEndOnce();
        DropStaleClients();
    }

    /// <summary>
    /// Opens the match when the start gate allows it — on the game thread, and with every
    /// seating decision made before <see cref="MatchSession.Start"/>. The gate is the
    /// Master's start request, or (without manual start) enough seated challengers or the
    /// challenger grace timeout armed when the Master sat down.
    /// </summary>
    private void TryStartMatch()
    {
        if (_started)
            return;
        var hasMaster = _clients.Any(c => c.Phase == ClientPhase.Joined && c.IsMaster);
        if (!_options.BotsOnly && !hasMaster)
            return;
        if (!_options.BotsOnly)
        {
            // This counts seats rather than connections: a challenger who leaves in the lobby is
            // removed from _humanSeats by OnClosed, so the count can go back down.
            var enough = _humanSeats.Count >= _options.WaitChallengers;
            // A zero deadline means the grace timeout is unarmed. It is armed only when the Master
            // seats.
            var timedOut = _startDeadlineTick != 0 && ServerTick >= _startDeadlineTick;
            var manual = _startRequested;
            // Manual mode waits for the Master's request alone; the default mode also
            // starts on enough challengers or the grace timeout.
            if (_options.ManualStart ? !manual : !(enough || timedOut || manual))
                return;
        }

        // _started is set before Session.Start so this gate opens exactly once, even if Start
        // throws.
        _started = true;
        _session.Start(_humanSeats, _plan?.OpenSeatCount ?? 0);
        // Seat the joiners in their picked classes; the Master has no class.
        foreach (var client in _clients)
        {
            // The class is issued only after Start, because the world seats exist only from then
            // on. An empty ClassId means no class was populated.
            if (client.Phase == ClientPhase.Joined && !client.IsMaster && client.ClassId.Length > 0)
                _session.World.IssueSelectClass(client.SeatId, client.ClassId);
        }
        Console.WriteLine($"START tick={_session.CurrentTick} humans={_humanSeats.Count} "
                        + $"seats={_session.World.Seats.Count}");
        BroadcastHud(onlyIfChanged: false);
        AnnounceStatus();
    }

    private void Shutdown()
    {
        _announcer?.Dispose();
        _announcer = null;
        foreach (var client in _clients.ToList())
            client.Connection.CloseAfterFlush();
        _dispatcher.Drain();
        _listener?.Stop();
        _listener = null;
    }

    // ------------------------------------------------------------------
    // Socket tasks — these only hand work to the connection objects below.
    // ------------------------------------------------------------------

    private async Task AcceptLoopAsync()
    {
        var listener = _listener;
        if (listener == null)
            return;
        while (true)
        {
            TcpClient socket;
            try
            {
                socket = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
            {
                break;
            }

            var connection = new PeerConnection(socket, _dispatcher);
            var client = new RemoteClient(connection);
            connection.Tag = client;
            connection.FrameReceived += OnFrame;
            connection.Closed += OnClosed;
            _dispatcher.Post(() =>
            {
                // The capacity check runs on the game thread, because _clients is touched only
                // there. The connection is already started, so its frames may be queued before
                // this runs.
                if (_clients.Count >= _options.MaxClients)
                {
                    LoggingBootstrap.Warn($"refusing {connection.RemoteAddress}: {_options.MaxClients} "
                                          + "connection slot(s) already in use");
                    connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.ServerNotice,
                        new ServerNotice { Code = "LOBBY_FULL",
                                           Message = $"the server is full ({_options.MaxClients} connections)" }));
                    connection.CloseAfterFlush();
                    return;
                }
                client.ConnectedAtTick = ServerTick;
                client.LastSeenTick = ServerTick;
                _clients.Add(client);
                LoggingBootstrap.Debug($"accepted {connection.RemoteAddress} ({_clients.Count}/{_options.MaxClients})");
            });
            connection.Start();
        }
    }

    private void OnClosed(PeerConnection connection)
    {
        // Remove fails for a client refused as LOBBY_FULL, which was never added, and for a client
        // already removed. Both cases return here.
        if (connection.Tag is not RemoteClient client || !_clients.Remove(client))
            return;
        if (client.Phase == ClientPhase.Joined)
        {
            Console.WriteLine($"LEAVE {client.Role} '{client.DisplayName}' seat={client.SeatId} ({connection.RemoteAddress})");
            if (client.DroppedInputs > 0)
                LoggingBootstrap.Debug($"seat {client.SeatId} had {client.DroppedInputs} input(s) dropped by the flood cap");
            // Before the start the seat is freed, so NextFreeSeatId can reuse it. After the start
            // the seat stays in the world and is marked departed instead.
            if (!_started && !client.IsMaster)
                _humanSeats.RemoveAll(seat => seat.SeatId == client.SeatId);
            else if (_started && !_session.IsFinished && !client.IsMaster)
            {
                // The seat stays in the running match, marked as departed; after the outcome a leave changes nothing.
                _session.World.MarkSeatDeparted(client.SeatId);
                Console.WriteLine($"DEPART seat={client.SeatId} '{client.DisplayName}' "
                                  + "— the run continues without them and their share is forfeit");
            }
            if (!_started && client.IsMaster)
            {
                // The Master left in the lobby: disarm the challenger grace timeout and
                // drop any start request, so the countdown cannot launch a match without them.
                _startDeadlineTick = 0;
                _startRequested = false;
                LoggingBootstrap.Info("the master left before the start; the lobby is waiting again");
            }
            else if (client.IsMaster)
                AbortMatch("the master left");
            AnnounceStatus();
        }
        else
        {
            LoggingBootstrap.Debug($"{connection.RemoteAddress} disconnected during {client.Phase}");
        }
    }

    // ------------------------------------------------------------------
    // Incoming frames: the client's phase decides what is accepted.
    // ------------------------------------------------------------------

    private void OnFrame(PeerConnection connection, Frame frame)
    {
        if (connection.Tag is not RemoteClient client)
            return;
        // Any frame at all, even a malformed one, refreshes the silence clock.
        client.LastSeenTick = ServerTick;

        switch (client.Phase)
        {
            case ClientPhase.AwaitingHello:
                HandleHello(client, frame);
                break;

            case ClientPhase.AwaitingJoin:
                if (!WireProtocol.TryReadEnvelope(frame, out var joinOpcode, out var joinBody))
                    Drop(client, $"expected a JoinRequest envelope, got a '{frame.Code}' {frame.Type} frame");
                else if (joinOpcode != WireOpcode.JoinRequest)
                    Drop(client, $"expected JoinRequest, got {joinOpcode}");
                else
                    HandleJoin(client, joinBody);
                break;

            case ClientPhase.Joined:
                if (!WireProtocol.TryReadEnvelope(frame, out var opcode, out var body))
                    Drop(client, $"expected a match envelope, got a '{frame.Code}' {frame.Type} frame");
                else
                    HandleMatchMessage(client, opcode, body);
                break;
        }
    }

    private void HandleHello(RemoteClient client, Frame frame)
    {
        // The hello is read only from an 'H' object frame. Any other frame in this phase drops the
        // peer.
        var hello = frame.Code == WireProtocol.ClientHelloCode ? WireProtocol.ReadObjectFrame<ClientHello>(frame) : null;
        if (hello == null)
        {
            Drop(client, $"expected a '{WireProtocol.ClientHelloCode}' ClientHello object frame, "
                         + $"got a '{frame.Code}' {frame.Type} frame");
            return;
        }
        var accepted = hello.WireVersion == 1;
        client.Connection.Send(WireProtocol.EncodeServerHello(new ServerHello
        {
            Accepted = accepted,
            Reason = accepted ? null : "server speaks wire version 1",
            WireVersion = 1,
            SimCoreToken = MatchSimulation.SimCoreToken,
            SimCoreVersion = MatchSimulation.SimCoreVersion,
            ScenarioId = _scenario.Id,
            ScenarioRevision = _scenario.Revision,
            ServerKind = "match",
        }));
        if (!accepted)
        {
            client.Connection.CloseAfterFlush();
            return;
        }
        client.Phase = ClientPhase.AwaitingJoin;
    }

    private void HandleJoin(RemoteClient client, ReadOnlyMemory<byte> body)
    {
        if (WireProtocol.ReadJson<JoinRequest>(body) is not { } request)
        {
            Drop(client, "JoinRequest body is not valid JSON");
            return;
        }
        // ServerIdentity is passed by ref, so JoinGate.Evaluate may change it. Everything after
        // this reads only the request.
        var identity = new ServerIdentity(
            1,
            MatchSimulation.SimCoreToken,
            _scenario.Id,
            _scenario.Revision,
            _clients.Any(c => c.Phase == ClientPhase.Joined && c.IsMaster),
            _started,
            _openSeats - _humanSeats.Count,
            _session.Simulation.AvailableClasses);
        var report = JoinGate.Evaluate(request, ref identity);
        if (report.Issues.Count > 0)
        {
            // No negotiation: send the report and hang up.
            if (TryEncodeJson(WireOpcode.JoinCompatReport, report, out var reject))
                client.Connection.Send(reject);
            client.Connection.CloseAfterFlush();
            return;
        }

        client.Phase = ClientPhase.Joined;
        client.Role = request.Role;
        client.DisplayName = SeatIdentity.NormalizeDisplayName(request.DisplayName, request.Role);
        client.Identity = SeatIdentity.Normalize(request);
        if (client.IsMaster)
        {
            // The Master always takes seat 0; challengers take 1..100 from NextFreeSeatId.
            client.SeatId = 0;
            // The grace window opens when the Master seats; a start delay of 0 leaves it unarmed.
            if (_startDeadlineTick == 0 && _startDelayTicks > 0)
                _startDeadlineTick = ServerTick + _startDelayTicks;
        }
        else
        {
            client.SeatId = NextFreeSeatId();
            client.ClassId = ResolveClass(request.Loadout?.ClassId);
            _humanSeats.Add((client.SeatId, client.DisplayName, client.Identity.GolgufusUserId, client.Identity.Kind));
        }

        Console.WriteLine($"JOIN {client.Role} '{client.DisplayName}' seat={client.SeatId} "
                          + $"{(client.IsMaster ? string.Empty : $"class={client.ClassId} ")}"
                          + $"{(client.Identity.GolgufusUserId is { } uid ? $"golgufus={uid} " : string.Empty)}"
                          + $"({client.Connection.RemoteAddress})");
        client.Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinAccepted, new JoinAccepted
        {
            SeatId = client.SeatId,
            Role = client.Role,
            TickRate = MatchSimulation.DefaultTickRate,
            SnapshotEveryTicks = _options.SnapshotIntervalTicks,
            ScenarioId = _scenario.Id,
            ScenarioRevision = _scenario.Revision,
            ScenarioName = _scenario.Name,
            ArenaIndex = _session.World.ArenaIndex,
            ArenaCenterX = _session.World.Arena.CenterX,
            ArenaCenterZ = _session.World.Arena.CenterZ,
            ArenaHalfExtentX = _session.World.Arena.HalfExtentX,
            ArenaHalfExtentZ = _session.World.Arena.HalfExtentZ,
            // The trap footprint and the creator slots are carried only for the Master;
            // challengers get 0 and an empty list.
            TrapGhostRadius = client.IsMaster && _scenario.Traps.Count > 0
                ? _scenario.Traps[0].RadiusMeters : 0f,
            CreatorSlots = client.IsMaster ? _session.Match.Triggers.CreatorSlots : Array.Empty<string>(),
            AvailableClasses = _session.Simulation.AvailableClasses,
            ClassId = client.ClassId,
            GolgufusUserId = client.Identity.GolgufusUserId,
            IdentityKind = client.Identity.Kind,
            // The declared identity is never verified here.
            IdentityVerified = false,
        }));

        // The full baseline snapshot, with the HUD right behind it.
        var baseline = _session.Simulation.BuildSnapshot(true, false);
        var snapshotBytes = WorldStateSnapshotSerializer.ToBytes(baseline);
        client.Connection.Send(WireProtocol.EncodeEnvelope(WireOpcode.SnapshotBaseline, snapshotBytes));
        if (TryEncodeJson(WireOpcode.HudState, BuildHud(client.IsMaster), out var hud))
            client.Connection.Send(hud);
        AnnounceStatus();
    }

    private void HandleMatchMessage(RemoteClient client, WireOpcode opcode, ReadOnlyMemory<byte> body)
    {
        switch (opcode)
        {
            case WireOpcode.Ping:
                if (!WirePayloads.TryReadPing(body.Span, out var nonce))
                {
                    Drop(client, $"Ping body is {body.Length} bytes, expected 8");
                    return;
                }
                // Pings share the flood budget with inputs, so ping spam also uses up a seat's
                // input allowance for that step.
                if (client.InputsThisTick >= MaxInputsPerBatch)
                {
                    client.DroppedInputs++;
                    return;
                }
                client.InputsThisTick++;
                client.Connection.Send(WireProtocol.EncodeEnvelope(WireOpcode.Pong, WirePayloads.WritePing(nonce)));
                break;

            case WireOpcode.JoinRequest:
                Drop(client, "a second JoinRequest after the seat was granted");
                break;

            case WireOpcode.StartMatch:
                if (!client.IsMaster)
                    Drop(client, $"a challenger seat sent the master verb {opcode}");
                else if (_started)
                    SendVerbRejected(client, opcode, "AlreadyStarted", "the match has already started");
                else
                    _startRequested = true;
                break;

            case WireOpcode.FireTrigger:
            case WireOpcode.PossessCreature:
            case WireOpcode.ReleaseCreature:
            case WireOpcode.MasterSteer:
            case WireOpcode.MasterBasicAttack:
                if (!client.IsMaster)
                    Drop(client, $"a challenger seat sent the master verb {opcode}");
                else
                    HandleMasterVerb(client, opcode, body.Span);
                break;

            case WireOpcode.ChallengerInput:
                if (client.IsMaster)
                {
                    Drop(client, "the master seat sent ChallengerInput");
                    return;
                }
                // Before the start, inputs are dropped without touching the flood budget or the
                // body check. A malformed body is therefore caught only once the match is running.
                if (!_started)
                    return; // nothing to drive before the match exists — dropped silently
                if (client.InputsThisTick >= MaxInputsPerBatch)
                {
                    client.DroppedInputs++;
                    return;
                }
                if (!WirePayloads.TryReadChallengerInput(body.Span,
                        out var mx, out var mz, out var flags, out var fx, out var fz))
                {
                    Drop(client, $"ChallengerInput body is {body.Length} bytes or carries a non-finite value");
                    return;
                }
                client.InputsThisTick++;
                var sprint = flags.HasFlag(ChallengerInputFlags.Sprint);
                var jump = flags.HasFlag(ChallengerInputFlags.Jump);
                _session.World.IssueChallengerMove(client.SeatId, mx, mz, sprint, jump);
                // The basic attack rides the same message.
                if (flags.HasFlag(ChallengerInputFlags.AttackCommand))
                    _session.World.IssueChallengerAttack(client.SeatId, fx, fz);
                break;

            case WireOpcode.CastSkill:
                if (client.IsMaster)
                {
                    Drop(client, "the master seat sent CastSkill");
                    return;
                }
                if (!_started)
                    return; // nothing to cast before the match exists — dropped silently
                if (client.InputsThisTick >= MaxInputsPerBatch)
                {
                    client.DroppedInputs++;
                    return;
                }
                if (!WirePayloads.TryReadCastSkill(body.Span, out var slot, out var aimX, out var aimZ))
                {
                    Drop(client, $"CastSkill body is {body.Length} bytes, out of slot range, or non-finite");
                    return;
                }
                client.InputsThisTick++;
                _session.World.IssueCastSkill(client.SeatId, slot, aimX, aimZ);
                break;

            default:
                LoggingBootstrap.Debug($"ignoring unhandled opcode {opcode} from {Describe(client)}");
                break;
        }
    }

    private void HandleMasterVerb(RemoteClient client, WireOpcode opcode, ReadOnlySpan<byte> body)
    {
        if (!_started || _session.IsFinished)
        {
            SendVerbRejected(client, opcode, "MatchNotRunning", "the match is not running");
            return;
        }
        switch (opcode)
        {
            case WireOpcode.FireTrigger:
                if (!WirePayloads.TryReadFireTrigger(body, out var slot, out var aimX, out var aimZ))
                {
                    SendVerbRejected(client, opcode, "BadBody", "the trigger body was malformed");
                    return;
                }
                var creatorSlots = _session.Match.Triggers.CreatorSlots;
                // The slot is checked against the creator slot list before it is used to index
                // that list.
                if (slot >= creatorSlots.Count)
                {
                    SendVerbRejected(client, opcode, "NoSuchSlot", RejectionText.NoSuchSlot(slot));
                    return;
                }
                // The Master's aim is set as the match cursor before the trigger fires, so the
                // trigger takes this aim.
                _session.Match.Cursor = (aimX, aimZ);
                var triggerRejection = _session.Match.FireCreatorTrigger(creatorSlots[slot], _session.CurrentTick);
                if (triggerRejection != TriggerRejection.None)
                    SendVerbRejected(client, opcode, triggerRejection.ToString(), RejectionText.Describe(triggerRejection));
                break;

            case WireOpcode.PossessCreature:
                if (!WirePayloads.TryReadEntityId(body, out var entityId))
                {
                    SendVerbRejected(client, opcode, "BadBody", "the possess body was malformed");
                    return;
                }
                var possessRejection = _session.Match.TryPossess(entityId, _session.CurrentTick);
                if (possessRejection != PossessionRejection.None)
                    SendVerbRejected(client, opcode, possessRejection.ToString(),
                        RejectionText.Describe(possessRejection, _session.Match.Possession.CooldownRemaining(_session.CurrentTick)));
                break;

            case WireOpcode.ReleaseCreature:
                _session.Match.Possession.Release(_session.CurrentTick);
                break;

            case WireOpcode.MasterSteer:
                if (!WirePayloads.TryReadSteer(body, out var heading, out var wantsToRun))
                {
                    SendVerbRejected(client, opcode, "BadBody", "the steer body was malformed");
                    return;
                }
                _session.Match.Possession.Steer(heading, wantsToRun, _session.CurrentTick);
                break;

            case WireOpcode.MasterBasicAttack:
                if (!WirePayloads.TryReadEntityId(body, out var targetId))
                {
                    SendVerbRejected(client, opcode, "BadBody", "the attack body was malformed");
                    return;
                }
                _session.Match.Possession.AttackNow(targetId, _session.CurrentTick);
                break;
        }
    }

    private void SendVerbRejected(RemoteClient client, WireOpcode verb, string code, string message)
    {
        LoggingBootstrap.Debug($"refuse {verb} from {Describe(client)}: {code} ({message})");
        client.Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.VerbRejected,
            new VerbRejected { Verb = verb.ToString(), Code = code, Message = message }));
    }

    private void Drop(RemoteClient client, string reason)
    {
        LoggingBootstrap.Warn($"drop {Describe(client)}: {reason}");
        client.Connection.Disconnect();
    }

    /// <summary>The lowest free human seat id in 1..100: ids freed by dropped joiners are reused.</summary>
    private int NextFreeSeatId()
    {
        // This searches ids 1 through 100. It is a linear scan over _humanSeats for each
        // candidate, which is fine at lobby sizes.
        for (var candidate = 1; candidate < 101; candidate++)
        {
            if (!_humanSeats.Any(seat => seat.SeatId == candidate))
                return candidate;
        }
        throw new InvalidOperationException("no challenger seat id below 101 is free");
    }

    private static string Describe(RemoteClient client) =>
        client.Phase == ClientPhase.Joined
            ? $"{client.Role} '{client.DisplayName}' seat={client.SeatId} ({client.Connection.RemoteAddress})"
            : $"{client.Phase} ({client.Connection.RemoteAddress})";

    // ------------------------------------------------------------------
    // Broadcast: one encode, the same bytes to every joined client.
    // ------------------------------------------------------------------

    private void BroadcastSnapshot()
    {
        var last = _session.Simulation.LastSnapshot;
        if (last == null || _clients.Count == 0)
            return;
        // The snapshot is serialized into a pooled buffer that goes back to the pool once
        // the frame has been encoded.
        var frame = WorldStateSnapshotSerializer.ToPooledBytes(last, out var length);
        try
        {
            if (TryEncode(WireOpcode.SnapshotDelta, frame.AsSpan(0, length), out var envelope))
                Broadcast(envelope);
        }
        finally
        {
            // The envelope encode copies the body, so the rented array can go back to the pool
            // even though the envelope is still being sent.
            ArrayPool<byte>.Shared.Return(frame);
        }
    }

    /// <summary>
    /// The wire-size backstop: a body over the wire cap skips that frame and logs — the
    /// simulation stays authoritative and a later frame carries the state.
    /// </summary>
    private static bool TryEncode(WireOpcode opcode, ReadOnlySpan<byte> body, out byte[] frame)
    {
        if (WireProtocol.TryEncodeEnvelope(opcode, body, out frame))
            return true;
        LoggingBootstrap.Error($"{opcode} body is {body.Length} bytes, over the {WireProtocol.MaxBodyBytes}-byte "
                               + "wire cap — frame skipped");
        return false;
    }

    /// <summary>Same backstop on the JSON encode path; the rejected size is part of the log line.</summary>
    private static bool TryEncodeJson<T>(WireOpcode opcode, T message, out byte[] frame)
    {
        if (WireProtocol.TryEncodeJsonEnvelope(opcode, message, out frame, out var bodyLength))
            return true;
        LoggingBootstrap.Error($"{opcode} body is {bodyLength} bytes, over the {WireProtocol.MaxBodyBytes}-byte "
                               + "wire cap — frame skipped");
        return false;
    }

    /// <summary>
    /// The Master gets the full HUD, the Challengers the filtered one (only telegraphed
    /// traps); each shape is encoded once and fanned out. With <paramref name="onlyIfChanged"/>
    /// nothing goes out while the Master view's signature is unchanged.
    /// </summary>
    private void BroadcastHud(bool onlyIfChanged)
    {
        if (_clients.Count == 0)
            return;
        var masterHud = BuildHud(true);
        // The change check uses the Master's view only. A change seen only by challengers, such as
        // a telegraph flag, goes out with the next signature change or the next forced send.
        var signature = HudSignature(masterHud);
        if (onlyIfChanged && signature == _lastHudSignature)
            return;
        _lastHudSignature = signature;
        byte[]? masterFrame = null;
        byte[]? challengerFrame = null;
        foreach (var client in _clients)
        {
            if (client.Phase != ClientPhase.Joined)
                continue;
            if (client.IsMaster)
            {
                // Each HUD shape is encoded at most once per call. If an encode fails, the next
                // client of that shape tries again.
                if (masterFrame != null || TryEncodeJson(WireOpcode.HudState, masterHud, out masterFrame))
                    client.Connection.Send(masterFrame);
            }
            else if (challengerFrame != null || TryEncodeJson(WireOpcode.HudState, BuildHud(false), out challengerFrame))
            {
                client.Connection.Send(challengerFrame);
            }
        }
    }

    private static string HudSignature(HudState hud) =>
        $"{hud.WaveState}|{hud.WavesCleared}|{hud.PossessedEntityId}|{hud.IsFinished}|{hud.Banner}"
      + $"|{hud.Traps.Count}|{hud.LobbyState}|{hud.SeatsSeated}|{hud.SeatsNeeded}|{hud.OpenSeats}|{hud.BotSeats}";

    private HudState BuildHud(bool forMaster)
    {
        var match = _session.Match;
        var telegraphs = new List<TrapView>(match.Traps.Live.Count);
        foreach (var trap in match.Traps.Live)
        {
            // The Master sees every live trap; the Challengers only the telegraphed ones.
            if (forMaster || trap.Telegraph)
                telegraphs.Add(new TrapView
                {
                    Id = trap.Id, Kind = trap.Kind, X = trap.X, Z = trap.Z,
                    ArmedAtTick = trap.ArmedAtTick, ExpiresAtTick = trap.ExpiresAtTick,
                    RadiusMeters = trap.RadiusMeters, Telegraph = trap.Telegraph,
                });
        }

        var hud = new HudState
        {
            Tick = _session.CurrentTick,
            WaveIndex = match.Waves.CurrentWaveIndex,
            WaveCount = match.Waves.WaveCount,
            WaveState = match.Waves.State.ToString(),
            WavesCleared = match.Waves.WavesCleared,
            LiveBossCreatureId = match.Waves.LiveBossCreatureId,
            LiveBudget = match.Triggers.LiveBudget,
            MaxLiveTraps = match.Traps.MaxLiveTraps,
            Traps = telegraphs,
            PossessedEntityId = match.Possession.PossessedEntityId,
            PossessionCooldownTicks = match.Possession.CooldownRemaining(_session.CurrentTick),
        };
        // Only the most recent banner is shown.
        hud.Banner = match.Banners.Count > 0 ? match.Banners[match.Banners.Count - 1] : null;
        hud.MasterUnits = _started ? _session.World.CountLiveMasterUnits() : 0;
        hud.Challengers = _started ? _session.World.CountLiveChallengers() : 0;
        hud.IsFinished = _session.IsFinished;
        hud.Outcome = _session.Outcome.ToString();
        hud.LobbyState = LobbyState();
        hud.SeatsSeated = _humanSeats.Count;
        hud.SeatsNeeded = _options.WaitChallengers;
        hud.OpenSeats = OpenSeatsRemaining();
        hud.BotSeats = BotSeatCount();
        hud.UnclaimedBecomeBots = UnclaimedSeatsBecomeBots();
        return hud;
    }

    private int OpenSeatsRemaining() => _started ? 0 : Math.Max(0, _openSeats - _humanSeats.Count);

    private int BotSeatCount()
    {
        if (_plan != null)
            return _plan.BotSeatCount;
        return _started ? _session.World.Seats.Count(seat => seat.IsBot) : 0;
    }

    private bool UnclaimedSeatsBecomeBots() => _plan == null && _scenario.Challengers.FillWithBots;

    /// <summary>
    /// The class the joiner picked if it is one the engine populated, else the first
    /// populated class.
    /// </summary>
    private string ResolveClass(string? requested)
    {
        var classes = _session.Simulation.AvailableClasses;
        if (classes.Count == 0)
            return string.Empty;
        foreach (var available in classes)
        {
            if (string.Equals(available, requested, StringComparison.OrdinalIgnoreCase))
                return available;
        }
        return classes[0];
    }

    /// <summary>The lobby state carried in every HUD payload while pre-match; null once the match is under way.</summary>
    private string? LobbyState()
    {
        if (_started)
            return null;
        if (_options.BotsOnly)
            return "starting (bots only)";
        // The lobby waits for the Master while no joined client holds the master role.
        if (_clients.All(c => c.Phase != ClientPhase.Joined || !c.IsMaster))
            return "waiting for the Master to join";
        if (_options.ManualStart && !_startRequested)
            return $"waiting for the Master to start ({_humanSeats.Count}/{_openSeats} seats)";
        if (!_startRequested && _humanSeats.Count < _options.WaitChallengers)
            return $"waiting for challengers ({_humanSeats.Count}/{_options.WaitChallengers})";
        return "starting…";
    }

    /// <summary>Settles the pot and sends the matchwide MatchEnded frame exactly once.</summary>
    private void BroadcastEndOnce()
    {
        if (_endBroadcast)
            return;
        _endBroadcast = true;
        // The pot is settled exactly once, from either the normal finish or an abort. _settlement
        // feeds the run summary written later.
        var settlement = _session.Match.Settle(_options.Pot);
        _settlement = settlement;
        Console.WriteLine($"OUTCOME {Outcome} waves={_session.Match.Waves.WavesCleared}/{_scenario.Waves.Count} "
                          + $"ticks={_session.CurrentTick} hash={_session.Simulation.LastStateHash:x16}");
        foreach (var award in settlement.Awards)
            Console.WriteLine($"  PRIZE #{award.ChallengerId} {award.Amount} — {award.Reason}");
        Console.WriteLine($"  POT {settlement.Pot} returned={settlement.ReturnedToMaster} "
                          + $"burned={settlement.Burned} balances={settlement.Balances}");

        // ToDictionary throws if two results share a ChallengerId, so the seat ids have to be
        // unique.
        var resultsBySeat = _session.World.BuildChallengerResults().ToDictionary(result => result.ChallengerId);
        var ended = new MatchEnded
        {
            Outcome = Outcome.ToString(),
            WavesCleared = _session.Match.Waves.WavesCleared,
            Pot = settlement.Pot,
            Awards =
            [
                .. settlement.Awards.Select(a => new AwardView
                {
                    ChallengerId = a.ChallengerId,
                    Amount = a.Amount,
                    Reason = a.Reason,
                    DisplayName = resultsBySeat.TryGetValue(a.ChallengerId, out var result) ? result.DisplayName : string.Empty,
                    GolgufusUserId = resultsBySeat.TryGetValue(a.ChallengerId, out var r) ? r.GolgufusUserId : null,
                }),
            ],
            ReturnedToMaster = settlement.ReturnedToMaster,
            Burned = settlement.Burned,
        };
        if (TryEncodeJson(WireOpcode.MatchEnded, ended, out var envelope))
            Broadcast(envelope);
        BroadcastHud(onlyIfChanged: false);
        AnnounceStatus();
    }

    private void Broadcast(byte[] encodedFrame)
    {
        foreach (var client in _clients)
        {
            if (client.Phase == ClientPhase.Joined)
                client.Connection.Send(encodedFrame);
        }
    }

    /// <summary>
    /// Pushes the current lobby occupancy and run state to the room service.
    /// Inert unless <see cref="ServeOptions.AnnounceHost"/> was given.
    /// </summary>
    private void AnnounceStatus()
    {
        if (_announcer == null)
            return;
        var humanSeats = _clients
            .Where(c => c.Phase == ClientPhase.Joined)
            .Select(c => new RoomSeatView { SeatId = c.SeatId, Name = c.DisplayName })
            .ToList();
        _announcer.Announce(new RoomStatusReport
        {
            RoomId = _options.RoomId ?? string.Empty,
            Token = _options.AnnounceToken,
            Port = BoundPort,
            State = _session.IsFinished ? "finished" : _started ? "running" : "lobby",
            MasterSeated = _clients.Any(c => c.Phase == ClientPhase.Joined && c.IsMaster),
            HumanSeats = humanSeats,
            OpenSeats = OpenSeatsRemaining(),
            BotSeats = BotSeatCount(),
            Started = _started,
            Finished = _session.IsFinished,
            Outcome = _session.IsFinished ? Outcome.ToString() : null,
        });
    }

    /// <summary>
    /// Silence and handshake clocks: a joined peer that has been quiet past the timeout — or
    /// one that connected but never finished the handshake — is dropped through the ordinary
    /// disconnect path, with a log line saying which and why.
    /// </summary>
    private void DropStaleClients()
    {
        if (_silenceTimeoutTicks <= 0 && _handshakeTimeoutTicks <= 0)
            return;
        // This iterates over a copy, because Drop can close connections and OnClosed removes
        // entries from _clients.
        foreach (var client in _clients.ToList())
        {
            if (client.Phase == ClientPhase.Joined)
            {
                // The check measures server ticks, lobby ones included, so a joined peer that is
                // quiet in the lobby is also dropped.
                if (_silenceTimeoutTicks > 0 && ServerTick - client.LastSeenTick > _silenceTimeoutTicks)
                    Drop(client, $"silent for {_options.SilenceTimeoutSeconds:0.#}s");
            }
            else if (_handshakeTimeoutTicks > 0 && ServerTick - client.ConnectedAtTick > _handshakeTimeoutTicks)
            {
                Drop(client, $"did not finish the handshake within {_options.HandshakeTimeoutSeconds:0.#}s "
                             + $"(stuck at {client.Phase})");
            }
        }
    }
}
