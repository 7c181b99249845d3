/*
 * Bundles the simulation context with the callbacks a command handler uses to report outcomes to
 * players. The command registry hands it to each typed handler's Apply. The rejection callback is
 * required and checked at construction; the plain player-message callback is optional.
 */
using System;
using BrileTec.Shared.Events;

namespace BrileTec.Simulation.Input;

internal readonly struct SimulationCommandContext
{
    private readonly Action<int, CommandRejectionReason, string, GameMessageType> _notifyRejected;
    private readonly Action<int, string, GameMessageType>? _notifyPlayer;

    public SimulationCommandContext(
        Core.SimulationContext context,
        Action<int, CommandRejectionReason, string, GameMessageType> notifyRejected,
        Action<int, string, GameMessageType>? notifyPlayer = null)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _notifyRejected = notifyRejected ?? throw new ArgumentNullException(nameof(notifyRejected));
        // This may stay null. NotifyPlayer then does nothing, so messages are dropped silently
        // rather than throwing.
        _notifyPlayer = notifyPlayer;
    }

    public Core.SimulationContext Context { get; }

    public int CurrentTick => Context.CurrentTick;

    public void NotifyRejected(
        int playerId,
        CommandRejectionReason reason,
        string message,
        GameMessageType messageType = GameMessageType.Info)
    {
        _notifyRejected(playerId, reason, message, messageType);
    }

    public void NotifyPlayer(int playerId, string message, GameMessageType messageType = GameMessageType.Info)
    {
        _notifyPlayer?.Invoke(playerId, message, messageType);
    }
}
