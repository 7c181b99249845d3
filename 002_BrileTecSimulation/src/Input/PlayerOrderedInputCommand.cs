/*
 * Base for player-issued commands. It stores the tick, player id and optional command id, and
 * reports the player as the ordering source entity.
 */
namespace BrileTec.Simulation.Input;

public abstract class PlayerOrderedInputCommand : IOrderedCommand, ICommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    protected PlayerOrderedInputCommand(int tick, int playerId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        CommandId = commandId;
    }
}
