/*
 * Keeps a process-wide ring buffer of the latest 512 timing samples that reach a threshold.
 * Samples come in directly through Record or when a stopwatch scope returned by the Measure
 * methods is disposed. Each sample takes its sequence number from the running total, so readers
 * can page through new samples with CaptureSamplesSince and can detect resets through a generation
 * counter. A shared flag switches the baseline methods between a zero threshold and their normal
 * filtering. Buffer state is only touched under one lock, while the flag uses volatile reads and
 * writes outside it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace BrileTec.Shared.Diagnostics;

public static class PerformanceSpikeRecorder
{
    private const int MaxSamples = 512;
    private const float DefaultThresholdMs = 1f;
    private static readonly object Sync = new();
    private static readonly string[] Labels = new string[MaxSamples];
    private static readonly float[] DurationsMs = new float[MaxSamples];
    private static readonly long[] TimestampUtcTicks = new long[MaxSamples];
    /// <summary>
    /// This is the slot the next sample overwrites. It wraps to 0 after 511, so once the buffer is
    /// full the oldest sample is replaced.
    /// </summary>
    private static int _nextWriteIndex;
    /// <summary>
    /// This is the number of filled slots, capped at MaxSamples. _totalCount keeps growing and is
    /// also the sequence number of the newest sample.
    /// </summary>
    private static int _sampleCount;
    private static int _totalCount;
    /// <summary>
    /// Only ResetForTesting increments this, which lets readers tell that sequence numbers have
    /// restarted.
    /// </summary>
    private static int _generation;
    private static string? _latestLabel;
    private static float _latestDurationMs;
    private static int _detailedBaselineCapture;

    public static PerformanceSpikeScope Measure(
        string label,
        float thresholdMs = DefaultThresholdMs)
    {
        return new PerformanceSpikeScope(label, thresholdMs);
    }

    public static PerformanceSpikeScope MeasureDetailedForBaseline(string label)
    {
        // インスペクター比較が起動中のときだけ、全サブシステムを閾値 0ms で計測する。通常プレイでは 1ms 未満の個別計測を記録しない。
        float thresholdMs = Volatile.Read(ref _detailedBaselineCapture) != 0
            ? 0f
            : 1f;
        return new PerformanceSpikeScope(label, thresholdMs);
    }

    public static PerformanceSpikeScope MeasureFramePhaseForBaseline(string label)
    {
        // 1フレーム分解の開始/終了境界は、通常時は時刻取得だけに留め、比較アクセス時だけ記録する。
        float thresholdMs = Volatile.Read(ref _detailedBaselineCapture) != 0
            ? 0f
            : float.PositiveInfinity;
        return new PerformanceSpikeScope(label, thresholdMs);
    }

    public static void RecordFrameDurationForBaseline(float durationMs)
    {
        if (Volatile.Read(ref _detailedBaselineCapture) == 0)
        {
            return;
        }

        Record("frame.raw", durationMs);
    }

    /// <summary>
    /// 通常プレイ時に個別サブシステムを詳細計測しないよう、インスペクター比較の起動開始と完了時刻の間だけ有効にする。
    /// </summary>
    public static bool DetailedBaselineCaptureArmed => Volatile.Read(ref _detailedBaselineCapture) != 0;

    public static void EnableDetailedBaselineCapture()
    {
        Volatile.Write(ref _detailedBaselineCapture, 1);
    }

    public static void DisableDetailedBaselineCapture()
    {
        Volatile.Write(ref _detailedBaselineCapture, 0);
    }

    public static void Record(string label, float durationMs, float thresholdMs = DefaultThresholdMs)
    {
        if (string.IsNullOrWhiteSpace(label)
            || !float.IsFinite(durationMs)
            || durationMs < Math.Max(0f, thresholdMs))
        {
            return;
        }

        long timestampTicks = DateTime.UtcNow.Ticks;
        lock (Sync)
        {
            int index = _nextWriteIndex;
            _nextWriteIndex = (_nextWriteIndex + 1) % MaxSamples;
            if (_sampleCount < MaxSamples)
            {
                _sampleCount++;
            }

            Labels[index] = label;
            DurationsMs[index] = durationMs;
            TimestampUtcTicks[index] = timestampTicks;
            // Frame-phase samples are buffered but never become the latest entry, so frame markers
            // cannot hide the last subsystem spike.
            if (!IsFramePhaseLabel(label))
            {
                _latestLabel = label;
                _latestDurationMs = durationMs;
            }
            _totalCount++;
        }
    }

    private static bool IsFramePhaseLabel(string label)
    {
        return label != null && label.StartsWith("frame.", StringComparison.Ordinal);
    }

    public static PerformanceSpikeSnapshot CaptureSnapshot()
    {
        lock (Sync)
        {
            if (_sampleCount <= 0)
            {
                return PerformanceSpikeSnapshot.Empty;
            }

            string? maxLabel = null;
            float maxDurationMs = 0f;
            for (int i = 0; i < _sampleCount; i++)
            {
                // Only non-frame samples compete for the maximum. Because the maximum starts at 0,
                // a buffer holding only zero-length or frame samples reports no maximum label.
                if (DurationsMs[i] <= maxDurationMs || IsFramePhaseLabel(Labels[i]))
                {
                    continue;
                }

                maxDurationMs = DurationsMs[i];
                maxLabel = Labels[i];
            }

            return new PerformanceSpikeSnapshot(
                _latestLabel,
                _latestDurationMs,
                maxLabel,
                maxDurationMs,
                _sampleCount,
                _totalCount);
        }
    }

    public static PerformanceSpikeBatch CaptureSamplesSince(int generation, int exclusiveTotalCount)
    {
        lock (Sync)
        {
            // A generation mismatch means the caller's count belongs to an earlier buffer
            // lifetime, so reading restarts from sequence 1.
            int clampedExclusive = generation == _generation
                ? Math.Clamp(exclusiveTotalCount, 0, _totalCount)
                : 0;
            // For example, after 600 records with 512 kept, the retained sequences are 89 to 600.
            // A caller who has seen 50 gets 89 to 600, and a caller who has seen 590 gets 591 to
            // 600.
            int firstRetainedSequence = _totalCount - _sampleCount + 1;
            int firstWantedSequence = clampedExclusive + 1;
            int firstAvailableSequence = Math.Max(firstRetainedSequence, firstWantedSequence);
            int sampleCount = Math.Max(0, _totalCount - firstAvailableSequence + 1);
            var samples = new PerformanceSpikeSample[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                int sequence = firstAvailableSequence + i;
                // ページ再接続中のリングバッファ回転でも、読み出し側が順序を再解釈しなくて済む通番と同じ状態で返す。
                int bufferIndex = (sequence - 1) % MaxSamples;
                samples[i] = new PerformanceSpikeSample(
                    sequence,
                    Labels[bufferIndex] ?? string.Empty,
                    DurationsMs[bufferIndex],
                    TimestampUtcTicks[bufferIndex]);
            }

            // This counts wanted samples that were already overwritten. In the example above, a
            // caller at 50 missed 89 - 51 = 38 samples.
            int firstRetainedAfterRead = Math.Max(0, firstRetainedSequence - firstWantedSequence);
            return new PerformanceSpikeBatch(_generation, _totalCount, firstRetainedAfterRead, samples);
        }
    }

    /// <summary>
    /// ユニットテストが、共有 Native プロセス内の診断状態に影響されないようにする。
    /// </summary>
    public static void ResetForTesting()
    {
        lock (Sync)
        {
            Array.Clear(Labels);
            Array.Clear(DurationsMs);
            Array.Clear(TimestampUtcTicks);
            _nextWriteIndex = 0;
            _sampleCount = 0;
            _totalCount = 0;
            _generation++;
            _latestLabel = null;
            _latestDurationMs = 0f;
        }
    }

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
            long elapsedTicks = Stopwatch.GetTimestamp() - _startedAt;
            // Stopwatch.Frequency is ticks per second, so this converts elapsed ticks to
            // milliseconds.
            double durationMs = elapsedTicks * 1000d / Stopwatch.Frequency;
            Record(_label, (float)durationMs, _thresholdMs);
        }
    }
}
