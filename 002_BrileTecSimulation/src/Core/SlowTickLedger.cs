using System;
using System.Collections.Generic;
using System.Threading;

namespace BrileTec.Simulation.Core;

/// <summary>
/// tick 지연 핫패스용 고정 원형 버퍼 장부. 할당은 생성 시 1회, 기록/폭주 판정은 무할당과
/// 일체의 잠금 없이 동작한다.
/// 장부·sink 단일 writer 계약: 오직 메인 스레드 tick 경로(<see cref="SimulationTickRunner"/>) 같은
/// 단일 writer만 <see cref="Record"/>/<see cref="ShouldWarn"/>을 호출해야 한다. 서버 조각은
/// 스냅샷 열거자(<see cref="Capture"/>)와 read-only 카운터(<see cref="TotalSlowTicks"/>)만 읽는다
/// (단일 발행·다중 소비). 다중 writer가 필요해지면 채널/잠금으로 계약을 바꿔야 한다.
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
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        if (warnWindowTicks <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(warnWindowTicks));
        }

        _records = new SlowTickRecord[capacity];
        _warnWindowTicks = warnWindowTicks;
    }

    public long TotalSlowTicks => Volatile.Read(ref _totalSlowTicks);

    public void Record(in SlowTickRecord record)
    {
        _records[_writeIndex] = record;
        // The write index wraps to 0 after the last slot; with capacity 4, writes go to slots
        // 0,1,2,3,0,... and the oldest record is overwritten.
        _writeIndex = (_writeIndex + 1) % _records.Length;
        // The count stops growing at capacity, so Capture never returns more than capacity
        // records.
        if (_count < _records.Length)
        {
            // Ordering writer: 콜드 패스(드묾) 전용이라 Volatile 비용은 무시 가능
            Volatile.Write(ref _count, _count + 1);
        }

        Volatile.Write(ref _totalSlowTicks, _totalSlowTicks + 1);
    }

    // 폭주 시에도 sink가 호출하는 건 stdout 1건뿐 — 윈도우 경과 시에만 true.
    public bool ShouldWarn(int currentTick)
    {
        // 비교는 폭(uint)을 넘겨도 안전하게 모듈러 차이(wrap-around)로 자체 처리
        if (!_warnWindowStarted
            || unchecked((uint)currentTick - (uint)_warnWindowStartTick) >= (uint)_warnWindowTicks)
        {
            // The first call always warns and opens the window; later calls warn again only once
            // warnWindowTicks ticks have passed since that start.
            _warnWindowStarted = true;
            _warnWindowStartTick = currentTick;
            return true;
        }

        return false;
    }

    // ordering(최신부터) 복사본 — 현재 값 스냅샷
    public IReadOnlyList<SlowTickRecord> Capture()
    {
        // The clamp keeps the copy inside the array even if the count read here is out of step
        // with the writer.
        int count = Math.Clamp(Volatile.Read(ref _count), 0, _records.Length);
        if (count == 0)
        {
            return Array.Empty<SlowTickRecord>();
        }

        var copy = new SlowTickRecord[count];
        // Adding Length before the second modulo keeps the result non-negative; with writeIndex 0
        // and capacity 4, newest is 3.
        int newest = ((_writeIndex - 1) % _records.Length + _records.Length) % _records.Length;
        for (int i = 0; i < count; i++)
        {
            // Walks backwards from the newest record, so copy[0] is the most recent and
            // copy[count-1] the oldest still held.
            copy[i] = _records[((newest - i) % _records.Length + _records.Length) % _records.Length];
        }

        return copy;
    }
}
