/*
 * A client seat that connects to a match server over TCP and mirrors the server's state into the
 * IMatchView and IMasterVerbs surface the local renderers and input readers use. The constructor
 * starts ConnectAsync without awaiting it, and that method opens a PeerConnection, hooks its
 * events and sends ClientHello. OnFrame then moves Phase through Handshaking, Joining, Joined and
 * Matching, or to Failed. Along the way it stores the seat, snapshots, HUD state, results and
 * messages that the read-only properties expose. Loop drains the dispatcher handed to the
 * connection and sends keepalive pings once seated. Every verb encodes a wire envelope and goes
 * through Send, which drops it while no connection exists.
 */
using GolgedarEngine;
using SFML.Window;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;
using AldetoSnapshot = BrileTec.Simulation.Snapshot.WorldStateSnapshot;
using AldetoSnapshotSerializer = BrileTec.Simulation.Snapshot.WorldStateSnapshotSerializer;

namespace Galtarex.Game;

/// <summary>
/// A client seat: the server's match over TCP, presented through the same IMatchView the local
/// simulation uses — the identical UnitLayer/TrapLayer/HUD render what the server computed.
/// </summary>
public sealed class RemoteMatchDirector : GameObject, IMatchView, IMasterVerbs
{
    /// <summary>How often a joined client pings the server to keep the connection alive.</summary>
    private static readonly TimeSpan KeepaliveInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Handed to PeerConnection.ConnectAsync and drained at the start of each Loop, so queued
    /// connection callbacks are processed once per frame.
    /// </summary>
    private readonly MainThreadDispatcher _dispatcher = new();
    private readonly string _role;
    private readonly string _host;
    private readonly int _port;
    private readonly bool _battlefieldLaunched;
    private PeerConnection? _connection;
    private JoinAccepted? _seat;
    /// <summary>
    /// Written from ConnectAsync's continuation and from the connection's handlers, and read by
    /// Failure and StatusLine; volatile keeps those reads current across threads.
    /// </summary>
    private volatile string? _failure;
    /// <summary>
    /// Holds the latest verb rejection or server notice; LastRejection's setter stores without a
    /// duration, while server notices are kept for twelve seconds.
    /// </summary>
    private TransientMessage _lastRejection;
    private HudState _hud = new();
    /// <summary>
    /// Built before the hello exchange but sent only after an accepted ServerHello; if the hello is
    /// refused it is never sent.
    /// </summary>
    private JoinRequest? _pendingJoin;

    public RemoteMatchDirector(string host, int port, string role, string displayName, string classId = "",
        string? talnodorUserId = null, string? identityKind = null, bool battlefieldLaunched = false)
        : base("", false)
    {
        // Same depth MatchRooms passes to PutInstance, so this object's Loop runs in the same slot
        // as a local MatchDirector.
        Depth = -1000;
        _role = role;
        _host = host;
        _port = port;
        _battlefieldLaunched = battlefieldLaunched;
        Log.Info($"Joining {host}:{port} as {role} '{displayName}'"
            + (classId.Length > 0 ? " (" + classId + ")" : string.Empty) + "…");
        // The task is discarded; ConnectAsync catches its own exceptions and reports them through
        // Phase and _failure rather than throwing here.
        _ = ConnectAsync(host, port, role, displayName, classId, talnodorUserId, identityKind);
    }

    /// <summary>The authoritative snapshot the server streams.</summary>
    public AldetoSnapshot? Snapshot { get; private set; }

    /// <summary>The arena layout carried by the latest snapshot that had one.</summary>
    public BrileTec.Simulation.World.ArenaLayout? ArenaLayout { get; private set; }

    /// <summary>
    /// The seat's arena, taken from the join acceptance; ArenaGeometry.Default until then.
    /// </summary>
    public ArenaGeometry Arena { get; private set; } = ArenaGeometry.Default;

    public ConnectionPhase Phase { get; private set; }
    public int SeatId => _seat?.SeatId ?? -1;
    public bool IsJoined => _seat is not null;
    public bool IsMasterSeat => _role == "master";
    /// <summary>
    /// In the lobby only while seated, not finished, and the server's HUD reports a non-empty lobby
    /// state.
    /// </summary>
    public bool InLobby => IsJoined && !IsFinished && !string.IsNullOrEmpty(_hud.LobbyState);
    public int LobbyOpenSeats => _hud.OpenSeats;
    public int LobbyBotSeats => _hud.BotSeats;
    public bool LobbyUnclaimedBecomeBots => _hud.UnclaimedBecomeBots;
    /// <summary>
    /// Prefers the HUD tick when it is positive, then the snapshot's tick, then 0; for example, a
    /// HUD tick of 0 and a snapshot at tick 42 gives 42.
    /// </summary>
    public int CurrentTick => _hud.Tick > 0 ? _hud.Tick : Snapshot?.Tick ?? 0;
    public bool IsFinished => _hud.IsFinished;
    /// <summary>
    /// A null or unrecognised outcome string from the HUD maps to MatchOutcome.None.
    /// </summary>
    public MatchOutcome Outcome => Enum.TryParse<MatchOutcome>(_hud.Outcome, out var o) ? o : MatchOutcome.None;
    public string? Failure => _failure;
    /// <summary>
    /// Null once a failure is recorded, since Failure carries that text. While Matching it shows
    /// the lobby state, or null if there is none. In every other phase it falls back to
    /// ConnectionPhaseText.
    /// </summary>
    public string? StatusLine => _failure is not null
        ? null
        : Phase == ConnectionPhase.Matching
            ? (string.IsNullOrEmpty(_hud.LobbyState) ? null : _hud.LobbyState)
            : ConnectionPhaseText.Describe(Phase, _host, _port);

    public MatchEnded? Result { get; private set; }
    public string? LastRejection
    {
        get => _lastRejection.Value;
        set => _lastRejection.Set(value);
    }
    /// <summary>The cursor's world position, set by the renderer and used for clicks.</summary>
    public (float X, float Z) Cursor { get; set; }

    /// <summary>The seated scenario's name, or a placeholder while connecting.</summary>
    public string ScenarioName => _seat?.ScenarioName ?? "connecting…";
    public int WaveIndex => _hud.WaveIndex;
    public int WaveCount => _hud.WaveCount;
    public string WaveStateText => _hud.WaveState;
    public int MasterUnits => _hud.MasterUnits;
    public int LiveChallengers => _hud.Challengers;
    public int LiveBudget => _hud.LiveBudget;
    /// <summary>
    /// A HUD message without a trap list yields an empty list, so renderers need no null check.
    /// </summary>
    public IReadOnlyList<TrapView> Traps => _hud.Traps ?? Array.Empty<TrapView>();
    public int MaxLiveTraps => _hud.MaxLiveTraps;
    public int PossessedEntityId => _hud.PossessedEntityId;
    public int PossessionCooldownTicks => _hud.PossessionCooldownTicks;
    public IReadOnlyList<string> CreatorSlots => _seat?.CreatorSlots ?? Array.Empty<string>();

    /// <summary>This client's seat role (master/challenger) and class — the HUD reads both
    /// to pick which skills to render and how to frame the cooldown bar.</summary>
    public string SeatRole => _seat?.Role ?? string.Empty;
    public string SeatClassId => _seat?.ClassId ?? string.Empty;

    /// <summary>Fire a class skill at a target world position, sent as CastSkill.</summary>
    public void SendCastSkill(int hotbarSlot, float targetX, float targetZ) =>
        Send(WireProtocol.EncodeEnvelope(
            WireOpcode.CastSkill,
            WirePayloads.WriteCastSkill((byte)hotbarSlot, targetX, targetZ)));

    public string? Banner => _hud.Banner;
    public int LiveBossCreatureId => _hud.LiveBossCreatureId;
    public float TrapGhostRadius => _seat?.TrapGhostRadius ?? 0;

    /// <summary>Fire the trap in a slot at a cursor world position.</summary>
    public void FireTrigger(int slotIndex, float cursorX, float cursorZ) =>
        Send(WireProtocol.EncodeEnvelope(
            WireOpcode.FireTrigger,
            WirePayloads.WriteFireTrigger((byte)slotIndex, cursorX, cursorZ)));
    /// <summary>
    /// Possession, release, steering and basic attack are sent to the server as requests; their
    /// effect only shows once later HUD and snapshot frames arrive.
    /// </summary>
    public void Possess(int entityId) =>
        Send(WireProtocol.EncodeEnvelope(WireOpcode.PossessCreature, WirePayloads.WriteEntityId(entityId)));
    public void Release() => Send(WireProtocol.EncodeEnvelope(WireOpcode.ReleaseCreature, ReadOnlySpan<byte>.Empty));
    public void Steer(float directionX, float directionZ) =>
        Send(WireProtocol.EncodeEnvelope(WireOpcode.MasterSteer, WirePayloads.WriteSteer(new System.Numerics.Vector2(directionX, directionZ), wantsToRun: false)));
    public void AttackNow(int targetEntityId) => Send(WireProtocol.EncodeEnvelope(WireOpcode.MasterBasicAttack, WirePayloads.WriteEntityId(targetEntityId)));

    /// <summary>Sends the challenger's per-frame input bundle.</summary>
    public void SendChallengerInput(float moveX, float moveZ, ChallengerInputFlags flags, float attackX, float attackZ) =>
        Send(WireProtocol.EncodeEnvelope(WireOpcode.ChallengerInput,
            WirePayloads.WriteChallengerInput(moveX, moveZ, flags, attackX, attackZ)));

    /// <summary>Asks the server to start the match from the lobby.</summary>
    public void SendStartMatch() => Send(WireProtocol.EncodeEnvelope(WireOpcode.StartMatch, ReadOnlySpan<byte>.Empty));

    /// <summary>
    /// Runs each frame: it handles queued connection work first, then the Escape exit, then the
    /// keepalive.
    /// </summary>
    public override void Loop()
    {
        _dispatcher.Drain();
        // Escape only leaves the match when it was opened from the battlefield; a directly joined
        // client has no battlefield room to return to.
        if (_battlefieldLaunched && Engine.IsKeyPressed(Keyboard.Key.Escape))
        {
            // The connection is disposed before switching rooms so the old seat stops sending
            // pings and input.
            Shutdown();
            Engine.LoadRoom(MatchRooms.Battlefield);
            return;
        }
        var now = DateTime.UtcNow;
        // Pings start only once seated; _nextPingUtc begins at DateTime.MinValue, so the first
        // frame after joining pings at once and then every KeepaliveInterval.
        if (IsJoined && now >= _nextPingUtc)
        {
            _nextPingUtc = now + KeepaliveInterval;
            Send(WireProtocol.EncodeEnvelope(WireOpcode.Ping,
                WirePayloads.WritePing(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
        }
    }
    private DateTime _nextPingUtc = DateTime.MinValue;

    /// <summary>
    /// Disposes the connection and clears the field, so every later Send becomes a no-op.
    /// </summary>
    public void Shutdown()
    {
        _connection?.Dispose();
        _connection = null;
    }

    public override void Draw()
    {
    }

    private async Task ConnectAsync(
        string host, int port, string role, string displayName, string classId,
        string? talnodorUserId, string? identityKind)
    {
        try
        {
            // Gives up after ten seconds; the timeout or any connect error lands in the catch
            // below.
            var connection = await PeerConnection.ConnectAsync(host, port, _dispatcher,
                TimeSpan.FromSeconds(10), default);
            // A loadout with the class is attached only for the "challenger" role; other roles
            // join without one.
            _pendingJoin = new JoinRequest
            {
                Role = role,
                DisplayName = displayName,
                Compat = new JoinCompat
                {
                    WireVersion = 1,
                    SimCoreToken = MatchSimulation.SimCoreToken,
                },
                Loadout = role == "challenger" ? new ChallengerLoadout { ClassId = classId } : null,
                GolgufusUserId = talnodorUserId,
                IdentityKind = identityKind,
            };
            // Assigned before Start and the hello so that Send, used by the verbs and pings,
            // reaches this connection.
            _connection = connection;
            connection.FrameReceived += OnFrame;
            // A close after the match has finished is expected and not reported. Otherwise Phase
            // becomes Failed, but an earlier, more specific failure message is kept.
            connection.Closed += _ =>
            {
                if (IsFinished) return;
                Phase = ConnectionPhase.Failed;
                if (_failure is null)
                {
                    _failure = "Connection lost. The server may have stopped, or dropped this client for "
                        + "silence — restart the client to rejoin.";
                    Log.Warn("Connection lost.");
                }
            };
            // Set before Start so the status line reads handshaking while the ServerHello is
            // awaited.
            Phase = ConnectionPhase.Handshaking;
            connection.Start();
            // The hello advertises wire version 1, the same value the deferred JoinRequest's
            // compatibility block carries.
            connection.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 1 }));
            Log.Debug($"Connected to {host}:{port}; sent ClientHello v{1}.");
        }
        catch (Exception exception)
        {
            // Connect failures leave _connection null, so later verbs and pings are silently
            // dropped.
            Phase = ConnectionPhase.Failed;
            _failure = $"Could not reach {host}:{port} — {exception.Message}";
            Log.Error($"Connect failed: {exception.Message}");
        }
    }

    private void Send(byte[] encodedFrame) => _connection?.Send(encodedFrame);

    /// <summary>
    /// Handles every incoming frame. ServerHello arrives as a raw coded frame, so it is checked
    /// before envelope decoding; everything else must be a match envelope.
    /// </summary>
    private void OnFrame(PeerConnection connection, Frame frame)
    {
        if (frame.Code == WireProtocol.ServerHelloCode)
        {
            // The server's hello tells us whether our build talks to this server.
            var hello = WireProtocol.ReadObjectFrame<ServerHello>(ref frame);
            // A missing or refusing hello ends the attempt here, and the pending join is never
            // sent.
            if (hello is null || !hello.Accepted)
            {
                Phase = ConnectionPhase.Failed;
                _failure = hello?.Reason ?? "The server refused the hello.";
                Log.Warn($"Hello refused: {_failure}");
                return;
            }

            Log.Debug($"Hello accepted: wire v{hello.WireVersion}, sim core {hello.SimCoreVersion}, "
                + $"scenario {hello.ScenarioId} rev {hello.ScenarioRevision}.");
            Phase = ConnectionPhase.Joining;
            // Only now, after the server accepts this build, does the join request go out.
            if (_pendingJoin is { } deferredJoin)
                connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinRequest, deferredJoin));
            return;
        }

        // Frames that are neither the hello nor a valid envelope are logged and dropped without
        // changing any state.
        if (!WireProtocol.TryReadEnvelope(ref frame, out var opcode, out var payload))
        {
            Log.Debug($"Ignoring a '{frame.Code}' {frame.Type} frame that is not a match envelope.");
            return;
        }

        switch (opcode)
        {
            case WireOpcode.JoinAccepted:
                // If the JSON does not decode, _seat stays null and Phase stays Joining.
                _seat = WireProtocol.ReadJson<JoinAccepted>(payload);
                if (_seat is not null)
                {
                    Arena = new ArenaGeometry(_seat.ArenaIndex, _seat.ArenaCenterX,
                        _seat.ArenaCenterZ, _seat.ArenaHalfExtentX, _seat.ArenaHalfExtentZ);
                    Phase = ConnectionPhase.Joined;
                    Log.Info($"Seated as {_seat.Role} #{_seat.SeatId} in '{_seat.ScenarioName}' "
                        + $"(arena {_seat.ArenaIndex}, snapshots every {_seat.SnapshotEveryTicks} tick(s)).");
                }

                break;

            case WireOpcode.JoinCompatReport:
                var refused = WireProtocol.ReadJson<JoinCompatReport>(payload);
                Phase = ConnectionPhase.Failed;
                // With no listed issues a generic refusal is shown; otherwise each issue is
                // rendered through FormatIssue, one block per issue.
                _failure = refused is { Issues.Count: > 0 }
                    ? "Join refused:\n" + string.Join('\n', refused.Issues.Select(FormatIssue))
                    : "The server refused the join.";
                foreach (var issue in refused?.Issues ?? Array.Empty<JoinIssue>())
                    Log.Warn($"Join refused — {issue.Code}: {issue.Message} ({issue.FixHint})");
                break;

            // Baselines and deltas take the same path: each payload is decoded into a whole
            // snapshot that replaces the previous one.
            case WireOpcode.SnapshotDelta:
            case WireOpcode.SnapshotBaseline:
                try
                {
                    // The arena layout rides along with the snapshot when present.
                    var snap = AldetoSnapshotSerializer.FromBytes(payload.Span);
                    Snapshot = snap;
                    // Snapshots without a layout keep the last known ArenaLayout rather than
                    // clearing it.
                    if (snap.ArenaLayout is not null)
                        ArenaLayout = snap.ArenaLayout;
                    // Only the Joined phase advances, so later snapshots do not overwrite a Failed
                    // phase.
                    if (Phase == ConnectionPhase.Joined)
                        Phase = ConnectionPhase.Matching;   // first snapshot: actually in-match
                }
                catch (Exception deserializeFailure)
                {
                    Phase = ConnectionPhase.Failed;
                    // ??= keeps whichever failure was recorded first.
                    _failure ??= $"Could not read the world snapshot ({deserializeFailure.GetType().Name}). "
                        + "Both ends must run the same build.";
                    Log.Error($"Snapshot decode failed: {deserializeFailure.Message}");
                }

                break;

            case WireOpcode.HudState:
                // An undecodable HUD payload leaves the previous HUD state in place.
                _hud = WireProtocol.ReadJson<HudState>(payload) ?? _hud;
                break;

            case WireOpcode.VerbRejected:
                var rejected = WireProtocol.ReadJson<VerbRejected>(payload);
                // A payload that fails to decode clears the shown rejection, because its message
                // is null.
                LastRejection = rejected?.Message;
                if (rejected is not null)
                    Log.Debug($"Verb refused — {rejected.Verb}: {rejected.Code} ({rejected.Message})");
                break;

            case WireOpcode.MatchEnded:
                Result = WireProtocol.ReadJson<MatchEnded>(payload);
                if (Result is not null)
                {
                    LastRejection = null;   // don't carry deployment errors into the post-match view
                    Log.Info($"Match ended: {Result.Outcome}, {Result.WavesCleared} wave(s) cleared, "
                        + $"pot {Result.Pot}.");
                }

                break;

            case WireOpcode.ServerNotice:
                var notice = WireProtocol.ReadJson<ServerNotice>(payload);
                if (notice is not null)
                {
                    // Server notices reuse the rejection slot but are kept for twelve seconds.
                    _lastRejection.Set(notice.Message, TimeSpan.FromSeconds(12));
                    Log.Info($"Server notice — {notice.Code}: {notice.Message}");
                }

                break;

            case WireOpcode.Pong:
                // Keepalive answer; nothing to do.
                break;

            // These opcodes arrive only by mistake and are deliberately ignored.
            case WireOpcode.Ping:
            case WireOpcode.FireTrigger:
            case WireOpcode.PossessCreature:
            case WireOpcode.ReleaseCreature:
            case WireOpcode.MasterSteer:
            case WireOpcode.MasterBasicAttack:
            case WireOpcode.ChallengerInput:
                // Master-input opcodes the client never receives back; ignored.
                break;
        }
    }

    /// <summary>
    /// Renders an issue as its message followed by an indented arrow line holding the fix hint.
    /// </summary>
    private static string FormatIssue(JoinIssue issue) => issue.Message + "\n   → " + issue.FixHint;
}
