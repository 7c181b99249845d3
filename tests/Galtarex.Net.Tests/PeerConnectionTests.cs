/*
 * Exercises PeerConnection over real loopback sockets. Received frames and close events go through
 * a MainThreadDispatcher and run only when the test thread calls Drain, which DrainUntil pumps
 * under a 10-second limit. Handlers are attached before Start. The tests check delivery order,
 * that a queued frame is flushed before the hang-up, and that a peer declaring an oversized frame
 * is dropped.
 */
using System.Net;
using System.Net.Sockets;
using Galtarex.Net;

namespace Galtarex.Net.Tests;

public class PeerConnectionTests
{
    /// <summary>Drains the dispatcher on this thread (the "main thread") until the condition holds.</summary>
    private static void DrainUntil(MainThreadDispatcher dispatcher, Func<bool> done)
    {
        // The deadline is checked before each drain, so a condition that never holds fails after
        // about 10 seconds instead of hanging.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            dispatcher.Drain();
            // The short sleep keeps the loop from spinning while the sockets do their work.
            Thread.Sleep(5);
        }
    }

    [Fact]
    public async Task TwoPeersOnLoopbackExchangeFramesThroughTheDispatcher()
    {
        var dispatcher = new MainThreadDispatcher();
        // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Accept starts before the client connects and is awaited afterwards, yielding the socket
        // for the server-side connection.
        var accept = listener.AcceptTcpClientAsync();
        var client = await PeerConnection.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port,
            dispatcher, TimeSpan.FromSeconds(5));
        var server = new PeerConnection(await accept, dispatcher);
        // Only one peer is needed, so the listener stops once it has been accepted.
        listener.Stop();

        var mainThread = Environment.CurrentManagedThreadId;
        var atServer = new List<Frame>();
        var atClient = new List<Frame>();
        var clientClosed = false;
        server.FrameReceived += (connection, frame) =>
        {
            // Proves the handler runs on the thread that calls Drain.
            Assert.Equal(mainThread, Environment.CurrentManagedThreadId);
            atServer.Add(frame);
            // The server answers the hello from inside its handler, and that reply is the single
            // frame the client waits for.
            if (frame.Code == WireProtocol.ClientHelloCode)
                connection.Send(WireProtocol.EncodeServerHello(new ServerHello { Accepted = true, ServerKind = "match" }));
        };
        client.FrameReceived += (_, frame) => atClient.Add(frame);
        client.Closed += _ => clientClosed = true;
        server.Start();
        client.Start();

        client.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 1 }));
        client.Send(WireProtocol.EncodeEnvelope(WireOpcode.Ping, WirePayloads.WritePing(5)));
        // Two frames at the server (hello, ping) and one at the client (the hello reply).
        DrainUntil(dispatcher, () => atServer.Count == 2 && atClient.Count == 1);
        Assert.True(WireProtocol.ReadObjectFrame<ServerHello>(atClient[0])!.Accepted);
        Assert.True(WireProtocol.TryReadEnvelope(atServer[1], out var opcode, out var body));
        Assert.Equal(WireOpcode.Ping, opcode);
        Assert.True(WirePayloads.TryReadPing(body.Span, out var nonce) && nonce == 5);

        // The last frame goes out before the hang-up.
        server.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.ServerNotice, new ServerNotice { Code = "ABORT" }));
        // CloseAfterFlush must still deliver the queued notice, so the client sees it as its
        // second frame before Closed fires.
        server.CloseAfterFlush();
        DrainUntil(dispatcher, () => clientClosed);
        Assert.Equal(2, atClient.Count);
        Assert.True(WireProtocol.TryReadEnvelope(atClient[1], out opcode, out _) && opcode == WireOpcode.ServerNotice);
        client.Dispose();
    }

    [Fact]
    public async Task APeerDeclaringAFrameOverTheCapIsDisconnected()
    {
        var dispatcher = new MainThreadDispatcher();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var raw = new TcpClient();
        await raw.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = new PeerConnection(await listener.AcceptTcpClientAsync(), dispatcher);
        listener.Stop();
        var frames = 0;
        var closed = false;
        server.FrameReceived += (_, _) => frames++;
        server.Closed += _ => closed = true;
        server.Start();

        // The header is a code byte followed by a 4-byte length; the declared length is one over
        // MaxPayloadBytes, and no body is ever sent.
        var header = new byte[] { (byte)'E', 0, 0, 0, 0 };
        BitConverter.TryWriteBytes(header.AsSpan(1), WireProtocol.MaxPayloadBytes + 1);
        await raw.GetStream().WriteAsync(header);
        DrainUntil(dispatcher, () => closed);
        // The connection closes on the header alone, without raising any frame.
        Assert.Equal(0, frames);
    }
}
