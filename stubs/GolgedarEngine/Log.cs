// Stands in for GolgedarEngine (the host 2D game engine; not served by any registry): the engine's log, one line
// per message on standard error.
namespace GolgedarEngine;

public static class Log
{
    public static void Debug(string message) => Write("DEBUG", message);
    public static void Info(string message) => Write("INFO ", message);
    public static void Warn(string message) => Write("WARN ", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message) =>
        Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [golgedar] {level} {message}");
}
