using System.Globalization;
using System.Reflection;

namespace Galtarex.Game;

/// <summary>
/// The command line, read once. Options are case-sensitive and spelled out — no abbreviations —
/// because this is how repeatable runs are recorded (fixed-seed scripts; the screenshot command
/// extends this rather than replacing it).
/// </summary>
public sealed record GameOptions
{
    /// <summary>What the process was asked to do.</summary>
    public GameMode Mode { get; init; }

    /// <summary>Why the arguments were unusable; empty otherwise.</summary>
    public string Error { get; init; } = string.Empty;

    /// <summary>
    /// Which content pack to load — its name, case-insensitively. Null keeps
    /// the production tree; the names are the folders under
    /// <c>Content/Definitions/Scenarios/</c>: <c>developer</c>, <c>tutorial</c> and
    /// <c>advanced</c> in the shipped tree.
    /// </summary>
    public string? ScenarioName { get; init; }

    /// <summary>
    /// The seed the match's RNG streams are split from; null draws one at random from the
    /// operating system. A seed fixes the match only together with scripted input.
    /// </summary>
    public ulong? Seed { get; init; }

    /// <summary>The pot to play for: 1000 unless asked otherwise.</summary>
    public long Pot { get; init; } = 1000;

    /// <summary>
    /// The server to join, when <see cref="Mode"/> is <see cref="GameMode.Join"/> — the host from
    /// a full <c>host[:port]</c> target.
    /// </summary>
    public string? JoinHost { get; init; }

    /// <summary>The TCP port that host listens on.</summary>
    public int JoinPort { get; init; } = 47777;

    /// <summary>The Battlefield the game process contacts for identity, catalogues and room listings.</summary>
    public string? DirectoryHost { get; init; }

    /// <summary>The port given with the directory host; null when none was given.</summary>
    public int? DirectoryPort { get; init; }

    /// <summary>Whether a join connects as the Master or a challenger.</summary>
    public string Role { get; init; } = "master";

    /// <summary>The player's in-world name.</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>Whether <c>--name</c> was given at all.</summary>
    public bool NameGiven { get; init; }

    /// <summary>The class the player wants; empty lists the server's roster.</summary>
    public string ClassId { get; init; } = string.Empty;

    /// <summary>Run for this many simulated seconds, then exit — the smoke-test hook.</summary>
    public float? SmokeSeconds { get; init; }

    /// <summary>
    /// Where to write a screenshot chosen by content — never a timed screenshot.
    /// </summary>
    public string? Screenshot { get; init; }

    /// <summary>The <c>--help</c>/<c>--version</c> text.</summary>
    public static IReadOnlyList<string> Usage { get; } =
    [
        "Usage: Galtarex.Game [--directory <host[:port]>]                       # the Battlefield browser",
        "       Galtarex.Game --scenario <name> [--seed <n>] [--pot <n>]        # a local match",
        "       Galtarex.Game --join <host[:port]> [--role master|challenger] [--name <s>] [--class <s>]",
        "       Galtarex.Game --help | --version",
        "       ... [--smoke <seconds>] [--screenshot <path>]"
    ];

    /// <summary>The <c>--version</c> line: this executable's assembly version.</summary>
    public static string VersionLine =>
        $"{nameof(Galtarex)}.{nameof(Game)} {typeof(GameOptions).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? typeof(GameOptions).Assembly.GetName().Version?.ToString() ?? "unknown"}";

    /// <summary>
    /// Reads the command line; an unusable argument leaves its reason in <see cref="Error"/>.
    /// </summary>
    public static GameOptions Parse(string[] args)
    {
        // A null array throws. An empty one passes both loops and returns the defaults with no
        // error and the default Mode.
        ArgumentNullException.ThrowIfNull(args);

        var options = new GameOptions();
        var local = false;

        // help and version settle the matter wherever they appear — including beside an error
        // elsewhere: "--seed" should never hide the usage text.
        foreach (var argument in args)
        {
            // This scan matches every argument, values included, so "--name -h" shows the usage
            // text rather than naming a player.
            if (argument is "--help" or "-h" or "-?")
            {
                return options with { Mode = GameMode.Help };
            }

            if (argument == "--version")
            {
                return options with { Mode = GameMode.Version };
            }
        }

        // Flags are read left to right, and a repeated flag overwrites the earlier one. The first
        // bad argument returns at once with Error set, Mode left at its default, and whatever was
        // read before it kept.
        for (var i = 0; i < args.Length; i++)
        {
            var flag = args[i];

            switch (flag)
            {
                case "--scenario":
                    // On success TryValue moves i onto the value, so the loop's own increment
                    // lands on the next flag.
                    if (!TryValue(args, ref i, flag, out var scenario, out var scenarioError))
                    {
                        return options with { Error = scenarioError };
                    }

                    options = options with { ScenarioName = scenario };
                    // Any of --scenario, --seed or --pot marks the run as a local match, unless a
                    // join target wins at the end.
                    local = true;
                    break;

                case "--seed":
                    if (!TryValue(args, ref i, flag, out var seed, out var seedError))
                    {
                        return options with { Error = seedError };
                    }

                    // A negative seed such as "-5" gets here, because TryValue only refuses values
                    // starting with "--". It then fails this parse.
                    if (!ulong.TryParse(seed, out var parsedSeed))
                    {
                        return options with { Error = $"{flag} expects a whole number, got '{seed}'" };
                    }

                    options = options with { Seed = parsedSeed };
                    local = true;
                    break;

                case "--pot":
                    if (!TryValue(args, ref i, flag, out var pot, out var potError))
                    {
                        return options with { Error = potError };
                    }

                    // Zero is accepted as a pot; only negatives and non-integers are refused.
                    if (!long.TryParse(pot, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPot) ||
                        parsedPot < 0)
                    {
                        return options with
                        {
                            Error = $"{flag} expects a non-negative whole number, got '{pot}'"
                        };
                    }

                    options = options with { Pot = parsedPot };
                    local = true;
                    break;

                case "--directory":
                case "--join":
                    // TryValue's own message is dropped for one that also shows the expected
                    // host:port shape.
                    if (!TryValue(args, ref i, flag, out var target, out _))
                    {
                        return options with { Error = $"{flag} needs a host, optionally host:port" };
                    }

                    // A join defaults to port 47777 and the directory to 0. TrySplitHostPort
                    // accepts only 1–65535 from text, so 0 can only mean no port was given, and it
                    // becomes null below.
                    if (!TrySplitHostPort(target, flag == "--join" ? 47777 : 0, out var host, out var port, out var portError))
                    {
                        return options with { Error = $"{portError} in {flag} '{target}'" };
                    }

                    if (flag == "--join")
                    {
                        options = options with { JoinHost = host, JoinPort = port };
                    }
                    else
                    {
                        options = options with { DirectoryHost = host, DirectoryPort = port == 0 ? null : port };
                    }

                    break;

                case "--role":
                    if (!TryValue(args, ref i, flag, out var role, out var roleError))
                    {
                        return options with { Error = roleError };
                    }

                    // The role is compared and stored trimmed and lower-cased, so " Challenger" is
                    // accepted and kept as "challenger".
                    if (role.Trim().ToLowerInvariant() is not ("master" or "challenger"))
                    {
                        return options with
                        {
                            Error = $"{flag} must be 'master' or 'challenger', got '{role}'"
                        };
                    }

                    options = options with { Role = role.Trim().ToLowerInvariant() };
                    break;

                case "--name":
                    if (!TryValue(args, ref i, flag, out var name, out var nameError))
                    {
                        return options with { Error = nameError };
                    }

                    // An empty argument is accepted as a value, so NameGiven can be true with an
                    // empty DisplayName.
                    options = options with { DisplayName = name, NameGiven = true };
                    break;

                case "--class":
                    if (!TryValue(args, ref i, flag, out var classId, out var classError))
                    {
                        return options with { Error = $"{classError} (the server lists its own on refusal)" };
                    }

                    options = options with { ClassId = classId };
                    break;

                case "--smoke":
                    if (!TryValue(args, ref i, flag, out var smoke, out _))
                    {
                        return options with { Error = $"{flag} needs a number of seconds" };
                    }

                    // Zero and negatives are refused. The invariant culture reads "2.5" the same
                    // whatever the machine's locale.
                    if (!float.TryParse(smoke, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds <= 0)
                    {
                        return options with
                        {
                            Error = $"{flag} expects a positive number of seconds, got '{smoke}'"
                        };
                    }

                    options = options with { SmokeSeconds = seconds };
                    break;

                case "--screenshot":
                    if (!TryValue(args, ref i, flag, out var shot, out var shotError))
                    {
                        return options with { Error = shotError };
                    }

                    options = options with { Screenshot = shot };
                    break;

                default:
                    // A bare word that no flag consumed as its value also lands here.
                    return options with { Error = $"unknown option '{flag}'" };
            }
        }

        // A join target wins over the local-match flags, so "--join h --scenario x" runs a join.
        // With neither, Mode keeps its default, which covers directory-only and empty command
        // lines.
        if (options.JoinHost is not null)
        {
            return options with { Mode = GameMode.Join };
        }

        return local ? options with { Mode = GameMode.LocalMatch } : options;
    }

    private static bool TrySplitHostPort(string target, int defaultPort, out string host, out int port, out string? error)
    {
        host = target;
        port = defaultPort;
        error = null;

        // The last colon splits, so "host:8080" gives host "host" and port 8080. No colon, or a
        // colon in first place, leaves the whole target as the host with the default port.
        var separator = target.LastIndexOf(':');
        if (separator <= 0)
        {
            return true;
        }

        var text = target[(separator + 1)..];
        // A trailing colon ("host:") leaves an empty port text and fails here rather than falling
        // back to the default.
        if (!int.TryParse(text, out var parsed) || parsed is < 1 or > 65535)
        {
            error = $"'{text}' is not a TCP port";
            return false;
        }

        host = target[..separator];
        port = parsed;
        return true;
    }

    /// <summary>
    /// The value following a flag, or an error naming the flag.
    /// </summary>
    private static bool TryValue(string[] args, ref int index, string flag, out string value, out string? error)
    {
        // A next argument starting with "--" is taken as the following flag, not as this one's
        // value, so "--name --seed 3" reports that --name needs a value. Single-dash words are
        // accepted as values.
        if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            value = args[++index];
            error = null;
            return true;
        }

        value = string.Empty;
        error = $"{flag} needs a value";
        return false;
    }
}
