using System.Globalization;

namespace Galtarex.Host.Serve;

/// <summary>
/// The match server's command line, read once. Options are case-sensitive and spelled out, as the
/// game's own (<c>Galtarex.Game</c>) are. Durations are in seconds, and 0 turns a timeout off.
/// </summary>
public sealed record ServeOptions
{
    /// <summary>The port the game joins on by default; also the directory's default port.</summary>
    public const int DefaultPort = 47777;

    /// <summary>The TCP port to listen on (all interfaces); 0 takes an ephemeral one.</summary>
    public int Port { get; init; } = DefaultPort;

    /// <summary>The content pack to load (<c>developer</c>, <c>tutorial</c>, <c>advanced</c>); null loads the production scenario.</summary>
    public string? ScenarioName { get; init; }

    /// <summary>The match seed; null keeps the scenario's authored seed.</summary>
    public ulong? Seed { get; init; }

    /// <summary>The creator's challenger seats; null keeps the scenario's own.</summary>
    public RoomSeatPlan? SeatPlan { get; init; }

    /// <summary>Seconds between HEARTBEAT log lines; 0 writes none.</summary>
    public double HeartbeatSeconds { get; init; }

    /// <summary>A joined client that sends nothing for this long is dropped (the game pings every second).</summary>
    public double SilenceTimeoutSeconds { get; init; } = 10;

    /// <summary>A connection that has not finished hello and join within this long is dropped.</summary>
    public double HandshakeTimeoutSeconds { get; init; } = 5;

    /// <summary>Once the Master is seated, the match starts after this long even short of challengers.</summary>
    public double StartDelaySeconds { get; init; } = 30;

    /// <summary>A snapshot goes out every this many match ticks (50 Hz).</summary>
    public int SnapshotIntervalTicks { get; init; } = 2;

    /// <summary>Start at once with bots in every challenger seat; joins are refused.</summary>
    public bool BotsOnly { get; init; }

    /// <summary>Start only when the Master sends StartMatch.</summary>
    public bool ManualStart { get; init; }

    /// <summary>How many challengers the lobby waits for after the Master before it starts.</summary>
    public int WaitChallengers { get; init; } = 1;

    /// <summary>Connections held at once; more are told LOBBY_FULL.</summary>
    public int MaxClients { get; init; } = 16;

    /// <summary>Ends the run after this many server ticks (lobby included); 0 runs until the match ends.</summary>
    public long ExitAfterTicks { get; init; }

    /// <summary>The pot the match settles.</summary>
    public long Pot { get; init; } = 1000;

    /// <summary>The room directory to announce to; null runs the match unlisted.</summary>
    public string? AnnounceHost { get; init; }

    public int AnnouncePort { get; init; } = DefaultPort;

    /// <summary>The token the directory issued for this room, sent with each announce.</summary>
    public string? AnnounceToken { get; init; }

    public string? RoomId { get; init; }

    /// <summary>Whether <c>--help</c> was asked for.</summary>
    public bool Help { get; init; }

    /// <summary>Why the arguments were unusable; empty otherwise.</summary>
    public string Error { get; init; } = string.Empty;

    public static IReadOnlyList<string> Usage { get; } =
    [
        "Usage: Galtarex.Host.Serve [--scenario <name>] [--port <n>] [--seed <n>] [--pot <n>]",
        "       ... [--seats open|absent|bot[:class[:difficulty]],...] [--bots-only | --manual-start]",
        "       ... [--wait-challengers <n>] [--start-delay <s>] [--max-clients <n>] [--snapshot-every <ticks>]",
        "       ... [--silence-timeout <s>] [--handshake-timeout <s>] [--heartbeat <s>] [--exit-after-ticks <n>]",
        "       ... [--announce <host[:port]> [--announce-token <s>] [--room <id>]]",
        "       Galtarex.Host.Serve --help",
    ];

    /// <summary>Reads the command line; the first unusable argument leaves its reason in <see cref="Error"/>.</summary>
    public static ServeOptions Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var options = new ServeOptions();
        var i = 0;

        string Value()
        {
            var flag = args[i];
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                throw new FormatException($"{flag} needs a value");
            return args[++i];
        }

        long Whole(long min, long max = long.MaxValue)
        {
            var flag = args[i];
            var text = Value();
            if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < min || value > max)
                throw new FormatException($"{flag} expects a whole number from {min}{(max < long.MaxValue ? $" to {max}" : " up")}, got '{text}'");
            return value;
        }

        double Seconds()
        {
            var flag = args[i];
            var text = Value();
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value < 0)
                throw new FormatException($"{flag} expects a non-negative number of seconds, got '{text}'");
            return value;
        }

        try
        {
            for (; i < args.Length; i++)
            {
                options = args[i] switch
                {
                    "--help" or "-h" => options with { Help = true },
                    "--scenario" => options with { ScenarioName = Value() },
                    "--port" => options with { Port = (int)Whole(0, 65535) },
                    "--seed" => options with { Seed = ulong.TryParse(Value(), NumberStyles.None, CultureInfo.InvariantCulture, out var seed)
                        ? seed : throw new FormatException($"--seed expects a whole number, got '{args[i]}'") },
                    "--pot" => options with { Pot = Whole(0) },
                    "--seats" => options with { SeatPlan = RoomSeatPlan.Parse(Value()) },
                    "--bots-only" => options with { BotsOnly = true },
                    "--manual-start" => options with { ManualStart = true },
                    "--wait-challengers" => options with { WaitChallengers = (int)Whole(0, 100) },
                    "--start-delay" => options with { StartDelaySeconds = Seconds() },
                    "--max-clients" => options with { MaxClients = (int)Whole(1, 1000) },
                    "--snapshot-every" => options with { SnapshotIntervalTicks = (int)Whole(1, 50) },
                    "--silence-timeout" => options with { SilenceTimeoutSeconds = Seconds() },
                    "--handshake-timeout" => options with { HandshakeTimeoutSeconds = Seconds() },
                    "--heartbeat" => options with { HeartbeatSeconds = Seconds() },
                    "--exit-after-ticks" => options with { ExitAfterTicks = Whole(0) },
                    "--announce" => WithAnnounce(options, Value()),
                    "--announce-token" => options with { AnnounceToken = Value() },
                    "--room" => options with { RoomId = Value() },
                    _ => throw new FormatException($"unknown option '{args[i]}'"),
                };
            }
        }
        catch (FormatException exception)
        {
            return options with { Error = exception.Message };
        }
        return options;
    }

    /// <summary>The directory target: <c>host[:port]</c>, the last colon splitting, the port defaulting to <see cref="DefaultPort"/>.</summary>
    private static ServeOptions WithAnnounce(ServeOptions options, string target)
    {
        var separator = target.LastIndexOf(':');
        if (separator <= 0)
            return options with { AnnounceHost = target, AnnouncePort = DefaultPort };
        if (!int.TryParse(target[(separator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            throw new FormatException($"'{target[(separator + 1)..]}' is not a TCP port in --announce '{target}'");
        return options with { AnnounceHost = target[..separator], AnnouncePort = port };
    }
}
