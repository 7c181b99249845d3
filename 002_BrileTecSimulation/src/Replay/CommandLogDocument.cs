/*
 * Reads a command log stored as one JSON record per line into a CommandLogDocument, then strictly
 * checks whether a version-2 recording fully covers a run. CommandLogReader.Load streams the
 * non-blank lines and branches on each record's kind. It collects the header, joins, commands,
 * accepted and dispatched entries, state hashes and the terminal record, and throws on content it
 * refuses. ValidateRequired is then called on the loaded document. It compares the header
 * identity, the terminal's counts, the hash cadence and the accepted/dispatch ordering against an
 * expected identity and final tick, throwing InvalidDataException at the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileTec.Simulation.Input;

namespace BrileTec.Simulation.Replay;

/// <summary>The complete contents of one command log file.</summary>
/// <param name="Header">Seed/format metadata.</param>
/// <param name="PlayerJoins">Confirmed lifecycle records in file order.</param>
/// <param name="Commands">Commands dispatched while recording, in order.</param>
/// <param name="StateHashes">Hashes recorded at the log's interval.</param>
/// <param name="AuthorityMutationTicks">Mutation confessions, replay-relevant only historically.</param>
/// <param name="SkippedRecords">Records marked as skipped in the file.</param>
public sealed record CommandLogDocument(
    CommandLogHeader Header,
    IReadOnlyList<CommandLogPlayerJoin> PlayerJoins,
    IReadOnlyList<ICommand> Commands,
    IReadOnlyList<(int Tick, ulong Hash)> StateHashes,
    IReadOnlyList<int> AuthorityMutationTicks,
    int SkippedRecords = 0)
{
    /// <summary>Durably accepted contract commands; Commands remains the dispatch projection.</summary>
    public IReadOnlyList<CommandLogAccepted> AcceptedCommands { get; init; } = [];
    /// <summary>Durable materialization/dispatch boundaries between them; absent from v1.</summary>
    public IReadOnlyList<CommandLogDispatched> DispatchedCommands { get; init; } = [];
    /// <summary>Terminal integrity record; absent means an interrupted v2 recording.</summary>
    public CommandLogTerminal? Terminal { get; init; }
    /// <summary>Non-blank records in the file.</summary>
    public int RecordCount { get; init; }

    /// <summary>Strictly validates a launch-required v2 recording against the expected identity at the simulation's final tick.</summary>
    public void ValidateRequired(CommandLogIdentity expected, int finalTick)
    {
        // The expectation is validated first, so a malformed expectation fails before any part of
        // the log is judged.
        expected.Validate();
        // Version 1 logs always fail here. A zero seed or a non-positive tick rate is also treated
        // as a broken header.
        if (Header.Version != 2 || Header.Identity != expected || Header.ContentHash != expected.ContentDigest ||
            Header.Seed == 0 || Header.TickRate <= 0)
        {
            throw new System.IO.InvalidDataException("Required replay identity differs; legacy logs are diagnostic only.");
        }
        // RecordCount includes the terminal line itself, so the terminal's own count must be one
        // less. Every accepted command needs exactly one dispatch record. The hash count must
        // equal finalTick divided by the interval, e.g. finalTick 300 with interval 30 needs 10
        // hashes.
        if (Terminal is not { } terminal || terminal.FinalTick != finalTick || finalTick <= 0 ||
            finalTick % expected.HashIntervalTicks != 0 ||
            terminal.RecordCount != RecordCount - 1 || terminal.AcceptedCommands != AcceptedCommands.Count ||
            terminal.DispatchedCommands != DispatchedCommands.Count ||
            Commands.Count != AcceptedCommands.Count || DispatchedCommands.Count != AcceptedCommands.Count ||
            terminal.Hashes != StateHashes.Count || StateHashes.Count != finalTick / expected.HashIntervalTicks ||
            SkippedRecords != 0 || AuthorityMutationTicks.Count != 0)
        {
            throw new System.IO.InvalidDataException("Required replay is incomplete or its terminal coverage differs.");
        }
        // Hashes must fall exactly on each interval in order, e.g. 30, 60, …, 300. Together with
        // the count check, this makes the last hash land on finalTick.
        for (var index = 0; index < StateHashes.Count; index++)
        {
            if (StateHashes[index].Tick != (index + 1) * expected.HashIntervalTicks)
                throw new System.IO.InvalidDataException("Required replay hash coverage is incomplete or unordered.");
        }
        // The list cannot be empty here: finalTick is positive and a multiple of the interval, so
        // at least one hash was required.
        if (StateHashes[^1].Hash != terminal.FinalHash)
            throw new System.IO.InvalidDataException("Required replay terminal hash differs.");
        // These running maxima enforce non-decreasing ticks in file order. The set rejects a
        // sequence number dispatched twice.
        var acceptedTick = 0;
        var dispatchedTick = 0;
        var seenDispatch = new HashSet<long>();
        for (var index = 0; index < AcceptedCommands.Count; index++)
        {
            var accepted = AcceptedCommands[index];
            // Sequences must run 1, 2, 3… with no gaps. Because acceptedTick starts at 0, a
            // negative first tick fails. Accepted ticks may repeat but never go back, and must
            // stay below finalTick.
            if (accepted.Sequence != index + 1 || accepted.AcceptedTick < acceptedTick || accepted.AcceptedTick >= finalTick)
                throw new System.IO.InvalidDataException("Required replay accepted order differs.");
            acceptedTick = accepted.AcceptedTick;
        }
        foreach (var dispatched in DispatchedCommands)
        {
            // Each sequence must be in range and appear once. Since the counts already match, this
            // means every accepted command is dispatched exactly once. Dispatch ticks are
            // positive, non-decreasing and at most finalTick.
            if (dispatched.Sequence <= 0 || dispatched.Sequence > AcceptedCommands.Count || !seenDispatch.Add(dispatched.Sequence) ||
                dispatched.DispatchTick <= 0 || dispatched.DispatchTick < dispatchedTick || dispatched.DispatchTick > finalTick)
                throw new System.IO.InvalidDataException("Required replay application order differs.");
            // The range check above makes this index cast and lookup valid.
            var accepted = AcceptedCommands[(int)dispatched.Sequence - 1];
            // A command accepted at tick 10 with requested tick 12 must dispatch at 12 or later.
            // If its requested tick is 5, it must dispatch at 11 or later.
            if (dispatched.DispatchTick <= accepted.AcceptedTick || dispatched.DispatchTick < accepted.Command.Tick)
                throw new System.IO.InvalidDataException("Required replay application precedes acceptance or its requested tick.");
            dispatchedTick = dispatched.DispatchTick;
        }
        // Joins must fall in [0, finalTick), and each player id may join only once.
        if (PlayerJoins.Any(join => join.Tick < 0 || join.Tick >= finalTick) ||
            PlayerJoins.Select(join => join.PlayerId).Distinct().Count() != PlayerJoins.Count)
            throw new System.IO.InvalidDataException("Required replay contains unsupported player lifecycle changes.");
    }
}

/// <summary>Loads any valid-JSON-per-line command log into structured data without touching simulation state.</summary>
public static class CommandLogReader
{
    /// <summary>Reads an entire log; unsupported versions and unknown record kinds are rejected, all records must parse.</summary>
    public static CommandLogDocument Load(string filePath)
    {
        var codec = new CommandCodec();
        CommandLogHeader? header = null;
        var joins = new List<CommandLogPlayerJoin>();
        var commands = new List<ICommand>();
        var hashes = new List<(int, ulong)>();
        var mutationTicks = new List<int>();
        var skipped = 0;
        var recordCount = 0;
        var accepted = new List<CommandLogAccepted>();
        var dispatched = new List<CommandLogDispatched>();
        CommandLogTerminal? terminal = null;

        // Lines are read lazily, so a failure stops reading partway through the file.
        foreach (var rawLine in File.ReadLines(filePath))
        {
            // Blank lines are neither parsed nor counted in RecordCount.
            if (string.IsNullOrWhiteSpace(rawLine)) continue;
            // Any non-blank line after a terminal is an error, so the terminal must be the last
            // record.
            if (terminal != null)
                throw new InvalidDataException("Records follow the replay terminal.");
            // The count covers the header and terminal too, matching the RecordCount - 1 rule in
            // ValidateRequired.
            recordCount++;
            // Each line is parsed on its own; malformed JSON on any line aborts the whole load.
            using var document = System.Text.Json.JsonDocument.Parse(rawLine);
            var root = document.RootElement;
            // CommandLogWriter names the record kind "type" and a command's type "commandType";
            // older logs used "kind" and "type". A record carrying "kind" is read the older way.
            var legacy = root.TryGetProperty("kind", out var legacyKind);
            // In the current layout, a missing "type" property throws instead of producing a null
            // kind.
            var kind = legacy ? legacyKind.GetString() : root.GetProperty("type").GetString();
            var commandTypeName = legacy ? "type" : "commandType";
            switch (kind)
            {
                case "header":
                    // The header must be the first non-blank record and may appear only once.
                    if (header != null || recordCount != 1) throw new InvalidDataException("Duplicate or misplaced replay header.");
                    header = new(
                        root.GetProperty(legacy ? "version" : "format").GetInt32(),
                        ParseHexULong(root.GetProperty("seed").GetString()),
                        root.GetProperty("tickRate").GetInt32(),
                        root.TryGetProperty(legacy ? "contentHash" : "content", out var contentHash) ? contentHash.GetString() : null)
                    {
                        // A header without an identity gets null, which can never equal a
                        // validated expectation.
                        Identity = root.TryGetProperty("identity", out var identity)
                            ? System.Text.Json.JsonSerializer.Deserialize<CommandLogIdentity>(identity) : null,
                    };
                    // The version is checked after construction, so unsupported formats still fail
                    // before any further record is read.
                    if (header.Version is not 1 and not 2) throw new InvalidDataException("Unsupported replay format.");
                    break;
                case "playerJoin":
                    joins.Add(new(
                        root.GetProperty("tick").GetInt32(),
                        root.GetProperty("playerId").GetInt32(),
                        root.GetProperty("name").GetString() ?? ""));
                    break;
                case "command":
                    {
                        var type = root.GetProperty(commandTypeName).GetString();
                        // Portable combat commands are refused outright with this error code
                        // rather than decoded.
                        if (type == nameof(ImportPortableCombatProfileCommand) ||
                            type == nameof(ReservePortableCombatActorCommand))
                            throw new InvalidDataException("portable_private_replay_required");
                        // A guarded input must carry an object payload whose InnerType is a string
                        // naming a catalogued command type. That inner type may not be a portable
                        // command or another guarded wrapper.
                        if (type == nameof(ConversationGuardedInputCommand))
                        {
                            var payload = root.GetProperty("payload");
                            if (payload.ValueKind != System.Text.Json.JsonValueKind.Object ||
                                !payload.TryGetProperty("InnerType", out var innerTypeProperty) ||
                                innerTypeProperty.ValueKind != System.Text.Json.JsonValueKind.String)
                                throw new InvalidDataException("portable_private_replay_required");
                            var innerType = innerTypeProperty.GetString();
                            if (innerType is nameof(ImportPortableCombatProfileCommand) or
                                nameof(ReservePortableCombatActorCommand) or nameof(ConversationGuardedInputCommand) or null ||
                                !SimulationCommandCatalog.Types.Any(item => item.Name == innerType))
                                throw new InvalidDataException("portable_private_replay_required");
                        }
                        // A command record without a type string throws here, before decoding.
                        var decoded = codec.Decode(
                            type ?? throw new InvalidOperationException("command line missing type"),
                            root.GetProperty("payload"));
                        commands.Add(decoded);
                        // Since the header must come first, v1 logs never fill this list, while v2
                        // logs keep Commands and AcceptedCommands parallel.
                        if (header?.Version == 2)
                            accepted.Add(new(root.GetProperty("acceptedTick").GetInt32(), root.GetProperty("sequence").GetInt64(), decoded));
                        break;
                    }
                case "dispatched":
                    // Dispatch records are collected whatever the version; only ValidateRequired
                    // checks them.
                    dispatched.Add(new(root.GetProperty("dispatchTick").GetInt32(), root.GetProperty("sequence").GetInt64()));
                    break;
                case "terminal":
                    // Legacy and current terminals carry the same six values under different field
                    // names.
                    terminal = legacy
                        ? new(root.GetProperty("finalTick").GetInt32(), ParseHexULong(root.GetProperty("finalHash").GetString()), root.GetProperty("recordCount").GetInt32(), root.GetProperty("acceptedCommands").GetInt32(), root.GetProperty("dispatchedCommands").GetInt32(), root.GetProperty("hashes").GetInt32())
                        : new(root.GetProperty("finalTick").GetInt32(), ParseHexULong(root.GetProperty("hash").GetString()), root.GetProperty("records").GetInt32(), root.GetProperty("accepted").GetInt32(), root.GetProperty("applied").GetInt32(), root.GetProperty("hashes").GetInt32());
                    break;
                case "replayGap":
                    // A gap record makes the whole log unreadable with the same code used for
                    // portable commands.
                    throw new InvalidDataException("portable_private_replay_required");
                case "stateHash":
                    // Hash values are stored as hexadecimal strings.
                    hashes.Add((root.GetProperty("tick").GetInt32(), ParseHexULong(root.GetProperty("hash").GetString())));
                    break;
                case "authorityMutation":
                    // These ticks are kept so ValidateRequired can reject any log containing them.
                    mutationTicks.Add(root.GetProperty("tick").GetInt32());
                    break;
                case "skipped":
                    // Skipped records are counted but their contents are never read.
                    skipped++;
                    break;
                default:
                    // Unknown kinds throw InvalidOperationException, not InvalidDataException, so
                    // callers catching only the latter will miss them.
                    throw new InvalidOperationException($"Unknown command-log record kind '{kind}'.");
            }
        }
        // A file with no non-blank lines, or with no header at all, fails here.
        if (header is null)
            throw new InvalidOperationException($"Command log '{filePath}' has no header line.");
        return new CommandLogDocument(header, joins, commands, hashes, mutationTicks, skipped)
        {
            AcceptedCommands = accepted,
            DispatchedCommands = dispatched,
            Terminal = terminal,
            RecordCount = recordCount,
        };
    }

    /// <summary>
    /// The text must be bare hex digits, e.g. "ff" gives 255. A missing value throws, and more than
    /// 16 digits overflows.
    /// </summary>
    private static ulong ParseHexULong(string? text)
        => ulong.Parse(text ?? throw new InvalidOperationException("missing hex value"),
            System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
}
