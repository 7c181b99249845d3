/*
 * Records a player's pick of one option at a dialog decision point. The dialog instance id is
 * included so the system can tell which open dialog the choice belongs to.
 */
namespace BrileTec.Simulation.Input;

public sealed class DialogChoiceInputCommand : PlayerOrderedInputCommand
{
    public int DecisionPointId { get; }
    public int OptionId { get; }
    public int DialogInstanceId { get; }

    public DialogChoiceInputCommand(int tick, int playerId, int decisionPointId, int optionId, int dialogInstanceId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        DecisionPointId = decisionPointId;
        OptionId = optionId;
        DialogInstanceId = dialogInstanceId;
    }
}
