/*
 * Decides once, when the type is first used, whether the process runs as a Debug or Release build,
 * and derives log levels, window flags and a status interval from that result. Detection reads the
 * entry assembly's DebuggableAttribute. A missing entry assembly, a missing attribute or any
 * exception all fall back to Release.
 */
using System.Reflection;
using BrileTec.Shared.Logging;

namespace BrileTec.Shared.Configuration;

public static class BuildProfile
{
    public static BuildMode Current { get; } = DetectBuildMode();

    public static bool IsDebug => Current == BuildMode.Debug;

    public static bool IsRelease => Current == BuildMode.Release;

    public static LogLevel DefaultClientLogLevel => IsDebug ? LogLevel.Debug : LogLevel.Info;

    public static LogLevel DefaultServerLogLevel => IsDebug ? LogLevel.Debug : LogLevel.Info;

    /// <summary>
    /// Sits one step above the other defaults in both modes: Info instead of Debug, and Warn
    /// instead of Info.
    /// </summary>
    public static LogLevel DefaultHostServerLogLevel => IsDebug ? LogLevel.Info : LogLevel.Warn;

    public static bool ShowConsoleWindow => false;

    public static bool CreateServerWindow => IsDebug;

    public static int DefaultStatusIntervalSeconds => IsDebug ? 5 : 30;

    private static BuildMode DetectBuildMode()
    {
        try
        {
            var entry = System.Reflection.Assembly.GetEntryAssembly();
            if (entry is null)
            {
                return BuildMode.Release;
            }

            var attribute = entry.GetCustomAttribute<System.Diagnostics.DebuggableAttribute>();
            if (attribute is null)
            {
                return BuildMode.Release;
            }

            // An assembly that has the attribute but does not enable JIT tracking still counts as
            // Release.
            return attribute.IsJITTrackingEnabled ? BuildMode.Debug : BuildMode.Release;
        }
        catch
        {
            return BuildMode.Release;
        }
    }
}
