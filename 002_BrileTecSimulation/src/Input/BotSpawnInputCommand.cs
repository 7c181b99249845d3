namespace BrileTec.Simulation.Input;

/// <summary>
/// Admin request to spawn a single focused attack bot from the spawn pool.
/// </summary>
public sealed class BotSpawnInputCommand : IOrderedCommand, ICommand
{
    public int Tick { get; }
    public int AdminPlayerId { get; }
    public int CommandId { get; }
    /// <summary>
    /// The issuing admin is the source entity, since no bot exists yet when this command is built.
    /// </summary>
    public int SourceEntityId => AdminPlayerId;

    public BotSpawnInputCommand(int tick, int adminPlayerId, int commandId = 0)
    {
        Tick = tick;
        AdminPlayerId = adminPlayerId;
        CommandId = commandId;
    }
}
