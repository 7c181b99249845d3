/*
 * Carries the on or off state the issuing player requests for god mode.
 */
namespace BrileTec.Simulation.Input;

public sealed class GodModeInputCommand : PlayerOrderedInputCommand
{
    public bool Active { get; }

    public GodModeInputCommand(int tick, int playerId, bool active, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        Active = active;
    }
}
