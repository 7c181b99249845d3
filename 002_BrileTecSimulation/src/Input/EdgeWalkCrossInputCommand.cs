/*
 * Defines an input command that adds no state beyond its base class.
 */
namespace BrileTec.Simulation.Input;

public sealed class EdgeWalkCrossInputCommand : PlayerOrderedInputCommand
{
    public EdgeWalkCrossInputCommand(int tick, int playerId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
    }
}
