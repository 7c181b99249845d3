/*
 * Rebuilds a recorded session from a jsonl command log. Each non-blank line is parsed as one JSON
 * object and routed by its "kind" field into the header, player joins, decoded commands,
 * state-hash checkpoints, authority-mutation ticks or a skipped count. Lists keep file order, and
 * everything is returned as one document after the last line.
 */
using System.Globalization;
using System.Text.Json;
using BrileTec.Simulation.Input;

namespace BrileTec.Simulation.Replay;

/// <summary>
/// Reads a jsonl command log written by <see cref="CommandLogWriter"/> back into an ordered
/// command list + recorded state-hash checkpoints, for the deterministic replay harness.
/// </summary>
public static class CommandLogReader
{
    public static CommandLogDocument Load(string filePath)
    {
        var codec = new CommandCodec();
        CommandLogHeader? header = null;
        var players = new List<CommandLogPlayerJoin>();
        var commands = new List<ICommand>();
        var stateHashes = new List<(int Tick, ulong Hash)>();
        var authorityMutations = new List<int>();
        var skipped = 0;

        // ReadLines streams the file lazily instead of loading it whole.
        foreach (var line in File.ReadLines(filePath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Disposed each iteration; a malformed line throws JsonException and aborts the whole
            // load.
            using var doc = JsonDocument.Parse(line);
            JsonElement root = doc.RootElement;
            var kind = root.GetProperty("kind").GetString();

            switch (kind)
            {
                // A later header line replaces an earlier one, so the header's position does not
                // matter.
                case "header":
                    var version = root.GetProperty("version").GetInt32();
                    var seed = ParseHexULong(root.GetProperty("seed").GetString());
                    var tickRate = root.GetProperty("tickRate").GetInt32();
                    // An absent contentHash or a JSON null both yield null.
                    var contentHash = root.TryGetProperty("contentHash", out var ch) ? ch.GetString() : null;
                    header = new CommandLogHeader(version, seed, tickRate, contentHash);
                    break;
                case "playerJoin":
                    players.Add(new CommandLogPlayerJoin(
                        root.GetProperty("tick").GetInt32(),
                        root.GetProperty("playerId").GetInt32(),
                        root.GetProperty("name").GetString() ?? ""));
                    break;
                case "command":
                    var typeName = root.GetProperty("type").GetString()
                                   ?? throw new InvalidOperationException("command line missing type");
                    // The command's tick field is not read here; only the type name and payload go
                    // to the codec.
                    commands.Add(codec.Decode(typeName, root.GetProperty("payload")));
                    break;
                case "stateHash":
                    stateHashes.Add((root.GetProperty("tick").GetInt32(),
                        ParseHexULong(root.GetProperty("hash").GetString())));
                    break;
                case "authorityMutation":
                    authorityMutations.Add(root.GetProperty("tick").GetInt32());
                    break;
                case "skipped":
                    // Only counted, since skipped records hold no payload to replay.
                    skipped++;
                    break;
                default:
                    throw new InvalidOperationException($"Unknown command-log record kind '{kind}'.");
            }
        }

        // Checked after the loop, so an empty or blank-only file fails here.
        if (header is null)
        {
            throw new InvalidOperationException($"Command log '{filePath}' has no header line.");
        }

        return new CommandLogDocument(header, players, commands, stateHashes, authorityMutations, skipped);
    }

    /// <summary>
    /// Parses unprefixed hex, e.g. "00000000000000ff" gives 255; a null string throws.
    /// </summary>
    private static ulong ParseHexULong(string? text)
        => ulong.Parse(text ?? throw new InvalidOperationException("missing hex value"),
            NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}
