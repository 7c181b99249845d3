/*
 * Routes simulation log calls to a replaceable ILogger and tags each message with a category such
 * as Simulation, AI, Combat, Tower, Player, World or Visibility. Methods marked Conditional are
 * removed at their call sites, arguments included, unless SIM_LOG_INFO, SIM_LOG_DEBUG or
 * SIM_LOG_TRACE is defined for the calling code. Warn, Error and Critical calls are always kept.
 * TryExecute runs an action or function, logs any exception at Error level and reports success
 * through its return value instead of throwing.
 */
using System;
using System.Diagnostics;
using BrileTec.Shared.Logging;

namespace BrileTec.Simulation.Logging;

/// <summary>
/// Unity-style symmetric logging for simulation.
/// Delegates to Shared.Logging.GameLogger with category-specific formatting.
/// Debug, trace and info methods are [Conditional] - compiled out unless their symbol is defined.
/// </summary>
public static class SimLogger
{
    /// <summary>
    /// Null until a logger is assigned. While it is null, every read falls back to
    /// GameLogger.Instance.
    /// </summary>
    private static ILogger? _logger;
    private static readonly object _lock = new();
    
    /// <summary>
    /// Logger instance. Set via the Logger property or defaults to GameLogger.Instance.
    /// </summary>
    public static ILogger Logger 
    { 
        // The fallback is checked on every log call, so assigning null later restores
        // GameLogger.Instance.
        get => _logger ?? GameLogger.Instance; 
        set => _logger = value;
    }

    // ==================== GENERIC ====================
    
    [Conditional("SIM_LOG_INFO")] 
    public static void Event(string message) => Logger.Info(LogCategory.Simulation, $"[EVENT] {message}");
    
    /// <summary>
    /// When SIM_LOG_INFO is undefined, the whole call is removed, so interpolated message strings
    /// passed here are never built and cost nothing.
    /// </summary>
    [Conditional("SIM_LOG_INFO")] 
    public static void Info(string message) => Logger.Info(LogCategory.Simulation, message);
    
    /// <summary>
    /// Warn, Error and Critical have no Conditional attribute, so they reach the logger in every
    /// build.
    /// </summary>
    public static void Warn(string message) => Logger.Warn(LogCategory.Simulation, message);
    public static void Warn(string message, Exception ex) => Logger.Warn(LogCategory.Simulation, message, ex);
    
    public static void Error(string message) => Logger.Error(LogCategory.Simulation, message);
    public static void Error(string message, Exception ex) => Logger.Error(LogCategory.Simulation, message, ex);
    public static void Error(Exception ex) => Logger.Error(LogCategory.Simulation, ex);
    
    public static void Critical(string message) => Logger.Critical(LogCategory.Simulation, message);
    public static void Critical(string message, Exception ex) => Logger.Critical(LogCategory.Simulation, message, ex);
    
    // With tick context (compatibility with existing SimLogger calls)
    [Conditional("SIM_LOG_DEBUG")] 
    public static void Log(uint tick, string message) 
    { 
        // Output is sampled by tick. Ticks 0 to 3 always log, and after that only multiples of 500
        // do. For example, ticks 500 and 1000 log, while ticks 4 and 501 are skipped.
        if (tick <= 3 || tick % 500 == 0) 
            Logger.Debug(LogCategory.Simulation, $"T{tick}: {message}"); 
    }
    
    [Conditional("SIM_LOG_DEBUG")] 
    public static void Log(int tick, string message) 
    { 
    }
    
    [Conditional("SIM_LOG_DEBUG")] 
    public static void Debug(string message) => Logger.Debug(LogCategory.Simulation, message);
    
    /// <summary>
    /// Trace needs its own SIM_LOG_TRACE symbol; defining SIM_LOG_DEBUG alone does not enable it.
    /// </summary>
    [Conditional("SIM_LOG_TRACE")] 
    public static void Trace(string message) => Logger.Trace(LogCategory.Simulation, message);

    // ==================== AI ====================
    
    [Conditional("SIM_LOG_DEBUG")] 
    public static void AI(string message) => Logger.Debug(LogCategory.AI, message);
    
    [Conditional("SIM_LOG_INFO")] 
    public static void AIInfo(string message) => Logger.Info(LogCategory.AI, message);
    
    /// <summary>
    /// AIWarn is the only category-specific warning, and like Warn it is compiled into every build.
    /// </summary>
    public static void AIWarn(string message) => Logger.Warn(LogCategory.AI, message);

    // ==================== COMBAT ====================
    
    [Conditional("SIM_LOG_DEBUG")] 
    public static void Combat(string message) => Logger.Debug(LogCategory.Combat, message);
    
    [Conditional("SIM_LOG_INFO")] 
    public static void CombatInfo(string message) => Logger.Info(LogCategory.Combat, message);

    // ==================== TOWERS ====================
    
    [Conditional("SIM_LOG_DEBUG")] 
    public static void Tower(string message) => Logger.Debug(LogCategory.Tower, message);
    
    [Conditional("SIM_LOG_INFO")] 
    public static void TowerInfo(string message) => Logger.Info(LogCategory.Tower, message);

    // ==================== PLAYERS ====================
    
    [Conditional("SIM_LOG_DEBUG")] 
    public static void Player(string message) => Logger.Debug(LogCategory.Player, message);
    
    [Conditional("SIM_LOG_INFO")] 
    public static void PlayerInfo(string message) => Logger.Info(LogCategory.Player, message);

    // ==================== WORLD ====================
    
    [Conditional("SIM_LOG_DEBUG")] 
    public static void World(string message) => Logger.Debug(LogCategory.World, message);
    
    [Conditional("SIM_LOG_INFO")] 
    public static void WorldInfo(string message) => Logger.Info(LogCategory.World, message);

    // ==================== VISIBILITY ====================
    
    [Conditional("SIM_LOG_DEBUG")] 
    public static void Visibility(string message) => Logger.Debug(LogCategory.Visibility, message);
    
    [Conditional("SIM_LOG_INFO")] 
    public static void VisibilityInfo(string message) => Logger.Info(LogCategory.Visibility, message);

    // ==================== EXCEPTION HANDLING ====================

    /// <summary>
    /// Safely executes an operation with consistent error logging.
    /// All exceptions are logged and swallowed to prevent crashes.
    /// </summary>
    /// <returns>True if successful, false if exception was caught.</returns>
    public static bool TryExecute(string operationName, Action action)
    {
        // Any exception is caught and not rethrown, so callers learn about a failure only from the
        // returned bool.
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            // Error is unconditional, so a caught failure is logged with its message and exception
            // object in every build.
            Error($"Failed to {operationName}: {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// Safely executes an operation that returns a value.
    /// </summary>
    public static (bool success, T? result) TryExecute<T>(string operationName, Func<T> func)
    {
        try
        {
            // The tuple is built only after func returns, so an exception can never yield a tuple
            // that claims success.
            return (true, func());
        }
        catch (Exception ex)
        {
            Error($"Failed to {operationName}: {ex.Message}", ex);
            // On failure the result is default(T), which is null for reference types and zero for
            // numbers. Check the success flag before using the result.
            return (false, default);
        }
    }
}
