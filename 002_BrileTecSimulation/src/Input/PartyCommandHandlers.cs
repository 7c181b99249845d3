/*
 * Routes party invite, accept, decline, leave and kick commands to the context's PartyService,
 * using PartyCommandFeedback for shared pieces. Invite, accept, leave and kick pass the current
 * tick; decline does not. On success, all but decline post a system chat line naming the players.
 * On failure, each handler sends a Social-type rejection to the issuing player, using the service
 * error or a fixed fallback text. Invite and accept first check that the issuer is spawned;
 * decline, leave and kick skip that check.
 */
using BrileTec.Shared.Events;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Shared party-command plumbing: authority checks and action feedback.
/// Accept/leave/kick/invite all route through the authoritative PartyService
/// here; chat lines for party actions are server-emitted system messages.
/// </summary>
internal static class PartyCommandFeedback
{
    /// <summary>
    /// Does nothing without a chat system. Otherwise the message goes to the player's arena, or to
    /// arena 0 when the player is not found.
    /// </summary>
    public static void EmitSystem(ChatSystem? chatSystem, SimulationCommandContext context, int playerId, string message)
    {
        if (chatSystem is null)
        {
            return;
        }

        PlayerState? player = context.Context.GetPlayerIfExists(playerId);
        chatSystem.EmitSystemMessage(player?.ArenaIndex ?? 0, message);
    }

    /// <summary>
    /// Falls back to "Player {id}" when the player is missing or the display name is blank. For
    /// example, id 7 gives "Player 7".
    /// </summary>
    public static string Name(SimulationCommandContext context, int playerId)
    {
        PlayerState? player = context.Context.GetPlayerIfExists(playerId);
        return player is not null && !string.IsNullOrWhiteSpace(player.DisplayName)
            ? player.DisplayName
            : $"Player {playerId}";
    }

    /// <summary>
    /// Checks only existence and spawn state, not liveness. error is null exactly when true is
    /// returned.
    /// </summary>
    public static bool IssuerReady(SimulationCommandContext context, int playerId, out string? error)
    {
        PlayerState? player = context.Context.GetPlayerIfExists(playerId);
        if (player is null || !player.IsSpawned)
        {
            error = "Party action denied: player not ready.";
            return false;
        }

        error = null;
        return true;
    }
}

internal sealed class PartyInviteInputCommandHandler : ISimulationCommandHandler<PartyInviteInputCommand>
{
    /// <summary>
    /// May be null, in which case a successful action produces no chat line.
    /// </summary>
    private readonly ChatSystem? _chatSystem;

    public PartyInviteInputCommandHandler(ChatSystem? chatSystem)
    {
        _chatSystem = chatSystem;
    }

    public void Apply(PartyInviteInputCommand command, SimulationCommandContext context)
    {
        if (!PartyCommandFeedback.IssuerReady(context, command.PlayerId, out string? readinessError))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, readinessError, GameMessageType.Social);
            return;
        }

        PlayerState? target = context.Context.GetPlayerIfExists(command.TargetPlayerId);
        // The target must exist and be spawned before the service is asked, so an unknown id gets
        // its own rejection text.
        if (target is null || !target.IsSpawned)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, "That player is not available.", GameMessageType.Social);
            return;
        }

        // On success, the announcement names both the issuer and the target. On failure, the
        // service's error text is used, or "Invite failed." when it gives none.
        if (context.Context.PartyService.TryInvite(command.PlayerId, command.TargetPlayerId, context.CurrentTick, out string? error))
        {
            PartyCommandFeedback.EmitSystem(
                _chatSystem,
                context,
                command.PlayerId,
                $"{PartyCommandFeedback.Name(context, command.PlayerId)} invited {PartyCommandFeedback.Name(context, command.TargetPlayerId)} to the party.");
            return;
        }

        context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, error ?? "Invite failed.", GameMessageType.Social);
    }
}

internal sealed class PartyAcceptInputCommandHandler : ISimulationCommandHandler<PartyAcceptInputCommand>
{
    private readonly ChatSystem? _chatSystem;

    public PartyAcceptInputCommandHandler(ChatSystem? chatSystem)
    {
        _chatSystem = chatSystem;
    }

    public void Apply(PartyAcceptInputCommand command, SimulationCommandContext context)
    {
        if (!PartyCommandFeedback.IssuerReady(context, command.PlayerId, out string? readinessError))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, readinessError, GameMessageType.Social);
            return;
        }

        var party = context.Context.PartyService;
        bool accepted;
        string? error;
        // PartyId 0 means no specific party, so the latest pending invite is accepted. Any other
        // value is wrapped in a PartyId and accepted explicitly.
        accepted = command.PartyId == 0
            ? party.TryAcceptLatest(command.PlayerId, context.CurrentTick, out error)
            : party.TryAccept(command.PlayerId, new BrileTec.Shared.Social.PartyId(command.PartyId), context.CurrentTick, out error);

        if (accepted)
        {
            PartyCommandFeedback.EmitSystem(
                _chatSystem,
                context,
                command.PlayerId,
                $"{PartyCommandFeedback.Name(context, command.PlayerId)} joined the party.");
            return;
        }

        context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, error ?? "Accept failed.", GameMessageType.Social);
    }
}

internal sealed class PartyDeclineInputCommandHandler : ISimulationCommandHandler<PartyDeclineInputCommand>
{
    /// <summary>
    /// Decline emits no chat line. Any false result from the service is reported as having no
    /// pending invite.
    /// </summary>
    public void Apply(PartyDeclineInputCommand command, SimulationCommandContext context)
    {
        var party = context.Context.PartyService;
        // As with accept, PartyId 0 selects the latest invite.
        bool declined = command.PartyId == 0
            ? party.TryDeclineLatest(command.PlayerId)
            : party.TryDecline(command.PlayerId, new BrileTec.Shared.Social.PartyId(command.PartyId));

        if (!declined)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, "No pending invite.", GameMessageType.Social);
        }
    }
}

internal sealed class PartyLeaveInputCommandHandler : ISimulationCommandHandler<PartyLeaveInputCommand>
{
    private readonly ChatSystem? _chatSystem;

    public PartyLeaveInputCommandHandler(ChatSystem? chatSystem)
    {
        _chatSystem = chatSystem;
    }

    public void Apply(PartyLeaveInputCommand command, SimulationCommandContext context)
    {
        // Any false result from TryLeave is reported as not being in a party.
        if (context.Context.PartyService.TryLeave(command.PlayerId, context.CurrentTick))
        {
            PartyCommandFeedback.EmitSystem(
                _chatSystem,
                context,
                command.PlayerId,
                $"{PartyCommandFeedback.Name(context, command.PlayerId)} left the party.");
            return;
        }

        context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, "You are not in a party.", GameMessageType.Social);
    }
}

internal sealed class PartyKickInputCommandHandler : ISimulationCommandHandler<PartyKickInputCommand>
{
    private readonly ChatSystem? _chatSystem;

    public PartyKickInputCommandHandler(ChatSystem? chatSystem)
    {
        _chatSystem = chatSystem;
    }

    public void Apply(PartyKickInputCommand command, SimulationCommandContext context)
    {
        // The announcement names the kicked target, not the issuer. Every failure gets the same
        // leader-only message, whatever its cause.
        if (context.Context.PartyService.TryKick(command.PlayerId, command.TargetPlayerId, context.CurrentTick))
        {
            PartyCommandFeedback.EmitSystem(
                _chatSystem,
                context,
                command.PlayerId,
                $"{PartyCommandFeedback.Name(context, command.TargetPlayerId)} was kicked from the party.");
            return;
        }

        context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, "Kick failed (only the leader can kick a party member).", GameMessageType.Social);
    }
}
