/*
 * Keeps a fixed 2048-entry ring of timing samples in parallel arrays, all guarded by one lock, so
 * hot paths record durations without growing memory. Scopes from the Measure methods time a block
 * with Stopwatch and hand the result to Record, which drops blank labels, non-finite values and
 * anything under the threshold. While detailed capture is armed, the five route labels are summed
 * into per-label buckets and written as one aggregate sample. The frame, disable and cap paths and
 * every reader flush those buckets first, so ring order stays chronological. Snapshots report the
 * latest and worst spike, and CaptureSamplesSince lets a poller page through samples by running
 * total and generation.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace BrileTec.Shared.Diagnostics;

/// <summary>
/// Low-overhead in-memory hitch recorder. Hot paths call Measure() and fast
/// frame-phase measurements are suppressed until Performance Audit explicitly
/// arms detailed capture. No async queue or allocation occurs in normal frames.
/// </summary>
public static class PerformanceSpikeRecorder
{
    /// <summary>
    /// Ring capacity; once _totalCount passes it, the oldest slots are overwritten and
    /// CaptureSamplesSince reports them as dropped.
    /// </summary>
    private const int MaxSamples = 2048;
    /// <summary>
    /// A route bucket is flushed as soon as its count reaches 64, so one aggregate sample covers at
    /// most 64 events.
    /// </summary>
    private const int MaxRouteMicroEventsPerAggregate = 64;
    /// <summary>
    /// Must match the length of RouteMicroLabels and the indices returned by RouteMicroLabelIndex.
    /// </summary>
    private const int RouteMicroLabelCount = 5;
    private const float DefaultThresholdMs = 1f;
    private const float DefaultWorstWindowMs = 1000f;
    private static readonly object Sync = new();
    /// <summary>
    /// Slot i of the five parallel arrays describes one sample; a route aggregate stores its max in
    /// DurationsMs, its event count in Counts and its summed time in TotalDurationsMs, while a
    /// plain sample stores count 1 and a total equal to its duration.
    /// </summary>
    private static readonly string[] Labels = new string[MaxSamples];
    private static readonly float[] DurationsMs = new float[MaxSamples];
    private static readonly int[] Counts = new int[MaxSamples];
    private static readonly float[] TotalDurationsMs = new float[MaxSamples];
    private static readonly long[] TimestampUtcTicks = new long[MaxSamples];
    private static readonly string[] RouteMicroLabels =
    {
        "route.paintChunk",
        "route.requestRow",
        "route.mipRow",
        "route.vertexRow",
        "route.indexRow",
    };
    /// <summary>
    /// Per-label aggregation buckets indexed like RouteMicroLabels; a count of zero marks a bucket
    /// as empty.
    /// </summary>
    private static readonly int[] RouteMicroCounts = new int[RouteMicroLabelCount];
    private static readonly double[] RouteMicroTotalMs = new double[RouteMicroLabelCount];
    private static readonly float[] RouteMicroMaxMs = new float[RouteMicroLabelCount];
    private static readonly long[] RouteMicroLastUtcTicks = new long[RouteMicroLabelCount];
    /// <summary>
    /// Next ring slot; it equals _totalCount % MaxSamples because both start at zero and advance
    /// together in WriteLocked.
    /// </summary>
    private static int _nextWriteIndex;
    /// <summary>
    /// Number of filled slots, saturating at MaxSamples.
    /// </summary>
    private static int _sampleCount;
    /// <summary>
    /// Running count of every sample written; sample numbers handed out by CaptureSamplesSince are
    /// 1-based positions in this sequence.
    /// </summary>
    private static int _totalCount;
    /// <summary>
    /// Bumped by ResetForTesting so callers holding an older generation restart from the beginning
    /// of the ring.
    /// </summary>
    private static int _generation;
    /// <summary>
    /// Nonzero while detailed capture is armed; read with Volatile so the unlocked fast paths see
    /// changes without taking the lock.
    /// </summary>
    private static int _detailedBaselineCapture;
    private static string? _latestLabel;
    private static float _latestDurationMs;

    /// <summary>
    /// The returned struct starts timing on creation and records on Dispose, so it suits a using
    /// statement; with the default 1 ms threshold a 0.4 ms block is discarded.
    /// </summary>
    public static PerformanceSpikeScope Measure(string label, float thresholdMs = DefaultThresholdMs)
        => new(label, thresholdMs);

    /// <summary>
    /// Records every measurement while detailed capture is armed; otherwise
    /// only measurements at or above the default threshold are kept.
    /// </summary>
    public static PerformanceSpikeScope MeasureDetailedForBaseline(string label)
        => new(label, Volatile.Read(ref _detailedBaselineCapture) != 0
            ? 0f
            : 1f);

    /// <summary>
    /// Baseline-only coarse scopes use +infinity while idle so Record() discards
    /// them before any aggregation work.
    /// </summary>
    public static PerformanceSpikeScope MeasureFramePhaseForBaseline(string label)
        => new(label, Volatile.Read(ref _detailedBaselineCapture) != 0
            ? 0f
            : float.PositiveInfinity);

    /// <summary>
    /// Records a raw frame duration while detailed capture is armed.
    /// </summary>
    public static void RecordFrameDurationForBaseline(float durationMs)
    {
        // Unarmed calls return before locking, keeping the normal frame path lock-free.
        if (Volatile.Read(ref _detailedBaselineCapture) == 0)
            return;

        lock (Sync)
        {
            // Flushing first writes pending route aggregates ahead of this frame sample, so the
            // ring stays in timestamp order.
            FlushRouteMicroSamplesLocked();
            // Negative, NaN and infinite frame durations are silently dropped.
            if (float.IsFinite(durationMs) && durationMs >= 0f)
                WriteLocked("frame.raw", durationMs, DateTime.UtcNow.Ticks, 1, durationMs);
        }
    }

    /// <summary>Whether the in-process detailed baseline recorder window is armed.</summary>
    public static bool DetailedBaselineCaptureArmed
        => Volatile.Read(ref _detailedBaselineCapture) != 0;

    /// <summary>Enable detailed hot-path measurements for an explicit Performance Audit.</summary>
    public static void EnableDetailedBaselineCapture()
        => Volatile.Write(ref _detailedBaselineCapture, 1);

    /// <summary>Restore suppression so ordinary play never enters detailed scopes.</summary>
    public static void DisableDetailedBaselineCapture()
    {
        lock (Sync)
        {
            // Flushing before clearing the flag writes out aggregates gathered while armed;
            // afterwards route samples go straight to the ring, and the buckets would otherwise
            // hold them until the next snapshot or batch call.
            FlushRouteMicroSamplesLocked();
            Volatile.Write(ref _detailedBaselineCapture, 0);
        }
    }

    public static void Record(
        string label,
        float durationMs,
        float thresholdMs = DefaultThresholdMs)
    {
        // Taking Math.Max with 0 means a negative threshold still rejects negative durations, and
        // an infinite threshold rejects every finite duration, which is how idle frame-phase
        // scopes are dropped.
        if (string.IsNullOrWhiteSpace(label)
            || !float.IsFinite(durationMs)
            || durationMs < Math.Max(0f, thresholdMs))
        {
            return;
        }

        long timestampUtcTicks = DateTime.UtcNow.Ticks;
        // Only the five route labels are aggregated; any other label goes straight to the ring.
        int routeMicroIndex = RouteMicroLabelIndex(label);
        if (routeMicroIndex >= 0)
        {
            lock (Sync)
            {
                // The flag is rechecked under the lock so a concurrent
                // DisableDetailedBaselineCapture, which flushes under the same lock, cannot leave
                // a sample stranded in a bucket.
                if (Volatile.Read(ref _detailedBaselineCapture) == 0)
                {
                    WriteLocked(label, durationMs, timestampUtcTicks, 1, durationMs);
                    return;
                }

                // Example: route.mipRow events of 0.2, 0.5 and 0.3 ms give count 3, total 1.0 and
                // max 0.5, later written as one sample with duration 0.5.
                RouteMicroCounts[routeMicroIndex]++;
                RouteMicroTotalMs[routeMicroIndex] += durationMs;
                RouteMicroMaxMs[routeMicroIndex] =
                    Math.Max(RouteMicroMaxMs[routeMicroIndex], durationMs);
                RouteMicroLastUtcTicks[routeMicroIndex] = timestampUtcTicks;
                // Reaching the cap flushes every non-empty bucket, not just this one.
                if (RouteMicroCounts[routeMicroIndex]
                    >= MaxRouteMicroEventsPerAggregate)
                {
                    FlushRouteMicroSamplesLocked();
                }
            }
            return;
        }

        Write(label, durationMs, timestampUtcTicks);
    }

    /// <summary>
    /// Skips the label and threshold checks and route aggregation, writing a sample with a
    /// caller-chosen timestamp.
    /// </summary>
    public static void RecordForTesting(
        string label,
        float durationMs,
        long timestampUtcTicks)
        => Write(label, durationMs, timestampUtcTicks);

    private static void Write(string label, float durationMs, long timestampUtcTicks)
    {
        lock (Sync)
        {
            WriteLocked(label, durationMs, timestampUtcTicks, 1, durationMs);
        }
    }

    private static void WriteLocked(
        string label,
        float durationMs,
        long timestampUtcTicks,
        int count,
        float totalDurationMs)
    {
        // Slots are reused oldest first; the 2049th write overwrites slot 0 while _sampleCount
        // stays at 2048.
        int index = _nextWriteIndex;
        _nextWriteIndex = (_nextWriteIndex + 1) % MaxSamples;
        if (_sampleCount < MaxSamples)
            _sampleCount++;

        Labels[index] = label;
        DurationsMs[index] = durationMs;
        Counts[index] = count;
        TotalDurationsMs[index] = totalDurationMs;
        TimestampUtcTicks[index] = timestampUtcTicks;
        if (!IsFramePhaseLabel(label))
        {
            // Coarse frame phases (frame.*) are useful for the baseline report
            // but are not the hitch source. Keep the latest spike tied to the
            // specific operation that produced it.
            _latestLabel = label;
            _latestDurationMs = durationMs;
        }
        // Incremented last; CaptureSamplesSince maps total number n back to slot (n - 1) %
        // MaxSamples.
        _totalCount++;
    }

    private static int RouteMicroLabelIndex(string label)
        => label switch
        {
            "route.paintChunk" => 0,
            "route.requestRow" => 1,
            "route.mipRow" => 2,
            "route.vertexRow" => 3,
            "route.indexRow" => 4,
            _ => -1,
        };

    private static void FlushRouteMicroSamplesLocked()
    {
        // The aggregate buckets are constant memory. Flush the non-empty
        // aggregates oldest first so the written samples stay in timestamp order.
        while (true)
        {
            int oldestIndex = -1;
            for (int i = 0; i < RouteMicroLabelCount; i++)
            {
                if (RouteMicroCounts[i] <= 0
                    || (oldestIndex >= 0
                        && RouteMicroLastUtcTicks[i]
                            >= RouteMicroLastUtcTicks[oldestIndex]))
                {
                    continue;
                }

                oldestIndex = i;
            }
            if (oldestIndex < 0)
                break;

            // The aggregate's max becomes the sample duration and its last event time the
            // timestamp, and since WriteLocked is used, the route label can become the latest
            // spike.
            WriteLocked(
                RouteMicroLabels[oldestIndex],
                RouteMicroMaxMs[oldestIndex],
                RouteMicroLastUtcTicks[oldestIndex],
                RouteMicroCounts[oldestIndex],
                (float)RouteMicroTotalMs[oldestIndex]);
            RouteMicroCounts[oldestIndex] = 0;
            RouteMicroTotalMs[oldestIndex] = 0;
            RouteMicroMaxMs[oldestIndex] = 0;
            RouteMicroLastUtcTicks[oldestIndex] = 0;
        }
    }

    private static bool IsFramePhaseLabel(string label)
        => label != null && label.StartsWith("frame.", StringComparison.Ordinal);

    public static PerformanceSpikeSnapshot CaptureSnapshot(
        float recentWindowMs = DefaultWorstWindowMs)
        => CaptureSnapshotAt(recentWindowMs, DateTime.UtcNow.Ticks);

    public static PerformanceSpikeSnapshot CaptureSnapshotAt(
        float recentWindowMs,
        long nowUtcTicks)
    {
        lock (Sync)
        {
            FlushRouteMicroSamplesLocked();
            if (_sampleCount <= 0)
                return PerformanceSpikeSnapshot.Empty;

            // Example: a 1000 ms window puts the cutoff 10,000,000 ticks before now; a
            // non-positive window disables the cutoff.
            long recentCutoffTicks = recentWindowMs > 0f
                ? nowUtcTicks - (long)(recentWindowMs * TimeSpan.TicksPerMillisecond)
                : long.MinValue;
            string? worstLabel = null;
            float worstDurationMs = 0f;
            // Scans all filled slots without regard to ring order, since only the maximum matters;
            // frame.* samples are skipped and ties keep the first slot found.
            for (int i = 0; i < _sampleCount; i++)
            {
                // Starting the worst at 0 means zero-duration samples never qualify, so worstLabel
                // stays null if nothing does.
                if (DurationsMs[i] <= worstDurationMs
                    || IsFramePhaseLabel(Labels[i])
                    || TimestampUtcTicks[i] < recentCutoffTicks)
                {
                    continue;
                }

                worstDurationMs = DurationsMs[i];
                worstLabel = Labels[i];
            }

            // The latest spike is not filtered by the window, so it can be older than the worst
            // one.
            return new PerformanceSpikeSnapshot(
                _latestLabel,
                _latestDurationMs,
                worstLabel,
                worstDurationMs,
                _sampleCount,
                _totalCount);
        }
    }

    /// <summary>
    /// Returns only samples after the caller's last total count, bounded by the
    /// recorder ring.
    /// </summary>
    public static PerformanceSpikeBatch CaptureSamplesSince(
        int generation,
        int exclusiveTotalCount)
    {
        lock (Sync)
        {
            FlushRouteMicroSamplesLocked();
            // A stale generation resets the caller to zero, and a count above the current total is
            // clamped, yielding an empty batch.
            int returnedTotal = generation == _generation
                ? Math.Clamp(exclusiveTotalCount, 0, _totalCount)
                : 0;
            // Example: with 3000 written and 2048 held, samples 953 to 3000 are available; a
            // caller at 900 asks from 901, receives 2048 samples starting at 953, and is told 52
            // were dropped.
            int firstAvailable = _totalCount - _sampleCount + 1;
            int firstRequested = returnedTotal + 1;
            int first = Math.Max(firstAvailable, firstRequested);
            int count = Math.Max(0, _totalCount - first + 1);
            var samples = new PerformanceSpikeSample[count];
            for (int i = 0; i < count; i++)
            {
                int total = first + i;
                // Holds because slot and total advance together; total 2049 maps to slot 0.
                int index = (total - 1) % MaxSamples;
                // The final argument repeats the stored duration, which for an aggregate is its
                // max.
                samples[i] = new PerformanceSpikeSample(
                    total,
                    Labels[index] ?? string.Empty,
                    DurationsMs[index],
                    TimestampUtcTicks[index],
                    Counts[index],
                    TotalDurationsMs[index],
                    DurationsMs[index]);
            }
            // The returned total is what the caller passes back as exclusiveTotalCount on the next
            // call.
            return new PerformanceSpikeBatch(
                _generation,
                _totalCount,
                Math.Max(0, firstAvailable - firstRequested),
                samples);
        }
    }

    public static void ResetForTesting()
    {
        lock (Sync)
        {
            Array.Clear(Labels);
            Array.Clear(DurationsMs);
            Array.Clear(Counts);
            Array.Clear(TotalDurationsMs);
            Array.Clear(TimestampUtcTicks);
            _nextWriteIndex = 0;
            _sampleCount = 0;
            _totalCount = 0;
            // The generation increments rather than resets, so batches requested with an older
            // generation start over.
            _generation++;
            _latestLabel = null;
            _latestDurationMs = 0f;
            Array.Clear(RouteMicroCounts);
            Array.Clear(RouteMicroTotalMs);
            Array.Clear(RouteMicroMaxMs);
            Array.Clear(RouteMicroLastUtcTicks);
        }
    }

    /// <summary>
    /// As a readonly struct a scope needs no heap allocation; a default instance has a null label,
    /// so disposing it records nothing.
    /// </summary>
    public readonly struct PerformanceSpikeScope : IDisposable
    {
        private readonly string _label;
        private readonly float _thresholdMs;
        private readonly long _startedAt;

        internal PerformanceSpikeScope(string label, float thresholdMs)
        {
            _label = label;
            _thresholdMs = thresholdMs;
            _startedAt = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            // Elapsed ticks are converted with Stopwatch.Frequency, not TimeSpan ticks; at
            // 10,000,000 ticks per second, 25,000 ticks give 2.5 ms.
            long elapsedTicks = Stopwatch.GetTimestamp() - _startedAt;
            double durationMs = elapsedTicks * 1000.0
                / Stopwatch.Frequency;
            // The threshold captured at creation is applied now, so arming or disarming mid-scope
            // does not change it.
            Record(_label, (float)durationMs, _thresholdMs);
        }
    }
}
