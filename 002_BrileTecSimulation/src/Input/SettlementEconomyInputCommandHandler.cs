/*
 * Handles four settlement actions that members send: funding the treasury, leaving, disbanding and
 * pardoning an incident. Each handler follows the same path. It resolves the acting player and
 * their settler key through SettlementCommandSupport, looks up the charter by id, and checks the
 * actor's standing in that charter. Only then does it change state and raise an audit entry. Every
 * rejection goes back to the issuing player and returns before any change is made. The one
 * exception is disband, whose later failure paths come after gold has already moved. Deposit and
 * disband move gold through IWalletService between the player, the treasury account and the sink.
 */
namespace BrileTec.Simulation.Input;

using BrileTec.Simulation.Components;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Systems;
using BrileTec.Shared.Events;
using BrileTec.Shared.Settlement;

/// <summary>
/// A member funds the settlement treasury with their own gold.
/// </summary>
internal sealed class SettlementDepositInputCommandHandler :
    ISimulationCommandHandler<SettlementDepositInputCommand>
{
    /// <summary>
    /// Moves gold from the player's purse into the settlement's treasury account. The constructor
    /// rejects a null service.
    /// </summary>
    private readonly IWalletService _wallet;

    public SettlementDepositInputCommandHandler(IWalletService wallet)
    {
        _wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
    }

    public void Apply(SettlementDepositInputCommand command, SimulationCommandContext context)
    {
        // Resolves both the player state and the settler key that charter roles are keyed by. The
        // helper's own error text is passed through unchanged.
        if (!SettlementCommandSupport.TryResolveActor(
                context, command.PlayerId,
                out PlayerState actor, out string actorKey, out string error))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, error);
            return;
        }

        if (!context.Context.Settlements.TryGetCharter(command.SettlementId, out SettlementCharter? charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "No such settlement.");
            return;
        }

        // Any role other than None counts as membership, so every member rank may deposit.
        SettlementRole role = charter!.ResolveRole(actorKey);
        if (role == SettlementRole.None || role == SettlementRole.None)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Only members can fund the treasury.");
            return;
        }

        // The amount is checked after membership, so a non-member sees the membership message even
        // when the amount is zero.
        if (command.Amount <= 0)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Deposit a positive amount.");
            return;
        }

        // The debit both checks and moves the gold in one call. A false result is reported as too
        // little gold, and no audit entry is written.
        if (!_wallet.TryDebitToAccount(
                actor,
                EconomyAccountRef.SettlementTreasury(charter.SettlementId),
                command.Amount,
                WalletTransactionReason.SettlementDeposit,
                charter.SettlementId,
                context.CurrentTick))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Not enough gold.");
            return;
        }

        // The audit detail renders the amount as text, for example 250 becomes "250g". There is no
        // target key.
        SettlementCommandSupport.RaiseAudit(context, charter.SettlementId,
            SettlementAuditAction.Deposit, actorKey, null, $"{command.Amount}g");
    }
}

/// <summary>
/// Walking away does not cash you out — the deposit stands in the till.
/// </summary>
internal sealed class SettlementLeaveInputCommandHandler :
    ISimulationCommandHandler<SettlementLeaveInputCommand>
{
    public void Apply(SettlementLeaveInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(
                context, command.PlayerId,
                out _, out string actorKey, out string error))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, error);
            return;
        }

        if (!context.Context.Settlements.TryGetCharter(command.SettlementId, out SettlementCharter? charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "No such settlement.");
            return;
        }

        // The founder key is compared ordinally, so case must match exactly. The founder must
        // disband instead, and disband is also what empties the treasury.
        if (string.Equals(actorKey, charter!.FounderKey, StringComparison.Ordinal))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "The owner cannot leave — disband the settlement instead.");
            return;
        }

        // A false result means the key held no membership in this charter. Gold the member
        // deposited stays in the treasury.
        if (!charter.RemoveMember(actorKey))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                $"You are not a member of {charter.Name}.");
            return;
        }

        // Leaving is audited as a role change, with the actor as its own target and "left" as the
        // detail.
        SettlementCommandSupport.RaiseAudit(context, charter.SettlementId,
            SettlementAuditAction.RoleSet, actorKey, actorKey, "left");
    }
}

/// <summary>
/// The founder unwinds the charter. The treasury's gold flows back to the
/// founder as far as their purse can hold it, the rest is forfeited, and the
/// towers fall back to being individually owned.
/// </summary>
internal sealed class SettlementDisbandInputCommandHandler :
    ISimulationCommandHandler<SettlementDisbandInputCommand>
{
    private readonly IWalletService _wallet;
    /// <summary>
    /// Used only for the closing system message once the settlement is disbanded.
    /// </summary>
    private readonly ChatSystem _chatSystem;

    public SettlementDisbandInputCommandHandler(IWalletService wallet, ChatSystem chatSystem)
    {
        _wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
        _chatSystem = chatSystem;
    }

    public void Apply(SettlementDisbandInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(
                context, command.PlayerId,
                out PlayerState actor, out string actorKey, out string error))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, error);
            return;
        }

        if (!context.Context.Settlements.TryGetCharter(command.SettlementId, out SettlementCharter? charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "No such settlement.");
            return;
        }

        if (!string.Equals(actorKey, charter!.FounderKey, StringComparison.Ordinal))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "Only the owner can disband the settlement.");
            return;
        }

        // The same treasury account is the source for both the refund and the forfeit transfers.
        EconomyAccountRef treasury = EconomyAccountRef.SettlementTreasury(charter.SettlementId);
        // Worked example: with a treasury of 5000 and founder money of int.MaxValue - 1000,
        // refundable is 5000 and founderRoom is 1000. The refund is therefore 1000, and the
        // remaining 4000 is forfeited below. The clamp keeps a long balance inside int range.
        int refundable = (int)Math.Clamp(charter.TreasuryBalance, 0L, int.MaxValue);
        int founderRoom = int.MaxValue - actor.Money;
        int refund = Math.Min(refundable, founderRoom);
        int refunded = 0;
        // The credit is skipped when the refund is 0, which happens when the treasury is empty or
        // the purse is full. If the credit fails, refunded stays 0 and the whole balance falls to
        // the forfeit loop.
        if (refund > 0 && _wallet.TryCreditFromAccount(
                treasury,
                actor,
                refund,
                WalletTransactionReason.SettlementDisbandRefund,
                charter.SettlementId,
                context.CurrentTick))
        {
            refunded = refund;
        }

        long forfeited = 0;
        // The loop runs until the charter reports a zero balance. Each chunk is at most
        // int.MaxValue.
        while (charter.TreasuryBalance > 0)
        {
            // Whatever the founder could not take is forfeited to the sink,
            // moved in chunks that fit the int transfer API.
            int chunk = (int)Math.Min(charter.TreasuryBalance, int.MaxValue);
            if (!_wallet.TryTransferAccounts(
                    treasury,
                    EconomyAccountRef.Sink,
                    chunk,
                    WalletTransactionReason.SettlementDisbandForfeit,
                    charter.SettlementId,
                    context.CurrentTick))
            {
                // Returning here happens before RemoveCharter, so the charter and its tower stamps
                // remain.
                SettlementCommandSupport.Reject(context, command.PlayerId,
                    "The settlement treasury could not be drained; the charter was preserved.");
                return;
            }

            forfeited += chunk;
        }

        // By this point the treasury has already been drained and any refund paid.
        if (!context.Context.Settlements.RemoveCharter(charter.SettlementId))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "The settlement charter changed before disband could complete.");
            return;
        }

        // Release every tower of the removed charter.
        foreach (BrileTec.Simulation.Building.TowerState tower in context.Context.GetAllTowers())
        {
            // Setting the id to 0 marks a lone structure, which the repair handler then limits to
            // its owner.
            if (tower.SettlementId == charter.SettlementId)
                tower.SettlementId = 0;
        }

        // The charter object is still held after removal, so its id and name remain usable for the
        // audit and the chat line.
        SettlementCommandSupport.RaiseAudit(context, charter.SettlementId,
            SettlementAuditAction.Disband, actorKey, null,
            $"refunded {refunded}g; forfeited {forfeited}g");
        SettlementCommandSupport.EmitSystem(_chatSystem, context, command.PlayerId,
            $"The settlement of {charter.Name} has been disbanded.");
    }
}

/// <summary>
/// A member with the pardon grant dismisses an active incident against the
/// settlement, resolving it as forgiven.
/// </summary>
internal sealed class SettlementPardonInputCommandHandler :
    ISimulationCommandHandler<SettlementPardonInputCommand>
{
    public void Apply(SettlementPardonInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(
                context, command.PlayerId,
                out _, out string actorKey, out string error))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, error);
            return;
        }

        if (!context.Context.Settlements.TryGetCharter(command.SettlementId, out SettlementCharter? charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "No such settlement.");
            return;
        }

        // Authority comes from the role's grants, not from membership alone.
        if (!SettlementRoleGrants.Grants(charter!.ResolveRole(actorKey), SettlementPermissions.Pardon))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                $"Your charter role cannot pardon aggressors against {charter.Name}.");
            return;
        }

        // Incidents are keyed by aggressor key. An empty key, an unknown key and an incident that
        // is no longer active all get the same rejection.
        if (string.IsNullOrWhiteSpace(command.AggressorKey)
            || !charter.Incidents.TryGetValue(command.AggressorKey, out SettlementIncident incident)
            || incident.Status != SettlementIncidentStatus.Active)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "That incident is no longer active.");
            return;
        }

        // Resolution is stamped in world-age ticks converted from the current simulation tick.
        long worldTick = context.Context.Settlements.WorldAgeTicks(context.CurrentTick);
        // The record copy changes only status, tick and resolution. SetIncident stores it, so the
        // incident stays listed, now as resolved.
        charter.SetIncident(incident with
        {
            Status = SettlementIncidentStatus.Resolved,
            ResolvedWorldTick = worldTick,
            Resolution = SettlementIncidentResolution.Pardoned,
        });
        SettlementCommandSupport.RaiseAudit(context, charter.SettlementId,
            SettlementAuditAction.IncidentPardoned, actorKey, command.AggressorKey,
            "incident pardoned");
        // Only the pardoning player is told. Other members see the audit entry.
        context.NotifyPlayer(command.PlayerId,
            $"Pardoned the aggressor in {charter.Name}.", GameMessageType.Info);
    }
}
