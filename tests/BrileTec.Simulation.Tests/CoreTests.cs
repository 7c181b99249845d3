/*
 * Checks that a player joins only once, that each Step advances one tick, that a state hash is
 * raised every tenth tick, and that the same seed and inputs give the same hashes. RunTwoPlayers
 * builds a fresh core on each call, collects every tick and hash over 30 ticks, and returns the
 * list.
 */
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;

namespace BrileTec.Simulation.Tests;

public class CoreTests
{
    /// <summary>
    /// extraMove adds a move for player 2 at tick 1, so the last hash has to differ from the run
    /// without it.
    /// </summary>
    private static List<(int Tick, ulong Hash)> RunTwoPlayers(ulong seed, bool extraMove)
    {
        using var core = new HeadlessSimulationCore(seed);
        var hashes = new List<(int, ulong)>();
        core.StateHashGenerated += (tick, hash) => hashes.Add((tick, hash));
        Assert.True(core.EnsurePlayer(1, "first"));
        Assert.True(core.EnsurePlayer(2, "second"));
        core.EnqueueInput(new MoveCommand(1, 1, 1f, 0f));
        if (extraMove)
            core.EnqueueInput(new MoveCommand(1, 2, 0f, 1f));
        core.Step(30);
        return hashes;
    }

    [Fact]
    public void TwoPlayersJoinTicksAdvanceAndHashesAreDeterministic()
    {
        using var core = new HeadlessSimulationCore(11);
        var hashTicks = new List<int>();
        core.StateHashGenerated += (tick, _) => hashTicks.Add(tick);
        Assert.True(core.EnsurePlayer(1, "first"));
        Assert.True(core.EnsurePlayer(2, "second"));
        // A player already in the world is not spawned again.
        Assert.False(core.EnsurePlayer(1, "first"));
        Assert.Equal(2, core.Context.GetAllPlayers().Count);

        core.Step(30);
        Assert.Equal(30, core.CurrentTick);
        // Hashes arrive on ticks 10, 20 and 30, so 30 steps give three of them.
        Assert.Equal(new[] { 10, 20, 30 }, hashTicks);
        Assert.NotEqual(0UL, core.LastStateHash);

        var first = RunTwoPlayers(11, extraMove: false);
        var again = RunTwoPlayers(11, extraMove: false);
        var other = RunTwoPlayers(11, extraMove: true);
        // The two lists are equal only when every tick and hash pair agrees.
        Assert.Equal(first, again);
        Assert.NotEqual(first[^1].Hash, other[^1].Hash);
    }
}
