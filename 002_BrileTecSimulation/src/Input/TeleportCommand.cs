/*
 * Hands a player's request to move to another arena to the teleport system and reports any
 * refusal. The system decides success and supplies the rejection reason through its out parameter.
 * The handler forwards that reason unchanged and only chooses the text the player sees. Nothing is
 * sent on success.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Movement;

namespace BrileTec.Simulation.Input;

public class TeleportCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int TargetArenaIndex { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    public TeleportCommand(int tick, int playerId, int targetArenaIndex, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        TargetArenaIndex = targetArenaIndex;
        CommandId = commandId;
    }
}

internal sealed class TeleportCommandHandler : ISimulationCommandHandler<TeleportCommand>
{
    private readonly TeleportSystem? _teleportSystem;

    public TeleportCommandHandler(TeleportSystem? teleportSystem)
    {
        _teleportSystem = teleportSystem;
    }

    public void Apply(TeleportCommand command, SimulationCommandContext context)
    {
        // Without a teleport system, the command is logged as a warning and rejected with
        // TeleportSystemUnavailable instead of being passed on.
        if (_teleportSystem == null)
        {
            SimLogger.Warn($"TeleportSystem is null - command dropped for player {command.PlayerId}");
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.TeleportSystemUnavailable,
                "Teleport unavailable right now.",
                GameMessageType.Info);
            return;
        }

        // reason is only read when TryTeleport returns false.
        bool teleported = _teleportSystem.TryTeleport(command.PlayerId, command.TargetArenaIndex, out var reason);
        if (!teleported)
        {
            // The rejection carries the system's own reason code, so clients can tell the denial
            // cases apart even though every message type is Info.
            context.NotifyRejected(
                command.PlayerId,
                reason,
                BuildTeleportDeniedMessage(reason, command.TargetArenaIndex),
                GameMessageType.Info);
        }
    }

    /// <summary>
    /// Maps each known denial reason to player-facing text. Any reason not listed falls back to the
    /// generic "Teleport denied."
    /// </summary>
    private static string BuildTeleportDeniedMessage(CommandRejectionReason reason, int targetArenaIndex)
    {
        // The arena index is shown one-based, so target index 2 reads as "destination arena 3 has
        // no pad".
        return reason switch
        {
            CommandRejectionReason.TeleportMultiArenaUnavailable =>
                "Teleport denied: arena layout unavailable.",
            CommandRejectionReason.TeleportPlayerUnavailable =>
                "Teleport denied: player is not ready.",
            CommandRejectionReason.TeleportInvalidTargetArena =>
                "Teleport denied: invalid destination arena.",
            CommandRejectionReason.TeleportNotOnPad =>
                "Teleport denied: stand on a teleport pad.",
            CommandRejectionReason.TeleportAlreadyInTargetArena =>
                "Teleport denied: already in that arena.",
            CommandRejectionReason.TeleportBlockedByEnemies =>
                "Teleport denied: enemies are targeting or attacking you.",
            // Surface the reason so the player is not left guessing why a pad refused them.
            CommandRejectionReason.TeleportBlockedBySealedGate =>
                "Teleport denied: a sealed gate bars the way. Slay its captain to open the crossing.",
            CommandRejectionReason.TeleportDestinationMissing =>
                $"Teleport denied: destination arena {targetArenaIndex + 1} has no pad.",
            CommandRejectionReason.TeleportDestinationInvalid =>
                "Teleport denied: destination is unavailable.",
            CommandRejectionReason.TeleportDestinationBlocked =>
                "Teleport denied: destination is blocked.",
            _ => "Teleport denied."
        };
    }
}
