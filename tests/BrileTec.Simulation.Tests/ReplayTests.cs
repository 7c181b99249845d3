/*
 * Records a two-player run to a command log, replays it from the same seed and checks that the
 * final hash matches. It then edits one logged move and checks that the replay fails at the first
 * hash that differs. Record and Replay share the seed and the CommandLogIdentity. The replay
 * applies logged input before each step up to the recorded final tick, then calls Complete.
 */
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Replay;

namespace BrileTec.Simulation.Tests;

public class ReplayTests
{
    private const ulong Seed = 61;

    private static readonly CommandLogIdentity Identity = new(
        new string('a', 64), new string('b', 64), "kinematic",
        SimulationRuntimeProfile.Default.Id, "fresh-world", 10, "tests");

    private static (int FinalTick, ulong FinalHash) Record(string path)
    {
        using var core = new HeadlessSimulationCore(Seed);
        // Recording starts before any player joins, so every input from the first tick on is
        // logged.
        core.StartRequiredRecording(path, Identity);
        Assert.True(core.EnsurePlayer(1, "one"));
        Assert.True(core.EnsurePlayer(2, "two"));
        core.EnqueueInput(new MoveCommand(1, 1, 1f, 0f));
        core.EnqueueInput(new MoveCommand(1, 2, -1f, 0f));
        core.EnqueueInput(new CommanderConfigurationInputCommand(1));
        core.Step(20);
        core.EnqueueInput(new MoveCommand(core.CurrentTick + 1, 1, 0f, 1f));
        core.Step(20);
        core.CompleteRequiredRecording();
        return (core.CurrentTick, core.LastStateHash);
    }

    private static ulong Replay(string path, int finalTick)
    {
        var log = CommandLogReader.Load(path);
        using var core = new HeadlessSimulationCore(Seed);
        using var replay = new RequiredCommandReplay(core, log, Identity, finalTick);
        // Logged input for each tick is applied before that tick is stepped, so commands land on
        // the tick they were recorded for.
        while (core.CurrentTick < finalTick)
        {
            replay.ApplyIngressBeforeNextTick();
            core.Step();
        }
        replay.Complete();
        return core.LastStateHash;
    }

    [Fact]
    public void ARecordedRunReplaysToTheSameHashAndATamperedLogIsRefusedWhereItDiverges()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bt-replay-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var path = Path.Combine(dir, "run.log");
            var (finalTick, finalHash) = Record(path);
            // Two rounds of 20 steps end at tick 40.
            Assert.Equal(40, finalTick);
            Assert.Equal(finalHash, Replay(path, finalTick));

            // The second move is turned from north to west: everything up to tick 20 still
            // matches, the hash at tick 30 does not.
            var tampered = Path.Combine(dir, "tampered.log");
            var text = File.ReadAllText(path);
            const string original = "\"DeltaX\":0,\"DeltaY\":1";
            // The search text matches the log's serialized form, and Contains proves the replace
            // below will change something.
            Assert.Contains(original, text);
            File.WriteAllText(tampered, text.Replace(original, "\"DeltaX\":-1,\"DeltaY\":0"));
            // The edited move is stamped for tick 21, and hashes are compared every 10 ticks, so
            // tick 20 still matches and tick 30 is the first mismatch.
            var error = Assert.Throws<InvalidDataException>(() => Replay(tampered, finalTick));
            Assert.Equal("Required replay hash differs at tick 30.", error.Message);
        }
        finally
        {
            // The temp directory is removed whether or not the asserts pass.
            Directory.Delete(dir, recursive: true);
        }
    }
}
