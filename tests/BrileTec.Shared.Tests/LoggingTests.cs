/*
 * With a 200-byte cap and two rotated copies kept, each of the three roughly 150-character error
 * lines overflows the file. The newest line therefore ends up in the log, the one before it in .1
 * and the oldest in .2. Reset runs after the file logger's using block has disposed it, clearing
 * the global logger set by Initialize.
 */
using BrileTec.Shared.Logging;

namespace BrileTec.Shared.Tests;

public class LoggingTests
{
    [Fact]
    public void GameLoggerWritesToTheFileAndRotatesOlderCopies()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "game.log");
        using (var file = new FileLogger(path) { MaxFileBytes = 200, KeepRotatedFiles = 2 })
        {
            GameLogger.Initialize(file);
            GameLogger.Error(LogCategory.System, "first " + new string('x', 140));
            GameLogger.Error(LogCategory.System, "second " + new string('x', 140));
            GameLogger.Error(LogCategory.System, "third " + new string('x', 140));
        }
        GameLogger.Reset();

        Assert.Contains("third", File.ReadAllText(path));
        Assert.Contains("second", File.ReadAllText(path + ".1"));
        Assert.Contains("first", File.ReadAllText(path + ".2"));
    }
}
