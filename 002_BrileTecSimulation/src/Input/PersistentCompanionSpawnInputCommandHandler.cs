using System;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input;

/// <summary>Applies the ordered spawn command through <see cref="CompanionSpawnSystem.SpawnPersistentCompanion"/>.</summary>
internal sealed class PersistentCompanionSpawnInputCommandHandler : ISimulationCommandHandler<PersistentCompanionSpawnInputCommand>
{
    private readonly CompanionSpawnSystem _companionSpawnSystem;

    public PersistentCompanionSpawnInputCommandHandler(CompanionSpawnSystem companionSpawnSystem)
    {
        // A missing spawn system fails at construction, not on the first command.
        _companionSpawnSystem = companionSpawnSystem ?? throw new ArgumentNullException(nameof(companionSpawnSystem));
    }

    public void Apply(PersistentCompanionSpawnInputCommand command, SimulationCommandContext context)
    {
        // A blank key or name is dropped without any rejection notice, since no player issued the
        // command.
        if (string.IsNullOrWhiteSpace(command.AgentKey) || string.IsNullOrWhiteSpace(command.Name))
        {
            return;
        }

        // Idempotent spawn: never mint a second copy of the same persistent key while a
        // living one is already present.
        foreach (var state in context.Context.GetAllAgents())
        {
            // Only a living, spawned agent blocks the spawn. A dead or despawned one with the same
            // key does not, and keys match ordinally, so case counts.
            if (state.IsAlive && state.IsSpawned && string.Equals(state.AgentKey, command.AgentKey, StringComparison.Ordinal))
            {
                return;
            }
        }

        _companionSpawnSystem.SpawnPersistentCompanion(context.Context, command.AgentKey, command.Name, command.ArenaIndex, command.X, command.Z);
    }
}
