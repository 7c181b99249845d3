using BrileTec.Simulation.Core;

// The simulation server: headless by default, --render for the server window and its dashboard (F1),
// --start-wave to start a wave once the systems are up. Either seats an operator player (a wave needs a player
// in the arena). Ctrl+C stops it.
var render = args.Contains("--render");
using var host = new StrideSimulationHost(render: render);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};

host.StateHashGenerated += (tick, hash) =>
{
    Console.WriteLine($"tick {tick} state hash {hash:X16}");
    if (tick % (host.TickRate * 5) == 0)
    {
        Console.WriteLine(host.GetSummaryLine());
    }
};
if (render || args.Contains("--start-wave"))
{
    host.SystemsInitialized += () =>
    {
        host.EnsurePlayer(1, "operator");
        if (args.Contains("--start-wave"))
            host.StartWave();
    };
}

await host.RunAsync(stop.Token);
Console.WriteLine(host.GetSummaryLine());
