using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.Diagnostics;

/// <summary>
/// Accumulator of per-tick wall-clock costs (ms). Negative samples are recorded as zero.
///
/// The state is not thread-safe. <see cref="Snapshot(int)"/> copies and sorts the samples itself,
/// so callers never see (or risk reordering) the live buffer.
/// </summary>
public sealed class TickTimingAccumulator
{
    private readonly List<double> _samplesMs = new(16384);

    /// <summary>Current recorded sample count.</summary>
    public int Count => _samplesMs.Count;

    public void Record(double ms) => _samplesMs.Add(ms < 0 ? 0 : ms);

    public TickTimingSnapshot Snapshot(int warmupSkip = 0)
    {
        // A negative skip counts as zero. A skip at or beyond Count leaves an empty window and
        // gives an all-zero snapshot.
        var skip = Math.Clamp(warmupSkip, 0, _samplesMs.Count);
        var count = _samplesMs.Count - skip;
        if (count <= 0)
        {
            return new TickTimingSnapshot(0, skip, 0, 0, 0, 0, 0);
        }

        var window = new double[count];
        _samplesMs.CopyTo(skip, window, 0, count);

        double sum = 0;
        for (var i = 0; i < count; i++) sum += window[i];

        Array.Sort(window);
        return new TickTimingSnapshot(
            count,
            skip,
            sum / count,
            CeilingRankPercentile(window, 50),
            CeilingRankPercentile(window, 95),
            CeilingRankPercentile(window, 99),
            window[count - 1]);
    }

    private static double CeilingRankPercentile(double[] sorted, double percentile)
    {
        // Nearest rank: with 10 samples, p95 is ceil(9.5) - 1 = 9 (the maximum) and p50 is ceil(5)
        // - 1 = 4. p0 gives -1, which is clamped to 0.
        var index = (int)Math.Ceiling(sorted.Length * (Math.Clamp(percentile, 0, 100) / 100.0)) - 1;
        return sorted[Math.Clamp(index, 0, sorted.Length - 1)];
    }
}
