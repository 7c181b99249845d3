/*
 * Runs Program.Run in process with a non-real-time engine and captures its console output. It
 * covers help, option errors, a full local tutorial match with a pot, the tutorial's single bot
 * pilot, and a direct join that uses the saved guest account.
 */
using Galtarex.Accounts;
using Galtarex.Contracts;
using GolgedarEngine;

// The tests read the console the program writes to, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galtarex.Game.Tests;

public class ProgramTests
{
    /// <summary>
    /// Swaps in StringWriters for stdout and stderr. The finally block restores the real writers
    /// even if Run throws.
    /// </summary>
    private static (int Code, string Out, string Error) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var code = Program.Run(args, new EngineSettings { RealTime = false });
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    [Fact]
    public void HelpPrintsTheUsage()
    {
        // --help after --seed still prints the usage and exits with 0.
        var (code, output, _) = Run("--seed", "3", "--help");

        Assert.Equal(0, code);
        Assert.Contains(GameOptions.Usage[0], output);
    }

    [Theory]
    [InlineData("--seed x", "--seed expects a whole number, got 'x'")]
    [InlineData("--scenario nosuch", "no scenario named 'nosuch'")]
    public void ABadOptionPrintsTheErrorAndFails(string args, string error)
    {
        // The arguments are split on spaces. The error goes to stderr, the code is nonzero and no
        // match is run.
        var (code, output, printed) = Run(args.Split(' '));

        Assert.NotEqual(0, code);
        Assert.Contains(error, printed);
        Assert.DoesNotContain("Match ended", output);
    }

    [Fact]
    public void ALocalMatchRunsToItsEndAndPrintsTheSettledPot()
    {
        // --smoke only caps the run should the match never end.
        var (code, output, _) = Run("--scenario", "tutorial", "--seed", "7", "--pot", "500", "--smoke", "900");

        Assert.Equal(0, code);
        // The match must end with one of the two outcomes, and the pattern allows a single digit
        // for waves cleared.
        Assert.Matches(@"Match ended: (MasterWon|ChallengersWon), \d wave\(s\) cleared", output);
        Assert.Contains("Pot 500: awarded", output);
    }

    [Fact]
    public void TheLocalTutorialIsPlayedByItsWarriorPilot()
    {
        // Seed 7 fixes the match, and 120 frames are run directly, without the program's command
        // line.
        var rooms = new MatchRooms(ScenarioLoader.LoadNamed("tutorial"), seedOverride: 7);
        var engine = new Engine(new EngineSettings { RealTime = false });
        engine.Run(rooms, MatchRooms.Match, until: () => engine.Frame == 120);
        var session = rooms.Director!.Session!;
        // Assert.Single requires exactly one seat, which the tutorial fills with its Warrior
        // pilot.
        var (seat, commands, ticks) = (Assert.Single(session.World.Seats).DisplayName, session.PilotCommandsIssued, session.CurrentTick);
        rooms.Director.Shutdown();

        Assert.Equal("Bot-1 (Warrior)", seat);
        Assert.True(commands > 0);
        // After the ten-tick seating beat, two seconds of 60 Hz frames run the 50 Hz match for 100 ticks.
        Assert.Equal(10 + 100, ticks);
    }

    [Fact]
    public void ADirectJoinPlaysUnderTheSavedAccount()
    {
        // Points the account store at a fresh directory. The guest created here is saved there,
        // and the program then reads it as the saved account.
        Environment.SetEnvironmentVariable("GALTAREX_ACCOUNTS_DIR", Directory.CreateTempSubdirectory().FullName);
        string guest;
        using (var accounts = new AccountService(new GaltarexAccountsConfig()))
            guest = accounts.Snapshot.Identity.DisplayName;
        // The join to loopback port 1 is expected to end with code 1, and stderr still names the
        // role and the saved guest.
        var (code, _, printed) = Run("--join", "127.0.0.1:1", "--role", "challenger");
        // Cleared so later tests use the default account directory again.
        Environment.SetEnvironmentVariable("GALTAREX_ACCOUNTS_DIR", null);

        Assert.Equal(1, code);
        Assert.Contains($"as challenger '{guest}'", printed);
    }
}
