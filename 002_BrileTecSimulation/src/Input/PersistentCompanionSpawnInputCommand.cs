namespace BrileTec.Simulation.Input;

/// <summary>
/// Server-only ordered command: spawns an AI companion identified by a persistent
/// key at the given arena position.
/// </summary>
public sealed class PersistentCompanionSpawnInputCommand : IOrderedCommand
{
    public PersistentCompanionSpawnInputCommand(int tick, string agentKey, string name, int arenaIndex, float x, float z, int commandId = 0)
    {
        Tick = tick;
        // Null key or name become empty strings, so the handler's blank check drops the command
        // instead of failing on null.
        AgentKey = agentKey ?? string.Empty;
        Name = name ?? string.Empty;
        ArenaIndex = arenaIndex;
        X = x;
        Z = z;
        CommandId = commandId;
    }

    public int Tick { get; }

    /// <summary>Persistent identity key.</summary>
    public string AgentKey { get; }

    public string Name { get; }

    public int ArenaIndex { get; }

    public float X { get; }

    public float Z { get; }

    public int CommandId { get; }

    /// <summary>
    /// Issued by the server rather than a player, so it is attributed to entity 0.
    /// </summary>
    public int SourceEntityId => 0;
}
