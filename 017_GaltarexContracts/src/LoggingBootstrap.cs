// The match layers, the server and the client's rig loader name this from Galtarex.Match, so it
// keeps that namespace although it ships with the contracts.
namespace Galtarex.Match;

/// <summary>
/// The process's log: one line per message on standard error, with the time and the level, so
/// standard output keeps only the programs' own report lines. GALTAREX_LOG (debug, info, warn or
/// error) sets the lowest level written; info by default.
/// </summary>
public static class LoggingBootstrap
{
    private static readonly int Threshold = (Environment.GetEnvironmentVariable("GALTAREX_LOG") ?? "info")
        .Trim().ToLowerInvariant() switch
        {
            "debug" => 0,
            "warn" => 2,
            "error" => 3,
            _ => 1,
        };

    public static void Debug(string message) => Write(0, "DEBUG", message);
    public static void Info(string message) => Write(1, "INFO ", message);
    public static void Warn(string message) => Write(2, "WARN ", message);
    public static void Error(string message) => Write(3, "ERROR", message);

    private static void Write(int level, string tag, string message)
    {
        if (level >= Threshold)
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {tag} {message}");
    }
}
