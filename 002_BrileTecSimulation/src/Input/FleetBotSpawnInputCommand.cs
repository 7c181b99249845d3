namespace BrileTec.Simulation.Input;

/// <summary>
/// Admin request to spawn a joinable player puppet (3 locked classes, Tab follow + CombatEngine).
/// </summary>
public sealed class FleetBotSpawnInputCommand : IOrderedCommand, ICommand
{
    public int Tick { get; }
    public int AnchorPlayerId { get; }
    public int CommandId { get; }
    /// <summary>
    /// The anchor player is the source entity, since the puppet has no id until it spawns.
    /// </summary>
    public int SourceEntityId => AnchorPlayerId;

    public FleetBotSpawnInputCommand(int tick, int anchorPlayerId, int commandId = 0)
    {
        Tick = tick;
        AnchorPlayerId = anchorPlayerId;
        CommandId = commandId;
    }
}
