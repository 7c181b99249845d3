/*
 * Runs the headless host at 50 ticks per second on a background task. Once systems are
 * initialized, it adds a player and starts a wave. The test then waits up to 30 seconds for a
 * state-hash callback to see agents, and cancels the run. It checks that the host stopped, wave 1
 * is running in the player's arena, birds exist, every hash fell on the hash interval, and the
 * summary shows the tick and rate.
 */
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Server.Tests;

public class ServerStartTests
{
    [Fact]
    public async Task HeadlessServerTicksHashesStartsAWaveAndStopsOnCancel()
    {
        using var host = new StrideSimulationHost(ticksPerSecond: 50, render: false);
        var hashTicks = new List<int>();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // host's tick thread when the hash handler completes the task.
        var waveSpawned = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.SystemsInitialized += () =>
        {
            host.EnsurePlayer(1, "operator");
            host.StartWave();
        };
        host.StateHashGenerated += (tick, _) =>
        {
            hashTicks.Add(tick);
            if (host.Context.GetAllAgents().Count > 0) waveSpawned.TrySetResult(tick);
        };
        using var stop = new CancellationTokenSource();

        var run = Task.Run(() => host.RunAsync(stop.Token));
        await waveSpawned.Task.WaitAsync(TimeSpan.FromSeconds(30));
        stop.Cancel();
        // Awaiting the run with a timeout makes sure the loop has exited before IsRunning is read.
        await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(host.IsRunning);
        Assert.Equal(1, host.WaveSystem.GetSnapshotForArena(host.GetPlayerState(1)!.ArenaIndex).WaveNumber);
        // Birds are ticked only by SimulationTickStageRunner's Attack stage, which the host now runs.
        Assert.NotEmpty(host.Context.Birds!.Birds);
        Assert.All(hashTicks, tick => Assert.Equal(0, tick % host.StateHashIntervalTicks));
        Assert.Contains($"tick={host.CurrentTick} tps=50", host.GetSummaryLine());
    }
}
