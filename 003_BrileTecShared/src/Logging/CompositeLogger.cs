/*
 * Sends one log call to every sink in its array. It filters first by its own level and then by
 * each sink's level. Sink exceptions are swallowed per sink, so one failing sink does not stop the
 * others.
 */
namespace BrileTec.Shared.Logging;

/// <summary>
/// 一つの呼び出しを複数の記録先へ流す。利用者には記録先の数が見えない。
/// 下層の記録先が落ちても他の記録先と呼び出し側へは伝えない。
/// </summary>
public sealed class CompositeLogger : ILogger
{
    private readonly ILogger[] _sinks;
    private LogLevel _minimumLevel = LogLevel.Debug;

    public CompositeLogger(params ILogger[] sinks)
    {
        // A null or empty list is rejected, so Log always has a sink to reach.
        if (sinks is null || sinks.Length == 0) throw new ArgumentException("At least one logger sink is required.", nameof(sinks));
        _sinks = sinks;
    }

    public LogLevel MinimumLevel
    {
        get => _minimumLevel;
        set
        {
            _minimumLevel = value;
            foreach (var sink in _sinks)
            {
                try { sink.MinimumLevel = value; } catch { /* 記録先が判定を切り替えられなくても他の記録先と呼び出し側へ伝えない */ }
            }
        }
    }

    /// <summary>
    /// This gate sees only the composite's level. A sink whose own level was set higher is still
    /// skipped in Log.
    /// </summary>
    public bool IsEnabled(LogLevel level) => (int)level >= (int)_minimumLevel;

    public void Log(LogLevel level, LogCategory category, string message, Exception? exception = null)
    {
        if (!IsEnabled(level)) return;
        // リクエスト識別があれば本文の末尾へ付けて全記録先へ渡す。
        var requestId = LogContext.RequestId;
        // With request id 42, "saved" reaches every sink as "saved [req=42]".
        var displayed = requestId is null ? message : $"{message} [req={requestId}]";
        foreach (var sink in _sinks)
        {
            try
            {
                if (!sink.IsEnabled(level)) continue;
                sink.Log(level, category, displayed, exception);
            }
            catch
            {
                // 記録の失敗が呼び出し側の処理へ戻ることはない。記録先へ報せる手段もここにはないため捨てる。
            }
        }
    }
}
