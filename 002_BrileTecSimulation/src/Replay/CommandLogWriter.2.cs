using System.Text.Json;
using BrileTec.Simulation.Input;

namespace BrileTec.Simulation.Replay;

/// <summary>
/// Opt-in runtime capture of every command the server input pipeline applies, as a
/// deterministic jsonl log replayable by <see cref="CommandLogReader"/>.
///
/// Enable with env var <c>ALDETO_RECORD_INPUTS=1</c>. Optional <c>ALDETO_RECORD_INPUTS_DIR</c>
/// overrides the output directory (default: <c>&lt;process base dir&gt;/.input-logs</c>).
///
/// One line per record, flushed synchronously as it is written so a crashed/killed server still
/// leaves a usable log.
/// </summary>
public sealed class CommandLogWriter : IDisposable
{
    public const string EnableEnvVar = "ALDETO_RECORD_INPUTS";
    public const string DirectoryEnvVar = "ALDETO_RECORD_INPUTS_DIR";

    public string FilePath { get; }

    /// <summary>
    /// Shared across instances and only ever incremented, so two logs made in the same second by
    /// one process still get different names.
    /// </summary>
    private static int s_fileCounter;  // disambiguates multiple logs created in one second/pid
    private readonly object _sync = new();  // serializes writes to the underlying stream.

    private readonly CommandCodec _codec;
    private readonly StreamWriter _writer;
    /// <summary>
    /// Volatile so the unlocked early-out in WriteLine sees a failure recorded by another thread.
    /// </summary>
    private volatile bool _failed;
    private int _skippedRecords;

    private CommandLogWriter(string filePath, CommandCodec codec)
    {
        FilePath = filePath;
        _codec = codec;
        // FileShare.Read lets the log be read back while the server is still writing it.
        _writer = new StreamWriter(File.Open(filePath, FileMode.Create, FileAccess.Write, FileShare.Read));
    }

    /// <summary>Create a log at an explicit path. Header line is written immediately.</summary>
    public static CommandLogWriter Create(string filePath, ulong seed, int tickRate, string? contentHash = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var log = new CommandLogWriter(filePath, new CommandCodec());
        log.WriteHeader(seed, tickRate, contentHash);
        return log;
    }

    /// <summary>
    /// Create a log if <see cref="EnableEnvVar"/> is set, else null. Safe to call
    /// unconditionally from bootstrap — returns null (and logs nothing) when disabled.
    /// Never throws: a capture failure must not take the game server down.
    /// </summary>
    public static CommandLogWriter? CreateFromEnvironment(ulong seed, int tickRate, string? contentHash = null)
    {
        var enabled = Environment.GetEnvironmentVariable(EnableEnvVar);
        // Only "1", "true" or "yes" enable capture, and the match is case-sensitive.
        if (enabled != "1" && enabled != "true" && enabled != "yes")
        {
            return null;
        }

        try
        {
            var directory = Environment.GetEnvironmentVariable(DirectoryEnvVar);
            if (string.IsNullOrWhiteSpace(directory))
            {
                directory = Path.Combine(AppContext.BaseDirectory, ".input-logs");
            }

            Directory.CreateDirectory(directory);
            var counter = Interlocked.Increment(ref s_fileCounter);
            // For example, "inputs-20240101-120000-4242-1.jsonl"; the timestamp is UTC.
            var fileName = $"inputs-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}-{counter}.jsonl";
            var log = new CommandLogWriter(Path.Combine(directory, fileName), new CommandCodec());
            log.WriteHeader(seed, tickRate, contentHash);
            return log;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void WriteHeader(ulong seed, int tickRate, string? contentHash)
        => WriteLine(new
        {
            kind = "header",
            version = CommandLogWriter.FormatVersion,
            seed = seed.ToString("x16"),
            tickRate,
            contentHash,
            recordedAtUtc = DateTime.UtcNow.ToString("O"),
        });

    /// <summary>
    /// Record a command that was actually applied (i.e. passed server validation). A command
    /// whose payload cannot be serialized generically is skipped with a diagnostic line
    /// rather than corrupting the log.
    /// </summary>
    public void RecordCommand(ICommand command)
    {
        try
        {
            WriteLine(new
            {
                kind = "command",
                tick = command.Tick,
                type = _codec.GetTypeName(command),
                payload = _codec.EncodePayload(command),
            });
        }
        catch (Exception ex)
        {
            // Counted outside the lock, so concurrent skips can lose increments.
            _skippedRecords++;
            // The skipped line goes through the same guarded write, so if that write fails too,
            // the writer simply latches into the failed state.
            WriteLine(new
            {
                kind = "skipped",
                tick = command.Tick,
                reason = ex.GetType().Name,
            });
        }
    }

    public void RecordPlayerJoin(int tick, int playerId, string name)
        => WriteLine(new
        {
            kind = "playerJoin",
            tick,
            playerId,
            name,
        });

    public void RecordStateHash(int tick, ulong hash)
        => WriteLine(new
        {
            kind = "stateHash",
            tick,
            hash = hash.ToString("x16"),
        });

    /// <summary>
    /// Records a direct replication authority-write boundary that old command-only logs do not
    /// contain.
    /// </summary>
    public void RecordAuthorityMutation(int tick)
        => WriteLine(new
        {
            kind = "authorityMutation",
            tick,
        });

    public int SkippedRecords => _skippedRecords;

    private void WriteLine<T>(T record)
    {
        // After the first write failure every later record is dropped, including the skipped
        // diagnostics, leaving a truncated log.
        if (_failed)
        {
            return;
        }

        lock (_sync)
        {
            try
            {
                _writer.WriteLine(JsonSerializer.Serialize(record));
                // Flushing after every line costs throughput but keeps the file usable when the
                // process is killed.
                _writer.Flush();
            }
            catch (Exception)
            {
                // Never let a logging fault propagate into the authoritative tick pump.
                _failed = true;
            }
        }
    }

    public void Dispose()
    {
        // Taking the lock means Dispose waits for any in-flight write, but a write attempted after
        // disposal throws inside WriteLine and marks the writer failed.
        lock (_sync)
        {
            try
            {
                _writer.Dispose();
            }
            catch (IOException)
            {
                // ignored — best-effort close at server shutdown
            }
        }
    }

    /// <summary>Bumped when the on-disk log schema changes.</summary>
    public const int FormatVersion = 1;
}
