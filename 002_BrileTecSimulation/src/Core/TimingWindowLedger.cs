namespace BrileTec.Simulation.Core;

/// <summary>
/// Bounded numeric duration ledger for latency evidence. It retains at most
/// <c>windowSamples</c> recent durations, computes order statistics only on demand, and keeps
/// the exact session maximum as a separate lifetime watermark. Caller owns synchronization.
/// </summary>
internal sealed class TimingWindowLedger
{
    /// <summary>
    /// Ring buffer of the most recent durations, overwritten oldest first once full.
    /// </summary>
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

    public double MaxMs => Volatile.Read(ref _maxMs);
    public long TotalSamples => Volatile.Read(ref _totalSamples);

    public void Record(double sampleMs)
    {
        // NaN, infinities and negative values are dropped and do not count toward TotalSamples.
        if (!double.IsFinite(sampleMs) || sampleMs < 0d) return;
        // The lifetime maximum is updated before the slot is overwritten, so it survives eviction
        // from the window.
        if (sampleMs > _maxMs) Volatile.Write(ref _maxMs, sampleMs);
        _samplesMs[_writeIndex] = sampleMs;
        // With a window of 4, index 3 wraps to 0.
        _writeIndex = (_writeIndex + 1) % _samplesMs.Length;
        // The count saturates at the window size, while TotalSamples keeps counting.
        if (_sampleCount < _samplesMs.Length) Volatile.Write(ref _sampleCount, _sampleCount + 1);
        Volatile.Write(ref _totalSamples, _totalSamples + 1L);
    }

    public TimingWindowSnapshot Capture()
    {
        int count = Math.Clamp(Volatile.Read(ref _sampleCount), 0, _samplesMs.Length);
        if (count <= 0) return TimingWindowSnapshot.Empty;

        double[] sorted = new double[count];
        // Until the window fills, the valid samples are exactly indices 0 to count-1. Their order
        // does not matter because they are sorted.
        Array.Copy(_samplesMs, sorted, count);
        double sum = 0d;
        for (int i = 0; i < count; i++) sum += sorted[i];
        double mean = sum / count;
        Array.Sort(sorted);
        // MaxMs is the session watermark and may exceed every sample still in the window.
        return new TimingWindowSnapshot(
            count,
            mean,
            PercentileOf(sorted, 50d),
            PercentileOf(sorted, 95d),
            PercentileOf(sorted, 99d),
            MaxMs);
    }

    /// <summary>
    /// Nearest-rank percentile over an ascending array: 1-based rank ceil(n * p / 100),
    /// converted to a 0-based index via the <c>ceil(n * percentile / 100) - 1</c> form.
    /// </summary>
    internal static double PercentileOf(double[] sortedAscending, double percentile)
    {
        if (sortedAscending.Length == 0) return 0d;
        percentile = Math.Clamp(percentile, 0d, 100d);
        // For n=10 and p=95, ceil(9.5)-1=9, which is the largest sample. For p=50, ceil(5)-1=4.
        // For p=0 the rank is -1 and is clamped to 0.
        int rank = (int)Math.Ceiling(sortedAscending.Length * (percentile / 100d)) - 1;
        return sortedAscending[Math.Clamp(rank, 0, sortedAscending.Length - 1)];
    }
}

/// <summary>
/// Immutable result of a capture: numeric durations only (milliseconds), never timestamps.
/// </summary>
internal readonly record struct TimingWindowSnapshot(
    int SampleCount,
    double MeanMs,
    double P50Ms,
    double P95Ms,
    double P99Ms,
    double MaxMs)
{
    public static TimingWindowSnapshot Empty { get; } = new(0, 0d, 0d, 0d, 0d, 0d);
}
