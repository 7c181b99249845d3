/*
 * Provides the game's logging sinks and helpers: a colored console logger, a batched file logger,
 * a diagnostic logger that only builds a tag, a process-wide GameLogger holder, an async
 * request-id context, ILogger convenience extensions and a once-per-key tracker. Calls go through
 * GameLogger or the extension methods into ILogger.Log on whichever logger is installed, and
 * GameLogger lazily creates a ConsoleLogger named "Global" if none was set. ConsoleLogger
 * serializes its writes on one static lock shared with WriteAuxiliaryLine. FileLogger buffers
 * formatted lines under one lock and writes them under another, flushing on a timer, on severity,
 * on buffer size, at process exit and on Dispose, with size rotation handled by LogRotation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace BrileTec.Shared.Logging
{
/// <summary>
/// Enhanced console logging implementation with colors.
/// </summary>
public class ConsoleLogger : ILogger
{
    /// <summary>
    /// Static, so every ConsoleLogger instance and WriteAuxiliaryLine serialize on the same object
    /// within this process.
    /// </summary>
    private static readonly object _consoleLock = new object();
    // Cross-process gate so processes sharing one stdout stream do not interleave their lines.
    // Only Info and above take it; Trace/Debug stay lock-free.
    // Created once via static initializer (not lazy) so it is never observed as null mid-logging.
    private static readonly System.Threading.Mutex? _crossProcessConsoleMutex =
        TryCreateCrossProcessConsoleMutex();
    /// <summary>
    /// Bounds the wait for another process: if the mutex is still busy after 5 ms, the line is
    /// written anyway without it, so an Info+ line stalls at most about 5 ms on the gate.
    /// </summary>
    private static readonly TimeSpan CrossProcessConsoleLockTimeoutInfoPlus = TimeSpan.FromMilliseconds(5);

    /// <summary>
    /// Global switch for all ConsoleLogger instances and WriteAuxiliaryLine, checked alongside each
    /// instance's MinimumLevel.
    /// </summary>
    public static bool Enabled { get; set; } = true;
    private readonly string _name;

    /// <summary>
    /// One buffer per thread lets the redirected path reuse it without locking; it is created
    /// lazily in WriteRedirectedLine because an initializer on a [ThreadStatic] field would run for
    /// only one thread.
    /// </summary>
    [ThreadStatic]
    private static System.Text.StringBuilder? _lineBuilder;

    /// <summary>
    /// The Debug default drops Trace lines unless lowered.
    /// </summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

    public ConsoleLogger(string name = "")
    {
        _name = name;
    }

    /// <summary>
    /// Both conditions must hold: with MinimumLevel Info, Debug gives false and Warn gives true.
    /// </summary>
    public bool IsEnabled(LogLevel level)
    {
        return Enabled && level >= MinimumLevel;
    }

    public void Log(LogLevel level, LogCategory category, string message, Exception? exception = null)
    {
        // Returning here, before the timestamp and tag lookups, keeps filtered-out levels from
        // doing any formatting work.
        if (!Enabled || !IsEnabled(level))
            return;

        // Local time of day with milliseconds and no date, for example 14:03:07.512.
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        var levelStr = GetLevelString(level);
        var categoryStr = GetCategoryString(category);

        // When stdout is redirected, building the whole record and issuing ONE write
        // avoids interleaving the separate Write / Write / WriteLine steps used for the colored TTY path.
        if (WriteRedirectedLine(timestamp, levelStr, categoryStr, message, exception))
            return;

        // Reaching this point means stdout is not redirected, or its state could not be read.
        // Threads of this process queue on the in-process lock first, so at most one of them waits
        // on the cross-process mutex at a time.
        lock (_consoleLock)
        {
            // Mutex BEFORE ForegroundColor. Under contention WaitOne may return false;
            // coloring still runs without the lock. Info+ only.
            bool held = false;

            try
            {
                bool isHighSeverity = level >= LogLevel.Info;

                if (isHighSeverity && _crossProcessConsoleMutex != null)
                {
                    try
                    {
                        // WaitOne returns false on timeout, leaving held false, so the finally
                        // block does not release a mutex this thread never acquired.
                        held = _crossProcessConsoleMutex.WaitOne(CrossProcessConsoleLockTimeoutInfoPlus);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still granted to this thread, so it counts as held
                        // and must be released afterwards.
                        held = true;
                    }
                    catch
                    {
                        // Mutex unusable in this process: proceed unlocked.
                    }
                }

                try
                {
                    // Only Critical has a non-black background. Black is skipped so the terminal's
                    // own background stays, and each segment below calls ResetColor before the
                    // next one, which gives lines such as "[14:03:07.512] [INF] [NET] <Global>
                    // message".
                    var (levelColor, bgColor) = GetLevelColors(level);
                    var categoryColor = GetCategoryColor(category);

                    Console.ForegroundColor = ConsoleColor.DarkGray;
                    Console.Write($"[{timestamp}] ");

                    Console.ForegroundColor = levelColor;
                    if (bgColor != ConsoleColor.Black)
                        Console.BackgroundColor = bgColor;
                    Console.Write($"[{levelStr}]");
                    Console.ResetColor();

                    Console.Write(" ");

                    Console.ForegroundColor = categoryColor;
                    Console.Write($"[{categoryStr}]");
                    Console.ResetColor();

                    Console.Write(" ");

                    // The name segment is left out entirely for an empty name, so no stray angle
                    // brackets appear.
                    if (!string.IsNullOrEmpty(_name))
                    {
                        Console.ForegroundColor = ConsoleColor.DarkGray;
                        Console.Write($"<{_name}> ");
                        Console.ResetColor();
                    }

                    Console.ForegroundColor = GetMessageColor(level);
                    // WriteLine ends the record's first line, and any exception details follow on
                    // their own indented lines.
                    Console.WriteLine(message);
                    Console.ResetColor();

                    if (exception != null)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        // Only the exception type's short name and its message are shown here; the
                        // stack trace is printed separately below, and inner exceptions are not
                        // printed.
                        Console.WriteLine($"  Exception: {exception.GetType().Name}: {exception.Message}");

                        if (!string.IsNullOrEmpty(exception.StackTrace))
                        {
                            Console.ForegroundColor = ConsoleColor.DarkGray;
                            // Splitting on '\n' and then trimming removes a trailing '\r' and the
                            // frame's own indentation, and blank lines are dropped, so each frame
                            // prints with a uniform four-space indent.
                            var stackLines = exception.StackTrace.Split('\n');
                            foreach (var line in stackLines)
                            {
                                if (!string.IsNullOrWhiteSpace(line))
                                    Console.WriteLine($"    {line.Trim()}");
                            }
                        }

                        Console.ResetColor();
                    }
                }
                catch (Exception consoleEx)
                {
                    // Console.ResetColor in catch so a partially-applied color does not leak; the failure
                    // is not embedded in the user-facing game log stream.
                    try { Console.ResetColor(); } catch { }
                    // The exception is swallowed and the line is lost, because the fallback does
                    // nothing; the mutex is still released in finally.
                    WriteDebugFallback(timestamp, levelStr, categoryStr, message, exception, consoleEx);
                }
            }
            finally
            {
                // Releasing a mutex this thread does not own throws, so the release happens only
                // when WaitOne granted ownership or the mutex was abandoned.
                if (held)
                {
                    try
                    {
                        _crossProcessConsoleMutex?.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                        // Mutex not held by this thread (abnormal path) — ignore.
                    }
                    catch (ObjectDisposedException)
                    {
                        // Shutdown race — ignore.
                    }
                }
            }
        }
    }

    /// <summary>
    /// Single write for redirected stdout. Emits plain text without color changes.
    /// </summary>
    private bool WriteRedirectedLine(
        string timestamp,
        string levelStr,
        string categoryStr,
        string message,
        Exception? exception)
    {
        bool redirected;
        try
        {
            // Reading IsOutputRedirected can throw, and returning false then sends the caller down
            // the colored console path instead.
            redirected = Console.IsOutputRedirected;
        }
        catch
        {
            return false;
        }

        if (!redirected)
            return false;

        // Clear keeps the builder's capacity, so repeated lines on the same thread do not
        // reallocate it.
        var sb = _lineBuilder ?? (_lineBuilder = new System.Text.StringBuilder(256));
        sb.Clear();
        // Same layout as the colored path but with no color changes, so the redirected stream
        // receives plain text.
        sb.Append('[').Append(timestamp).Append("] [").Append(levelStr).Append("] [").Append(categoryStr).Append(']')
          .Append(' ');
        if (!string.IsNullOrEmpty(_name))
            sb.Append('<').Append(_name).Append("> ");
        sb.AppendLine(message);
        if (exception != null)
        {
            sb.Append("  Exception: ").Append(exception.GetType().Name).Append(": ").AppendLine(exception.Message);
            if (!string.IsNullOrEmpty(exception.StackTrace))
            {
                foreach (var line in exception.StackTrace.Split('\n'))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        sb.Append("    ").AppendLine(line.Trim());
                }
            }
        }

        // Formatting happens outside the lock, and only the single Write runs under _consoleLock,
        // so other threads wait just for the write. This path does not take the cross-process
        // mutex.
        var payload = sb.ToString();
        lock (_consoleLock)
        {
            try
            {
                Console.Out.Write(payload);
            }
            catch (Exception consoleEx)
            {
                WriteDebugFallback(timestamp, levelStr, categoryStr, message, exception, consoleEx);
            }
        }

        // Returns true even when the write failed, so Log does not repeat the line on the colored
        // path.
        return true;
    }

    /// <summary>
    /// Thread-safe single-line write for auxiliary stdout output.
    /// Shares the console lock with log lines so the stream stays coherent.
    /// </summary>
    public static bool WriteAuxiliaryLine(string message)
    {
        // Returns false when logging is disabled, when the message is null or whitespace, or when
        // the write throws. It takes the in-process lock but not the cross-process mutex.
        if (!Enabled || string.IsNullOrWhiteSpace(message))
            return false;

        lock (_consoleLock)
        {
            try
            {
                Console.WriteLine(message);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returns null when the named mutex cannot be created, and Log then writes without any
    /// cross-process gate.
    /// </summary>
    private static System.Threading.Mutex? TryCreateCrossProcessConsoleMutex()
    {
        try
        {
            // initiallyOwned is false, so creating the mutex does not take it. The "Local\" prefix
            // scopes the name to the current session, and every process in that session that opens
            // this name shares one mutex.
            return new System.Threading.Mutex(false, "Local\\BrileTec.ConsoleLogLock");
        }
        catch
        {
            return null;
        }
    }

    private void WriteDebugFallback(
        string timestamp,
        string levelStr,
        string categoryStr,
        string message,
        Exception? originalException,
        Exception consoleWriteException)
    {
        // Intentionally no-op: console write failures are not echoed to the user-facing terminal.
    }

    /// <summary>
    /// Three-letter tags keep the columns aligned, and any undefined enum value prints as "???".
    /// </summary>
    private static string GetLevelString(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Info => "INF",
        LogLevel.Warn => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "???"
    };

    /// <summary>
    /// "AI " and "UI " are padded to three characters so the text after the tag lines up with the
    /// other categories.
    /// </summary>
    private static string GetCategoryString(LogCategory category) => category switch
    {
        LogCategory.Network => "NET",
        LogCategory.Simulation => "SIM",
        LogCategory.AI => "AI ",
        LogCategory.Combat => "CMB",
        LogCategory.Input => "INP",
        LogCategory.Rendering => "RND",
        LogCategory.UI => "UI ",
        LogCategory.System => "SYS",
        LogCategory.Tower => "TWR",
        LogCategory.Player => "PLR",
        LogCategory.World => "WLD",
        LogCategory.Visibility => "VIS",
        LogCategory.ArtSpec => "ART",
        _ => "???"
    };

    /// <summary>
    /// The first element colors the level tag; the second is applied only when it is not Black.
    /// </summary>
    private static (ConsoleColor fg, ConsoleColor bg) GetLevelColors(LogLevel level) => level switch
    {
        LogLevel.Trace => (ConsoleColor.DarkGray, ConsoleColor.Black),
        LogLevel.Debug => (ConsoleColor.Gray, ConsoleColor.Black),
        LogLevel.Info => (ConsoleColor.Cyan, ConsoleColor.Black),
        LogLevel.Warn => (ConsoleColor.Yellow, ConsoleColor.Black),
        LogLevel.Error => (ConsoleColor.Red, ConsoleColor.Black),
        LogLevel.Critical => (ConsoleColor.White, ConsoleColor.DarkRed),
        _ => (ConsoleColor.White, ConsoleColor.Black)
    };

    private static ConsoleColor GetCategoryColor(LogCategory category) => category switch
    {
        LogCategory.Network => ConsoleColor.Blue,
        LogCategory.Simulation => ConsoleColor.Green,
        LogCategory.AI => ConsoleColor.Magenta,
        LogCategory.Combat => ConsoleColor.Red,
        LogCategory.Input => ConsoleColor.White,
        LogCategory.Rendering => ConsoleColor.Cyan,
        LogCategory.UI => ConsoleColor.Yellow,
        LogCategory.System => ConsoleColor.Gray,
        LogCategory.Tower => ConsoleColor.DarkYellow,
        LogCategory.Player => ConsoleColor.Green,
        LogCategory.World => ConsoleColor.DarkCyan,
        LogCategory.Visibility => ConsoleColor.DarkGreen,
        LogCategory.ArtSpec => ConsoleColor.DarkMagenta,
        _ => ConsoleColor.White
    };

    /// <summary>
    /// Colors the message body, which can differ from the level tag: Debug tags are gray while
    /// Debug messages are white.
    /// </summary>
    private static ConsoleColor GetMessageColor(LogLevel level) => level switch
    {
        LogLevel.Trace => ConsoleColor.DarkGray,
        LogLevel.Debug => ConsoleColor.White,
        LogLevel.Info => ConsoleColor.Cyan,
        LogLevel.Warn => ConsoleColor.Yellow,
        LogLevel.Error => ConsoleColor.Red,
        LogLevel.Critical => ConsoleColor.Red,
        _ => ConsoleColor.White
    };
}

/// <summary>
/// Diagnostic-only logger: builds a per-line tag but emits nothing on its own.
/// Production builds usually keep Enabled = false.
/// </summary>
public sealed class DebugOutputLogger : ILogger
{
    private readonly string _name;

    public LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

    public DebugOutputLogger(string name = "")
    {
        _name = name;
    }

    /// <summary>
    /// Defaults to false for every instance, so IsEnabled returns false until this static switch is
    /// turned on.
    /// </summary>
    public static bool Enabled { get; set; } = false;

    public bool IsEnabled(LogLevel level) => Enabled && level >= MinimumLevel;

    public void Log(LogLevel level, LogCategory category, string message, Exception? exception = null)
    {
        if (!IsEnabled(level))
            return;

        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        // Uses the enum names, such as "[Warn] [Network]", rather than ConsoleLogger's
        // three-letter codes.
        var tag = $"[{timestamp}] [{level}] [{category}]";
        if (!string.IsNullOrWhiteSpace(_name))
            tag += $" <{_name}>";
    }
}
/// <summary>
/// File-based logger for persistent logging.
/// Writes are batched: <see cref="Log"/> appends to a pending buffer and returns;
/// a timer drains the buffer periodically. Error and Critical lines (or a full buffer)
/// flush immediately; Warn lines queue a flush on the thread pool.
/// </summary>
public sealed class FileLogger : ILogger, IDisposable
{
    /// <summary>
    /// Period of the background flush timer; lines below Warn normally reach disk within about this
    /// delay.
    /// </summary>
    private const int FlushIntervalMs = 500;
    /// <summary>
    /// A buffer of 65,536 chars forces an immediate flush in Log, and four times this (262,144
    /// chars) caps how much a failed flush may requeue.
    /// </summary>
    private const int MaxPendingChars = 64 * 1024;

    // Warn lines flush on the thread pool by default. ALDETO_ASYNC_WARN_FLUSH=0 flushes them synchronously.
    private static readonly bool AsyncWarnFlush = !string.Equals(
        Environment.GetEnvironmentVariable("ALDETO_ASYNC_WARN_FLUSH"), "0", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Guards only _pending. File I/O uses _fileLock instead, so Log can keep appending while a
    /// flush writes to disk; Flush never holds both locks at once.
    /// </summary>
    private readonly object _sync = new object();
    private readonly System.Text.StringBuilder _pending = new System.Text.StringBuilder(4096);
    private readonly object _fileLock = new object();
    /// <summary>
    /// -1 means the size is not yet known; the first Flush reads the real file length, and after
    /// that the value is advanced by the character count of each batch.
    /// </summary>
    private long _approxLengthBytes = -1;
    private readonly string _name;
    private readonly System.Threading.Timer _flushTimer;
    /// <summary>
    /// 0 while live, set to 1 atomically by Dispose so that its teardown runs only once.
    /// </summary>
    private int _disposed;

    /// <summary>Rotate when the log file reaches this size. 0 or less disables rotation.</summary>
    public long MaxFileBytes { get; set; } = LogRotation.ResolveMaxFileBytesFromEnvironment();

    /// <summary>How many rotated copies to keep (.1 .. .N). Default 1 keeps one rotated copy.</summary>
    public int KeepRotatedFiles { get; set; } = 1;

    public LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

    public FileLogger(string filePath, string name = "")
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be empty.", nameof(filePath));

        // The path is resolved once against the current directory, so later changes to the working
        // directory do not move the log.
        LogFilePath = Path.GetFullPath(filePath);
        _name = name;
        
        var directory = Path.GetDirectoryName(LogFilePath);
        // GetDirectoryName returns null or empty for a root or bare path, and CreateDirectory does
        // nothing if the folder already exists.
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // Hook process teardown so a clean shutdown drains the buffer.
        AppDomain.CurrentDomain.ProcessExit += OnProcessTeardown;
        // Flushing on an unhandled exception gives a crashing process a chance to persist buffered
        // lines. Both handlers are removed in Dispose.
        AppDomain.CurrentDomain.UnhandledException += OnProcessTeardown;

        // The first tick comes after 500 ms and then repeats every 500 ms on the thread pool.
        // Ticks may overlap with flushes triggered by Log, and the two locks serialize them.
        _flushTimer = new System.Threading.Timer(_ => Flush(), state: this,
            dueTime: FlushIntervalMs, period: FlushIntervalMs);
    }

    public string LogFilePath { get; }

    /// <summary>
    /// Unlike ConsoleLogger there is no global switch; only MinimumLevel filters.
    /// </summary>
    public bool IsEnabled(LogLevel level) => level >= MinimumLevel;

    public void Log(LogLevel level, LogCategory category, string message, Exception? exception = null)
    {
        if (!IsEnabled(level)) return;

        try
        {
            // The record is built before taking the lock. It includes the date and an uppercased
            // level name such as WARN, and for an exception it uses ToString, which brings the
            // stack trace and inner exceptions.
            var sb = new System.Text.StringBuilder(256);
            sb.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] [").Append(level.ToString().ToUpperInvariant()).Append("] [").Append(category).Append(']');
            if (!string.IsNullOrWhiteSpace(_name))
                sb.Append(" <").Append(_name).Append('>');
            sb.Append(' ').AppendLine(message);

            if (exception != null)
                sb.Append("  Exception: ").AppendLine(exception.ToString());

            bool flushNow;
            bool asyncFlush;
            lock (_sync)
            {
                _pending.Append(sb);
                // Error and Critical always flush now. Warn queues a pool flush, or flushes now
                // when ALDETO_ASYNC_WARN_FLUSH=0. Info and below wait for the timer unless the
                // buffer has reached 65,536 chars.
                flushNow = level >= LogLevel.Error
                           || !AsyncWarnFlush && level >= LogLevel.Warn
                           || _pending.Length >= MaxPendingChars;
                asyncFlush = !flushNow && AsyncWarnFlush && level >= LogLevel.Warn;
            }
            // A synchronous flush runs on the caller's thread after _sync is released. The pool
            // path does not capture the ExecutionContext, and preferLocal false puts the work on
            // the global queue.
            if (flushNow)
                Flush();
            else if (asyncFlush)
                System.Threading.ThreadPool.UnsafeQueueUserWorkItem(state => state.Flush(), this, preferLocal: false);
        }
        catch { /* file logging MUST NOT crash the game */ }
    }

    /// <summary>
    /// Drain the pending buffer to disk in a single append. Safe to
    /// call from any thread; concurrent calls serialize on an internal lock so
    /// no log lines are lost or interleaved.
    /// </summary>
    public void Flush()
    {
        string text;
        lock (_sync)
        {
            // The text is taken and the buffer cleared under the lock, so lines logged during the
            // disk write land in the emptied buffer and are kept for the next flush.
            if (_pending.Length == 0) return;
            text = _pending.ToString();
            _pending.Clear();
        }

        try
        {
            lock (_fileLock)
            {
                // Rotation example with the 32 MiB cap (33,554,432): a file at 33,554,000 plus a
                // 1,000-char batch exceeds the cap, so the file moves to .1, the counter resets to
                // 0 and the batch starts a new file. If RotateIfNeeded returns false, the append
                // goes to the same file.
                if (_approxLengthBytes < 0)
                    _approxLengthBytes = ReadCurrentLengthBytes();

                // Rotate before append when this batch would exceed the cap (file may grow
                // slightly larger in one append; next flush rotates again).
                if (_approxLengthBytes + text.Length > MaxFileBytes && LogRotation.RotateIfNeeded(LogFilePath, _approxLengthBytes + text.Length, MaxFileBytes, KeepRotatedFiles))
                    _approxLengthBytes = 0;

                // AppendAllText creates the file if it is missing and writes UTF-8.
                File.AppendAllText(LogFilePath, text);
                _approxLengthBytes += text.Length;
            }
        }
        catch
        {
            // Best-effort: requeue (bounded) so a transient I/O
            // failure (e.g. file briefly locked) does not silently drop this batch.
            try
            {
                lock (_sync)
                {
                    // The failed batch goes back to the front, ahead of lines logged meanwhile, so
                    // the order is kept; it is dropped if the total would exceed 262,144 chars.
                    if (_pending.Length + text.Length <= MaxPendingChars * 4)
                        _pending.Insert(0, text);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Reports 0 for a missing file or on any error, so a size that cannot be read counts as an
    /// empty file.
    /// </summary>
    private long ReadCurrentLengthBytes()
    {
        try
        {
            var info = new FileInfo(LogFilePath);
            return info.Exists ? info.Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// One handler serves both events, because UnhandledExceptionEventArgs derives from EventArgs.
    /// </summary>
    private void OnProcessTeardown(object? sender, EventArgs e) => Flush();

    public void Dispose()
    {
        // Only the first call proceeds; later calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        AppDomain.CurrentDomain.ProcessExit -= OnProcessTeardown;
        AppDomain.CurrentDomain.UnhandledException -= OnProcessTeardown;
        // Stops future timer ticks before the final drain.
        _flushTimer.Dispose();
        // Final flush — drain anything still buffered, with a few passes defensively.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // At most 10 passes with 25 ms pauses, about 250 ms in all, stopping as soon as the
            // buffer is empty. A pass can leave text behind when a write failed and was requeued,
            // or when other threads logged in the meantime.
            Flush();
            lock (_sync) { if (_pending.Length == 0) break; }
            Thread.Sleep(25);
        }
    }
}

/// <summary>
/// Global logger singleton for the game.
/// </summary>
public static class GameLogger
{
    /// <summary>
    /// Null until the first Instance read or Initialize, and set back to null by Reset.
    /// </summary>
    private static ILogger? _instance;
    private static readonly object _lock = new object();

    public static ILogger Instance
    {
        get
        {
            // Double-checked creation: the fast path takes no lock, and ??= inside the lock means
            // racing first callers create only one logger.
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= new ConsoleLogger("Global")
                    {
                        MinimumLevel = LogLevel.Debug
                    };
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Replaces any current logger. The previous one is dropped, not disposed. A null argument
    /// throws and leaves the old logger in place.
    /// </summary>
    public static void Initialize(ILogger logger)
    {
        lock (_lock)
        {
            _instance = logger ?? throw new ArgumentNullException(nameof(logger));
        }
    }

    /// <summary>
    /// Installs a console logger named "Global" with the given threshold.
    /// </summary>
    public static void Initialize(LogLevel minimumLevel = LogLevel.Debug)
    {
        Initialize(new ConsoleLogger("Global") { MinimumLevel = minimumLevel });
    }

    /// <summary>
    /// The next Instance read creates a fresh default console logger.
    /// </summary>
    public static void Reset()
    {
        lock (_lock)
        {
            _instance = null;
        }
    }

    /// <summary>
    /// Each call reads Instance again, so a logger swapped in by Initialize takes effect on the
    /// very next call.
    /// </summary>
    public static void Trace(LogCategory category, string message) => Instance.Trace(category, message);
    public static void Debug(LogCategory category, string message) => Instance.Debug(category, message);
    public static void Info(LogCategory category, string message) => Instance.Info(category, message);
    public static void Warn(LogCategory category, string message) => Instance.Warn(category, message);
    public static void Warn(LogCategory category, string message, Exception ex) => Instance.Warn(category, message, ex);
    public static void Error(LogCategory category, string message) => Instance.Error(category, message);
    public static void Error(LogCategory category, string message, Exception ex) => Instance.Error(category, message, ex);
    public static void Error(LogCategory category, Exception ex) => Instance.Error(category, ex);
    public static void Critical(LogCategory category, string message) => Instance.Critical(category, message);
    public static void Critical(LogCategory category, string message, Exception ex) => Instance.Critical(category, message, ex);
}
/// <summary>
/// Optional async context (request id) propagated via <see cref="AsyncLocal{T}"/>,
/// so the current request id is available without every call site passing it.
/// </summary>
public static class LogContext
{
    /// <summary>
    /// The value flows into awaited continuations and child tasks, but changes made inside them do
    /// not flow back to the caller.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<string?> RequestIdAsyncLocal = new();

    public static string? RequestId => RequestIdAsyncLocal.Value;

    public static IDisposable PushRequestId(string? requestId)
    {
        var prev = RequestIdAsyncLocal.Value;
        // An empty string is stored as null, so RequestId never returns an empty id.
        RequestIdAsyncLocal.Value = string.IsNullOrEmpty(requestId) ? null : requestId;
        // Dispose restores the value that was current at push time, so nested scopes unwind in
        // order: push "a", push "b", dispose the inner scope, and RequestId is "a" again.
        return new Scope(prev);
    }

    private sealed class Scope : IDisposable
    {
        private readonly string? _previous;
        public Scope(string? previous) { _previous = previous; }
        public void Dispose() => RequestIdAsyncLocal.Value = _previous;
    }
}

public static class LoggerExtensions
{
    #region Convenience methods with category

    public static void Trace(this ILogger logger, LogCategory category, string message)
        => logger.Log(LogLevel.Trace, category, message);

    /// <summary>
    /// string.Format runs before Log and whatever the level, so mismatched placeholders throw
    /// FormatException even for filtered-out lines.
    /// </summary>
    public static void Trace(this ILogger logger, LogCategory category, string format, params object[] args)
        => logger.Log(LogLevel.Trace, category, string.Format(format, args));

    public static void Debug(this ILogger logger, LogCategory category, string message)
        => logger.Log(LogLevel.Debug, category, message);

    public static void Debug(this ILogger logger, LogCategory category, string format, params object[] args)
        => logger.Log(LogLevel.Debug, category, string.Format(format, args));

    public static void Info(this ILogger logger, LogCategory category, string message)
        => logger.Log(LogLevel.Info, category, message);

    public static void Info(this ILogger logger, LogCategory category, string format, params object[] args)
        => logger.Log(LogLevel.Info, category, string.Format(format, args));

    public static void Warn(this ILogger logger, LogCategory category, string message)
        => logger.Log(LogLevel.Warn, category, message);

    public static void Warn(this ILogger logger, LogCategory category, string format, params object[] args)
        => logger.Log(LogLevel.Warn, category, string.Format(format, args));

    public static void Warn(this ILogger logger, LogCategory category, string message, Exception ex)
        => logger.Log(LogLevel.Warn, category, message, ex);

    public static void Error(this ILogger logger, LogCategory category, string message)
        => logger.Log(LogLevel.Error, category, message);

    public static void Error(this ILogger logger, LogCategory category, string format, params object[] args)
        => logger.Log(LogLevel.Error, category, string.Format(format, args));

    public static void Error(this ILogger logger, LogCategory category, string message, Exception ex)
        => logger.Log(LogLevel.Error, category, message, ex);

    /// <summary>
    /// The exception's message becomes the log text, and the exception itself is passed for detail.
    /// </summary>
    public static void Error(this ILogger logger, LogCategory category, Exception ex)
        => logger.Log(LogLevel.Error, category, ex.Message, ex);

    public static void Critical(this ILogger logger, LogCategory category, string message)
        => logger.Log(LogLevel.Critical, category, message);

    public static void Critical(this ILogger logger, LogCategory category, string format, params object[] args)
        => logger.Log(LogLevel.Critical, category, string.Format(format, args));

    public static void Critical(this ILogger logger, LogCategory category, string message, Exception ex)
        => logger.Log(LogLevel.Critical, category, message, ex);

    public static void Critical(this ILogger logger, LogCategory category, Exception ex)
        => logger.Log(LogLevel.Critical, category, ex.Message, ex);

    #endregion

    #region Contextual logging helpers

    /// <summary>
    /// The exception is swallowed and logged at Error as "Failed to {operationName}: {message}", so
    /// with "load map" the line reads "Failed to load map: ...".
    /// </summary>
    public static bool TryExecute(this ILogger logger, LogCategory category, string operationName, Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            logger.Error(category, $"Failed to {operationName}: {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// On failure the result is default(T), so callers must check success before using it.
    /// </summary>
    public static (bool success, T? result) TryExecute<T>(this ILogger logger, LogCategory category, string operationName, Func<T> func)
    {
        try
        {
            return (true, func());
        }
        catch (Exception ex)
        {
            logger.Error(category, $"Failed to {operationName}: {ex.Message}", ex);
            return (false, default);
        }
    }

    /// <summary>
    /// Unlike TryExecute, this also logs an Info line when the action succeeds.
    /// </summary>
    public static bool ExecuteWithLogging(this ILogger logger, LogCategory category, string operationName, Action action)
    {
        try
        {
            action();
            logger.Info(category, $"{operationName} completed successfully");
            return true;
        }
        catch (Exception ex)
        {
            logger.Error(category, $"{operationName} failed: {ex.Message}", ex);
            return false;
        }
    }

    public static void LogIf(this ILogger logger, bool condition, LogLevel level, LogCategory category, string message)
    {
        if (condition)
            logger.Log(level, category, message);
    }

    /// <summary>
    /// The caller owns the counter and passes it by ref. With interval 100, occurrences 1, 100 and
    /// 200 are logged, and the counter still advances when the level is filtered out.
    /// </summary>
    public static void LogThrottled(this ILogger logger, ref int counter, int interval, LogLevel level, LogCategory category, string message)
    {
        counter++;
        if (counter == 1 || counter % interval == 0)
            logger.Log(level, category, $"{message} (occurrence #{counter})");
    }

    #endregion
}

/// <summary>
/// Tracks logged messages to prevent spam (log something once per session).
/// </summary>
public sealed class LogOnce
{
    /// <summary>
    /// The HashSet compares keys case-sensitively; TryLog returns true only the first time a key is
    /// seen, until Reset clears the set.
    /// </summary>
    private readonly HashSet<string> _logged = new();

    public bool TryLog(string key) => _logged.Add(key);
    public bool HasLogged(string key) => _logged.Contains(key);
    public void Reset() => _logged.Clear();
}
}
