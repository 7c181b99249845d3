/*
 * Keeps per-stage timing statistics over a rolling window of simulation ticks: the running total,
 * the maximum, the sample count, the count of slow samples and a once-per-window slow alert.
 * Record starts a new window on a stage's first sample or once the tick gap exceeds the window
 * length, and clears every counter for that stage. Each sample also goes into a per-stage ring
 * buffer holding the most recent windowTicks samples, which PercentileStopwatchTicks copies and
 * sorts on demand.
 */
using System;
using System.Threading;

namespace BrileTec.Simulation.Core;

internal sealed class StageTimingLedger
{
    private readonly int _windowTicks;
    private readonly long _slowThresholdStopwatchTicks;
    private readonly long[] _totalStopwatchTicks;
    private readonly long[] _maxStopwatchTicks;
    private readonly long[] _sampleCounts;
    private readonly int[] _slowCounts;
    private readonly int[] _windowStartTick;
    private readonly bool[] _alertEmitted;
    /// <summary>
    /// One ring buffer per stage, each sized to windowTicks, so it holds the last windowTicks
    /// samples rather than one sample per tick.
    /// </summary>
    private readonly long[][] _windowSamples;
    private readonly int[] _sampleWriteIndices;
    private readonly int[] _sampleWindowCounts;

    public StageTimingLedger(
        int stageCount,
        int windowTicks,
        long slowThresholdStopwatchTicks)
    {
        if (stageCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stageCount));
        }

        if (windowTicks <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(windowTicks));
        }

        if (slowThresholdStopwatchTicks <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(slowThresholdStopwatchTicks));
        }

        _windowTicks = windowTicks;
        _slowThresholdStopwatchTicks = slowThresholdStopwatchTicks;
        _totalStopwatchTicks = new long[stageCount];
        _maxStopwatchTicks = new long[stageCount];
        _sampleCounts = new long[stageCount];
        _slowCounts = new int[stageCount];
        _windowStartTick = new int[stageCount];
        _alertEmitted = new bool[stageCount];
        _windowSamples = new long[stageCount][];

        for (var index = 0; index < stageCount; index++)
        {
            _windowSamples[index] = new long[windowTicks];
        }

        _sampleWriteIndices = new int[stageCount];
        _sampleWindowCounts = new int[stageCount];
    }

    public long SampleCount(int stageIndex)
    {
        return Volatile.Read(ref _sampleCounts[stageIndex]);
    }

    public long TotalStopwatchTicks(int stageIndex)
    {
        return Volatile.Read(ref _totalStopwatchTicks[stageIndex]);
    }

    public long MaxStopwatchTicks(int stageIndex)
    {
        return Volatile.Read(ref _maxStopwatchTicks[stageIndex]);
    }

    public int SlowCount(int stageIndex)
    {
        return Volatile.Read(ref _slowCounts[stageIndex]);
    }

    public bool AlertEmitted(int stageIndex)
    {
        return Volatile.Read(ref _alertEmitted[stageIndex]);
    }

    /// <summary>
    /// Uses the nearest-rank method over the buffered samples and returns 0 when the stage has
    /// none. For example, 5 samples at the 90th percentile give ceil(4.5) - 1 = 4, the largest
    /// value. At the 0th percentile the rank is -1, which is clamped to 0, the smallest value.
    /// </summary>
    public long PercentileStopwatchTicks(int stageIndex, double percentile)
    {
        if (stageIndex < 0 || stageIndex >= _sampleCounts.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(stageIndex));
        }

        var sampleCount = Volatile.Read(ref _sampleWindowCounts[stageIndex]);
        if (sampleCount <= 0)
        {
            return 0;
        }

        percentile = Math.Clamp(percentile, 0, 100);
        var samples = new long[sampleCount];
        // The buffer fills from slot 0 until it is full, so the first sampleCount slots are
        // exactly the stored samples. Their order does not matter because they are sorted next.
        Array.Copy(_windowSamples[stageIndex], samples, sampleCount);
        Array.Sort(samples);

        var rank = (int)Math.Ceiling(sampleCount * (percentile / 100.0)) - 1;
        rank = Math.Clamp(rank, 0, sampleCount - 1);
        return samples[rank];
    }

    /// <summary>
    /// Returns true only for the first sample in a window that reaches the slow threshold. Later
    /// slow samples in the same window are still counted but return false.
    /// </summary>
    public bool Record(int stageIndex, long elapsedStopwatchTicks, int currentTick)
    {
        if (stageIndex < 0 || stageIndex >= _sampleCounts.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(stageIndex));
        }

        // Negative elapsed times are clamped to 0 so they cannot lower the total.
        if (elapsedStopwatchTicks < 0)
        {
            elapsedStopwatchTicks = 0;
        }

        // A window covers windowTicks + 1 ticks. With windowTicks 10 and a window starting at tick
        // 5, tick 15 stays in the window, while tick 16 resets the stage and starts a new window
        // at 16.
        if (_sampleCounts[stageIndex] == 0 ||
            currentTick - _windowStartTick[stageIndex] > _windowTicks)
        {
            _totalStopwatchTicks[stageIndex] = 0;
            _maxStopwatchTicks[stageIndex] = 0;
            _sampleCounts[stageIndex] = 0;
            _slowCounts[stageIndex] = 0;
            _windowStartTick[stageIndex] = currentTick;
            _alertEmitted[stageIndex] = false;
            _sampleWriteIndices[stageIndex] = 0;
            _sampleWindowCounts[stageIndex] = 0;
        }

        _totalStopwatchTicks[stageIndex] += elapsedStopwatchTicks;
        if (elapsedStopwatchTicks > _maxStopwatchTicks[stageIndex])
        {
            _maxStopwatchTicks[stageIndex] = elapsedStopwatchTicks;
        }

        _sampleCounts[stageIndex]++;
        RecordWindowSample(stageIndex, elapsedStopwatchTicks);

        if (elapsedStopwatchTicks >= _slowThresholdStopwatchTicks)
        {
            _slowCounts[stageIndex]++;
            if (!_alertEmitted[stageIndex])
            {
                _alertEmitted[stageIndex] = true;
                return true;
            }
        }

        return false;
    }

    private void RecordWindowSample(int stageIndex, long elapsedStopwatchTicks)
    {
        var samples = _windowSamples[stageIndex];
        var writeIndex = _sampleWriteIndices[stageIndex];
        samples[writeIndex] = elapsedStopwatchTicks;
        // Wraps to slot 0 once the buffer is full, so the oldest sample is overwritten next.
        _sampleWriteIndices[stageIndex] = (writeIndex + 1) % samples.Length;
        if (_sampleWindowCounts[stageIndex] < samples.Length)
        {
            _sampleWindowCounts[stageIndex]++;
        }
    }
}
