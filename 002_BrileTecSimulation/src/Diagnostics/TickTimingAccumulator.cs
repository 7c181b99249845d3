using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.Diagnostics;

/// <summary>
/// Summary of recorded sim-tick wall times: sample count, skipped warm-up samples, mean,
/// p50/p95/p99 and max, all in ms-per-tick.
/// </summary>
public readonly record struct TickTimingSnapshot(
    int Samples,
    int WarmupSkipped,
    double MeanMs,
    double P50Ms,
    double P95Ms,
    double P99Ms,
    double MaxMs);

/// <summary>
/// Accumulates raw per-tick durations and reports sorted percentiles on demand.
///
/// <para><b>Percentile semantics</b>: nearest-rank ceiling.</para>
/// </summary>
public sealed class TickTimingAccumulator
{
    private readonly List<double> _samplesMs = new List<double>(16384);

    public int Count => _samplesMs.Count;

    public void Record(double ms)
    {
        // Negative durations are stored as 0, so they never pull the mean or percentiles below
        // zero.
        _samplesMs.Add(ms < 0 ? 0 : ms);
    }

    /// <summary>
    /// Snapshot percentiles. <paramref name="warmupSkip"/> drops the first N samples; when no
    /// samples remain the statistics are all 0.
    /// </summary>
    public TickTimingSnapshot Snapshot(int warmupSkip = 0)
    {
        int skip = Math.Clamp(warmupSkip, 0, _samplesMs.Count);
        int n = _samplesMs.Count - skip;
        if (n <= 0)
            return new TickTimingSnapshot(0, skip, 0d, 0d, 0d, 0d, 0d);

        var sorted = new double[n];
        _samplesMs.CopyTo(skip, sorted, 0, n);
        double sum = 0;
        for (int i = 0; i < n; i++)
            sum += sorted[i];
        // Sorting a copy keeps recording order, so later warm-up skips still drop the earliest
        // samples.
        Array.Sort(sorted);

        double mean = sum / n;
        double maxMs = sorted[n - 1];

        return new TickTimingSnapshot(
            Samples: n,
            WarmupSkipped: skip,
            MeanMs: mean,
            P50Ms: CeilingRankPercentile(sorted, 50d),
            P95Ms: CeilingRankPercentile(sorted, 95d),
            P99Ms: CeilingRankPercentile(sorted, 99d),
            MaxMs: maxMs);
    }

    private static double CeilingRankPercentile(double[] sorted, double percentile)
    {
        // With 10 samples, p95 gives ceil(9.5)-1 = 9, the maximum; p50 gives ceil(5)-1 = 4, the
        // fifth smallest.
        int rank = (int)Math.Ceiling(sorted.Length * (Math.Clamp(percentile, 0d, 100d) / 100d)) - 1;
        // Percentile 0 yields rank -1, clamped to the smallest sample.
        return sorted[Math.Clamp(rank, 0, sorted.Length - 1)];
    }
}
