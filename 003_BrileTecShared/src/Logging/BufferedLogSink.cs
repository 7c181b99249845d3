/*
 * Keeps recent log entries in memory and hands them to readers as arrays that are reused until the
 * contents change. Log filters by the capture switch and level, builds the entry outside the lock,
 * then queues it and bumps a version counter under the lock. GetSnapshot copies the queue only
 * when the version differs from the cached one.
 */
namespace BrileTec.Shared.Logging;

/// <summary>
/// 画面や配信へ渡す記録として保持する不変の一件。例外詳細は取り込み時点で文字列化済み。
/// </summary>
public readonly record struct BufferedLogEntry(
    DateTime TimestampUtc,
    LogLevel Level,
    LogCategory Category,
    string Message,
    string? ExceptionText = null)
{
    /// <summary>要約用の例外補足の有無。空白だけの補足は「なし」と扱う。</summary>
    public bool HasException => !string.IsNullOrWhiteSpace(ExceptionText);
}

/// <summary>
/// 固定件数の円環バッファに記録を保持する。溢れたら最古の一件から削除し、
/// 記録のぶんだけ使用量が伸び続けない。
/// スレッド安全。
/// </summary>
public sealed class BufferedLogSink : ILogger
{
    /// <summary>
    /// Guards the queue, the version counter and the cached snapshot together.
    /// </summary>
    private readonly object _sync = new();
    private readonly Queue<BufferedLogEntry> _entries;
    private int _version;
    // スナップショットは呼び出しのたび ToArray() をせず版単位で一度だけ確保して返し回す。
    private BufferedLogEntry[] _cachedSnapshot = Array.Empty<BufferedLogEntry>();
    /// <summary>
    /// Starts one behind the initial version, so the first GetSnapshot always copies the queue,
    /// even when it is empty.
    /// </summary>
    private int _cachedVersion = -1;

    public BufferedLogSink(int capacity = 512)
    {
        // Small requests are raised to 16: a capacity of 5 keeps 16 entries.
        Capacity = Math.Max(16, capacity);
        _entries = new Queue<BufferedLogEntry>(Capacity);
    }

    /// <summary>既定は他の利用者と同じく Debug。</summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

    /// <summary>記録の採否そのもの。偽のあいだは構築も取り込みもせず、既存の保持分はそのまま残す。</summary>
    public bool CaptureEnabled { get; set; } = true;

    public int Capacity { get; }

    /// <summary>記録が取り込まれた直後に通知される。</summary>
    public event Action<BufferedLogEntry>? EntryLogged;

    public bool IsEnabled(LogLevel level) => (int)level >= (int)MinimumLevel;

    public void Log(LogLevel level, LogCategory category, string message, Exception? exception = null)
    {
        // The filter runs before the entry and exception text are built, so dropped calls allocate
        // nothing.
        if (!CaptureEnabled || !IsEnabled(level)) return;
        var entry = new BufferedLogEntry(DateTime.UtcNow, level, category, message ?? string.Empty, exception?.ToString());
        lock (_sync)
        {
            // When full, the oldest entry is removed first, so the count never exceeds Capacity.
            if (_entries.Count >= Capacity) _entries.Dequeue();
            _entries.Enqueue(entry);
            _version++;
        }
        // Raised outside the lock, so handlers don't block other writers.
        EntryLogged?.Invoke(entry);
    }

    /// <summary>古い順で渡す。内容が変わらない限り前回に渡したものと同じ配列を返す。</summary>
    public IReadOnlyList<BufferedLogEntry> GetSnapshot()
    {
        lock (_sync)
        {
            // Every caller gets the same array instance until the next Log or Clear.
            if (_cachedVersion == _version) return _cachedSnapshot;
            _cachedSnapshot = _entries.ToArray();
            _cachedVersion = _version;
            return _cachedSnapshot;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _entries.Clear();
            _cachedSnapshot = Array.Empty<BufferedLogEntry>();
            _version++;
            // Marks the empty array as current, so the next GetSnapshot returns it without
            // copying.
            _cachedVersion = _version;
        }
    }
}
