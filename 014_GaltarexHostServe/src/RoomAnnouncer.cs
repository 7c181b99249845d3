using System;
using System.Threading.Tasks;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// The battlefield's outbound control connection to the lobby. It announces
/// the room on a connection it opens itself.
///
/// Everything runs on the dispatching thread. The connection is taken up
/// there, its frames dispatch there, and its close reports there. That is why
/// <see cref="Announce"/> is called from the serve loop with no lock. Once the
/// link has closed or failed, further reports are dropped.
/// </summary>
public sealed class RoomAnnouncer : IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly MainThreadDispatcher _dispatcher;

    private PeerConnection? _connection;
    private RoomStatusReport? _pending;
    private bool _live;
    private bool _failed;
    private bool _disposed;

    /// <summary>Begins connecting; returns immediately.</summary>
    public RoomAnnouncer(string host, int port, MainThreadDispatcher dispatcher)
    {
        _host = host;
        _port = port;
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // The connect task is discarded. Its failures come back only through Fail via the
        // dispatcher.
        _ = ConnectAsync();
    }

    /// <summary>
    /// True once the announce could not happen. Either the connection never
    /// came up, or the peer was refused or was not a battlefield. The match
    /// runs unlisted in that case.
    /// </summary>
    public bool Failed => _failed;

    /// <summary>Sends (or queues until the link is up) one room report.</summary>
    public void Announce(RoomStatusReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (_failed || _disposed)
        {
            return;
        }

        // Only the latest status is worth delivering. A report sent while the
        // hello is still pending replaces the queued one.
        if (!_live)
        {
            _pending = report;
            return;
        }

        // An oversized report is skipped without failing the link, so a later smaller report can
        // still go out.
        if (!WireProtocol.TryEncodeJsonEnvelope(
                WireOpcode.RoomDirectory,
                new RoomDirectoryRequest { Verb = "announce", Status = report },
                out var frame,
                out var bodyBytes))
        {
            LoggingBootstrap.Error(
                $"room announce body is {bodyBytes} bytes, over the {WireProtocol.MaxBodyBytes}-byte wire cap — announce skipped");
            return;
        }

        // Announce only reaches this send while live, which happens only after the connection was
        // stored.
        _connection?.Send(frame);
    }

    public void Dispose()
    {
        _disposed = true;
        _connection?.Dispose();
        _connection = null;
    }

    private async Task ConnectAsync()
    {
        PeerConnection connection;
        try
        {
            connection = await PeerConnection.ConnectAsync(
                _host,
                _port,
                _dispatcher,
                TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The match itself never depends on the lobby, so the room runs
            // unlisted.
            _dispatcher.Post(() => Fail($"could not reach the battlefield at {_host}:{_port} — {ex.Message}"));
            return;
        }

        // The socket completes on another thread, so taking it up is posted back to the
        // dispatcher. There it cannot race Announce or Dispose.
        _dispatcher.Post(() =>
        {
            // Dispose may have run while the connect was in flight. The new connection is then
            // disposed here, since nothing else holds it.
            if (_disposed)
            {
                // The match already stopped for another reason. Don't orphan
                // a hello into a dead host.
                connection.Dispose();
                return;
            }

            _connection = connection;
            // Handlers are attached before Start, so no frame or close can fire unobserved.
            connection.FrameReceived += OnFrame;
            connection.Closed += OnClosed;
            connection.Start();
            connection.Send(WireProtocol.EncodeClientHello(new ClientHello
            {
                WireVersion = 1,
            }));
        });
    }

    private void OnFrame(PeerConnection connection, Frame frame)
    {
        // Frames other than 'h', and any hello reply after the link is live, are ignored, so only
        // the first accepted reply flips the link to live.
        if (frame.Code != WireProtocol.ServerHelloCode || _live)
        {
            return;
        }

        var reply = WireProtocol.ReadObjectFrame<ServerHello>(ref frame);
        if (reply is null || !reply.Accepted)
        {
            Fail($"the battlefield at {_host}:{_port} refused the hello: {reply?.Reason ?? "unreadable reply"}");
            connection.Disconnect();
            return;
        }

        // Announcing to anything other than a battlefield server is a
        // protocol violation there.
        if (!string.Equals(reply.ServerKind, "battlefield", StringComparison.OrdinalIgnoreCase))
        {
            Fail($"{_host}:{_port} is not a battlefield (kind '{reply.ServerKind ?? "match"}') — "
                + "announces would be protocol violations there");
            connection.Disconnect();
            return;
        }

        // Live must be set before the queued report is replayed. Otherwise the Announce call below
        // would just queue it again.
        _live = true;
        var pending = _pending;
        if (pending is not null)
        {
            // The queue is cleared before sending, so a report is delivered at most once.
            _pending = null;
            Announce(pending);
        }
    }

    private void OnClosed(PeerConnection connection)
    {
        // A close after the hello was refused or rejected is already covered by the first Fail, so
        // no second warning is logged.
        Fail($"the announce connection to {_host}:{_port} closed — the room drops off the list");
    }

    private void Fail(string reason)
    {
        // Fail runs once. Later closes or refusals after the first failure, or any failure after
        // Dispose, log nothing more.
        if (_failed || _disposed)
        {
            return;
        }

        _failed = true;
        _live = false;
        LoggingBootstrap.Warn("room announce: " + reason + "; the match continues unlisted");
    }
}
