/*
 * Applies a player's weather request to the world environment and announces the resulting message
 * in system chat.
 */
using BrileTec.Shared.Commands;
using BrileTec.Shared.Networking;
using BrileTec.Shared.WorldEnvironment;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Input;

public sealed class SetWeatherInputCommand : PlayerOrderedInputCommand
{
    public SetWeatherInputCommand(
        int tick,
        int playerId,
        WeatherChatRequest request,
        int commandId = 0)
        : base(tick, playerId, commandId)
    {
        Request = request;
    }

    public WeatherChatRequest Request { get; }
}

internal sealed class SetWeatherInputCommandHandler(ChatSystem? chatSystem)
    : ISimulationCommandHandler<SetWeatherInputCommand>
{
    private readonly ChatSystem? _chatSystem = chatSystem;

    public void Apply(SetWeatherInputCommand command, SimulationCommandContext context)
    {
        // The environment change is timed by world age, taken from the settlement clock at the
        // current tick.
        var worldAgeTicks = context.Context.Settlements.WorldAgeTicks(context.CurrentTick);
        var request = command.Request;
        var change = context.Context.WorldEnvironment.Apply(in request, worldAgeTicks);
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        // The message is sent as sender 0 named "World". If the player no longer exists, it goes
        // to arena 0. With no chat system the environment change still stands, but nothing is
        // announced.
        _chatSystem?.EmitServerPayload(new ChatMessagePayload(
            senderEntityId: 0,
            senderName: "World",
            message: change.Message,
            channel: ChatChannel.System,
            arenaIndex: player?.ArenaIndex ?? 0));
    }
}
