/*
 * Passes a player's dialog choice to DecisionPointSystem.TryChoose. When the choice fails, the
 * player gets a rejection whose severity depends on the kind of failure.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Scenario;

namespace BrileTec.Simulation.Input;

internal sealed class DialogChoiceInputCommandHandler : ISimulationCommandHandler<DialogChoiceInputCommand>
{
    private readonly DecisionPointSystem? _decisionPointSystem;

    public DialogChoiceInputCommandHandler(DecisionPointSystem? decisionPointSystem)
    {
        _decisionPointSystem = decisionPointSystem;
    }

    public void Apply(DialogChoiceInputCommand command, SimulationCommandContext context)
    {
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        // Unlike most handlers here, a missing player or a missing decision system drops the
        // command without sending any rejection.
        if (player == null || _decisionPointSystem == null)
        {
            return;
        }

        if (!_decisionPointSystem.TryChoose(
                player,
                command.DecisionPointId,
                command.OptionId,
                command.DialogInstanceId,
                out var failure,
                out var reason))
        {
            // A stale dialog instance, changed content and no active dialog count as soft failures
            // and are shown at Info level. Every other failure kind is shown as a Warning.
            var soft = failure is DialogCommandFailure.StaleDialogInstance
                or DialogCommandFailure.ContentChanged
                or DialogCommandFailure.NoActiveDialog;
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.NpcInteractRejected,
                reason ?? "Choice rejected.",
                soft ? GameMessageType.Info : GameMessageType.Warning);
        }
    }
}
