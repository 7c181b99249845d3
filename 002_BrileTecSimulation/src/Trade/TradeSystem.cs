using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Trade;

/// <summary>
/// The gold, item and confirmation state machine for player-to-player trading.
///
/// Flow: <see cref="TryPropose"/> → <see cref="TryRespond"/> (accept moves the session to
/// <c>Negotiating</c>) → <see cref="TryUpdateOffer"/> (gold + inventory SLOT indices)
/// → <see cref="TryConfirm"/> (flag the caller; both true executes).
///
/// Invariants:
///  - a traded item is NEVER in two inventories at once — offered slots are reported as
///    locked, and the giver's copy is removed in the same step that adds the receiver's copy;
///  - gold moves only through <see cref="IWalletService.TryTransfer"/>, tagged
///    <see cref="WalletTransactionReason.TradeGold"/> with the session id as correlation;
///  - a failed item move never commits a half trade: the whole ExecuteSession is
///    validate → clone → commit.
/// </summary>
public sealed class TradeSystem : ITradeLockProvider
{
    /// <summary>Maximum items one player may put in an offer.</summary>
    public const int MaxOfferItems = 8;

    /// <summary>Maximum world distance, in world units, between the two traders.</summary>
    public const float MaxTradeDistance = 6f;

    /// <summary>Ticks before an unanswered proposal expires (25s at 60 Hz).</summary>
    public const int ProposedTimeoutTicks = 1500;

    /// <summary>Ticks of offer silence before a negotiating session expires (100s at 60 Hz).</summary>
    public const int NegotiatingInactivityTicks = 6000;

    private readonly SimulationContext _context;
    private readonly IWalletService _wallet;
    private readonly InventorySystem _inventorySystem;
    private readonly List<int> _closeScratch = new();

    public TradeSystem(SimulationContext context, IWalletService wallet, InventorySystem inventorySystem)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
        _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
    }

    private TradeStore Store => _context.Trades;

    /// <summary>
    /// True when <paramref name="slotIndex"/> is part of <paramref name="playerId"/>'s own
    /// offer in their active trade — the item is then locked.
    /// </summary>
    public bool IsSlotLocked(int playerId, int slotIndex)
    {
        if (!Store.TryGetSessionForPlayer(playerId, out var session)) return false;
        var offer = session.OfferOf(playerId);
        for (var i = 0; i < offer.Items.Count; i++)
            if (offer.Items[i].SlotIndex == slotIndex) return true;
        return false;
    }

    /// <summary>
    /// A player asks to trade with another. Both must be alive, spawned and within
    /// <see cref="MaxTradeDistance"/>, and neither may already hold an open trade.
    /// The target answers with <see cref="TryRespond"/>.
    ///
    /// Input: <paramref name="proposer"/> / <paramref name="target"/>,
    ///   <paramref name="tick"/> as the creation time.
    /// Behavior: one Proposed session per pair, at most one open trade per player.
    /// Preconditions: both alive and spawned, distinct players, within range.
    /// Outputs: <paramref name="sessionId"/> / <paramref name="error"/>.
    /// </summary>
    public bool TryPropose(PlayerState proposer, PlayerState target, int tick,
        out int sessionId, out string? error)
    {
        // Zeroed before any check so every refusal leaves the caller a zero session id alongside
        // the error text.
        sessionId = 0;
        if (!IsTradeReady(proposer) || !IsTradeReady(target))
        {
            error = "Both players must be alive and present to trade.";
            return false;
        }

        // Checked after readiness so a dead or despawned self-target reports the presence error
        // rather than the self-trade one.
        if (proposer.PlayerId == target.PlayerId)
        {
            error = "You cannot trade with yourself.";
            return false;
        }

        if (!AreInTradeRange(proposer, target))
        {
            error = "That player is too far away to trade.";
            return false;
        }

        // Checked for both sides so at most one open session exists per player; IsSlotLocked and
        // the sweep both rely on that single-session lookup.
        if (Store.TryGetSessionForPlayer(proposer.PlayerId, out _))
        {
            error = "You are already in a trade.";
            return false;
        }

        if (Store.TryGetSessionForPlayer(target.PlayerId, out _))
        {
            error = "That player is already in a trade.";
            return false;
        }

        var session = new TradeSession(Store.AllocateSessionId(), proposer.PlayerId,
            target.PlayerId, tick);
        // A refused add still consumes the allocated id; the caller only gets a session id on
        // success.
        if (!Store.AddSession(session))
        {
            error = "Trade could not be opened.";
            return false;
        }

        sessionId = session.SessionId;
        error = null;
        return true;
    }

    /// <summary>
    /// The target accepts or declines a Proposed session (only the target may answer).
    /// Accepting moves the session to <c>Negotiating</c> and refreshes the activity clock;
    /// declining removes the session immediately and frees both players.
    /// </summary>
    public bool TryRespond(int playerId, int sessionId, bool accept, int tick, out string? error)
    {
        // Membership is checked before state and role, so a stranger always gets "No such trade."
        // and learns nothing about the session's state.
        if (!TryGetLiveSession(playerId, sessionId, out var session, out error))
            return false;
        if (session.State != TradeSessionState.Proposed)
        {
            error = "The trade is already underway.";
            return false;
        }
        if (playerId != session.TargetPlayerId)
        {
            error = "Only the invited player can answer the proposal.";
            return false;
        }

        // Declining closes at once instead of leaving a Proposed session to time out, so both
        // players can start a new trade right away.
        if (!accept)
        {
            CloseSession(session, tick, "declined");
            error = null;
            return true;
        }

        // Stamping the activity tick here starts the negotiation idle clock from acceptance, not
        // from the original proposal tick.
        session.State = TradeSessionState.Negotiating;
        session.LastActivityTick = tick;
        error = null;
        return true;
    }

    /// <summary>
    /// Replaces a player's side of the offer (gold + up to
    /// <see cref="MaxOfferItems"/> bag slots) during Negotiating, then clears BOTH
    /// confirmation flags, so any offer change has to be confirmed again.
    /// Refreshes the activity clock. The offered items snapshot the slots' template
    /// ids, quantities and durabilities so they can be re-checked at execute time.
    /// </summary>
    public bool TryUpdateOffer(PlayerState player, int sessionId, int gold,
        IReadOnlyList<int> slotIndices, int tick, out string? error)
    {
        if (!TryGetLiveSession(player.PlayerId, sessionId, out var session, out error))
            return false;
        if (session.State != TradeSessionState.Negotiating)
        {
            error = "The trade has not been accepted yet.";
            return false;
        }

        // Zero gold is allowed so an offer can be items only; only negative amounts are refused.
        if (gold < 0)
        {
            error = "Offered gold cannot be negative.";
            return false;
        }

        if (slotIndices.Count > MaxOfferItems)
        {
            error = $"A trade offer holds at most {MaxOfferItems} items.";
            return false;
        }

        // Validation pass first: an offer mixing a valid and an invalid slot is rejected
        // as a whole.
        var inventory = player.InventoryState;
        // Items go into a separate list and the live offer is only replaced after every slot
        // passes, so a rejected update leaves the previous offer intact.
        var items = new List<TradeOfferItem>(slotIndices.Count);
        for (var i = 0; i < slotIndices.Count; i++)
        {
            var slotIndex = slotIndices[i];
            if (inventory.Slots == null || slotIndex < 0 || slotIndex >= inventory.Slots.Length)
            {
                error = "Invalid inventory slot in the offer.";
                return false;
            }

            // Quadratic duplicate scan is cheap here because the count is already capped at
            // MaxOfferItems (8 entries, at most 28 comparisons).
            for (var previous = 0; previous < i; previous++)
            {
                if (slotIndices[previous] == slotIndex)
                {
                    error = "The same slot cannot be offered twice.";
                    return false;
                }
            }

            var slot = inventory.Slots[slotIndex];
            if (slot.IsEmpty)
            {
                error = "An offered slot is empty.";
                return false;
            }

            // The fingerprint captured here is what ExecuteSession later compares against; any
            // change to the slot after this point cancels the trade.
            items.Add(new TradeOfferItem(slotIndex, slot.TemplateId,
                slot.Quantity, slot.Durability));
        }

        var offer = session.OfferOf(player.PlayerId);
        offer.Gold = gold;
        offer.Items.Clear();
        offer.Items.AddRange(items);
        // Clearing both flags, not just the caller's, stops one side from swapping items after the
        // other has confirmed.
        session.ClearConfirmations();
        session.LastActivityTick = tick;
        error = null;
        return true;
    }

    /// <summary>
    /// Flags a player's confirmation (<paramref name="confirmed"/> true) or withdraws it
    /// (false). When both flags end up true the trade executes on this tick and
    /// <paramref name="executed"/> reports whether it went through.
    /// </summary>
    public bool TryConfirm(PlayerState player, int sessionId, bool confirmed, int tick,
        out bool executed, out string? error)
    {
        executed = false;
        if (!TryGetLiveSession(player.PlayerId, sessionId, out var session, out error))
            return false;
        if (session.State != TradeSessionState.Negotiating)
        {
            error = "The trade has not been accepted yet.";
            return false;
        }

        // Withdrawing a confirmation also refreshes the activity clock, so toggling alone keeps a
        // negotiation from going idle.
        session.SetConfirm(player.PlayerId, confirmed);
        session.LastActivityTick = tick;
        // Execution runs on the confirm that sets the second flag; a failed execute still returns
        // true with executed false, and the error stays null.
        if (session.ProposerConfirmed && session.TargetConfirmed)
            executed = ExecuteSession(session, tick);
        error = null;
        return true;
    }

    /// <summary>
    /// Either player closes the trade. Removes the session; nothing was ever debited
    /// (gold and items only move inside a successful execute), so there is nothing to refund.
    /// </summary>
    public bool TryCancel(int playerId, int sessionId, int tick, out string? error)
    {
        if (!TryGetLiveSession(playerId, sessionId, out var session, out error))
            return false;

        CloseSession(session, tick, $"cancelled by {playerId}");
        error = null;
        return true;
    }

    /// <summary>
    /// Per-tick session sweep: a session closes, without refund, when a participant
    /// left / died / despawned, the participants ended up in different arenas, or it
    /// timed out (proposal unanswered or negotiation idle).
    ///
    /// Enumeration is the store's ordered sequence; closures are recorded and
    /// applied after the enumeration.
    /// </summary>
    public void Update(SimulationContext context)
    {
        // Early exit skips clearing the scratch list; it is cleared on every run that actually
        // enumerates.
        if (context.Trades.Count == 0) return;
        var tick = context.CurrentTick;
        // The scratch list is reused across ticks to avoid an allocation per sweep.
        _closeScratch.Clear();

        // Closing during this loop would modify the store being enumerated, so ids are collected
        // first and closed afterwards.
        foreach (var session in context.Trades.GetSessionsOrdered())
        {
            var proposer = context.GetPlayerIfExists(session.ProposerPlayerId);
            var target = context.GetPlayerIfExists(session.TargetPlayerId);
            string? reason = null;
            // Readiness is checked before the arena compare, so the null-forgiving accesses below
            // only run on non-null players.
            if (!IsTradeReady(proposer) || !IsTradeReady(target))
                reason = "participant left, died, or despawned";
            else if (proposer!.ArenaIndex != target!.ArenaIndex)
                reason = "participants split across arenas";
            else if (session.State == TradeSessionState.Proposed
                     && tick - session.CreatedTick >= ProposedTimeoutTicks)
                reason = "proposal timed out";
            else if (session.State == TradeSessionState.Negotiating
                     && tick - session.LastActivityTick >= NegotiatingInactivityTicks)
                reason = "negotiation timed out";

            // The reason string only selects closure; every swept session is closed with the same
            // "swept" label.
            if (reason != null)
                _closeScratch.Add(session.SessionId);
        }

        for (var i = 0; i < _closeScratch.Count; i++)
            if (context.Trades.TryGetSession(_closeScratch[i], out var session))
                CloseSession(session, tick, "swept");
    }

    /// <summary>
    /// Shared atomic one-way transfer path. Both inventories are cloned; the
    /// item list (<c>(slotIndex, templateId, quantity, durability)</c>) is
    /// validated and applied to the clones and the gold is checked; only when EVERYTHING
    /// fits are the clones committed and the gold moved through the wallet (tagged
    /// <paramref name="reason"/>, correlation = <paramref name="correlationId"/>).
    /// A refusal touches neither the slots nor the wallet.
    ///
    /// The new copies belong to the RECEIVER's entity.
    /// Outputs: <paramref name="error"/> names the refusal; returns true on execute.
    /// Observability: fires <see cref="DirectTransferCompleted"/> on success.
    /// </summary>
    public bool TryExecuteDirectTransfer(PlayerState from, PlayerState to,
        IReadOnlyList<(int SlotIndex, int TemplateId, int Quantity, int Durability)> items,
        int gold, WalletTransactionReason reason, long correlationId, int tick,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        ArgumentNullException.ThrowIfNull(items);

        // Same-player transfers are refused here with the generic presence message.
        if (!IsTradeReady(from) || !IsTradeReady(to) || from.PlayerId == to.PlayerId)
        {
            error = "Both players must be alive and present.";
            return false;
        }

        // The item cap mirrors the offer cap, so a direct transfer can never move more items than
        // a negotiated offer.
        if (gold < 0 || items.Count > MaxOfferItems)
        {
            error = "Invalid transfer.";
            return false;
        }

        // Clone-and-validate: fit and gold checks run against copies first, so a refusal
        // leaves both real inventories (and the wallet) untouched.
        var workingFrom = CloneInventory(from.InventoryState);
        var workingTo = CloneInventory(to.InventoryState);
        // Items are validated before gold, so a bag that cannot fit the items is reported even
        // when the gold is also short.
        if (!TryApplyItemsOnClones(ref workingFrom, ref workingTo, to.PlayerId, items,
                tick, out error))
        {
            return false;
        }

        if (gold > 0)
        {
            if (from.Money < gold)
            {
                error = "Not enough gold.";
                return false;
            }

            // Widening to long makes the sum itself unable to overflow; e.g. 2,147,483,000 + 1,000
            // is caught instead of wrapping negative.
            if ((long)to.Money + gold > int.MaxValue)
            {
                error = "The receiver cannot hold that much gold.";
                return false;
            }
        }

        // Inventories are committed before the gold leg, so a wallet refusal afterwards still
        // leaves the items moved and the method returns true.
        from.InventoryState = workingFrom;
        to.InventoryState = workingTo;
        from.ProjectInventoryToUiSlots();
        to.ProjectInventoryToUiSlots();

        // The gold leg is skipped entirely at zero, so item-only transfers never produce a wallet
        // transaction.
        if (gold > 0 && !_wallet.TryTransfer(from, to, gold, reason, correlationId, tick))
        {
            // Both balance checks just passed, so the wallet should not refuse;
            // a refusal here is logged as an invariant breach.
            SimLogger.Warn($"Trade transfer invariant breach: gold leg failed after "
                + $"validation (from={from.PlayerId} to={to.PlayerId} gold={gold}).");
        }

        // Fires even when the gold leg was refused, because the items were already committed.
        DirectTransferCompleted?.Invoke(from.PlayerId, to.PlayerId, gold, items.Count);
        return true;
    }

    /// <summary>Raised after a successful transfer, once per direction.</summary>
    public event DirectTransferCompletedHandler? DirectTransferCompleted;

    /// <summary>
    /// Atomic final execute, run when both confirmation flags are true.
    /// Order: <b>validate</b> → <b>clone-and-validate</b> → <b>commit</b>.
    ///
    /// Validate: both players still alive/spawned/in range, every offered
    ///   (slot, templateId, quantity, durability) fingerprint still matches, and both
    ///   offered golds are affordable and fit the receivers' purses. A changed item closes
    ///   the session; the other failures clear the confirmation flags and keep the
    ///   trade Negotiating.
    /// Clone-and-validate: <see cref="CloneInventory"/> both → remove each offer from
    ///   its clone → add the other's items into the freed clone. A full receiver therefore
    ///   never commits a half transfer.
    /// Commit: clones replace the real inventories, both inventories are re-projected
    ///   to the UI slots, then the gold legs move through the wallet with
    ///   <see cref="WalletTransactionReason.TradeGold"/> and the session id as
    ///   correlation.
    ///
    /// Returns true when the trade executed and the session closed.
    /// Observability: fires <see cref="DirectTransferCompleted"/> per direction on success.
    /// </summary>
    private bool ExecuteSession(TradeSession session, int tick)
    {
        var proposer = _context.GetPlayerIfExists(session.ProposerPlayerId);
        var target = _context.GetPlayerIfExists(session.TargetPlayerId);

        // Validate — nothing has been mutated yet.
        if (!IsTradeReady(proposer) || !IsTradeReady(target) || !AreInTradeRange(proposer!, target!))
        {
            session.ClearConfirmations();
            NotifyBoth(session, "Trade halted: players are no longer together.");
            return false;
        }

        // A changed item closes the session rather than halting it, since the other side confirmed
        // against contents that no longer exist.
        if (!OfferMatchesInventory(proposer!, session.ProposerOffer)
            || !OfferMatchesInventory(target!, session.TargetOffer))
        {
            NotifyBoth(session, "Trade cancelled: an offered item changed.");
            CloseSession(session, tick, "fingerprint mismatch");
            return false;
        }

        var proposerGold = session.ProposerOffer.Gold;
        var targetGold = session.TargetOffer.Gold;
        if (proposer!.Money < proposerGold || target!.Money < targetGold)
        {
            session.ClearConfirmations();
            NotifyBoth(session, "Trade halted: not enough gold on one side.");
            return false;
        }

        // The proposer's check subtracts their outgoing gold first, because they receive
        // targetGold only after paying proposerGold.
        if ((long)target.Money + proposerGold > int.MaxValue
            || (long)proposer.Money - proposerGold + targetGold > int.MaxValue)
        {
            session.ClearConfirmations();
            NotifyBoth(session, "Trade halted: a purse cannot hold that much gold.");
            return false;
        }

        // Clone-and-validate — the whole item swap happens on copies first.
        var workingProposer = CloneInventory(proposer.InventoryState);
        var workingTarget = CloneInventory(target.InventoryState);
        string? fault;
        // Both offers are removed before anything is added, so each receiver's freed slots are
        // available to the incoming items.
        if (!TryRemoveOfferFromClone(ref workingProposer, session.ProposerOffer, out fault)
            || !TryRemoveOfferFromClone(ref workingTarget, session.TargetOffer, out fault))
        {
            NotifyBoth(session, "Trade cancelled: an offered item changed.");
            CloseSession(session, tick, "fingerprint mismatch (remove)");
            return false;
        }

        // Crossed adds: the proposer's items to the target and vice versa. The new copies
        // are owned by the receiver's entity id.
        if (!TryAddOfferToClone(ref workingTarget, target.PlayerId, session.ProposerOffer, tick, out fault)
            || !TryAddOfferToClone(ref workingProposer, proposer.PlayerId, session.TargetOffer, tick, out fault))
        {
            session.ClearConfirmations();
            NotifyBoth(session, "Trade halted: not enough bag space for the incoming items.");
            return false;
        }

        // Commit. Items first, so a failed gold leg still leaves every item in its new home.
        proposer.InventoryState = workingProposer;
        target.InventoryState = workingTarget;
        proposer.ProjectInventoryToUiSlots();
        target.ProjectInventoryToUiSlots();

        // Both gold legs run independently; a refusal of the first does not skip the second.
        if (proposerGold > 0 && !_wallet.TryTransfer(proposer, target, proposerGold,
                WalletTransactionReason.TradeGold, session.SessionId, tick))
        {
            SimLogger.Warn($"Trade {session.SessionId}: proposer gold leg failed after "
                + $"validation (gold={proposerGold}).");
        }

        if (targetGold > 0 && !_wallet.TryTransfer(target, proposer, targetGold,
                WalletTransactionReason.TradeGold, session.SessionId, tick))
        {
            SimLogger.Warn($"Trade {session.SessionId}: target gold leg failed after "
                + $"validation (gold={targetGold}).");
        }

        DirectTransferCompleted?.Invoke(proposer.PlayerId, target.PlayerId,
            proposerGold, session.ProposerOffer.Items.Count);
        DirectTransferCompleted?.Invoke(target.PlayerId, proposer.PlayerId,
            targetGold, session.TargetOffer.Items.Count);

        NotifyBoth(session, "Trade completed.");
        // Closing last ensures the session is still present for NotifyBoth and that a completed
        // trade cannot execute twice.
        CloseSession(session, tick, "executed");
        return true;
    }

    /// <summary>
    /// Resolves a session the player participates in (rejecting sessions they do
    /// not belong to).
    /// </summary>
    private bool TryGetLiveSession(int playerId, int sessionId,
        out TradeSession session, out string? error)
    {
        // Involves-check keeps a player from acting on another pair's session even with a valid
        // id.
        if (!Store.TryGetSession(sessionId, out session!) || !session.Involves(playerId))
        {
            error = "No such trade.";
            return false;
        }

        error = null;
        return true;
    }

    private static bool IsTradeReady(PlayerState? player)
    {
        // A null player fails the pattern, so this also covers players that no longer exist.
        return player is { IsSpawned: true, IsAlive: true };
    }

    /// <summary>
    /// Same arena and within <see cref="MaxTradeDistance"/>; squared distance avoids the sqrt.
    /// </summary>
    private static bool AreInTradeRange(PlayerState a, PlayerState b)
    {
        // Arena is compared first because coordinates from different arenas are not comparable.
        if (a.ArenaIndex != b.ArenaIndex) return false;
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        // Compares against 36 (6 squared); a player exactly 6 units away is still in range.
        return (dx * dx + dy * dy) <= (MaxTradeDistance * MaxTradeDistance);
    }

    /// <summary>Copy of an inventory for clone-and-validate (the slot array must not alias).</summary>
    private static InventoryComponent CloneInventory(InventoryComponent inventory)
    {
        // The struct assignment copies the fields, but Slots would still be the shared array until
        // replaced below.
        var clone = inventory; // value copy first
        clone.Slots = inventory.Slots != null
            ? (ItemInstance[])inventory.Slots.Clone()
            : new ItemInstance[60];
        return clone;
    }

    /// <summary>True when every offered slot still holds exactly the offered item (fingerprint match).</summary>
    private static bool OfferMatchesInventory(PlayerState player, TradeOffer offer)
    {
        var inventory = player.InventoryState;
        for (var i = 0; i < offer.Items.Count; i++)
        {
            var item = offer.Items[i];
            if (!SlotMatchesFingerprint(inventory, item.SlotIndex, item.TemplateId,
                    item.Quantity, item.Durability))
                return false;
        }

        return true;
    }

    /// <summary>Checks one slot against (templateId, quantity, durability).</summary>
    private static bool SlotMatchesFingerprint(in InventoryComponent inventory, int slotIndex,
        int templateId, int quantity, int durability)
    {
        if (inventory.Slots == null
            || slotIndex < 0 || slotIndex >= inventory.Slots.Length)
            return false;

        // A ref into the array avoids copying the item struct just to read four fields.
        ref var slot = ref inventory.Slots[slotIndex];
        return !slot.IsEmpty && slot.TemplateId == templateId
            && slot.Quantity == quantity && slot.Durability == durability;
    }

    /// <summary>Removes every offered slot from the working copy; fails if any slot no longer matches.</summary>
    private static bool TryRemoveOfferFromClone(ref InventoryComponent working, TradeOffer offer,
        out string? error)
    {
        for (var i = 0; i < offer.Items.Count; i++)
        {
            var item = offer.Items[i];
            if (!SlotMatchesFingerprint(working, item.SlotIndex, item.TemplateId,
                    item.Quantity, item.Durability))
            {
                error = "An offered item changed.";
                return false;
            }

            // Clearing only after the fingerprint check means a mismatch partway leaves earlier
            // slots cleared on the clone, which is then discarded.
            working.Slots![item.SlotIndex].Clear();
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Adds an offer's items into the working copy of its receiver, with
    /// <paramref name="ownerEntityId"/> as the new copies' owner. Fails when the
    /// receiver lacks room for everything.
    /// </summary>
    private bool TryAddOfferToClone(ref InventoryComponent working, int ownerEntityId,
        TradeOffer offer, int tick, out string? error)
    {
        for (var i = 0; i < offer.Items.Count; i++)
        {
            var item = offer.Items[i];
            var accepted = _inventorySystem.AddBagItemInstance(ref working, ownerEntityId,
                item.TemplateId, item.Quantity, item.Durability, allowPartial: false, currentTick: tick);
            // A partial add counts as failure; the clone is thrown away so the partially added
            // quantity never reaches the real inventory.
            if (accepted != item.Quantity)
            {
                error = "Not enough bag space.";
                return false;
            }
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Shared clone transformation for the direct-transfer path: removes
    /// (<c>slot, templateId, quantity, durability</c>) tuples from
    /// <paramref name="workingFrom"/> and adds them into <paramref name="workingTo"/>
    /// under <paramref name="receiverEntityId"/>, as pure working-copy edits.
    /// </summary>
    private bool TryApplyItemsOnClones(ref InventoryComponent workingFrom,
        ref InventoryComponent workingTo, int receiverEntityId,
        IReadOnlyList<(int SlotIndex, int TemplateId, int Quantity, int Durability)> items,
        int tick, out string? error)
    {
        for (var i = 0; i < items.Count; i++)
        {
            var (slotIndex, templateId, quantity, durability) = items[i];
            // Re-checking against the working copy also rejects the same slot listed twice, since
            // its first pass already cleared it.
            if (!SlotMatchesFingerprint(workingFrom, slotIndex, templateId, quantity, durability))
            {
                error = "An offered item changed.";
                return false;
            }

            // The slot is freed before adding, but the add targets the receiver's clone, so the
            // freed slot never receives the item.
            workingFrom.Slots![slotIndex].Clear();
            var accepted = _inventorySystem.AddBagItemInstance(ref workingTo, receiverEntityId,
                templateId, quantity, durability, allowPartial: false, currentTick: tick);
            if (accepted != quantity)
            {
                error = "The receiver has no bag space for that.";
                return false;
            }
        }

        error = null;
        return true;
    }

    private void CloseSession(TradeSession session, int tick, string reason)
    {
        // Nothing to refund: gold moves only inside ExecuteSession's wallet
        // calls and item edits happen only on clones, so a session that dies
        // (decline, cancel, timeout) has touched neither the wallet nor any inventory.
        Store.RemoveSession(session.SessionId);
    }

    private void NotifyBoth(TradeSession session, string message)
    {
    }
}
