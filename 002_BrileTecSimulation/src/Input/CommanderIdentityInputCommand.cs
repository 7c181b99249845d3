using System;
using System.Linq;
using BrileTec.Shared.AI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Identity claim. Assigns the key to the actor when it is the commander of the
/// owner's group in the given epoch and has no key yet.
/// </summary>
public sealed record CommanderIdentityInputCommand
    (int Tick,
     int OwnerId,
     int GroupId,
     int ActorId,
     int Epoch,
     string Key) : ICommand
{
    public void Apply(SimulationContext context)
    {
        var player = context.GetPlayerIfExists(OwnerId);
        var actor = context.GetAgentIfExists(ActorId);
        // Capture builds the group view at the current tick, so Epoch must match the commander's
        // present epoch.
        var group = player?.PlayerSquads.Capture(context, OwnerId, context.CurrentTick)
            .Groups
            .FirstOrDefault(g => g.Id == GroupId);

        // A null AgentKey is required, so an existing key is never overwritten, and the prefix
        // match is ordinal and case-sensitive.
        if (actor is { IsAlive: true, IsSpawned: true, AgentKey: null } &&
            actor.OwnerPlayerId == OwnerId &&
            group.HasValue &&
            group.Value.Automation is { } automation &&
            automation.CommanderId == ActorId &&
            automation.Epoch == Epoch &&
            Key.StartsWith("commander:", StringComparison.Ordinal))
        {
            actor.AgentKey = Key;
        }
    }
}
