/*
 * Handles the five party commands (invite, accept, decline, leave and kick) by letting the
 * context's PartyService decide and then reporting the outcome. A success broadcasts a one-line
 * system chat message to the issuer's arena, while a failure sends a PartyActionRejected notice to
 * the issuer only. Invite and accept first check the issuer through IssuerReady, and invite also
 * requires a spawned target; decline, leave and kick go straight to PartyService. The static
 * helpers hold no state. Decline announces nothing, and the other handlers announce only when they
 * were given a ChatSystem.
 */
using BrileTec.Shared.Events.Models;
using BrileTec.Shared.Social;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Social;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Party invite / accept / decline / leave / kick command handlers.
/// They only mutate authoritative party state and surface short system-chat feedback.
/// Membership (and the leader kick) is decided by <see cref="PartyService"/>.
/// </summary>
internal static class PartyCommandFeedback
{
    /// <summary>Broadcast a short system-chat line to the issuer's spawn arena.</summary>
    public static void EmitSystem(ChatSystem? chatSystem, SimulationCommandContext context, int playerId, string message)
    {
        // Without a chat system the party change has still happened; only the announcement is
        // dropped.
        if (chatSystem is null) return;
        PlayerState? issuer = context.Context.GetPlayerIfExists(playerId);
        // If the issuer no longer exists, the line goes to arena 0.
        chatSystem.EmitSystemMessage(issuer?.ArenaIndex ?? 0, message);
    }

    /// <summary>Display name for a character, falling back to the bare id.</summary>
    public static string Name(SimulationCommandContext context, int playerId)
    {
        PlayerState? player = context.Context.GetPlayerIfExists(playerId);
        // A missing, empty or whitespace name becomes a generic label, for example "Player 42" for
        // id 42, so feedback text never shows a blank name.
        return string.IsNullOrWhiteSpace(player?.DisplayName) ? $"Player {playerId}" : player!.DisplayName;
    }

    /// <summary>True (and silent) when the issuer is a spawned, present character.</summary>
    public static bool IssuerReady(SimulationCommandContext context, int playerId, out string? error)
    {
        // Unlike the NPC and quest handlers, this check does not require the player to be alive;
        // only an absent or unspawned player is blocked.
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
    private readonly ChatSystem? _chatSystem;

    public PartyInviteInputCommandHandler(ChatSystem? chatSystem)
    {
        _chatSystem = chatSystem;
    }

    public void Apply(PartyInviteInputCommand command, SimulationCommandContext context)
    {
        if (!PartyCommandFeedback.IssuerReady(context, command.PlayerId, out string? readyError))
        {
            // IssuerReady always sets the error when it returns false, so the null-forgiving
            // operator holds.
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, readyError!, GameMessageType.Info);
            return;
        }

        PlayerState? target = context.Context.GetPlayerIfExists(command.TargetPlayerId);
        // The target is checked here, so an absent or unspawned player is rejected before
        // PartyService is asked.
        if (target is null || !target.IsSpawned)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, "That player is not available.", GameMessageType.Info);
            return;
        }

        if (context.Context.PartyService.TryInvite(command.PlayerId, command.TargetPlayerId, context.CurrentTick, out string? error))
        {
            PartyCommandFeedback.EmitSystem(_chatSystem, context, command.PlayerId,
                $"{PartyCommandFeedback.Name(context, command.PlayerId)} invited {PartyCommandFeedback.Name(context, command.TargetPlayerId)} to the party.");
        }
        else
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, error ?? "Invite failed.", GameMessageType.Info);
        }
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
        if (!PartyCommandFeedback.IssuerReady(context, command.PlayerId, out string? readyError))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, readyError!, GameMessageType.Info);
            return;
        }

        PartyService party = context.Context.PartyService;
        // A PartyId of 0 means no specific party, and the most recent pending invite is accepted;
        // any other value is wrapped in PartyId and passed to TryAccept.
        bool ok = command.PartyId == 0
            ? party.TryAcceptLatest(command.PlayerId, context.CurrentTick, out string? error)
            : party.TryAccept(command.PlayerId, new PartyId(command.PartyId), context.CurrentTick, out error);

        if (ok)
        {
            PartyCommandFeedback.EmitSystem(_chatSystem, context, command.PlayerId,
                $"{PartyCommandFeedback.Name(context, command.PlayerId)} joined the party.");
        }
        else
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, error ?? "Accept failed.", GameMessageType.Info);
        }
    }
}

internal sealed class PartyDeclineInputCommandHandler : ISimulationCommandHandler<PartyDeclineInputCommand>
{
    public void Apply(PartyDeclineInputCommand command, SimulationCommandContext context)
    {
        PartyService party = context.Context.PartyService;
        // Decline uses the same rule that 0 means the latest invite, but it makes no issuer
        // readiness check, so an unspawned player can still decline.
        bool ok = command.PartyId == 0
            ? party.TryDeclineLatest(command.PlayerId)
            : party.TryDecline(command.PlayerId, new PartyId(command.PartyId));

        // A successful decline is silent. Because the service returns only a bool, every failure
        // is reported as having no pending invite.
        if (!ok)
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, "No pending invite.", GameMessageType.Info);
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
        // Leave has no readiness check, and any false result from TryLeave is reported as not
        // being in a party.
        if (context.Context.PartyService.TryLeave(command.PlayerId))
        {
            PartyCommandFeedback.EmitSystem(_chatSystem, context, command.PlayerId,
                $"{PartyCommandFeedback.Name(context, command.PlayerId)} left the party.");
        }
        else
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, "You are not in a party.", GameMessageType.Info);
        }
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
        if (context.Context.PartyService.TryKick(command.PlayerId, command.TargetPlayerId))
        {
            // The announcement names the kicked target rather than the issuer, and it goes to the
            // issuer's arena.
            PartyCommandFeedback.EmitSystem(_chatSystem, context, command.PlayerId,
                $"{PartyCommandFeedback.Name(context, command.TargetPlayerId)} was kicked from the party.");
        }
        else
        {
            // TryKick returns only a bool, so every failure, including a missing target, gets the
            // same leader-only message.
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.PartyActionRejected, "Kick failed (only the leader can kick a party member).", GameMessageType.Info);
        }
    }
}
