using Galtarex.Net;
using GolgedarEngine;

namespace Galtarex.Game;

/// <summary>
/// The browser's link to the room directory over TCP: the hello (the peer must be a
/// "battlefield"), then the room list, refreshed every few seconds and on request, and the
/// create-room requests. Frames are taken in through the dispatcher that <see cref="Poll"/>
/// drains, so everything here changes on the game thread.
/// </summary>
public sealed class BattlefieldClient : IDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);

    private readonly MainThreadDispatcher _dispatcher = new();
    private PeerConnection? _connection;
    private bool _live;
    private bool _disposed;
    private DateTime _nextRefreshUtc = DateTime.MaxValue;

    public BattlefieldClient(string host, int port)
    {
        Host = host;
        Port = port;
        if (host.Length == 0)
        {
            Phase = ConnectionPhase.Failed;
            Failure = "no room directory given — start with --directory <host[:port]>; [P] still plays locally";
            return;
        }

        _ = ConnectAsync();
    }

    public string Host { get; }
    public int Port { get; }
    public ConnectionPhase Phase { get; private set; }
    public string? Failure { get; private set; }
    public IReadOnlyList<BattlefieldRoom> Rooms { get; private set; } = [];

    /// <summary>Why the directory refused the last create, one issue per failed check.</summary>
    public IReadOnlyList<JoinIssue> LastRefusal { get; private set; } = [];

    /// <summary>The connection's progress; null once the list is in (or a failure says more).</summary>
    public string? StatusLine => Phase is ConnectionPhase.Listed or ConnectionPhase.Failed
        ? null
        : ConnectionPhaseText.Describe(Phase, Host, Port);

    /// <summary>Takes in what arrived and refreshes the list when it is due.</summary>
    public void Poll()
    {
        _dispatcher.Drain();
        if (_live && DateTime.UtcNow >= _nextRefreshUtc)
            Refresh();
    }

    public void Refresh()
    {
        if (!_live)
            return;
        _nextRefreshUtc = DateTime.UtcNow + RefreshInterval;
        _connection?.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.RoomDirectory, new RoomDirectoryRequest { Verb = "list" }));
    }

    /// <summary>Asks the directory for a room; false when there is no live link to ask.</summary>
    public bool Create(BattlefieldCreateRequest request)
    {
        if (!_live)
            return false;
        LastRefusal = [];
        _connection?.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.RoomDirectory, request));
        return true;
    }

    public void Dispose()
    {
        _disposed = true;
        _live = false;
        _connection?.Dispose();
        _connection = null;
    }

    private async Task ConnectAsync()
    {
        PeerConnection connection;
        try
        {
            connection = await PeerConnection.ConnectAsync(Host, Port, _dispatcher, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _dispatcher.Post(() => Fail($"could not reach the room directory at {Host}:{Port} — {exception.Message}"));
            return;
        }

        // Taken up on the game thread, where it cannot race Dispose.
        _dispatcher.Post(() =>
        {
            if (_disposed)
            {
                connection.Dispose();
                return;
            }

            _connection = connection;
            connection.FrameReceived += OnFrame;
            connection.Closed += _ => Fail($"the room directory at {Host}:{Port} closed the connection");
            connection.Start();
            connection.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 1 }));
        });
    }

    private void OnFrame(PeerConnection connection, Frame frame)
    {
        if (frame.Code == WireProtocol.ServerHelloCode)
        {
            var hello = WireProtocol.ReadObjectFrame<ServerHello>(ref frame);
            if (hello is null || !hello.Accepted)
            {
                Fail($"the room directory at {Host}:{Port} refused the hello: {hello?.Reason ?? "unreadable reply"}");
                connection.Disconnect();
                return;
            }

            if (!string.Equals(hello.ServerKind, "battlefield", StringComparison.OrdinalIgnoreCase))
            {
                Fail($"{Host}:{Port} is not a room directory (kind '{hello.ServerKind ?? "match"}') — give it with --join instead");
                connection.Disconnect();
                return;
            }

            _live = true;
            Refresh();
            return;
        }

        if (!WireProtocol.TryReadEnvelope(ref frame, out var opcode, out var body))
            return;

        switch (opcode)
        {
            case WireOpcode.RoomDirectory:
                if (WireProtocol.ReadJson<BattlefieldRoom[]>(body) is { } rooms)
                {
                    Rooms = rooms;
                    Phase = ConnectionPhase.Listed;
                }

                break;

            case WireOpcode.JoinCompatReport:
                LastRefusal = WireProtocol.ReadJson<JoinCompatReport>(body)?.Issues ?? [];
                break;
        }
    }

    private void Fail(string reason)
    {
        // The first failure is the one shown; a close after a refusal adds nothing.
        if (_disposed || Failure is not null)
            return;
        _live = false;
        Phase = ConnectionPhase.Failed;
        Failure = reason;
        Log.Warn("Battlefield: " + reason);
    }
}
