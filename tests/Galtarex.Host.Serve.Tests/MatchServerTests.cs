/*
 * Runs MatchServer on a loopback port with TestPeer clients and checks joining, lobby start,
 * movement and the ways a match or a seat ends. Each TestPeer queues frames on its own dispatcher,
 * and WaitUntil drains it on the test thread while polling a condition. The tests start RunAsync
 * before peers connect, then cancel it or let it end, and check its exit code. Telemetry and
 * announce tests read the run summary file or a fake directory listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BrileTec.Simulation.Snapshot;
using Galtarex.Contracts;
using Galtarex.Host.Serve;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Host.Serve.Tests;

/// <summary>A test's seat on the server: its own dispatcher, drained on the test thread.</summary>
internal sealed class TestPeer : IDisposable
{
    /// <summary>
    /// Frames from the connection are handled only when the test drains this dispatcher, which
    /// WaitUntil does.
    /// </summary>
    public readonly MainThreadDispatcher Dispatcher = new();
    /// <summary>
    /// Every envelope received, in arrival order. Last and the tests' Any and Take calls search it.
    /// </summary>
    public readonly List<(WireOpcode Opcode, ReadOnlyMemory<byte> Body)> Received = new();
    public ServerHello? Hello;
    public bool Closed;
    public PeerConnection Connection = null!;

    /// <summary>
    /// Connects with a 5 second timeout. Both handlers are attached before Start so the first
    /// frames are not missed.
    /// </summary>
    public static async Task<TestPeer> ConnectAsync(int port)
    {
        var peer = new TestPeer();
        peer.Connection = await PeerConnection.ConnectAsync("127.0.0.1", port, peer.Dispatcher, TimeSpan.FromSeconds(5));
        peer.Connection.FrameReceived += (_, frame) =>
        {
            // Envelopes are stored. Any other frame is read as the server's hello.
            if (WireProtocol.TryReadEnvelope(frame, out var opcode, out var body))
                peer.Received.Add((opcode, body));
            else
                peer.Hello = WireProtocol.ReadObjectFrame<ServerHello>(frame);
        };
        peer.Connection.Closed += _ => peer.Closed = true;
        peer.Connection.Start();
        return peer;
    }

    /// <summary>Sends the hello, then the join once the hello is accepted.</summary>
    public void Join(string role, int wireVersion = 1)
    {
        // The hello always claims wire version 1, so the server accepts it. Only the join's Compat
        // carries the wireVersion argument, so a mismatch is found at join time.
        Connection.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 1 }));
        WaitUntil(() => Hello is not null);
        Assert.True(Hello!.Accepted);
        Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinRequest, new JoinRequest
        {
            Role = role,
            DisplayName = role,
            Compat = new JoinCompat { WireVersion = wireVersion, SimCoreToken = Hello.SimCoreToken },
        }));
    }

    public void Send(WireOpcode opcode, byte[] body) => Connection.Send(WireProtocol.EncodeEnvelope(opcode, body));

    /// <summary>The last JSON message of that opcode, or null while none came.</summary>
    public T? Last<T>(WireOpcode opcode) where T : class
    {
        // FindLast gives a default entry when nothing matches. Comparing its opcode with the one
        // asked for tells that case apart from a real message.
        var found = Received.FindLast(message => message.Opcode == opcode);
        return found.Opcode == opcode ? WireProtocol.ReadJson<T>(found.Body) : null;
    }

    /// <summary>
    /// Polls every 5 ms and drains the dispatcher each time so frame handlers run. It fails with
    /// "timed out" after the given seconds, 15 by default.
    /// </summary>
    public void WaitUntil(Func<bool> done, double seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Dispatcher.Drain();
            Thread.Sleep(5);
        }
    }

    public void Dispose() => Connection.Dispose();
}

public class MatchServerTests
{
    /// <summary>
    /// --port 0 goes first so every server binds a free port. Empty entries are dropped, so ""
    /// yields only the port option.
    /// </summary>
    private static ServeOptions Options(string commandLine) =>
        ServeOptions.Parse(("--port 0 " + commandLine).Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Fails on any parse error, loads the named scenario or the tutorial, and starts the server so
    /// BoundPort is known.
    /// </summary>
    private static MatchServer Serve(ServeOptions options, GaltarexTelemetryConfig? telemetry = null)
    {
        Assert.Equal(string.Empty, options.Error);
        var server = new MatchServer(options, ScenarioLoader.LoadNamed(options.ScenarioName ?? "tutorial"), telemetry);
        server.Start();
        return server;
    }

    [Fact]
    public async Task ASeatJoinsMovesAndTheMatchEndsWithItsExitCode()
    {
        // A start delay of 0 turns the grace timeout off: the lobby waits for the challengers.
        var directory = Directory.CreateTempSubdirectory().FullName;
        // The server waits for two challengers, stops after 400 ticks and writes a telemetry
        // summary into the temporary directory.
        using var server = Serve(Options("--scenario developer --wait-challengers 2 --start-delay 0 --exit-after-ticks 400"),
            new GaltarexTelemetryConfig { Enabled = true, Directory = directory });
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // RunAsync starts before any peer connects. The token stops it after 30 seconds at most.
        var run = server.RunAsync(stop.Token);
        using var master = await TestPeer.ConnectAsync(server.BoundPort);
        using var challenger = await TestPeer.ConnectAsync(server.BoundPort);
        using var leaver = await TestPeer.ConnectAsync(server.BoundPort);

        // Each peer waits for its first HUD before the next one joins, so seats are given in
        // order: the challenger gets seat 1 and the leaver seat 2.
        master.Join("master");
        master.WaitUntil(() => master.Received.Any(m => m.Opcode == WireOpcode.HudState));
        challenger.Join("challenger");
        challenger.WaitUntil(() => challenger.Received.Any(m => m.Opcode == WireOpcode.HudState));
        leaver.Join("challenger");
        leaver.WaitUntil(() => leaver.Received.Any(m => m.Opcode == WireOpcode.HudState));
        // Accepted, then the baseline, then the HUD right behind it.
        Assert.Equal([WireOpcode.JoinAccepted, WireOpcode.SnapshotBaseline, WireOpcode.HudState],
            challenger.Received.Take(3).Select(m => m.Opcode));
        var seat = challenger.Last<JoinAccepted>(WireOpcode.JoinAccepted)!;
        Assert.Equal(("challenger", 1), (seat.Role, seat.SeatId));

        // The lobby starts on the challenger; then its seat walks east.
        challenger.WaitUntil(() => challenger.Last<HudState>(WireOpcode.HudState)?.LobbyState is null);
        // Decodes the latest delta and finds this challenger's player by seat id.
        PlayerSnapshot Me() => WorldStateSnapshotSerializer.FromBytes(challenger.Received
            .Last(m => m.Opcode == WireOpcode.SnapshotDelta).Body.Span).Players.Single(p => p.PlayerId == seat.SeatId);
        challenger.WaitUntil(() => challenger.Received.Any(m => m.Opcode == WireOpcode.SnapshotDelta));
        var startX = Me().X;
        challenger.WaitUntil(() =>
        {
            // The input is sent again on every poll until the player's X has grown by more than 1.
            challenger.Send(WireOpcode.ChallengerInput, WirePayloads.WriteChallengerInput(1, 0, ChallengerInputFlags.None, 0, 0));
            return Me().X > startX + 1;
        });

        // A challenger leaving the running match departs; the Master leaving it aborts it.
        leaver.Dispose();
        // Two clients left, the master and the challenger, shows the leaver's departure was
        // handled.
        challenger.WaitUntil(() => server.Clients.Count == 2);
        master.Dispose();
        challenger.WaitUntil(() => challenger.Received.Any(m => m.Opcode == WireOpcode.MatchEnded));
        Assert.Equal("the master left", challenger.Last<ServerNotice>(WireOpcode.ServerNotice)?.Message);
        // Leaving after the outcome is no departure: the run summary has the seat survive.
        challenger.Dispose();
        // 4 is the same code the compat test gets after cancelling its run.
        Assert.Equal(4, await run);
        // The directory holds exactly one summary. Seat 1 survived and seat 2, the leaver, did
        // not.
        var seats = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(directory)))).RootElement.GetProperty("seats");
        Assert.Equal([(1, true), (2, false)], seats.EnumerateArray().Select(s => (s.GetProperty("id").GetInt32(), s.GetProperty("survived").GetBoolean())));
    }

    [Fact]
    public async Task TheStartServesTheNamedScenarioAndReturnsTheExitCode()
    {
        // An unknown option and an unknown scenario both give 2. A seat plan the scenario cannot
        // seat gives 1.
        Assert.Equal(2, await Program.Main(["--frob"]));
        Assert.Equal(2, await Program.Main(["--scenario", "no-such-pack"]));
        // The tutorial has one challenger slot: a two-seat plan cannot be applied.
        Assert.Equal(1, await Program.Main(["--scenario", "tutorial", "--port", "0", "--seats", "open,bot"]));
        // With the telemetry setting on, the run summary holds the run and its seat plan's Mage pilot; the open seat stays empty.
        var directory = Directory.CreateTempSubdirectory().FullName;
        // These variables turn telemetry on and send the summary to the temporary directory.
        Environment.SetEnvironmentVariable("GALTAREX_TELEMETRY", "1");
        Environment.SetEnvironmentVariable("GALTAREX_TELEMETRY_DIR", directory);
        // With --bots-only and a 100-tick limit, the run ends by itself with code 0.
        Assert.Equal(0, await Program.Main(["--scenario", "developer", "--port", "0", "--seats", "open,bot:Mage:easy",
            "--bots-only", "--exit-after-ticks", "100"]));
        Environment.SetEnvironmentVariable("GALTAREX_TELEMETRY", null);
        var summary = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(directory)))).RootElement;
        Assert.Equal("developer", summary.GetProperty("scenario").GetProperty("id").GetString());
        // The summary's only seat is the Mage bot, because the open seat was never filled.
        Assert.Equal("Bot-2 (Mage)", Assert.Single(summary.GetProperty("seats").EnumerateArray()).GetProperty("name").GetString());
        Assert.True(summary.GetProperty("counters").GetProperty("pilotCommands").GetDouble() > 0);
    }

    [Fact]
    public async Task AJoinWithAnotherWireVersionIsRefusedWithTheCompatReport()
    {
        using var server = Serve(Options(""));
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var run = server.RunAsync(stop.Token);
        using var peer = await TestPeer.ConnectAsync(server.BoundPort);

        // The hello succeeds, but the join asks for wire version 2. The server answers with a
        // compat report and closes the connection.
        peer.Join("challenger", wireVersion: 2);
        peer.WaitUntil(() => peer.Closed);
        var report = peer.Last<JoinCompatReport>(WireOpcode.JoinCompatReport)!;
        // The report holds exactly one issue, WIRE_VERSION.
        Assert.Equal(["WIRE_VERSION"], report.Issues.Select(issue => issue.Code));
        stop.Cancel();
        Assert.Equal(4, await run);
    }

    [Fact]
    public async Task ASilentSeatIsDroppedAfterTheSilenceTimeout()
    {
        // A silence timeout of 0.3 s. The joined master sends nothing afterwards and must be
        // closed within 5 seconds.
        using var server = Serve(Options("--silence-timeout 0.3"));
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var run = server.RunAsync(stop.Token);
        using var peer = await TestPeer.ConnectAsync(server.BoundPort);

        peer.Join("master");
        peer.WaitUntil(() => peer.Received.Any(m => m.Opcode == WireOpcode.JoinAccepted));
        peer.WaitUntil(() => peer.Closed, seconds: 5);
        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task TheRoomIsAnnouncedToABattlefield()
    {
        // This listener plays the battlefield directory. Accept starts before the server, so the
        // server's announce connection is caught.
        var directory = new TcpListener(IPAddress.Loopback, 0);
        directory.Start();
        var accepted = directory.AcceptTcpClientAsync();
        using var server = Serve(Options($"--announce 127.0.0.1:{((IPEndPoint)directory.LocalEndpoint).Port} --room r1"));
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var run = server.RunAsync(stop.Token);

        var dispatcher = new MainThreadDispatcher();
        // After the one accepted connection the listener is no longer needed, so it is stopped.
        using var link = new PeerConnection(await accepted, dispatcher);
        directory.Stop();
        RoomDirectoryRequest? announce = null;
        // The handler answers the hello as a battlefield and keeps the first RoomDirectory
        // request's body.
        link.FrameReceived += (connection, frame) =>
        {
            if (frame.Code == WireProtocol.ClientHelloCode)
                connection.Send(WireProtocol.EncodeServerHello(new ServerHello { Accepted = true, WireVersion = 1, ServerKind = "battlefield" }));
            else if (WireProtocol.TryReadEnvelope(frame, out var opcode, out var body) && opcode == WireOpcode.RoomDirectory)
                announce = WireProtocol.ReadJson<RoomDirectoryRequest>(body);
        };
        link.Start();
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Drains the dispatcher every 5 ms until an announce arrives or 10 seconds pass.
        while (announce is null && DateTime.UtcNow < deadline)
        {
            dispatcher.Drain();
            Thread.Sleep(5);
        }

        // The announce reports room r1, the server's bound port and the lobby state.
        Assert.Equal(("announce", "r1", server.BoundPort, "lobby"),
            (announce?.Verb, announce?.Status?.RoomId, announce?.Status?.Port, announce?.Status?.State));
        stop.Cancel();
        await run;
    }
}
