using System;
using System.Threading;
using BrileTec.Shared;

namespace BrileTec.Simulation.Core;

/// <summary>
/// One revisable, bounded window of on-time simulation tick durations. Lock-free single writer
/// (the simulation loop): plain ring fields, read on the owning thread via <see cref="Capture"/>,
/// plus two <c>Volatile</c> scalars that are safe from any thread.
///
/// <para>A window aggregate carries mean, tail percentiles and max only — never a raw per-tick sample.</para>
/// </summary>
internal sealed class TimingWindowLedger
{
    private readonly double[] _samplesMs;
    private int _writeIndex;
    private int _sampleCount;

    private double _maxMs;
    private long _totalSamples;

    public TimingWindowLedger(int windowSamples)
    {
        if (windowSamples <= 0) throw new ArgumentOutOfRangeException(nameof(windowSamples));
        _samplesMs = new double[windowSamples];
    }

    /// <summary>Lifetime maximum tick duration in ms; safe from any thread.</summary>
    public double MaxMs => Volatile.Read(ref _maxMs);

    /// <summary>Total on-time ticks ever recorded; safe from any thread.</summary>
    public long TotalSamples => Volatile.Read(ref _totalSamples);

    /// <summary>Record one on-time tick duration. Called only from the simulation thread.</summary>
    public void Record(double sampleMs)
    {
        // NaN, infinity and negative durations are dropped outright; they touch neither the
        // window, the max nor the lifetime count.
        if (!double.IsFinite(sampleMs) || sampleMs < 0) return;

        if (sampleMs > _maxMs)
            Volatile.Write(ref _maxMs, sampleMs);

        _samplesMs[_writeIndex] = sampleMs;
        // Ring wraparound: with a window of 4, the fifth sample overwrites slot 0, and so on.
        _writeIndex = (_writeIndex + 1) % _samplesMs.Length;
        // The count saturates at the window length, so Capture never reads unwritten slots.
        if (_sampleCount < _samplesMs.Length)
            Volatile.Write(ref _sampleCount, _sampleCount + 1);

        Volatile.Write(ref _totalSamples, _totalSamples + 1);
    }

    /// <summary>Capture the window as mean, tail percentiles and max. Called only from the simulation thread.</summary>
    public TimingWindowSnapshot Capture()
    {
        // Once the window is full, the first count slots are the whole ring, so copying from index
        // 0 is correct despite wraparound; before that, only the first count slots are filled.
        var count = Math.Clamp(Volatile.Read(ref _sampleCount), 0, _samplesMs.Length);
        if (count <= 0) return TimingWindowSnapshot.Empty;

        var sorted = new double[count];
        Array.Copy(_samplesMs, sorted, count);

        var sum = 0d;
        for (var i = 0; i < count; i++)
            sum += sorted[i];

        // The mean is taken over the unsorted copy; sorting afterwards does not change the sum.
        var meanMs = sum / count;
        Array.Sort(sorted);

        return new TimingWindowSnapshot(
            count,
            meanMs,
            PercentileOf(sorted, percentile: 50),
            PercentileOf(sorted, percentile: 95),
            PercentileOf(sorted, percentile: 99),
            MaxMs);
    }

    /// <summary>Nearest-rank percentile over an ascending-sorted array; 0 when empty.</summary>
    internal static double PercentileOf(double[] sortedAscending, double percentile)
    {
        if (sortedAscending.Length == 0) return 0;
        percentile = Math.Clamp(percentile, 0, 100);
        // Nearest rank: for 20 samples, p95 gives ceil(19) - 1 = 18, the 19th smallest; p0 gives
        // -1, clamped to index 0.
        var rank = (int)Math.Ceiling(sortedAscending.Length * (percentile / 100)) - 1;
        return sortedAscending[Math.Clamp(rank, 0, sortedAscending.Length - 1)];
    }
}
