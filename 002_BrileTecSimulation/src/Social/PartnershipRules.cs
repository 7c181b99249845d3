/*
 * Holds two kinds of social timers. AngelicProtectionLedger tracks, for each principal string, a
 * streak of eligible deaths whose length picks a protection duration. That duration stays pending
 * until a revive turns it into an active expiry time, and all times pass through a high-water mark
 * so they never move backwards. DepartureTruceRegistry keeps unordered principal pairs with an
 * expiry tick and answers whether a pair's truce is still active. Both can be captured and
 * restored; a restore validates every record into a separate collection before replacing live
 * state, so a rejected restore leaves the old state in place.
 */
namespace BrileTec.Simulation.Social;

public sealed class AngelicProtectionLedger
{
    public const long StreakResetGapMs = 3_600_000;
    public const long MinimumGrantDurationMs = 600_000;
    public const long MaximumGrantDurationMs = 3_600_000;
    public const int MaximumStreak = 6;
    /// <summary>
    /// Indexed by streak minus one. Each step between the ends is 1.5 times the one before, from
    /// 600,000 ms at streak 1 up to a fixed 3,600,000 ms at streak 6.
    /// </summary>
    private static readonly long[] GrantDurationsMs =
    {
        MinimumGrantDurationMs, 900_000, 1_350_000, 2_025_000, 3_037_500, MaximumGrantDurationMs
    };

    /// <summary>
    /// Ordinal comparison keeps key order and lookups independent of culture.
    /// </summary>
    private readonly SortedDictionary<string, State> _states = new(StringComparer.Ordinal);

    private sealed class State
    {
        public int Streak { get; set; }
        public long LastEligibleDeathTimeMs { get; set; }
        public string LastProcessedDeathId { get; set; } = string.Empty;
        public long PendingGrantDurationMs { get; set; }
        public long ActiveExpiryMs { get; set; }
    }

    /// <summary>
    /// The largest nowMs seen by any call, shared across all principals.
    /// </summary>
    private long _highestObservedTimeMs;

    public void RecordEligibleDeath(string principal, string deathId, long nowMs)
    {
        ValidatePrincipal(principal);
        if (string.IsNullOrWhiteSpace(deathId)) throw new ArgumentException("Death id must be non-empty.", nameof(deathId));

        // Observe runs before the duplicate check, so even a repeated death id advances the
        // high-water mark.
        long observedNowMs = Observe(nowMs);
        // Only the most recent death id is remembered. An id repeated straight away is ignored,
        // but an id seen before some other death is counted again.
        if (_states.TryGetValue(principal, out State? current) &&
            string.Equals(current.LastProcessedDeathId, deathId, StringComparison.Ordinal))
        {
            return;
        }

        current ??= new State();
        int streak = current.Streak;
        // A gap of an hour or more since the last eligible death restarts the streak. Example:
        // deaths at 0 and 1,000,000 ms give streaks 1 and 2; a third death at 5,000,000 ms comes
        // 4,000,000 ms after the second, so the streak falls to 0 and then becomes 1.
        if (streak > 0 && observedNowMs - current.LastEligibleDeathTimeMs >= StreakResetGapMs)
            streak = 0;
        // Once reached, the streak stays at 6.
        streak = Math.Min(streak + 1, MaximumStreak);
        current.Streak = streak;
        current.LastEligibleDeathTimeMs = observedNowMs;
        current.LastProcessedDeathId = deathId;
        // A pending grant never shrinks before a revive: after a reset to streak 1, an unclaimed
        // 900,000 ms grant stays 900,000 rather than becoming 600,000.
        current.PendingGrantDurationMs = Math.Max(current.PendingGrantDurationMs, DurationFor(streak));
        _states[principal] = current;
    }

    public void RecordRevive(string principal, long nowMs)
    {
        ValidatePrincipal(principal);
        long observedNowMs = Observe(nowMs);
        if (!_states.TryGetValue(principal, out State? current) || current.PendingGrantDurationMs == 0)
            return;

        // Example: with 900,000 pending, a revive at 1,200,000 ms gives an expiry of 2,100,000 ms,
        // and an expiry that is already later is kept. Overflow throws instead of wrapping.
        current.ActiveExpiryMs = Math.Max(current.ActiveExpiryMs,
            checked(observedNowMs + current.PendingGrantDurationMs));
        // The grant is consumed, so a second revive without a new death grants nothing.
        current.PendingGrantDurationMs = 0;
    }

    public void ClearForStanceChange(string principal)
    {
        ValidatePrincipal(principal);
        // Removes the streak, the pending grant and any active protection together.
        _states.Remove(principal);
    }

    public bool IsActive(string principal, long nowMs)
    {
        ValidatePrincipal(principal);
        long observedNowMs = Observe(nowMs);
        // Because of the high-water mark, a nowMs earlier than one already seen is judged at the
        // later time.
        return _states.TryGetValue(principal, out State? current) && observedNowMs < current.ActiveExpiryMs;
    }

    public long RemainingMs(string principal, long nowMs)
    {
        ValidatePrincipal(principal);
        long observedNowMs = Observe(nowMs);
        return _states.TryGetValue(principal, out State? current) &&
               observedNowMs < current.ActiveExpiryMs
            ? current.ActiveExpiryMs - observedNowMs
            : 0;
    }

    public IReadOnlyList<AngelicProtectionRecord> Capture()
    {
        List<AngelicProtectionRecord> records = new(_states.Count);
        foreach (KeyValuePair<string, State> pair in _states)
        {
            State state = pair.Value;
            // Every record carries the ledger-wide high-water mark, not a value kept per
            // principal.
            records.Add(new AngelicProtectionRecord(pair.Key, state.Streak,
                state.LastEligibleDeathTimeMs, state.LastProcessedDeathId,
                state.PendingGrantDurationMs, state.ActiveExpiryMs,
                _highestObservedTimeMs));
        }
        return records.AsReadOnly();
    }

    public void Restore(IReadOnlyList<AngelicProtectionRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        SortedDictionary<string, State> restored = new(StringComparer.Ordinal);
        long highest = 0;
        foreach (AngelicProtectionRecord record in records)
        {
            // Rejects nulls, blank strings, streaks outside 1 to 6, negative times, a nonzero
            // pending grant outside the table's range, and a last death later than the captured
            // high-water mark. Any bad record aborts the whole restore.
            if (record is null || string.IsNullOrWhiteSpace(record.Principal) ||
                record.Streak is < 1 or > MaximumStreak ||
                record.LastEligibleDeathTimeMs < 0 ||
                string.IsNullOrWhiteSpace(record.LastProcessedDeathId) ||
                record.PendingGrantDurationMs != 0 &&
                    (record.PendingGrantDurationMs < MinimumGrantDurationMs ||
                     record.PendingGrantDurationMs > MaximumGrantDurationMs) ||
                record.ActiveExpiryMs < 0 || record.HighestObservedTimeMs < 0 ||
                record.LastEligibleDeathTimeMs > record.HighestObservedTimeMs)
            {
                throw new InvalidDataException("Invalid Angelic Protection state.");
            }
            // A principal that appears twice aborts the restore.
            if (!restored.TryAdd(record.Principal, new State
            {
                Streak = record.Streak,
                LastEligibleDeathTimeMs = record.LastEligibleDeathTimeMs,
                LastProcessedDeathId = record.LastProcessedDeathId,
                PendingGrantDurationMs = record.PendingGrantDurationMs,
                ActiveExpiryMs = record.ActiveExpiryMs
            })) throw new InvalidDataException("Duplicate Angelic Protection principal.");
            // The restored high-water mark is the largest among the records; an empty list resets
            // it to 0.
            highest = Math.Max(highest, record.HighestObservedTimeMs);
        }

        // Live state is replaced only after every record has passed.
        _states.Clear();
        foreach (KeyValuePair<string, State> pair in restored)
            _states.Add(pair.Key, pair.Value);
        _highestObservedTimeMs = highest;
    }

    private long Observe(long nowMs)
    {
        // A negative time throws before the high-water mark is touched.
        if (nowMs < 0) throw new ArgumentOutOfRangeException(nameof(nowMs));
        _highestObservedTimeMs = Math.Max(_highestObservedTimeMs, nowMs);
        return _highestObservedTimeMs;
    }

    private static long DurationFor(int streak) => GrantDurationsMs[streak - 1];

    private static void ValidatePrincipal(string principal)
    {
        if (string.IsNullOrWhiteSpace(principal))
            throw new ArgumentException("Principal must be non-empty.", nameof(principal));
    }
}

public sealed record DepartureTruceWorldRecord(
    string PrincipalA,
    string PrincipalB,
    long ExpiresAtWorldTick);

public sealed class DepartureTruceRegistry
{
    public const int DurationTicks = 1500;
    public const int MaxRestoredPairs = 100_000;
    /// <summary>
    /// Maps an ordinally ordered principal pair to the tick at which its truce ends; the truce is
    /// active while the current tick is below that value.
    /// </summary>
    private readonly SortedDictionary<(string A, string B), int> _expiresAt = new(PairComparer);
    /// <summary>
    /// Orders pairs ordinally, by first name and then by second name.
    /// </summary>
    private static readonly IComparer<(string A, string B)> PairComparer = Comparer<(string A, string B)>.Create((a, b) =>
    {
        int result = StringComparer.Ordinal.Compare(a.A, b.A);
        return result == 0 ? StringComparer.Ordinal.Compare(a.B, b.B) : result;
    });
    /// <summary>
    /// Set only by a successful RestoreWorldState and never cleared in this class; being volatile,
    /// the latest write is what readers on other threads see.
    /// </summary>
    private volatile bool _worldRestoreApplied;
    /// <summary>
    /// Lets Record scan for expired pairs at most once per distinct tick; -1 forces the next call
    /// to prune.
    /// </summary>
    private int _lastPrunedTick = -1;

    public bool WorldRestoreApplied => _worldRestoreApplied;

    public void Record(string principalA, string principalB, int currentTick)
    {
        // Invalid input is ignored rather than thrown.
        if (string.IsNullOrWhiteSpace(principalA) ||
            string.IsNullOrWhiteSpace(principalB) ||
            string.Equals(principalA, principalB, StringComparison.Ordinal) ||
            currentTick < 0)
            return;
        if (_lastPrunedTick != currentTick)
        {
            // Expired keys are copied to an array before removal because the dictionary cannot
            // change while it is being enumerated.
            foreach ((string A, string B) in _expiresAt
                         .Where(entry => entry.Value <= currentTick)
                         .Select(entry => entry.Key).ToArray())
                _expiresAt.Remove((A, B));
            _lastPrunedTick = currentTick;
        }
        (string A, string B) key = Pair(principalA, principalB);
        // Recording an active truce again does not extend it.
        if (_expiresAt.TryGetValue(key, out int activeExpires) && currentTick < activeExpires)
            return;
        // Example: a truce recorded at tick 100 expires at 1600 and is active through tick 1599.
        // Close to int.MaxValue the expiry saturates instead of overflowing.
        _expiresAt[key] = currentTick >= int.MaxValue - DurationTicks
            ? int.MaxValue
            : currentTick + DurationTicks;
    }
	/// <summary>
	/// Does not prune; an expired pair simply fails the tick comparison.
	/// </summary>
	public bool IsActive(string principalA, string principalB, int currentTick)
	    => !string.IsNullOrWhiteSpace(principalA) &&
	       !string.IsNullOrWhiteSpace(principalB) &&
	       _expiresAt.TryGetValue(Pair(principalA, principalB), out int expiresAt) &&
	       currentTick < expiresAt;


    public IReadOnlyList<DepartureTruceWorldRecord> CaptureWorldState(long worldAgeTicks, int currentTick)
    {
        if (worldAgeTicks < 0 || currentTick < 0) throw new ArgumentOutOfRangeException(nameof(worldAgeTicks));
        List<DepartureTruceWorldRecord> records = new();
        // Skips pairs already expired at currentTick, and throws once more than MaxRestoredPairs
        // live pairs would be written, so a capture never exceeds what a restore accepts.
        foreach (KeyValuePair<(string A, string B), int> pair in _expiresAt)
        {
            if (pair.Value <= currentTick) continue;
            if (records.Count == MaxRestoredPairs)
                throw new InvalidDataException("Departure truce count exceeds the restore limit.");
            // Rebases the deadline from simulation ticks to world age. Example: world age 50,000,
            // current tick 200 and expiry 1000 give 50,800.
            records.Add(new DepartureTruceWorldRecord(pair.Key.A, pair.Key.B,
                checked(worldAgeTicks + ((long)pair.Value - currentTick))));
        }
        return records;
    }

    public void RestoreWorldState(IReadOnlyList<DepartureTruceWorldRecord> records, long worldAgeTicks, int currentTick)
    {
        ArgumentNullException.ThrowIfNull(records);
        if (worldAgeTicks < 0 || currentTick < 0 || records.Count > MaxRestoredPairs)
            throw new InvalidDataException("Invalid departure truce restore bounds.");
        SortedDictionary<(string A, string B), int> restored = new(PairComparer);
        HashSet<(string A, string B)> seen = new();
        foreach (DepartureTruceWorldRecord record in records)
        {
            if (record is null ||
                string.IsNullOrWhiteSpace(record.PrincipalA) ||
                string.IsNullOrWhiteSpace(record.PrincipalB) ||
                string.Equals(record.PrincipalA, record.PrincipalB, StringComparison.Ordinal) ||
                record.ExpiresAtWorldTick < 0)
                throw new InvalidDataException("Invalid departure truce principal or deadline.");
            (string A, string B) key = Pair(record.PrincipalA, record.PrincipalB);
            if (!seen.Add(key)) throw new InvalidDataException("Duplicate departure truce pair.");
            // Following the capture example, a restore at world age 50,300 with current tick 10
            // leaves 500 remaining, so the truce expires at tick 510.
            long remaining = record.ExpiresAtWorldTick - worldAgeTicks;
            // Record never makes a truce longer than DurationTicks, so a longer remainder is
            // rejected.
            if (remaining > DurationTicks)
                throw new InvalidDataException("Departure truce deadline exceeds its maximum duration.");
            // Truces already over at restore time are dropped silently.
            if (remaining <= 0) continue;
            long expires = currentTick + remaining;
            if (expires > int.MaxValue)
                throw new InvalidDataException("Departure truce deadline exceeds the simulation tick range.");
            restored.Add(key, (int)expires);
        }
        // Live state changes only after all records have passed validation.
        _expiresAt.Clear();
        foreach (KeyValuePair<(string A, string B), int> pair in restored)
            _expiresAt.Add(pair.Key, pair.Value);
        // Forces a prune at the next Record.
        _lastPrunedTick = -1;
        _worldRestoreApplied = true;
    }

    public void WriteState(BinaryWriter writer, int currentTick)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The live count is needed first because it is written before the entries.
        int count = 0;
        foreach (KeyValuePair<(string A, string B), int> pair in _expiresAt)
            if (pair.Value > currentTick) count++;
        // When no truce is live, nothing is written, not even the tag string.
        if (count == 0) return;
        writer.Write("departure-truce-v1");
        writer.Write(count);
        foreach (KeyValuePair<(string A, string B), int> pair in _expiresAt)
        {
            if (pair.Value <= currentTick) continue;
            // Each entry holds the first principal, the second principal and the expiry tick, in
            // pair order.
            writer.Write(pair.Key.A);
            writer.Write(pair.Key.B);
            writer.Write(pair.Value);
        }
    }

    /// <summary>
    /// Puts the ordinally smaller name first, so (x, y) and (y, x) map to the same key.
    /// </summary>
    private static (string A, string B) Pair(string a, string b)
        => string.Compare(a, b, StringComparison.Ordinal) <= 0 ? (a, b) : (b, a);
}
