namespace BrileTec.Simulation.Input;

using System.Text.Json.Serialization;
using BrileTec.Shared.Commands;

/// <summary>
/// Declares which settler key backs a player on this server, so structures are
/// owned by the settler identity rather than the server-minted player id.
/// </summary>
public sealed class BindSettlerIdentityCommand : IOrderedCommand, ICommand
{
    public BindSettlerIdentityCommand(
        int tick,
        int playerId,
        string settlerKey,
        int commandId = 0)
        : this(tick, playerId, settlerKey, commandId, null)
    {
    }

    /// <param name="displayName">Character name for settlement roster labels.</param>
    [JsonConstructor]
    public BindSettlerIdentityCommand(
        int tick,
        int playerId,
        string settlerKey,
        int commandId,
        string? displayName)
    {
        Tick = tick;
        PlayerId = playerId;
        // A null key becomes empty, which the handler ignores.
        SettlerKey = settlerKey ?? string.Empty;
        CommandId = commandId;
        DisplayName = displayName;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public string SettlerKey { get; }
    public string? DisplayName { get; }
    public int CommandId { get; }
    /// <summary>
    /// Commands are sourced from the declared player id.
    /// </summary>
    public int SourceEntityId => PlayerId;
}
