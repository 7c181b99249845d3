namespace BrileTec.Simulation.Input;

/// <summary>Admin chat injected as if from a fleet puppet (orchestration stress tests).</summary>
public sealed class FleetBotChatInputCommand : IOrderedCommand, ICommand
{
    public int Tick { get; }
    public int BotEntityId { get; }
    public string Message { get; }
    public int CommandId { get; }
    /// <summary>
    /// The bot is the source, so the injected chat appears to come from the puppet.
    /// </summary>
    public int SourceEntityId => BotEntityId;

    public FleetBotChatInputCommand(int tick, int botEntityId, string message, int commandId = 0)
    {
        Tick = tick;
        BotEntityId = botEntityId;
        // A null message is stored as empty, so Message is never null.
        Message = message ?? string.Empty;
        CommandId = commandId;
    }
}
