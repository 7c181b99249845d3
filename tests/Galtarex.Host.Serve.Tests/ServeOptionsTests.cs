/*
 * Checks that ServeOptions.Parse fills every field from a full command line, including the seat
 * plan with its counts and string form. Each bad option must give an Error message naming the
 * problem.
 */
using Galtarex.Host.Serve;

namespace Galtarex.Host.Serve.Tests;

public class ServeOptionsTests
{
    [Fact]
    public void TheCommandLineFillsTheServerOptions()
    {
        var options = ServeOptions.Parse(["--scenario", "tutorial", "--port", "0", "--seed", "7", "--manual-start",
            "--seats", "open,absent,bot:Warrior:easy,bot", "--exit-after-ticks", "120", "--announce", "127.0.0.1:5000", "--room", "r1"]);

        Assert.Equal(string.Empty, options.Error);
        // The seed is read as an unsigned 64-bit value and the tick limit as a long.
        Assert.Equal(("tutorial", 0, 7UL, true, 120L), (options.ScenarioName, options.Port, options.Seed, options.ManualStart, options.ExitAfterTicks));
        Assert.Equal(("127.0.0.1", 5000, "r1"), (options.AnnounceHost, options.AnnouncePort, options.RoomId));
        // The absent seat is no seat; a bare bot keeps the scenario's defaults.
        Assert.Equal([new SeatIntent(SeatIntentKind.Open), new SeatIntent(SeatIntentKind.Bot, "Warrior", "easy"), new SeatIntent(SeatIntentKind.Bot)],
            options.SeatPlan!.Seats);
        // ToString rebuilds the plan without the absent entry.
        Assert.Equal((1, 2, "open,bot:Warrior:easy,bot"), (options.SeatPlan.OpenSeatCount, options.SeatPlan.BotSeatCount, options.SeatPlan.ToString()));
        // Without --announce, AnnounceHost stays null.
        Assert.Null(ServeOptions.Parse([]).AnnounceHost);
    }

    /// <summary>
    /// Each line must give an Error containing the text. Port 70000 is out of range, a negative
    /// seed is refused, an option where a value should be counts as missing, and a snapshot
    /// interval of 0 or an announce port of 0 is refused.
    /// </summary>
    [Theory]
    [InlineData("--frob", "unknown option '--frob'")]
    [InlineData("--port 70000", "--port expects")]
    [InlineData("--seed -5", "--seed expects")]
    [InlineData("--start-delay --bots-only", "--start-delay needs a value")]
    [InlineData("--snapshot-every 0", "--snapshot-every expects")]
    [InlineData("--seats open,robot", "'robot' is not a seat")]
    [InlineData("--seats absent", "names no open or bot seat")]
    [InlineData("--announce dir:0", "'0' is not a TCP port")]
    public void ABadOptionIsReported(string commandLine, string error) =>
        Assert.Contains(error, ServeOptions.Parse(commandLine.Split(' ')).Error);
}
