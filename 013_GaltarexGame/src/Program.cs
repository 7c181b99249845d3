using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Net;
using GolgedarEngine;

namespace Galtarex.Game;

/// <summary>
/// The client's start: reads the command line, opens the rooms its mode asks for — the battlefield
/// browser, a local match or a seat on a running server — and runs the engine until a match that
/// was started from here ends, the window is closed (Ctrl+C), [Q] quits the browser or the
/// <c>--smoke</c> time is up. The result of a match is printed with its settled pot.
/// Exit codes: 0 a normal run, 1 a match that could not start or a join that failed, 2 a bad option.
/// </summary>
public static class Program
{
    public static int Main(string[] args) => Run(args, new EngineSettings { Terminal = true });

    public static int Run(string[] args, EngineSettings settings)
    {
        var options = GameOptions.Parse(args);
        if (options.Error.Length > 0)
        {
            Console.Error.WriteLine($"Galtarex.Game: {options.Error}");
            foreach (var line in GameOptions.Usage)
                Console.Error.WriteLine(line);
            return 2;
        }

        switch (options.Mode)
        {
            case GameMode.Help:
                foreach (var line in GameOptions.Usage)
                    Console.WriteLine(line);
                return 0;
            case GameMode.Version:
                Console.WriteLine(GameOptions.VersionLine);
                return 0;
        }

        using var accounts = options.Mode is GameMode.Battlefield or GameMode.Join ? new AccountService(new GaltarexAccountsConfig()) : null;
        var (telemetry, social) = (GaltarexTelemetryConfig.FromEnvironment(), GaltarexSocialConfig.FromEnvironment());
        MatchRooms rooms;
        string room = MatchRooms.Match;
        switch (options.Mode)
        {
            case GameMode.Join:
                // A direct join plays under the saved account, as the browser's does; --name renames it.
                var identity = accounts!.Snapshot.Identity;
                rooms = new MatchRooms(options.JoinHost!, options.JoinPort, options.Role,
                    options.NameGiven ? options.DisplayName : identity.DisplayName, options.ClassId, identity.TalnodorUserId, identity.Kind);
                break;
            case GameMode.LocalMatch:
                try
                {
                    rooms = new MatchRooms(ScenarioLoader.LoadNamed(options.ScenarioName), options.Seed, telemetry, options.Pot, social);
                }
                catch (ScenarioFormatException exception)
                {
                    Console.Error.WriteLine($"Galtarex.Game: {exception.Message}");
                    return 2;
                }

                break;
            default:
                // Without --directory the browser opens unconnected and still plays locally; a
                // directory given without a port is asked on the game's default port.
                rooms = new MatchRooms(options.DirectoryHost ?? string.Empty, options.DirectoryPort ?? options.JoinPort,
                    accounts!, ScenarioLoader.ListNames(), telemetry, social);
                room = MatchRooms.Battlefield;
                break;
        }

        var engine = new Engine(settings);
        ConsoleCancelEventHandler stop = (_, e) =>
        {
            e.Cancel = true;
            engine.Stop();
        };
        Console.CancelKeyPress += stop;
        try
        {
            // A match launched from the browser returns to it with [Esc]; one started from the
            // command line ends the run when it is decided or cannot go on.
            engine.Run(rooms, room, until: () =>
                (!rooms.BattlefieldLaunched
                 && (rooms.Director is { } local && (local.Result is not null || local.Failure is not null)
                     || rooms.Remote is { } remote && (remote.Result is not null || remote.Failure is not null)))
                || (options.SmokeSeconds is { } seconds && engine.Frame * engine.DeltaSeconds >= seconds));
        }
        finally
        {
            Console.CancelKeyPress -= stop;
            rooms.Director?.Shutdown();
            rooms.Remote?.Shutdown();
            rooms.BattlefieldDirector?.Dispose();
        }

        if ((rooms.Director?.Result ?? rooms.Remote?.Result) is { } result)
        {
            PrintResult(result);
            return 0;
        }

        if ((rooms.Director?.Failure ?? rooms.Remote?.Failure) is { } failure)
        {
            Console.Error.WriteLine($"Galtarex.Game: {failure}");
            return 1;
        }

        return 0;
    }

    private static void PrintResult(MatchEnded result)
    {
        Console.WriteLine($"Match ended: {result.Outcome}, {result.WavesCleared} wave(s) cleared");
        foreach (var award in result.Awards)
        {
            var who = award.DisplayName.Length > 0 ? award.DisplayName : $"seat #{award.ChallengerId}";
            Console.WriteLine($"  {who}: {award.Amount} ({award.Reason})");
        }

        Console.WriteLine($"Pot {result.Pot}: awarded {result.Awards.Sum(award => award.Amount)}, "
            + $"returned to the Master {result.ReturnedToMaster}, burned {result.Burned}");
    }
}
