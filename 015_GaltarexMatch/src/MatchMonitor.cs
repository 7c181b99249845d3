/*
 * Counts ticks, per-tick cost, trap and budget events and state hashes for one match by
 * subscribing to events on the orchestrator and, when built through For, on the session and its
 * simulation as well. Dispose removes the same handlers. Each recorded tick feeds a rolling window
 * of tick count, cost sum and cost max. Once that window spans the heartbeat interval, a log line
 * is built from Snapshot and the window resets. WriteSummary writes Snapshot's counters, along
 * with the scenario, outcome, seats and prizes, as an indented JSON file, and returns null after
 * logging if the write fails with an I/O-type error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using BrileTec.Simulation;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Snapshot;
using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// Observes a <see cref="MatchSession"/> without steering it: the tick rate, cost
/// per tick, population, and how the match ended.
///
/// Two outputs, because an operator and a build both read one. The heartbeat is a log line the
/// server keeps showing; the summary is JSON a later agent can compare run against run without
/// scraping a wall of text.
/// </summary>
public sealed class MatchMonitor : IDisposable
{
    /// <summary>
    /// Written as schemaVersion, the first field of every summary.
    /// </summary>
    public const int SummarySchemaVersion = 1;

    private readonly MatchOrchestrator _match;
    private readonly MatchSession? _session;
    private readonly MatchClock? _clock;
    /// <summary>
    /// Returns raw Stopwatch-style ticks; ToSeconds divides by Stopwatch.Frequency, so a supplied
    /// function must count in the same units.
    /// </summary>
    private readonly Func<long> _timestamp;
    /// <summary>
    /// Zero or negative turns the heartbeat off entirely.
    /// </summary>
    private readonly double _heartbeatSeconds;
    private readonly long _startedTimestamp;

    private long _ticks;
    /// <summary>
    /// These four window fields reset at each heartbeat, while _ticks keeps counting for the
    /// monitor's whole life.
    /// </summary>
    private long _windowStartedTimestamp;
    private long _windowTicks;
    private long _windowTickCostSum;
    private long _windowTickCostMax;

    private int _liveBudgetSpent;
    private int _trapsDetonated;
    private int _trapsExpired;
    private int _hashSamples;
    private ulong _lastHash;

    /// <summary>
    /// Observes only the match layer. Useful in tests and for a match driven purely by
    /// <c>Tick</c>; the presenter uses <see cref="For"/> instead, which adds the session's tick
    /// timings and the world readings.
    /// </summary>
    public MatchMonitor(MatchOrchestrator match, double heartbeatSeconds = 0, Func<long>? timestamp = null)
    {
        _match = match ?? throw new ArgumentNullException(nameof(match));
        _heartbeatSeconds = heartbeatSeconds;
        _timestamp = timestamp ?? Stopwatch.GetTimestamp;
        _startedTimestamp = _timestamp();
        _windowStartedTimestamp = _startedTimestamp;

        // Each subscription here has a matching removal in Dispose.
        _match.Triggers.LiveBudgetSpent += OnBudgetSpent;
        _match.Traps.Detonated += OnTrapDetonated;
        _match.Traps.Expired += OnTrapExpired;
    }

    /// <summary>
    /// Chains to the public constructor without a timestamp, so monitors built by For always read
    /// Stopwatch.GetTimestamp.
    /// </summary>
    private MatchMonitor(MatchSession session, double heartbeatSeconds, MatchClock? clock)
        : this(session.Match, heartbeatSeconds)
    {
        _session = session;
        _clock = clock;
        // The session's TickCompleted is routed into RecordTick, so also calling RecordTick by
        // hand would count each tick twice.
        _session.TickCompleted += OnTickCompleted;
        _session.Simulation.StateHashGenerated += OnStateHash;
    }

    public static MatchMonitor For(MatchSession session, double heartbeatSeconds, MatchClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new MatchMonitor(session, heartbeatSeconds, clock);
    }

    /// <summary>The most recent state hash — the determinism anchor a run summary records.</summary>
    public ulong LastStateHash => _lastHash;

    public long Ticks => _ticks;

    /// <summary>
    /// Records one completed tick. <paramref name="elapsedStopwatchTicks"/> is this host's own
    /// stopwatch reading across the tick — the observer's cost, not the simulation's.
    /// </summary>
    public void RecordTick(int tick, long elapsedStopwatchTicks)
    {
        _ticks++;
        _windowTicks++;
        _windowTickCostSum += elapsedStopwatchTicks;
        // The max starts at zero in every window, so a negative elapsed reading never becomes the
        // max.
        if (elapsedStopwatchTicks > _windowTickCostMax) _windowTickCostMax = elapsedStopwatchTicks;

        // The check runs after counting, so the tick that closes a window is included in that
        // heartbeat's numbers.
        MaybeHeartbeat(tick);
    }

    /// <summary>Every counter this monitor holds, named — for the summary and for tests.</summary>
    public IReadOnlyDictionary<string, double> Snapshot()
    {
        var now = _timestamp();
        double windowSeconds = ToSeconds(now - _windowStartedTimestamp);
        // Rate over the current window only: 600 ticks in a 10-second window gives 60. Right after
        // a heartbeat, the window is tiny and the rate can be noisy.
        double tps = windowSeconds > 0 ? _windowTicks / windowSeconds : 0;

        // Without a session, there is no snapshot and entitiesAlive stays 0.
        WorldStateSnapshot? world = _session?.Simulation.LastSnapshot;
        int entitiesAlive = 0;
        if (world != null)
        {
            foreach (var agent in world.Agents) if (agent.IsAlive) entitiesAlive++;
            foreach (var player in world.Players) if (player.IsAlive) entitiesAlive++;
        }

        // tickAvgMs and tickMaxMs cover the current window, while ticks and the durations cover
        // the whole run. The average divides whole stopwatch ticks before converting, so a sum of
        // 25 over 2 ticks becomes 12.
        return new Dictionary<string, double>
        {
            ["ticks"] = _ticks,
            ["tps"] = tps,
            ["tickAvgMs"] = _windowTicks > 0 ? ToSeconds(_windowTickCostSum / _windowTicks) * 1000.0 : 0,
            ["tickMaxMs"] = ToSeconds(_windowTickCostMax) * 1000.0,
            ["entitiesAlive"] = entitiesAlive,
            ["seats"] = _session?.World.Seats.Count ?? 0,
            ["wavesCleared"] = _match.Waves.WavesCleared,
            ["waveCount"] = _match.Waves.WaveCount,
            ["liveBudgetSpent"] = _liveBudgetSpent,
            ["trapsDetonated"] = _trapsDetonated,
            ["trapsExpired"] = _trapsExpired,
            ["foreignSwept"] = _session?.ForeignCreaturesRemoved ?? 0,
            ["socialCommands"] = _session?.SocialCommandsPublished ?? 0,
            ["pilotCommands"] = _session?.PilotCommandsIssued ?? 0,
            ["hashSamples"] = _hashSamples,
            ["durationTicks"] = DurationTicks,
            ["durationSeconds"] = ToSeconds(_timestamp() - _startedTimestamp),
            ["ticksDropped"] = _clock?.TicksDropped ?? 0,
        };
    }

    /// <summary>
    /// Writes the run summary JSON under <paramref name="directory"/>, named by the moment it
    /// was taken (never a counter a restart resets). Returns the path, or null if
    /// it could not be written; a failed write is logged, not raised — the match result is real
    /// either way, and a monitoring file must never cost a player their prize.
    /// </summary>
    public string? WriteSummary(string directory, ScenarioDefinition scenario, ulong seed,
        IReadOnlyList<ChallengerResult>? seats = null, PrizeBreakdown? prizes = null)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // The file is named by local time to the millisecond, while the content records
            // writtenAtUtc in UTC.
            string path = Path.Combine(directory, DateTime.Now.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture) + ".json");

            using var stream = File.Create(path);
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", SummarySchemaVersion);
            writer.WriteString("writtenAtUtc", DateTime.UtcNow);
            writer.WriteStartObject("scenario");
            writer.WriteString("id", scenario.Id);
            writer.WriteNumber("revision", scenario.Revision);
            writer.WriteString("name", scenario.Name);
            writer.WriteEndObject();
            writer.WriteNumber("seed", seed);
            writer.WriteString("outcome", _match.Outcome.ToString());
            writer.WriteNumber("wavesCleared", _match.Waves.WavesCleared);
            writer.WriteNumber("waveCount", _match.Waves.WaveCount);
            writer.WriteNumber("startedAtTick", _match.StartedAtTick);
            writer.WriteNumber("finishedAtTick", _match.FinishedAtTick);
            writer.WriteNumber("durationTicks", DurationTicks);
            writer.WriteNumber("durationWallSeconds", ToSeconds(_timestamp() - _startedTimestamp));
            // Written as 16 lowercase hex digits, zero-padded, so equal hashes compare as equal
            // strings.
            writer.WriteString("finalStateHash", _lastHash.ToString("x16", CultureInfo.InvariantCulture));
            if (seats != null)
            {
                writer.WriteStartArray("seats");
                foreach (var seat in seats)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("id", seat.ChallengerId);
                    writer.WriteString("name", seat.DisplayName);
                    writer.WriteBoolean("isBot", seat.IsBot);
                    writer.WriteBoolean("survived", seat.Survived);
                    writer.WriteNumber("damageDealt", seat.DamageDealt);
                    writer.WriteNumber("deaths", seat.Deaths);
                    // Both identity fields are left out rather than written empty when the seat
                    // has none.
                    if (seat.GolgufusUserId != null) writer.WriteString("golgufusUserId", seat.GolgufusUserId);
                    if (seat.IdentityKind.Length > 0) writer.WriteString("identityKind", seat.IdentityKind);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            if (prizes != null)
            {
                writer.WriteStartObject("prizes");
                writer.WriteNumber("pot", prizes.Pot);
                writer.WriteNumber("totalAwarded", prizes.TotalAwarded);
                writer.WriteNumber("returnedToMaster", prizes.ReturnedToMaster);
                writer.WriteNumber("burned", prizes.Burned);
                writer.WriteBoolean("balances", prizes.Balances);
                writer.WriteStartArray("awards");
                foreach (var award in prizes.Awards)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("challengerId", award.ChallengerId);
                    writer.WriteNumber("amount", award.Amount);
                    writer.WriteString("reason", award.Reason);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            writer.WriteStartObject("counters");
            // Snapshot is taken at write time. Utf8JsonWriter throws on NaN or infinity, so such
            // values are written as 0.
            foreach (var (name, value) in Snapshot())
                writer.WriteNumber(name, double.IsFinite(value) ? value : 0);
            writer.WriteEndObject();
            writer.WriteEndObject();
            // Pushes the buffered JSON into the file before the path is returned.
            writer.Flush();
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only IOException, UnauthorizedAccessException and NotSupportedException are caught;
            // any other exception reaches the caller.
            LoggingBootstrap.Warn($"run summary not written: {ex.Message}");
            return null;
        }
    }

    public void Dispose()
    {
        _match.Triggers.LiveBudgetSpent -= OnBudgetSpent;
        _match.Traps.Detonated -= OnTrapDetonated;
        _match.Traps.Expired -= OnTrapExpired;
        // Session and simulation handlers exist only on monitors built through For.
        if (_session != null)
        {
            _session.TickCompleted -= OnTickCompleted;
            _session.Simulation.StateHashGenerated -= OnStateHash;
        }
    }

    /// <summary>
    /// Before Start, StartedAtTick is -1, giving 0. Once finished, the duration is finish minus
    /// start: starting at 10 and finishing at 250 gives 240. Otherwise it equals the recorded tick
    /// count, e.g. 37.
    /// </summary>
    private long DurationTicks => _match.StartedAtTick < 0
        ? 0
        : (_match.FinishedAtTick >= 0 ? _match.FinishedAtTick : _match.StartedAtTick + _ticks)
          - _match.StartedAtTick;

    private void OnTickCompleted(int tick, long elapsed) => RecordTick(tick, elapsed);

    /// <summary>
    /// Only the latest hash is kept; the sample count shows how many arrived.
    /// </summary>
    private void OnStateHash(int tick, ulong hash)
    {
        _hashSamples++;
        _lastHash = hash;
    }

    /// <summary>
    /// Sums the amounts spent; the remaining budget is ignored.
    /// </summary>
    private void OnBudgetSpent(int amount, int remaining) => _liveBudgetSpent += amount;

    private void OnTrapDetonated(LiveTrap trap, int hits) => _trapsDetonated++;

    private void OnTrapExpired(LiveTrap trap) => _trapsExpired++;

    private void MaybeHeartbeat(int tick)
    {
        if (_heartbeatSeconds <= 0) return;
        long now = _timestamp();
        // The window is measured from the last heartbeat, or from construction if none has fired
        // yet.
        if (ToSeconds(now - _windowStartedTimestamp) < _heartbeatSeconds) return;

        IReadOnlyDictionary<string, double> numbers = Snapshot();
        // The log shows only the low 32 bits of the hash as 8 hex digits; the summary carries the
        // full value.
        LoggingBootstrap.Info(
            $"HEARTBEAT t={tick} tps={numbers["tps"]:F1} " +
            $"tick={numbers["tickAvgMs"]:F1}/{numbers["tickMaxMs"]:F1}ms " +
            $"entities={numbers["entitiesAlive"]:F0} seats={numbers["seats"]:F0} " +
            $"waves={numbers["wavesCleared"]:F0}/{numbers["waveCount"]:F0} " +
            $"spent={numbers["liveBudgetSpent"]:F0} swept={numbers["foreignSwept"]:F0} " +
            $"social={numbers["socialCommands"]:F0} pilots={numbers["pilotCommands"]:F0} " +
            $"hash=…{(_lastHash & 0xffffffffUL):x8}");

        // Reuses the same now reading, so the next window starts exactly where this one ended.
        _windowStartedTimestamp = now;
        _windowTicks = 0;
        _windowTickCostSum = 0;
        _windowTickCostMax = 0;
    }

    /// <summary>
    /// With a frequency of 10,000,000, a reading of 25,000 is 0.0025 s, which the callers turn into
    /// 2.5 ms.
    /// </summary>
    private static double ToSeconds(long stopwatchTicks) =>
        (double)stopwatchTicks / Stopwatch.Frequency;
}
