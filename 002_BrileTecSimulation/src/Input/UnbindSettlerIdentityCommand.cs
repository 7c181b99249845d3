/*
 * Releases a settler key's binding. PlayerId defaults to 0, which the unbind handler treats as no
 * declared holder, and the source entity is always 0.
 */
namespace BrileTec.Simulation.Input;

using BrileTec.Shared.Commands;

public sealed class UnbindSettlerIdentityCommand : IOrderedCommand, ICommand
{
    public UnbindSettlerIdentityCommand(
        int tick,
        string settlerKey,
        int playerId = 0,
        int commandId = 0)
    {
        Tick = tick;
        SettlerKey = settlerKey ?? string.Empty;
        PlayerId = playerId;
        CommandId = commandId;
    }

    public int Tick { get; }
    public string SettlerKey { get; }
    public int CommandId { get; }
    public int PlayerId { get; }
    public int SourceEntityId => 0;
}
