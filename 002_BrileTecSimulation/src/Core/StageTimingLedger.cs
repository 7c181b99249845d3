/*
 * Keeps per-stage timing statistics over a rolling window of ticks, for one writer with lock-free
 * readers. Each Record call first restarts the stage's window if it is the first sample or the
 * window has run out. It then adds the sample to the total, max and count fields and to a ring
 * buffer of recent samples, and counts it as slow when it reaches the threshold. The getters read
 * the counters with Volatile.Read. PercentileStopwatchTicks sorts a copy of the ring buffer.
 */
using System;
using System.Threading;

namespace BrileTec.Simulation.Core;

/// <summary>
/// 单线程写入、可并发读取的阶段预算账本。滚动窗口把"某一阶段随时间变差"显式化，而不是把每一次
/// 毛刺都原样推送到日志里。
/// </summary>
internal sealed class StageTimingLedger
{
    /// <summary>
    /// Window length in ticks. With start 100 and window 60, a sample at tick 160 stays in the
    /// window and one at tick 161 resets it, so a window spans windowTicks + 1 ticks.
    /// </summary>
    private readonly int _windowTicks;
    private readonly long _slowThresholdStopwatchTicks;
    private readonly long[] _totalStopwatchTicks;
    private readonly long[] _maxStopwatchTicks;
    private readonly long[] _sampleCounts;
    private readonly int[] _slowCounts;
    private readonly int[] _windowStartTick;
    /// <summary>
    /// Per-window latch, so Record returns true only for the first slow sample in each window.
    /// </summary>
    private readonly bool[] _alertEmitted;
    // Percentile ring buffer per stage, same replace/reset discipline as counters.
    private readonly long[][] _windowSamples;
    /// <summary>
    /// The write index wraps modulo windowTicks. The window count stops at windowTicks, so a
    /// percentile only reads slots written since the last reset.
    /// </summary>
    private readonly int[] _sampleWriteIndices;
    private readonly int[] _sampleWindowCounts;

    public StageTimingLedger(int stageCount, int windowTicks, long slowThresholdStopwatchTicks)
    {
        if (stageCount <= 0) throw new ArgumentOutOfRangeException(nameof(stageCount));
        if (windowTicks <= 0) throw new ArgumentOutOfRangeException(nameof(windowTicks));
        if (slowThresholdStopwatchTicks <= 0) throw new ArgumentOutOfRangeException(nameof(slowThresholdStopwatchTicks));

        _windowTicks = windowTicks;
        _slowThresholdStopwatchTicks = slowThresholdStopwatchTicks;
        _totalStopwatchTicks = new long[stageCount];
        _maxStopwatchTicks = new long[stageCount];
        _sampleCounts = new long[stageCount];
        _slowCounts = new int[stageCount];
        _windowStartTick = new int[stageCount];
        _alertEmitted = new bool[stageCount];
        _windowSamples = new long[stageCount][];
        for (var i = 0; i < stageCount; i++) _windowSamples[i] = new long[windowTicks];
        _sampleWriteIndices = new int[stageCount];
        _sampleWindowCounts = new int[stageCount];
    }

    public long SampleCount(int stageIndex) => Volatile.Read(ref _sampleCounts[stageIndex]);
    public long TotalStopwatchTicks(int stageIndex) => Volatile.Read(ref _totalStopwatchTicks[stageIndex]);
    public long MaxStopwatchTicks(int stageIndex) => Volatile.Read(ref _maxStopwatchTicks[stageIndex]);
    public int SlowCount(int stageIndex) => Volatile.Read(ref _slowCounts[stageIndex]);
    public bool AlertEmitted(int stageIndex) => Volatile.Read(ref _alertEmitted[stageIndex]);

    /// <summary>Percentile from the current rolling window ring buffer. 0 when empty.</summary>
    public long PercentileStopwatchTicks(int stageIndex, double percentile)
    {
        // The length of _sampleCounts is the stage count. The uint cast also rejects negative
        // indices.
        if ((uint)stageIndex >= (uint)_sampleCounts.Length) throw new ArgumentOutOfRangeException(nameof(stageIndex));

        var count = Volatile.Read(ref _sampleWindowCounts[stageIndex]);
        if (count <= 0) return 0;

        percentile = Math.Clamp(percentile, 0, 100);
        // Sample the current window into a local array. Bounded by windowTicks,
        // so the copy + nearest-rank selection is constant-size per stage.
        var samples = new long[count];
        Array.Copy(_windowSamples[stageIndex], samples, count);
        Array.Sort(samples);
        // Nearest rank. With count 10 and 95, Ceiling(9.5) - 1 = 9 gives the largest sample. With
        // 50 it gives index 4, the fifth smallest. With 0 it gives -1, which the next line clamps
        // to 0.
        var rank = (int)Math.Ceiling(count * (percentile / 100d)) - 1;
        rank = Math.Clamp(rank, 0, count - 1);
        return samples[rank];
    }

    public bool Record(int stageIndex, long elapsedStopwatchTicks, int currentTick)
    {
        if ((uint)stageIndex >= (uint)_sampleCounts.Length) throw new ArgumentOutOfRangeException(nameof(stageIndex));

        // Negative elapsed values are clamped to zero.
        if (elapsedStopwatchTicks < 0) elapsedStopwatchTicks = 0;
        // A reset clears the counters, index and count but not the old ring contents. Later reads
        // never reach those slots, because the count starts again at 0.
        if (_sampleCounts[stageIndex] == 0 || currentTick - _windowStartTick[stageIndex] > _windowTicks)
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
            _maxStopwatchTicks[stageIndex] = elapsedStopwatchTicks;
        _sampleCounts[stageIndex]++;
        // If one window gets more than windowTicks samples, the ring keeps only the latest
        // windowTicks, while the total, max and count still cover all of them.
        RecordWindowSample(stageIndex, elapsedStopwatchTicks);

        if (elapsedStopwatchTicks >= _slowThresholdStopwatchTicks)
        {
            _slowCounts[stageIndex]++;
            if (!_alertEmitted[stageIndex])
            {
                _alertEmitted[stageIndex] = true;
                // Later slow samples in the same window only raise _slowCounts.
                return true;
            }
        }

        return false;
    }

    private void RecordWindowSample(int stageIndex, long elapsedStopwatchTicks)
    {
        var samples = _windowSamples[stageIndex];
        var idx = _sampleWriteIndices[stageIndex];
        samples[idx] = elapsedStopwatchTicks;
        _sampleWriteIndices[stageIndex] = (idx + 1) % samples.Length;
        if (_sampleWindowCounts[stageIndex] < samples.Length) _sampleWindowCounts[stageIndex]++;
    }
}
