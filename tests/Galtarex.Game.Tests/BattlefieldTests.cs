/*
 * Drives the match rooms headless through the Battlefield room. In one test a loopback listener
 * acts as the room directory: it answers the hello, records each directory verb and offers one
 * room. The engine's until-callback drains the listener's dispatcher, presses Enter once the room
 * is listed and stops when the Match room is reached. The other test presses keys one frame at a
 * time through the create form and reads the resulting seat plan.
 */
using System.Net;
using System.Net.Sockets;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Net;
using GolgedarEngine;
using SFML.Window;

namespace Galtarex.Game.Tests;

public class BattlefieldTests
{
    [Fact]
    public void TheBrowserListsTheDirectorysRoomsAndJoinsTheSelectedOne()
    {
        // A loopback room directory: a "battlefield" hello, then one room for every request.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free port, which is read back below and given to both the
        // client and the offered room.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The listener's frame handlers run only when this dispatcher is drained, which the engine
        // loop below does every frame.
        var directory = new MainThreadDispatcher();
        var verbs = new List<string>();
        // Only one connection is accepted, which is enough for the single client the rooms open.
        var accept = listener.AcceptTcpClientAsync();
        accept.ContinueWith(client =>
        {
            // Inside the continuation the accept has finished, so Result does not block.
            var peer = new PeerConnection(client.Result, directory);
            peer.FrameReceived += (connection, frame) =>
            {
                if (frame.Code == WireProtocol.ClientHelloCode)
                    connection.Send(WireProtocol.EncodeServerHello(new ServerHello { Accepted = true, WireVersion = 1, ServerKind = "battlefield" }));
                else if (WireProtocol.TryReadEnvelope(frame, out var opcode, out var body) && opcode == WireOpcode.RoomDirectory)
                {
                    verbs.Add(WireProtocol.ReadJson<RoomDirectoryRequest>(body)!.Verb);
                    // Every directory request gets the same one-room answer, whose port points
                    // back at this listener.
                    connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.RoomDirectory,
                        new[] { new BattlefieldRoom { RoomName = "arena", Port = port, State = "lobby", ScenarioName = "First Steps" } }));
                }
            };
            peer.Start();
        });

        // A fresh temporary directory means no account is saved from an earlier run.
        using var accounts = new AccountService(new GaltarexAccountsConfig { Directory = Directory.CreateTempSubdirectory().FullName });
        var rooms = new MatchRooms("127.0.0.1", port, accounts, ScenarioLoader.ListNames());
        // With RealTime off, frames run back to back without waiting for the clock.
        var engine = new Engine(new EngineSettings { RealTime = false });
        var deadline = DateTime.UtcNow.AddSeconds(10);
        var listed = false;

        // The callback runs every frame. It drains the directory's dispatcher, presses Enter once
        // after the single room appears, and ends on reaching Match or after 10 seconds.
        engine.Run(rooms, MatchRooms.Battlefield, until: () =>
        {
            directory.Drain();
            Thread.Sleep(1);
            if (!listed && rooms.BattlefieldDirector!.Client.Rooms.Count == 1)
            {
                listed = true;
                engine.SetKey(Keyboard.Key.Enter, true);
            }

            return engine.Room == MatchRooms.Match || DateTime.UtcNow > deadline;
        });
        // Remote is null if the join never happened. The shutdown and the listener stop run before
        // the assertions so a failure leaves nothing open.
        rooms.Remote?.Shutdown();
        listener.Stop();

        Assert.True(listed);
        Assert.Contains("list", verbs);
        Assert.Equal(MatchRooms.Match, engine.Room);
        Assert.True(rooms.BattlefieldLaunched);
        Assert.NotNull(rooms.Remote);
    }

    [Fact]
    public void TheCreateFormOffersOneSeatPerScenarioSlot()
    {
        using var accounts = new AccountService(new GaltarexAccountsConfig { Directory = Directory.CreateTempSubdirectory().FullName });
        var rooms = new MatchRooms(string.Empty, 0, accounts, ScenarioLoader.ListNames());
        var engine = new Engine(new EngineSettings { RealTime = false });
        // [C] opens the form, [Left] cycles from the first scenario (advanced) to the tutorial, [1] makes its seat a bot.
        Keyboard.Key[] keys = [Keyboard.Key.C, Keyboard.Key.Left, Keyboard.Key.Num1];
        // Frame N presses keys[N-1] and frame N+1 releases it, so each key is held for exactly one
        // frame. Frame 1 presses C, frame 4 releases Num1, and the run ends there because Frame >
        // 3.
        engine.Run(rooms, MatchRooms.Battlefield, until: () =>
        {
            if (engine.Frame > 1)
                engine.SetKey(keys[engine.Frame - 2], false);
            if (engine.Frame <= keys.Length)
                engine.SetKey(keys[engine.Frame - 1], true);
            return engine.Frame > keys.Length;
        });
        var form = rooms.BattlefieldDirector!;
        // The form's properties are read after Dispose, so the asserted values stay readable once
        // it is disposed.
        form.Dispose();

        // The tutorial has one challenger slot, so the plan names one seat.
        Assert.Equal(("tutorial", "bot"), (form.CreateScenarioName, form.SeatsPreview));
    }
}
