namespace BrileTec.Simulation.Input;

/// <summary>
/// Admin removal of a focused attack bot entity (player or NPC agent).
/// </summary>
public sealed class BotDespawnInputCommand : IOrderedCommand, ICommand
{
    public int Tick { get; }
    public int EntityId { get; }
    public int CommandId { get; }
    /// <summary>
    /// The source entity is the bot being removed, not the admin who requested it.
    /// </summary>
    public int SourceEntityId => EntityId;

    public BotDespawnInputCommand(int tick, int entityId, int commandId = 0)
    {
        Tick = tick;
        EntityId = entityId;
        CommandId = commandId;
    }
}
