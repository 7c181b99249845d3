/*
 * Immutable value types for reporting performance spikes: a snapshot of the latest and worst
 * spikes with rolling and total counts, per-label samples that can carry aggregated count, total
 * and maximum, and numbered batches of samples with a dropped count.
 */
#nullable enable

namespace BrileTec.Shared.Diagnostics;

public readonly record struct PerformanceSpikeSnapshot(string? LatestLabel, float LatestDurationMs, string? WorstLabel, float WorstDurationMs, int RollingCount, int TotalCount)
{
    public static PerformanceSpikeSnapshot Empty { get; } = new(null, 0, null, 0, 0, 0);
}

public readonly record struct PerformanceSpikeSample(int Sequence, string Label, float DurationMs, long TimestampUtcTicks, int Count, float TotalDurationMs, float MaxDurationMs)
{
    /// <summary>
    /// A single occurrence has a count of 1, and its total and maximum both equal its own duration.
    /// </summary>
    public PerformanceSpikeSample(int sequence, string label, float durationMs, long timestampUtcTicks)
        : this(sequence, label, durationMs, timestampUtcTicks, 1, durationMs, durationMs)
    {
    }
}

public readonly record struct PerformanceSpikeBatch(int Generation, int TotalCount, int DroppedCount, PerformanceSpikeSample[] Samples);
