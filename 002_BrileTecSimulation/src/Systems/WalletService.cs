using BrileTec.Simulation.Logging;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// The single chokepoint for all server-authoritative money flow. Every balance-changing path in
/// the simulation (spawn rewards, drive purchase/sell/respray, loot, vendor sales, fees) must route
/// through this service so that the ledger stays the canonical, attributable audit trail the
/// Aldeto loop is built on. This class keeps the in-memory ledger, the outbound transaction queue,
/// and the integration with reserved economy accounts.
/// </summary>
public sealed class WalletService : IWalletService
{
    public const int DefaultLedgerCapacity = 256;

    /// <summary>
    /// How many committed-but-unconfirmed transactions the outbox holds before it stops accepting
    /// new ones (counted into <see cref="DroppedTransactionCount"/>). Bounds memory if the
    /// consumer stalls or shuts down. Overflowed transactions stay in the ledger/wallet state but
    /// are never handed to the exchange.
    /// </summary>
    public const int DefaultOutboxCapacity = 16384;

    /// <summary>
    /// Every read and write of wallet, ledger and outbox state in this class happens under this one
    /// lock, which makes each balance check and the change that follows it atomic.
    /// </summary>
    private readonly object _gate = new();
    private readonly WalletLedgerEntry[] _ledger;

    // Transactions committed to authoritative wallet state, awaiting durable confirmation by the
    // background exchange worker. Drained via DrainPendingTransactions. Same lock as _ledger so
    // ledger append and outbox enqueue are one atomic step.
    private readonly List<WalletTransactionRecord> _outbox = new();
    private readonly int _outboxCapacity;
    private int _ledgerStart;
    private int _ledgerCount;
    /// <summary>
    /// Shared by every outbox record, including balance syncs. It is incremented before use, so the
    /// first record is 1.
    /// </summary>
    private long _sequence;
    private long _droppedTransactions;
    private IEconomyAccountResolver? _resolver;

    /// <summary>
    /// Invoked under the wallet lock for each transaction as it is recorded, so a subscriber
    /// observes transactions in exactly their <see cref="WalletTransactionRecord.Sequence"/>
    /// order. Keep handlers here short and non-blocking — they run inside the wallet critical
    /// section. Unsubscribed by default; an unobserved wallet is unaffected.
    /// </summary>
    public event Action<WalletTransactionRecord>? TransactionRecorded;

    /// <summary>
    /// Both capacities must be positive. The resolver may be left null and set later through
    /// SetAccountResolver.
    /// </summary>
    public WalletService(
        int ledgerCapacity = DefaultLedgerCapacity,
        int outboxCapacity = DefaultOutboxCapacity,
        IEconomyAccountResolver? accountResolver = null)
    {
        if (ledgerCapacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ledgerCapacity), "Ledger capacity must be positive.");
        }

        if (outboxCapacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outboxCapacity), "Outbox capacity must be positive.");
        }

        _ledger = new WalletLedgerEntry[ledgerCapacity];
        _outboxCapacity = outboxCapacity;
        _resolver = accountResolver;
    }

    public long DroppedTransactionCount
    {
        get
        {
            lock (_gate)
            {
                return _droppedTransactions;
            }
        }
    }

    public void SetAccountResolver(IEconomyAccountResolver resolver)
    {
        lock (_gate)
        {
            // Swapped under the lock so a transfer in progress never sees the resolver change
            // partway through.
            _resolver = resolver;
        }
    }

    /// <summary>
    /// Attempts to take <paramref name="amount"/> from the player's wallet. Returns false (leaving the
    /// wallet untouched, and recording nothing in the ledger or the exchange pipeline) if the player
    /// cannot afford it or the amount is negative. A zero debit is treated as a no-op and reports
    /// success so callers can safely debit cost-free actions without special-casing.
    /// </summary>
    public bool TryDebit(
        PlayerState player,
        int amount,
        WalletTransactionReason reason,
        int sourceId,
        int currentTick)
    {
        ArgumentNullException.ThrowIfNull(player);

        if (amount < 0)
        {
            return false;
        }

        // A zero amount returns before taking the lock and writes no ledger or outbox record.
        if (amount == 0)
        {
            return true;
        }

        lock (_gate)
        {
            // The balance is re-checked under the lock so two concurrent debits cannot both pass
            // on the same funds.
            if (player.Money < amount)
            {
                return false;
            }

            player.Money -= amount;
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, player.PlayerId, -amount, player.Money, reason, sourceId));
            // A balance-after of -1 marks the side whose balance is not tracked (a non-player
            // account).
            AppendOutboxLocked(currentTick, reason, EconomyAccountRef.Player(player.PlayerId), EconomyAccountRef.Sink, amount, sourceId, player.Money, -1);
            return true;
        }
    }

    /// <summary>
    /// Credits a player. Because the synced wallet is a signed <c>int</c>, the raw sum is clamped to
    /// <see cref="int.MaxValue"/> minus the player's reserved external-wallet capacity, and the
    /// amount actually credited (after clamping) is what the ledger records and returns — so the
    /// books always balance against the clamped wallet value. Returns 0 (and records nothing) for a
    /// non-positive credit.
    /// </summary>
    public int Credit(PlayerState player, int amount, WalletTransactionReason reason, int sourceId, int currentTick)
    {
        ArgumentNullException.ThrowIfNull(player);

        if (amount <= 0)
        {
            return 0;
        }

        lock (_gate)
        {
            // The sum is widened to long so an amount near int.MaxValue cannot wrap before the
            // comparison.
            var summed = (long)player.Money + amount;
            var reservedGuard = int.MaxValue - player.ExternalWallet.ReservedCapacity;
            // Example: Money 2,147,480,000, ReservedCapacity 1,000, amount 5,000. The guard is
            // 2,147,482,647 and the sum 2,147,485,000 exceeds it, so the balance is clamped to the
            // guard and 2,647 is applied.
            var clamped = summed > reservedGuard ? reservedGuard : (int)summed;
            var appliedAmount = clamped - player.Money;

            // This can be negative when Money is already above the guard (for instance if
            // ReservedCapacity rose). Without this early return, the assignment below would lower
            // the balance.
            if (appliedAmount <= 0)
            {
                // Already at or over the reserved cap; nothing to credit and nothing to record.
                return 0;
            }

            player.Money = clamped;
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, player.PlayerId, appliedAmount, clamped, reason, sourceId));
            AppendOutboxLocked(currentTick, reason, EconomyAccountRef.Mint, EconomyAccountRef.Player(player.PlayerId), appliedAmount, sourceId, -1, clamped);

            return appliedAmount;
        }
    }

    /// <summary>
    /// Atomic visible-player transfer — no SettlementTreasury involvement. Writes one ledger row per
    /// player and a single outbox record. Returns false and records nothing if the payer cannot
    /// cover or the receiver would exceed the reserved cap.
    /// </summary>
    public bool TryTransfer(PlayerState from, PlayerState to, int amount, WalletTransactionReason reason, long correlationId, int currentTick)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);

        // A self-transfer is refused rather than written as a pair of offsetting rows.
        if (from.PlayerId == to.PlayerId)
        {
            return false;
        }

        if (amount < 0)
        {
            return false;
        }

        if (amount == 0)
        {
            return true;
        }

        lock (_gate)
        {
            if (from.Money < amount)
            {
                return false;
            }

            // The receiver's cap is checked with long arithmetic. Unlike Credit, a transfer that
            // would exceed the cap is refused rather than clamped, so both sides always move by
            // the same amount.
            var projectedReserved = (long)to.Money + amount;
            if (projectedReserved > int.MaxValue - to.ExternalWallet.ReservedCapacity)
            {
                return false;
            }

            from.Money -= amount;
            to.Money += amount;

            // The ledger's sourceId is an int, so a correlationId is truncated for the ledger
            // rows; the outbox record keeps the full long.
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, from.PlayerId, -amount, from.Money, reason, unchecked((int)correlationId)));
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, to.PlayerId, amount, to.Money, reason, unchecked((int)correlationId)));

            AppendOutboxLocked(currentTick, reason, EconomyAccountRef.Player(from.PlayerId), EconomyAccountRef.Player(to.PlayerId), amount, correlationId, from.Money, to.Money);
            return true;
        }
    }

    /// <summary>
    /// Atomic cross-account-class transfer: visible player → non-player destination (e.g. settlement
    /// treasury or sink). The visible account is decremented under the wallet lock; a settlement
    /// treasury destination is credited through <see cref="IEconomyAccountResolver"/> first.
    /// </summary>
    public bool TryDebitToAccount(
        PlayerState from,
        EconomyAccountRef destination,
        int amount,
        WalletTransactionReason reason,
        long correlationId,
        int currentTick)
    {
        ArgumentNullException.ThrowIfNull(from);

        // These kinds cannot receive money debited from a player.
        if (destination.Kind is EconomyAccountKind.Player or EconomyAccountKind.Mint or EconomyAccountKind.GaltarexEscrow)
        {
            return false;
        }

        if (amount < 0)
        {
            return false;
        }

        if (amount == 0)
        {
            return true;
        }

        lock (_gate)
        {
            if (from.Money < amount)
            {
                return false;
            }

            // With no resolver, a treasury destination becomes the Sink. The money is still taken
            // from the player and recorded as a sink instead of being refused.
            var resolvedDestination = ResolveDestinationLocked(destination);

            // Treasury credit lands BEFORE the visible debit; an unknown destination or a refused
            // atomic credit means no visible state changed and no outbox row was appended.
            if (resolvedDestination.Kind == EconomyAccountKind.SettlementTreasury && !_resolver!.AccountExists(resolvedDestination))
            {
                return false;
            }

            // The resolver is non-null here because a treasury kind survives resolution only when
            // a resolver is set. The payer's balance was checked under this same lock, so the
            // debit below cannot fail after the treasury has been credited.
            if (resolvedDestination.Kind == EconomyAccountKind.SettlementTreasury
                && !_resolver!.TryCredit(resolvedDestination, amount))
            {
                return false;
            }

            from.Money -= amount;
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, from.PlayerId, -amount, from.Money, reason, unchecked((int)correlationId)));
            AppendOutboxLocked(currentTick, reason, EconomyAccountRef.Player(from.PlayerId), resolvedDestination, amount, correlationId, from.Money, -1);
            return true;
        }
    }

    /// <summary>
    /// Atomic cross-account-class transfer: non-player source → visible player. A settlement
    /// treasury source is debited via <see cref="IEconomyAccountResolver"/>; the visible wallet is
    /// incremented with the reserved cap guard. A source debit failure records nothing.
    /// </summary>
    public bool TryCreditFromAccount(
        EconomyAccountRef source,
        PlayerState to,
        int amount,
        WalletTransactionReason reason,
        long correlationId,
        int currentTick)
    {
        ArgumentNullException.ThrowIfNull(to);

        // These kinds cannot act as the source of a credit.
        if (source.Kind is EconomyAccountKind.Player or EconomyAccountKind.Sink or EconomyAccountKind.GaltarexEscrow)
        {
            return false;
        }

        if (amount < 0)
        {
            return false;
        }

        if (amount == 0)
        {
            return true;
        }

        lock (_gate)
        {
            // The cap is checked before the treasury debit, so a refused credit never leaves the
            // treasury short.
            var reservedGuard = (long)to.Money + amount;
            if (reservedGuard > int.MaxValue - to.ExternalWallet.ReservedCapacity)
            {
                return false;
            }

            // Sources other than a settlement treasury (such as the Mint) are not debited
            // anywhere; they appear only as the outbox source.
            if (source.Kind == EconomyAccountKind.SettlementTreasury)
            {
                // Atomic closure debit. The generalized fail-closed rule applies: a concurrent
                // writer could otherwise move the balance between read and write.
                if (_resolver is null || !_resolver.TryDebit(source, amount))
                {
                    return false;
                }
            }

            to.Money += amount;
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, to.PlayerId, amount, to.Money, reason, unchecked((int)correlationId)));
            AppendOutboxLocked(currentTick, reason, source, EconomyAccountRef.Player(to.PlayerId), amount, correlationId, -1, to.Money);
            return true;
        }
    }

    /// <summary>
    /// Atomic account-to-account transfer between non-player accounts: debits <paramref name="source"/>
    /// and credits <paramref name="destination"/> under one wallet lock. Writes one outbox record,
    /// never touches a player wallet, and fails closed if the source debit or destination credit
    /// is refused.
    /// </summary>
    public bool TryTransferAccounts(
        EconomyAccountRef source,
        EconomyAccountRef destination,
        int amount,
        WalletTransactionReason reason,
        long correlationId,
        int currentTick)
    {
        if (source.Kind is EconomyAccountKind.Player or EconomyAccountKind.Sink or EconomyAccountKind.GaltarexEscrow)
        {
            return false;
        }

        if (destination.Kind is EconomyAccountKind.Player or EconomyAccountKind.Mint or EconomyAccountKind.GaltarexEscrow)
        {
            return false;
        }

        if (amount < 0)
        {
            return false;
        }

        if (amount == 0)
        {
            return true;
        }

        lock (_gate)
        {
            var resolvedDestination = ResolveDestinationLocked(destination);

            if (resolvedDestination.Kind == EconomyAccountKind.SettlementTreasury && !_resolver!.AccountExists(resolvedDestination))
            {
                return false;
            }

            var debited = false;

            // Debit before credit; compensate the source if the destination refuses.
            if (source.Kind == EconomyAccountKind.SettlementTreasury)
            {
                // A treasury source with no resolver set fails here, even though a treasury
                // destination would have fallen back to the Sink.
                if (_resolver is null || !_resolver.TryDebit(source, amount))
                {
                    return false;
                }

                debited = true;
            }

            // If the rollback credit also fails, only a warning is logged. False is returned
            // either way, and no outbox record is written.
            if (resolvedDestination.Kind == EconomyAccountKind.SettlementTreasury && !_resolver!.TryCredit(resolvedDestination, amount))
            {
                // Compensate the earlier source debit so the books stay balanced.
                if (debited && !_resolver.TryCredit(source, amount))
                {
                    SimLogger.Warn($"Wallet invariant breach: treasury {source.Id} refused rollback after destination {resolvedDestination.Id} rejected {amount}.");
                }

                return false;
            }

            AppendOutboxLocked(currentTick, reason, source, resolvedDestination, amount, correlationId, -1, -1);
            // No player wallet changed, so no ledger row is written.
            return true;
        }
    }

    /// <summary>
    /// Records a snapshot of a player's wallet value to the outbox and, once the record is buffered,
    /// hands it to <see cref="TransactionRecorded"/> listeners, both under the wallet lock so the
    /// record is observed in Sequence order. No ledger entry — money did not move. Silently drops
    /// instead of blocking if the outbox is full, same trade-off as money-moving transactions.
    /// </summary>
    public void RecordBalanceSync(PlayerState player, int currentTick)
    {
        ArgumentNullException.ThrowIfNull(player);

        lock (_gate)
        {
            var account = EconomyAccountRef.Player(player.PlayerId);
            // The capacity check comes before the sequence increment and the notification, so a
            // dropped balance sync uses no sequence number and subscribers never see it, unlike
            // money-moving records.
            if (_outbox.Count >= _outboxCapacity)
            {
                _droppedTransactions++;
                return;
            }

            _outbox.Add(new WalletTransactionRecord(
                ++_sequence,
                currentTick,
                WalletTransactionClass.BalanceSync,
                WalletTransactionReason.RestoreOverlaySync,
                account,
                account,
                0,
                0L,
                player.Money,
                player.Money));
            // This is the record just added above, so it is notified only once it has been
            // buffered.
            TransactionRecorded?.Invoke(_outbox[^1]);
        }
    }

    /// <summary>
    /// Hands committed-but-unconfirmed transactions to the background exchange worker. Each record
    /// retains its stable <see cref="WalletTransactionRecord.Sequence"/>. Returns the number of
    /// records appended to <paramref name="buffer"/>.
    /// </summary>
    public int DrainPendingTransactions(List<WalletTransactionRecord> buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        lock (_gate)
        {
            var count = _outbox.Count;
            if (count == 0)
            {
                return 0;
            }

            // Records are appended to the buffer, which is not cleared first; the caller owns its
            // contents. The outbox empties in the same locked step, so no record is drained twice.
            buffer.AddRange(_outbox);
            _outbox.Clear();
            return count;
        }
    }

    /// <summary>Copies the in-memory ledger in chronological order. Intended for tests/diagnostics.</summary>
    public IReadOnlyList<WalletLedgerEntry> GetLedgerSnapshot()
    {
        lock (_gate)
        {
            if (_ledgerCount == 0)
            {
                return Array.Empty<WalletLedgerEntry>();
            }

            var snapshot = new WalletLedgerEntry[_ledgerCount];
            for (var i = 0; i < _ledgerCount; i++)
            {
                // Example: capacity 4, start 2, count 4 reads slots 2, 3, 0, 1 in that order.
                snapshot[i] = _ledger[(_ledgerStart + i) % _ledger.Length];
            }

            return snapshot;
        }
    }

    /// <summary>
    /// Maps a treasury destination to the Sink when no resolver is set; every other destination is
    /// returned unchanged.
    /// </summary>
    private EconomyAccountRef ResolveDestinationLocked(EconomyAccountRef destination)
    {
        if (destination.Kind == EconomyAccountKind.SettlementTreasury && _resolver is null)
        {
            return EconomyAccountRef.Sink;
        }

        return destination;
    }

    private static WalletTransactionClass Classify(EconomyAccountRef source, EconomyAccountRef destination)
    {
        // Mint is tested first, so a Mint-to-Sink record is classed as a faucet.
        return source.Kind == EconomyAccountKind.Mint
            ? WalletTransactionClass.Faucet
            : destination.Kind == EconomyAccountKind.Sink
                ? WalletTransactionClass.Sink
                : WalletTransactionClass.Transfer;
    }

    private void AppendOutboxLocked(
        int tick,
        WalletTransactionReason reason,
        EconomyAccountRef source,
        EconomyAccountRef destination,
        int amount,
        long correlationId,
        int sourceBalanceAfter,
        int destinationBalanceAfter)
    {
        var record = new WalletTransactionRecord(
            ++_sequence,
            tick,
            Classify(source, destination),
            reason,
            source,
            destination,
            amount,
            correlationId,
            sourceBalanceAfter,
            destinationBalanceAfter);
        // Notify while still holding the wallet lock, before the record is published in the
        // outbox, so subscribers see every record in sequence order even if the outbox is full.
        TransactionRecorded?.Invoke(record);
        // A record dropped here has already consumed a sequence number and been passed to
        // subscribers, so drained sequences can show gaps where the outbox was full.
        if (_outbox.Count >= _outboxCapacity)
        {
            _droppedTransactions++;
            return;
        }

        _outbox.Add(record);
    }

    private void AppendLedgerLocked(WalletLedgerEntry entry)
    {
        if (_ledgerCount < _ledger.Length)
        {
            // Example: capacity 4, start 3, count 2 writes slot 1.
            var index = (_ledgerStart + _ledgerCount) % _ledger.Length;
            _ledger[index] = entry;
            _ledgerCount++;
            return;
        }

        // Ring buffer is full: overwrite the oldest entry and advance the head.
        _ledger[_ledgerStart] = entry;
        _ledgerStart = (_ledgerStart + 1) % _ledger.Length;
    }
}
