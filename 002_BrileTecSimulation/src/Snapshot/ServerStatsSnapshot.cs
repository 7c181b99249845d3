/*
 * Holds read-only server settings and counters captured at one moment; the constructor copies each
 * argument unchanged into its property, with no validation and no derived values.
 */
namespace BrileTec.Simulation.Snapshot;

/// <summary>
/// サーバー統計スナップショット。
/// </summary>
public sealed class ServerStatsSnapshot
{
    public int TickRate { get; }
    public bool PhysicsEnabled { get; }
    public bool AiEnabled { get; }

    /// <summary>
    /// Counts are stored exactly as given; nothing here checks that alive counts stay within their
    /// totals.
    /// </summary>
    public int ConnectedPlayers { get; }
    public int AlivePlayers { get; }
    public int TotalAgents { get; }
    public int AliveAgents { get; }
    public int TotalTowers { get; }
    public int AliveTowers { get; }
    public int ActiveProjectiles { get; }

    /// <summary>
    /// The caller supplies these running totals and the uptime; the snapshot does not accumulate
    /// them itself.
    /// </summary>
    public int CommandsProcessed { get; }
    public int SnapshotsSent { get; }

    public float UptimeSeconds { get; }

    public ServerStatsSnapshot(
        int tickRate, bool physicsEnabled, bool aiEnabled,
        int connectedPlayers, int alivePlayers,
        int totalAgents, int aliveAgents,
        int totalTowers, int aliveTowers, int activeProjectiles,
        int commandsProcessed, int snapshotsSent,
        float uptimeSeconds)
    {
        TickRate = tickRate;
        PhysicsEnabled = physicsEnabled;
        AiEnabled = aiEnabled;
        ConnectedPlayers = connectedPlayers;
        AlivePlayers = alivePlayers;
        TotalAgents = totalAgents;
        AliveAgents = aliveAgents;
        TotalTowers = totalTowers;
        AliveTowers = aliveTowers;
        ActiveProjectiles = activeProjectiles;
        CommandsProcessed = commandsProcessed;
        SnapshotsSent = snapshotsSent;
        UptimeSeconds = uptimeSeconds;
    }
}
