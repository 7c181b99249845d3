/*
 * Defines the five player-to-player trade commands (propose, respond, update offer, confirm,
 * cancel) and a handler for each that forwards to the trade system. Each handler first rejects
 * when no trade system was supplied. Most then require the acting player to exist, be spawned and
 * be alive, and then call the matching TradeSystem Try method with the current tick. Every failure
 * is reported to the acting player under the single reason TradeActionRejected, using the system's
 * error text when given and a fixed fallback otherwise. Only a successful proposal sends messages,
 * and it sends them to both players.
 */
using System.Collections.Generic;
using BrileTec.Shared.Events;
using BrileTec.Simulation.Trade;

namespace BrileTec.Simulation.Input;

#region Commands

/// <summary>Propose a player-to-player trade. Server opens a session.</summary>
public sealed class TradeProposeInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    /// <summary>
    /// This is not validated at construction. The handler checks that the target exists, is spawned
    /// and is alive.
    /// </summary>
    public int TargetPlayerId { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    public TradeProposeInputCommand(int tick, int playerId, int targetPlayerId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        TargetPlayerId = targetPlayerId;
        CommandId = commandId;
    }
}

/// <summary>Accept (true) or decline (false) a pending trade request.</summary>
public sealed class TradeRespondInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    /// <summary>
    /// Identifies the session to answer. The handler passes it to TryRespond without checking it.
    /// </summary>
    public int SessionId { get; }
    public bool Accept { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    public TradeRespondInputCommand(int tick, int playerId, int sessionId, bool accept, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SessionId = sessionId;
        Accept = accept;
        CommandId = commandId;
    }
}

/// <summary>Update the sender's offer (gold + inventory slot indices).</summary>
public sealed class TradeUpdateOfferInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int SessionId { get; }
    /// <summary>
    /// Passed to TryUpdateOffer unchanged, with no bounds check at this layer.
    /// </summary>
    public int Gold { get; }
    public IReadOnlyList<int> SlotIndices { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    public TradeUpdateOfferInputCommand(
        int tick,
        int playerId,
        int sessionId,
        int gold,
        IReadOnlyList<int> slotIndices,
        int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SessionId = sessionId;
        Gold = gold;
        // A null list becomes an empty array, so SlotIndices is never null for the handler or the
        // trade system.
        SlotIndices = slotIndices ?? System.Array.Empty<int>();
        CommandId = commandId;
    }
}

/// <summary>Set the sender's "ready" flag.</summary>
public sealed class TradeConfirmInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int SessionId { get; }
    /// <summary>
    /// Sent as given, so a false value is forwarded to TryConfirm as well.
    /// </summary>
    public bool Confirmed { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    public TradeConfirmInputCommand(int tick, int playerId, int sessionId, bool confirmed, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SessionId = sessionId;
        Confirmed = confirmed;
        CommandId = commandId;
    }
}

/// <summary>Cancel an active trade session.</summary>
public sealed class TradeCancelInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int SessionId { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    public TradeCancelInputCommand(int tick, int playerId, int sessionId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        SessionId = sessionId;
        CommandId = commandId;
    }
}

#endregion

#region Handlers

/// <summary>Shared validation + rejection plumbing for trade command handlers.</summary>
internal static class TradeCommandSupport
{
    /// <summary>
    /// Every trade rejection shares TradeActionRejected and Info, so clients can tell trade
    /// failures apart only by the message text.
    /// </summary>
    public static void Reject(SimulationCommandContext context, int playerId, string message)
    {
        context.NotifyRejected(
            playerId,
            CommandRejectionReason.TradeActionRejected,
            message,
            GameMessageType.Info);
    }

    /// <summary>Resolve a trade actor: they must exist, be spawned, and be alive.</summary>
    public static bool TryResolveActor(
        SimulationCommandContext context,
        int playerId,
        out PlayerState? player,
        out string? error)
    {
        // All three checks must pass: the player exists, is spawned and is alive. Each failing
        // case yields the same error text, so the caller cannot tell which check failed.
        var actor = context.Context.GetPlayerIfExists(playerId);
        if (actor == null || !actor.IsSpawned || !actor.IsAlive)
        {
            player = null;
            error = "Trade denied: player not ready.";
            return false;
        }

        // player is non-null whenever this returns true, which is what lets callers use the
        // null-forgiving operator afterward.
        player = actor;
        error = null;
        return true;
    }
}

internal sealed class TradeProposeInputCommandHandler : ISimulationCommandHandler<TradeProposeInputCommand>
{
    private readonly TradeSystem? _tradeSystem;

    public TradeProposeInputCommandHandler(TradeSystem? tradeSystem)
    {
        _tradeSystem = tradeSystem;
    }

    public void Apply(TradeProposeInputCommand command, SimulationCommandContext context)
    {
        // The trade system is checked before the actor, so an absent trade system is reported even
        // for a player who is not ready.
        if (_tradeSystem == null)
        {
            TradeCommandSupport.Reject(context, command.PlayerId, "Trading unavailable right now.");
            return;
        }

        if (!TradeCommandSupport.TryResolveActor(context, command.PlayerId, out var proposer, out var proposerError))
        {
            // TryResolveActor always sets an error when it fails, so this fallback text is not
            // reached through it.
            TradeCommandSupport.Reject(context, command.PlayerId, proposerError ?? "Trade denied.");
            return;
        }

        var target = context.Context.GetPlayerIfExists(command.TargetPlayerId);
        // The target gets the same readiness checks as the proposer but a different message. This
        // way the proposer learns the other player is unavailable, not that they themselves are
        // not ready.
        if (target == null || !target.IsSpawned || !target.IsAlive)
        {
            TradeCommandSupport.Reject(context, command.PlayerId, "That player is not available to trade.");
            return;
        }

        // The session created by TryPropose is discarded here. Neither notice below includes it;
        // the players are only told that a proposal happened.
        if (!_tradeSystem.TryPropose(proposer!, target, context.CurrentTick, out _, out var error))
        {
            TradeCommandSupport.Reject(context, command.PlayerId, error ?? "Trade proposal denied.");
            return;
        }

        // Both notices go through NotifyPlayer, so with no player-message callback a successful
        // proposal produces no message at all.
        context.NotifyPlayer(
            command.PlayerId,
            "Trade proposed to " + Name(target) + ".",
            GameMessageType.Info);
        context.NotifyPlayer(
            command.TargetPlayerId,
            Name(proposer!) + " proposes a trade.",
            GameMessageType.Info);
    }

    /// <summary>
    /// Falls back to "Player {id}" when the display name is null, empty or whitespace, e.g. "Player
    /// 7" for player 7.
    /// </summary>
    private static string Name(PlayerState player)
    {
        return string.IsNullOrWhiteSpace(player.DisplayName)
            ? $"Player {player.PlayerId}"
            : player.DisplayName;
    }
}

internal sealed class TradeRespondInputCommandHandler : ISimulationCommandHandler<TradeRespondInputCommand>
{
    private readonly TradeSystem? _tradeSystem;

    public TradeRespondInputCommandHandler(TradeSystem? tradeSystem)
    {
        _tradeSystem = tradeSystem;
    }

    public void Apply(TradeRespondInputCommand command, SimulationCommandContext context)
    {
        if (_tradeSystem == null)
        {
            TradeCommandSupport.Reject(context, command.PlayerId, "Trading unavailable right now.");
            return;
        }

        // Only readiness matters here, so the resolved player is discarded and TryRespond gets the
        // raw id. The error variable is reused for TryRespond's out parameter.
        if (!TradeCommandSupport.TryResolveActor(context, command.PlayerId, out _, out var error))
        {
            TradeCommandSupport.Reject(context, command.PlayerId, error ?? "Trade denied.");
            return;
        }

        if (!_tradeSystem.TryRespond(command.PlayerId, command.SessionId, command.Accept, context.CurrentTick, out error))
        {
            TradeCommandSupport.Reject(context, command.PlayerId, error ?? "Trade response denied.");
        }
    }
}

internal sealed class TradeUpdateOfferInputCommandHandler : ISimulationCommandHandler<TradeUpdateOfferInputCommand>
{
    private readonly TradeSystem? _tradeSystem;

    public TradeUpdateOfferInputCommandHandler(TradeSystem? tradeSystem)
    {
        _tradeSystem = tradeSystem;
    }

    public void Apply(TradeUpdateOfferInputCommand command, SimulationCommandContext context)
    {
        if (_tradeSystem == null)
        {
            TradeCommandSupport.Reject(context, command.PlayerId, "Trading unavailable right now.");
            return;
        }

        if (!TradeCommandSupport.TryResolveActor(context, command.PlayerId, out var player, out var error))
        {
            TradeCommandSupport.Reject(context, command.PlayerId, error ?? "Trade denied.");
            return;
        }

        // Passes the resolved PlayerState, the offered gold and the slot list unchanged, together
        // with the current tick.
        if (!_tradeSystem.TryUpdateOffer(player!, command.SessionId, command.Gold, command.SlotIndices, context.CurrentTick, out error))
        {
            TradeCommandSupport.Reject(context, command.PlayerId, error ?? "Offer update denied.");
        }
    }
}

internal sealed class TradeConfirmInputCommandHandler : ISimulationCommandHandler<TradeConfirmInputCommand>
{
    private readonly TradeSystem? _tradeSystem;

    public TradeConfirmInputCommandHandler(TradeSystem? tradeSystem)
    {
        _tradeSystem = tradeSystem;
    }

    public void Apply(TradeConfirmInputCommand command, SimulationCommandContext context)
    {
        if (_tradeSystem == null)
        {
            TradeCommandSupport.Reject(context, command.PlayerId, "Trading unavailable right now.");
            return;
        }

        if (!TradeCommandSupport.TryResolveActor(context, command.PlayerId, out var player, out var error))
        {
            TradeCommandSupport.Reject(context, command.PlayerId, error ?? "Trade denied.");
            return;
        }

        // The second out value from TryConfirm is discarded, and the handler notifies no one when
        // a confirmation succeeds.
        if (!_tradeSystem.TryConfirm(player!, command.SessionId, command.Confirmed, context.CurrentTick, out _, out error))
        {
            TradeCommandSupport.Reject(context, command.PlayerId, error ?? "Confirm denied.");
        }
    }
}

internal sealed class TradeCancelInputCommandHandler : ISimulationCommandHandler<TradeCancelInputCommand>
{
    private readonly TradeSystem? _tradeSystem;

    public TradeCancelInputCommandHandler(TradeSystem? tradeSystem)
    {
        _tradeSystem = tradeSystem;
    }

    public void Apply(TradeCancelInputCommand command, SimulationCommandContext context)
    {
        if (_tradeSystem == null)
        {
            TradeCommandSupport.Reject(context, command.PlayerId, "Trading unavailable right now.");
            return;
        }

        // Unlike the other trade handlers, this one does no actor resolution. A player who is dead
        // or unspawned still reaches TryCancel with the raw id.
        if (!_tradeSystem.TryCancel(command.PlayerId, command.SessionId, context.CurrentTick, out var error))
        {
            TradeCommandSupport.Reject(context, command.PlayerId, error ?? "Cancel denied.");
        }
    }
}

#endregion
