/*
 * Spawns a named persistent companion agent at an arena position, unless an agent with the same
 * key is already alive and spawned, so repeating the command while that companion lives adds no
 * duplicate. The command turns a null key or name into an empty string. The handler drops commands
 * whose key or name is blank and scans every agent for an ordinal key match. Only after that does
 * it call CompanionSpawnSystem.SpawnPersistentCompanion.
 */
using System;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input;

public sealed class PersistentCompanionSpawnInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public string AgentKey { get; }
    public string Name { get; }
    public int ArenaIndex { get; }
    public float X { get; }
    public float Z { get; }
    public int CommandId { get; }
    public int SourceEntityId => 0;

    public PersistentCompanionSpawnInputCommand(
        int tick,
        string agentKey,
        string name,
        int arenaIndex,
        float x,
        float z,
        int commandId = 0)
    {
        Tick = tick;
        // Null becomes empty, so the handler's blank check rejects the command instead of failing
        // on null.
        AgentKey = agentKey ?? string.Empty;
        Name = name ?? string.Empty;
        ArenaIndex = arenaIndex;
        X = x;
        Z = z;
        CommandId = commandId;
    }
}

internal sealed class PersistentCompanionSpawnInputCommandHandler
    : ISimulationCommandHandler<PersistentCompanionSpawnInputCommand>
{
    private readonly CompanionSpawnSystem _companionSpawnSystem;

    public PersistentCompanionSpawnInputCommandHandler(CompanionSpawnSystem companionSpawnSystem)
    {
        _companionSpawnSystem = companionSpawnSystem ?? throw new ArgumentNullException(nameof(companionSpawnSystem));
    }

    public void Apply(PersistentCompanionSpawnInputCommand command, SimulationCommandContext context)
    {
        if (string.IsNullOrWhiteSpace(command.AgentKey) || string.IsNullOrWhiteSpace(command.Name))
            return;

        foreach (AIAgentState agent in context.Context.GetAllAgents())
        {
            // A dead or despawned agent with the same key does not block the spawn, so a new
            // companion is created.
            if (agent.IsAlive &&
                agent.IsSpawned &&
                string.Equals(agent.AgentKey, command.AgentKey, StringComparison.Ordinal))
            {
                return;
            }
        }

        AIAgentState companion = _companionSpawnSystem.SpawnPersistentCompanion(
            context.Context,
            command.AgentKey,
            command.Name,
            command.ArenaIndex,
            command.X,
            command.Z);
    }
}
