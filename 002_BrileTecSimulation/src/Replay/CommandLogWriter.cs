/*
 * Streams a replay log as JSON Lines, one serialized record per line, flushed after every write.
 * Two modes share the WriteLine path. Best-effort writers from Create or CreateFromEnvironment
 * swallow write failures and log gaps. Required writers from CreateRequired throw on any failure
 * and enforce ordering. In required mode each command is recorded by RecordAcceptedCommand,
 * reported once through RecordDispatchedCommands, hashed by RecordRequiredHash at every multiple
 * of the identity's hash interval, and sealed by CompleteRequired, which checks these counts
 * before writing a terminal record.
 */
using System.Text.Json;
using BrileTec.Simulation.Input;

namespace BrileTec.Simulation.Replay;

/// <summary>
/// 입력 재생 로그를 디스크에 스트리밍합니다.
///
/// DI 서비스가 아닙니다 — 환경변수(ALDETO_RECORD_INPUTS=1)로 켜질 때만 생성되는
/// 진단 도구입니다.
/// </summary>
public sealed class CommandLogWriter : IDisposable
{
    public const string EnableEnvVar = "ALDETO_RECORD_INPUTS";
    public const string DirectoryEnvVar = "ALDETO_RECORD_INPUTS_DIR";
    public const int FormatVersion = 1;
    // 같은 초에 같은 pid가 두 번 생성해도 공유 파일에 쓰지 않는다.
    private static int s_fileCounter;

    private readonly object _sync = new();
    private readonly CommandCodec _codec;
    private readonly StreamWriter _writer;
    /// <summary>
    /// Set by the first write exception or a broken hash cadence. Afterwards best-effort writers
    /// silently drop records and required writers throw. It is volatile because WriteLine reads it
    /// before taking the lock.
    /// </summary>
    private volatile bool _failed;
    /// <summary>
    /// Updated with Interlocked and read through SkippedRecords, so other threads can see the gap
    /// count without the lock.
    /// </summary>
    private int _skippedRecords;
    /// <summary>
    /// Set only by CreateRequiredCore, and it switches every public method into strict mode.
    /// </summary>
    private bool _required;
    private bool _completed;
    /// <summary>
    /// Counts lines written successfully, header included. The terminal record reports the value
    /// before its own line is added, so header, two commands, two dispatches and one hash give 6.
    /// </summary>
    private int _recordCount;
    public const int RequiredFormatVersion = 2;
    /// <summary>
    /// Number of required hashes so far. The next one is expected at (_hashes + 1) *
    /// HashIntervalTicks.
    /// </summary>
    private int _hashes;
    private int _lastHashTick;
    private ulong _lastHash;
    private CommandLogIdentity? _identity;
    /// <summary>
    /// Starts at 0, so accepted ticks may repeat or rise but never fall, and a negative first tick
    /// is rejected.
    /// </summary>
    private int _lastAcceptedTick;
    /// <summary>
    /// Keyed by reference, so the same command instance cannot be accepted twice, while two
    /// equal-valued instances can.
    /// </summary>
    private readonly Dictionary<ICommand, long> _acceptedSequences =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Sequences already dispatched, which blocks a second dispatch of one command.
    /// </summary>
    private readonly HashSet<long> _appliedSequences = new();

    public string FilePath { get; }

    private CommandLogWriter(string filePath, CommandCodec codec, Stream? stream = null)
    {
        FilePath = filePath;
        _codec = codec;
        // 기존 로그를 덮어쓰지 않도록 새 파일로만 연다. 다른 프로세스는 읽기만 할 수 있다.
        Stream baseStream = stream
            ?? File.Open(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        _writer = new StreamWriter(baseStream);
    }

    public static CommandLogWriter Create(string filePath, ulong seed, int tickRate,
        string? contentHash = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        string? dir = Path.GetDirectoryName(filePath);
        // Only a path with a parent directory creates one. Because the file opens with CreateNew,
        // an existing log makes Create throw.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var writer = new CommandLogWriter(filePath, new CommandCodec());
        writer.WriteHeader(seed, tickRate, contentHash);
        return writer;
    }

    /// <summary>환경변수로 켜진 경우에만 writer를 만들고, 아니면 null.</summary>
    public static CommandLogWriter? CreateFromEnvironment(ulong seed, int tickRate,
        string? contentHash = null)
    {
        string? enabled = Environment.GetEnvironmentVariable(EnableEnvVar);
        // Only the exact strings 1, true or yes enable recording, so TRUE returns null.
        if (enabled is not ("1" or "true" or "yes")) return null;

        try
        {
            string? dir = Environment.GetEnvironmentVariable(DirectoryEnvVar);
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(AppContext.BaseDirectory, ".input-logs");
            Directory.CreateDirectory(dir);
            int counter = Interlocked.Increment(ref s_fileCounter);
            // The UTC second, the process id and the per-process counter keep names distinct, so
            // CreateNew does not collide.
            string name = $"inputs-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}-{counter}.jsonl";
            var writer = new CommandLogWriter(Path.Combine(dir, name), new CommandCodec());
            writer.WriteHeader(seed, tickRate, contentHash);
            return writer;
        }
        catch (Exception)
        {
            return null;  // 진단 기능은 시뮬레이션을 막지 않는다
        }
    }

    private void WriteHeader(ulong seed, int tickRate, string? contentHash)
    {
        // The seed is written as 16 lowercase hex digits, so 255 becomes 00000000000000ff.
        WriteLine(new
        {
            type = "header",
            format = FormatVersion,
            seed = seed.ToString("x16"),
            tickRate,
            content = contentHash,
            startedUtc = DateTime.UtcNow.ToString("O"),
        });
    }

    public void RecordCommand(ICommand command)
    {
        // Required writers must use RecordAcceptedCommand so every command carries an accepted
        // tick and sequence.
        if (_required) throw new InvalidOperationException(
            "Required recording needs the accepted tick.");
        SimulationCommandDiagnosticProjection diagnostic =
            SimulationCommandDiagnostics.Project(command, 1);
        // A command whose payload may not be serialized becomes a replayGap record that holds only
        // its diagnostic fields, and it counts as skipped.
        if (!diagnostic.MaySerializePayload)
        {
            Interlocked.Increment(ref _skippedRecords);
            WriteLine(new { type = "replayGap", tick = diagnostic.Tick,
                commandType = diagnostic.CommandType, code = diagnostic.Code });
            return;
        }

        // Codec failures from GetTypeName or EncodePayload land in the catch below.
        try
        {
            WriteLine(new
            {
                type = "command",
                tick = command.Tick,
                commandType = _codec.GetTypeName(command),
                payload = _codec.EncodePayload(command),
            });
        }
        catch (Exception exception)
        {
            Interlocked.Increment(ref _skippedRecords);

            // 로깅 자체의 실패는 기록 공백으로 남기고 시뮬레이션은 계속한다.
            WriteLine(new
            {
                type = "skipped",
                tick = diagnostic.Tick,
                commandType = exception.GetType().Name,
            });
        }
    }

    public void RecordPlayerJoin(int tick, int playerId, string name)
    {
        WriteLine(new { type = "playerJoin", tick, playerId, name });
    }

    public void RecordStateHash(int tick, ulong hash)
    {
        WriteLine(new { type = "stateHash", tick, hash = hash.ToString("x16") });
    }

    /// <summary>ECS에 직접 가해진 권위 변경 경계.</summary>
    public void RecordAuthorityMutation(int tick)
    {
        // A direct mutation cannot be replayed from the command stream, so a sealed experiment
        // refuses it.
        if (_required) throw new InvalidOperationException(
            "Unrecorded authority mutations cannot enter a sealed experiment.");
        WriteLine(new { type = "authorityMutation", tick });
    }

    public int SkippedRecords => Volatile.Read(ref _skippedRecords);

    private void WriteLine<T>(T record)
    {
        // This check comes before the _failed return, so a required writer throws where a
        // best-effort one returns quietly. It runs outside the lock.
        if (_required && (_failed || _completed)) throw new InvalidOperationException(
            "Required recording is failed or already complete.");
        if (_failed) return;
        lock (_sync)
        {
            try
            {
                _writer.WriteLine(JsonSerializer.Serialize(record));
                // Flushing each line keeps the log readable up to its last record if the process
                // dies.
                _writer.Flush();
                // Required file logs are also pushed to disk. A test stream is not a FileStream
                // and gets only the writer flush.
                if (_required && _writer.BaseStream is FileStream file) file.Flush(true);
                // Incremented only after the write and flush succeed.
                _recordCount++;
            }
            catch (Exception)
            {
                _failed = true;  // 디스크 오류로 시뮬레이션이 멈추지 않게 한다
                if (_required) throw;
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Holding the lock keeps disposal from interleaving with a write. A final-flush
            // IOException is ignored.
            try { _writer.Dispose(); }
            catch (IOException) { }
        }
    }

    public static CommandLogWriter CreateRequired(string path, ulong seed, int tickRate,
        CommandLogIdentity identity) => CreateRequiredCore(path, seed, tickRate, identity, null);

    internal static CommandLogWriter CreateRequiredForTesting(Stream stream, ulong seed,
        int tickRate, CommandLogIdentity identity) =>
        CreateRequiredCore("synthetic-test-stream", seed, tickRate, identity, stream);

    private static CommandLogWriter CreateRequiredCore(string path, ulong seed, int tickRate,
        CommandLogIdentity identity, Stream? stream = null)
    {
        identity.Validate();
        // A zero seed or a non-positive tick rate is rejected before any stream is opened.
        if (seed == 0 || tickRate <= 0) throw new ArgumentException(
            "Required replay needs a concrete seed and positive tick rate.");
        // Do not let the stream factory truncate an existing log before identity validation.
        var writer = new CommandLogWriter(path, new CommandCodec(), stream)
        { _required = true, _identity = identity };
        try
        {
            // The header uses format 2 and embeds the whole identity. If it fails, the writer is
            // disposed and the exception propagates.
            writer.WriteLine(new { type = "header", format = RequiredFormatVersion,
                seed = seed.ToString("x16"), tickRate, content = identity.ContentDigest, identity });
            return writer;
        }
        catch { writer.Dispose(); throw; }
    }

    public void RecordAcceptedCommand(int acceptedTick, ICommand command)
    {
        if (!_required) throw new InvalidOperationException(
            "Accepted-order recording requires a required recorder.");
        SimulationCommandDiagnosticProjection diagnostic =
            SimulationCommandDiagnostics.Project(command, 1);
        if (!diagnostic.MaySerializePayload)
            throw new InvalidDataException(
                "Private or unsupported commands require their own admitted journal.");
        // For example, after acceptance at tick 10, tick 9 is rejected while tick 10 is allowed.
        if (acceptedTick < _lastAcceptedTick || _acceptedSequences.ContainsKey(command))
            throw new InvalidDataException(
                "Invalid accepted boundary or reused command instance.");
        // Entries are never removed, so sequences are dense and start at 1.
        long sequence = _acceptedSequences.Count + 1L;
        WriteLine(new { type = "command", tick = command.Tick, acceptedTick, sequence,
            commandType = _codec.GetTypeName(command),
            payload = _codec.EncodePayload(command) });
        // Registered only after WriteLine succeeds, so a failed write leaves the command
        // unaccepted.
        _acceptedSequences.Add(command, sequence);
        _lastAcceptedTick = acceptedTick;
    }

    public void RecordDispatchedCommands(int dispatchTick,
        IReadOnlyList<ICommand> commands)
    {
        foreach (ICommand command in commands)
        {
            // Each command must already be accepted and not yet dispatched. A failure partway
            // through leaves earlier dispatched records written.
            if (!_acceptedSequences.TryGetValue(command, out long sequence)
                || !_appliedSequences.Add(sequence))
                throw new InvalidDataException(
                    "Unrecorded or duplicate command reached the input drain.");
            WriteLine(new { type = "dispatched", dispatchTick, sequence });
        }
    }

    public void RecordRequiredHash(int tick, ulong hash)
    {
        // With an interval of 30, hashes must arrive at 30, 60 and 90. Tick 45, or skipping 60,
        // sets _failed, which blocks every later write.
        if (!_required || tick != (_hashes + 1) * _identity!.HashIntervalTicks)
        { _failed = true; throw new InvalidDataException(
            "Required recording hash cadence changed or a hash is missing."); }
        RecordStateHash(tick, hash);
        _hashes++; _lastHashTick = tick; _lastHash = hash;
    }

    public void CompleteRequired(int finalTick)
    {
        // With an interval of 30, finalTick 90 needs exactly three hashes, the last at 90, and an
        // equal count of accepted and dispatched commands.
        if (!_required || finalTick <= 0 || _lastHashTick != finalTick || _hashes == 0
            || finalTick % _identity!.HashIntervalTicks != 0
            || _hashes != finalTick / _identity.HashIntervalTicks
            || _acceptedSequences.Count != _appliedSequences.Count)
            throw new InvalidDataException("Required evidence is incomplete: final hash or drained commands are missing.");
        WriteLine(new { type = "terminal", finalTick, hash = _lastHash.ToString("x16"),
            records = _recordCount, accepted = _acceptedSequences.Count,
            applied = _appliedSequences.Count, hashes = _hashes });
        // From here on WriteLine throws, so nothing can follow the terminal record.
        _completed = true;
    }
}

public sealed partial record CommandLogIdentity(string BuildDigest, string ContentDigest,
    string PhysicsMode, string ProfileId, string InitialStateId, int HashIntervalTicks,
    string RuntimeIdentity)
{
    public void Validate()
    {
        // PhysicsMode must be exactly kinematic, and both digests must pass the Digest check
        // below.
        if (!Digest(BuildDigest) || !Digest(ContentDigest) || PhysicsMode != "kinematic"
            || string.IsNullOrWhiteSpace(ProfileId) || string.IsNullOrWhiteSpace(InitialStateId)
            || string.IsNullOrWhiteSpace(RuntimeIdentity) || HashIntervalTicks <= 0)
            throw new InvalidDataException("Invalid required replay identity.");
    }

    /// <summary>A digest is a lowercase hexadecimal SHA-256 (64 characters).</summary>
    private static bool Digest(string? value)
        => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
/// <summary>
/// Its fields mirror the acceptedTick, sequence and command written in a required command record.
/// </summary>
public sealed record CommandLogAccepted(int AcceptedTick, long Sequence, ICommand Command);
/// <summary>
/// Its fields mirror the dispatchTick and sequence written in a dispatched record.
/// </summary>
public sealed record CommandLogDispatched(int DispatchTick, long Sequence);
