/*
 * Passes a player's edge-walk cross request to the teleport system. When no teleport system
 * exists, the request is ignored without a message.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Movement;

namespace BrileTec.Simulation.Input;

internal sealed class EdgeWalkCrossInputCommandHandler : ISimulationCommandHandler<EdgeWalkCrossInputCommand>
{
    private readonly TeleportSystem? _teleportSystem;

    public EdgeWalkCrossInputCommandHandler(TeleportSystem? teleportSystem)
    {
        _teleportSystem = teleportSystem;
    }

    public void Apply(EdgeWalkCrossInputCommand command, SimulationCommandContext context)
    {
        if (_teleportSystem == null)
            return;

        // A rejection is shown only when the request fails and the system supplies both a reason
        // code other than None and a message. Any other failure stays silent.
        if (!_teleportSystem.RequestEdgeWalkCross(command.PlayerId, out var rejection, out var reason)
            && rejection != CommandRejectionReason.None
            && reason != null)
            context.NotifyRejected(command.PlayerId, rejection, reason, GameMessageType.Fail);
    }
}
