/*
 * Formats two read-only text reports on the running simulation from a SimulationContext and
 * counters the caller keeps. BuildDiagnostics gives a multi-line block with one line per player,
 * and BuildSummaryLine gives one key=value line that also reads garbage-collector counts, managed
 * heap size and process working set. Both recount players from context.GetAllPlayers() on every
 * call. Both measure uptime against DateTime.UtcNow, so startTimeUtc must be a UTC time.
 */
using System;
using System.Text;

namespace BrileTec.Simulation.Core;

internal static class SimulationStatusReporter
{
    public static string BuildDiagnostics(
        SimulationContext context,
        DateTime startTimeUtc,
        int tickRate,
        int totalSnapshotsSent,
        int totalCommandsProcessed)
    {
        var sb = new StringBuilder();
        // The mm\:ss format shows only the minutes and seconds components, so an uptime of 1:05:12
        // prints as 05:12.
        var uptime = DateTime.UtcNow - startTimeUtc;
        var players = context.GetAllPlayers();
        var activePlayers = 0;

        foreach (var player in players)
        {
            if (player.IsSpawned)
            {
                activePlayers++;
            }
        }

        sb.AppendLine();
        sb.AppendLine($"[SIM STATUS] Tick {context.CurrentTick} @ {tickRate} TPS, Uptime {uptime:mm\\:ss}");
        sb.AppendLine($"             Snapshots: {totalSnapshotsSent}, Commands: {totalCommandsProcessed}");
        sb.AppendLine($"             Players: {activePlayers} active / {players.Count} connected");

        foreach (var player in players)
        {
            // An unspawned player shows WAIT whatever its IsAlive value; only spawned players are
            // split into LIVE and DEAD.
            var state = player.IsSpawned ? (player.IsAlive ? "LIVE" : "DEAD") : "WAIT";
            sb.AppendLine($"             P{player.PlayerId} [{state}] pos({player.X:F1},{player.Y:F1}) vel({player.VelocityX:F1},{player.VelocityY:F1})");
        }

        return sb.ToString();
    }

    public static string BuildSummaryLine(
        SimulationContext context,
        DateTime startTimeUtc,
        int tickRate,
        int totalCommandsProcessed,
        int totalSnapshotsSent,
        long totalTickCount,
        double recentTickMsSum,
        double maxTickMs,
        long slowTickCount,
        int projectileCount)
    {
        var uptime = DateTime.UtcNow - startTimeUtc;
        var players = context.GetAllPlayers();
        var towers = context.GetAllTowers();
        var agents = context.GetAllAgents();

        var activePlayers = 0;
        var aliveCount = 0;
        // Alive is counted separately from spawned, so an unspawned player with IsAlive set adds
        // to alive but not to active players.
        foreach (var player in players)
        {
            if (player.IsSpawned)
            {
                activePlayers++;
            }

            if (player.IsAlive)
            {
                aliveCount++;
            }
        }

        // Divides the summed tick time by the tick count, for example 150 ms over 100 ticks gives
        // 1.5 ms; with zero ticks it reports 0 instead of the NaN that 0.0/0 would give.
        var avgTickMs = totalTickCount > 0 ? recentTickMsSum / totalTickCount : 0;
        var gen0 = GC.CollectionCount(0);
        var gen1 = GC.CollectionCount(1);
        var gen2 = GC.CollectionCount(2);
        // GetTotalMemory(false) does not force a collection first, and integer division truncates
        // to whole mebibytes, so 3,000,000 bytes prints as 2MB.
        var heapBytes = GC.GetTotalMemory(false);
        var procBytes = Environment.WorkingSet;
        return $"tick={context.CurrentTick} tps={tickRate} uptime={uptime:hh\\:mm\\:ss} players={activePlayers}/{players.Count} alive={aliveCount} towers={towers.Count} agents={agents.Count} proj={projectileCount} cmds={totalCommandsProcessed} snaps={totalSnapshotsSent} avgTick={avgTickMs:F1}ms maxTick={maxTickMs:F1}ms slowTicks={slowTickCount} gc0={gen0} gc1={gen1} gc2={gen2} heap={heapBytes / (1024 * 1024)}MB mem={procBytes / (1024 * 1024)}MB";
    }
}
