/*
 * Immutable ordered command asking for a server reset at a tick, with the requesting player as its
 * source entity.
 */
namespace BrileTec.Simulation.Input;

public sealed class ResetServerCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int SourceEntityId => PlayerId;
    public int CommandId { get; }

    public ResetServerCommand(int tick, int playerId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        CommandId = commandId;
    }
}
