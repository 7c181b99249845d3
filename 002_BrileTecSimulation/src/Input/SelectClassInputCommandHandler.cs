/*
 * Applies class selection in order: the progression system must exist, the player must be spawned,
 * the requested character name must be valid, and ProgressionSystem.TryAssignClass must succeed at
 * the current tick. Every denial sends the player a ClassSelectRejected notice, and denials from
 * the name or class checks are also logged as events. The name is stored only after the class
 * succeeds, so a failed class change never renames the character.
 */
using BrileTec.Shared.Events;
using BrileTec.Shared.Identity;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Progression;

namespace BrileTec.Simulation.Input;

internal sealed class SelectClassInputCommandHandler : ISimulationCommandHandler<SelectClassInputCommand>
{
    private readonly ProgressionSystem? _progressionSystem;

    public SelectClassInputCommandHandler(ProgressionSystem? progressionSystem)
    {
        _progressionSystem = progressionSystem;
    }

    public void Apply(SelectClassInputCommand command, SimulationCommandContext context)
    {
        if (_progressionSystem == null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.ClassSelectRejected, "Class selection unavailable right now.");
            return;
        }

        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player == null || !player.IsSpawned)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.ClassSelectRejected, "Class selection denied: player not ready.");
            return;
        }

        // The name is normalized and validated even when it will not be used. An invalid name
        // therefore blocks the command for players who already have a class and a name.
        var nameCheck = CharacterNamePolicy.Normalize(command.CharacterName);
        if (!nameCheck.IsValid)
        {
            SimLogger.Event(
                $"Class select DENIED: player={command.PlayerId} name rejected reason={nameCheck.Reason}");
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.ClassSelectRejected,
                "Character name rejected: " + nameCheck.Reason + ".");
            return;
        }

        // Read before TryAssignClass so that the flag reflects the class state prior to this
        // command.
        var firstClassAssign = string.IsNullOrEmpty(player.Progression.ClassId);
        if (!_progressionSystem.TryAssignClass(
                player,
                command.ClassId,
                context.CurrentTick,
                out var reason))
        {
            SimLogger.Event(
                $"Class select DENIED: player={command.PlayerId} class={command.ClassId} reason={reason}");
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.ClassSelectRejected, reason ?? "Class selection denied.");
            return;
        }

        // The name is applied only on the first class assignment, only when the normalized name is
        // non-empty, and only if the character has no name yet. CharacterName and DisplayName both
        // receive the normalized value.
        if (firstClassAssign && nameCheck.Value.Length > 0 && string.IsNullOrEmpty(player.CharacterName))
        {
            player.CharacterName = nameCheck.Value;
            player.DisplayName = nameCheck.Value;
        }
    }
}
