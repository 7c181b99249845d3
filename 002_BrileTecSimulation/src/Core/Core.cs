using System;
using System.Collections.Generic;
using System.Threading;

namespace BrileTec.Simulation.Core
{
    /// <summary>
    /// 단일 슬로우틱 측정치 레코드.
    /// reason 문자열 없이 캡처 비용을 최소화한다.
    /// </summary>
    public readonly record struct SlowTickRecord(
        int Tick,
        long TimestampUtcTicks,
        double TotalMs,
        double IntervalMs,
        string WorstStage,
        double WorstStageMs,
        double AuthorityDrainMs,
        double ContentLockWaitMs,
        double GcPauseDeltaMs,
        int Gen0Delta,
        int Gen1Delta,
        int Gen2Delta,
        long AllocBytes,
        int ActiveProjectiles
    );

    /// <summary>
    /// 슬로우틱 원장. 링 버퍼로 보유하며 warn 레이트리밋을 제공한다.
    /// 레이트리밋 정책:
    ///   - warnWindowTicks 구간 내에서는 첫 번째 슬로우틱에서만 warn 을 허용한다.
    /// </summary>
    internal sealed class SlowTickLedger
    {
        private readonly SlowTickRecord[] _records;
        private readonly int _warnWindowTicks;
        private int _writeIndex;
        private int _count;
        private long _totalSlowTicks;
        private bool _warnWindowStarted;
        private int _warnWindowStartTick;

        public SlowTickLedger(int capacity, int warnWindowTicks)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            if (warnWindowTicks <= 0) throw new ArgumentOutOfRangeException(nameof(warnWindowTicks));
            _records = new SlowTickRecord[capacity];
            _warnWindowTicks = warnWindowTicks;
        }

        public long TotalSlowTicks => Volatile.Read(ref _totalSlowTicks);

        public void Record(in SlowTickRecord record)
        {
            _records[_writeIndex] = record;
            _writeIndex = (_writeIndex + 1) % _records.Length;
            // The count stops at capacity, and after that each write overwrites the oldest record.
            if (_count < _records.Length) Volatile.Write(ref _count, _count + 1);
            Volatile.Write(ref _totalSlowTicks, _totalSlowTicks + 1);
        }

        /// <summary>
        /// warn 레이트리밋: 마지막 warn 윈도우 시작 틱으로부터 warnWindowTicks 틱 이내에서는 false 를 돌려준다.
        /// </summary>
        public bool ShouldWarn(int currentTick)
        {
            // The unsigned cast keeps the check valid when the tick counter wraps, and a tick
            // earlier than the window start becomes a huge value, so it opens a new window. With a
            // window of 100 and a start of 50, ticks 50 to 149 return false and tick 150 warns.
            if (_warnWindowStarted && (uint)(currentTick - _warnWindowStartTick) < (uint)_warnWindowTicks)
                return false;
            // The first call always warns and starts the suppression window.
            _warnWindowStarted = true;
            _warnWindowStartTick = currentTick;
            return true;
        }

        public IReadOnlyList<SlowTickRecord> Capture()
        {
            // The clamp keeps the snapshot size within the buffer even if the count read is stale.
            var count = Math.Clamp(Volatile.Read(ref _count), 0, _records.Length);
            if (count <= 0) return Array.Empty<SlowTickRecord>();
            var snapshot = new SlowTickRecord[count];
            // This is the index of the newest record. The extra modulo keeps the result
            // non-negative when _writeIndex is 0, giving capacity minus 1.
            var cursor = ((_writeIndex - 1) % _records.Length + _records.Length) % _records.Length;
            for (var i = 0; i < count; i++)
            {
                // The snapshot is ordered newest first and walks backwards through the ring.
                snapshot[i] = _records[((cursor - i) % _records.Length + _records.Length) % _records.Length];
            }

            return snapshot;
        }
    }

    /// <summary>
    /// 스테이지 예외 격리 심각도 분류.
    /// </summary>
    internal static class StageFailureClassifier
    {
        public static StageFailureSeverity Classify(SimulationTickStage stage, Exception exception)
        {
            // Running out of memory overrides the stage's own severity, whichever stage failed.
            if (exception is OutOfMemoryException) return StageFailureSeverity.WorldFatal;
            return BaseSeverity(stage);
        }

        /// <summary>
        /// Any stage not listed falls back to TickInvalidating.
        /// </summary>
        public static StageFailureSeverity BaseSeverity(SimulationTickStage stage) => stage switch
        {
            SimulationTickStage.Tower => StageFailureSeverity.Recoverable,
            SimulationTickStage.EventBus => StageFailureSeverity.Recoverable,
            SimulationTickStage.Snapshot => StageFailureSeverity.Recoverable,
            SimulationTickStage.Input => StageFailureSeverity.TickInvalidating,
            SimulationTickStage.Attack => StageFailureSeverity.TickInvalidating,
            SimulationTickStage.Skill => StageFailureSeverity.TickInvalidating,
            SimulationTickStage.AI => StageFailureSeverity.TickInvalidating,
            SimulationTickStage.Physics => StageFailureSeverity.TickInvalidating,
            SimulationTickStage.Projectile => StageFailureSeverity.TickInvalidating,
            SimulationTickStage.Respawn => StageFailureSeverity.TickInvalidating,
            SimulationTickStage.Status => StageFailureSeverity.TickInvalidating,
            SimulationTickStage.Resource => StageFailureSeverity.TickInvalidating,
            SimulationTickStage.Damage => StageFailureSeverity.TickInvalidating,
            SimulationTickStage.Wave => StageFailureSeverity.TickInvalidating,
            _ => StageFailureSeverity.TickInvalidating,
        };
    }

    /// <summary>
    /// 스테이지별 시간 윈도우 실패 원장. 윈도우 초과 시 자동 리셋.
    /// 숫자 기반 임계치로만 경보하고 문자열 리포트는 만들지 않는다.
    ///
    /// 원장 불변식:
    ///   1. 1개 스테이지가 반복 실패하면 윈도우 내 임계 도달 시점에 딱 한 번만 경보 (AlertEmitted 래치)
    ///   2. 한 스테이지의 반복 실패는 다른 스테이지 카운터에 영향 없음
    /// </summary>
    internal sealed class StageFailureLedger
    {
        private readonly int _windowTicks;
        private readonly int _alertThreshold;
        private readonly int[] _failureCounts;
        private readonly int[] _windowStartTick;
        private readonly bool[] _alertEmitted;

        public StageFailureLedger(int stageCount, int windowTicks, int alertThreshold)
        {
            if (stageCount <= 0) throw new ArgumentOutOfRangeException(nameof(stageCount));
            if (windowTicks <= 0) throw new ArgumentOutOfRangeException(nameof(windowTicks));
            if (alertThreshold <= 0) throw new ArgumentOutOfRangeException(nameof(alertThreshold));
            _windowTicks = windowTicks;
            _alertThreshold = alertThreshold;
            _failureCounts = new int[stageCount];
            _windowStartTick = new int[stageCount];
            _alertEmitted = new bool[stageCount];
        }

        public int FailureCount(int stageIndex) => _failureCounts[stageIndex];

        public bool AlertEmitted(int stageIndex) => _alertEmitted[stageIndex];

        /// <summary>
        /// 실패를 1회 기록한다. 같은 윈도우 내 임계치 도달 시 단 한 번만 true 를 돌려주고
        /// 그 스테이지의 경보 래치를 건다.
        /// 윈도우 경과가 windowTicks 를 넘기면 카운터/래치를 0 으로 돌려보낸다.
        /// </summary>
        public bool RecordFailure(int stageIndex, int currentTick)
        {
            // Bounds are checked before any per-stage array is touched, so a bad index fails
            // before changing any state.
            if (stageIndex < 0 || stageIndex >= _failureCounts.Length)
                throw new ArgumentOutOfRangeException(nameof(stageIndex));
            // A zero count means this is the first failure, so it starts the window. The test is
            // strictly greater: with a window of 10 starting at tick 100, tick 110 still counts in
            // that window and tick 111 resets it.
            if (_failureCounts[stageIndex] == 0 ||
                currentTick - _windowStartTick[stageIndex] > _windowTicks)
            {
                _failureCounts[stageIndex] = 0;
                _windowStartTick[stageIndex] = currentTick;
                // Clearing the latch lets the same stage alert again in a new window.
                _alertEmitted[stageIndex] = false;
            }

            _failureCounts[stageIndex]++;
            // The latch makes only the failure that reaches the threshold return true. With a
            // threshold of 3, the third failure returns true and the fourth and later return false
            // until the window resets.
            if (!_alertEmitted[stageIndex] && _failureCounts[stageIndex] >= _alertThreshold)
            {
                _alertEmitted[stageIndex] = true;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// 원격 진단용 스테이지 헬스 스냅샷.
    /// avg/max/count 외에 p50/p95/p99 꼬리 분포를 싣는다.
    /// </summary>
    /// <param name="Stage">스테이지 이름.</param>
    /// <param name="AvgMs">합산/개수 평균 ms.</param>
    /// <param name="MaxMs">최대 ms.</param>
    /// <param name="Samples">샘플 개수.</param>
    /// <param name="SlowCount">slowThreshold 초과 횟수.</param>
    /// <param name="FailureCount">예외 격리 실패 횟수.</param>
    /// <param name="P50Ms">50번째 백분위수 ms.</param>
    /// <param name="P95Ms">95번째 백분위수 ms.</param>
    /// <param name="P99Ms">99번째 백분위수 ms.</param>
    public readonly record struct StageHealthSnapshot(
        string Stage,
        double AvgMs,
        double MaxMs,
        long Samples,
        int SlowCount,
        int FailureCount,
        double P50Ms = 0d,
        double P95Ms = 0d,
        double P99Ms = 0d
    );
}
