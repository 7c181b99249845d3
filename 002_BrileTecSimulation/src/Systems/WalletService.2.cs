/*
 * Moves integer money between players and economy accounts such as the mint, the sink and
 * settlement treasuries, with all state changes made under one lock. Each successful player
 * balance change is written to a fixed-size ring ledger that overwrites its oldest entry when
 * full. Each successful movement is also queued as a sequenced record in a bounded outbox that a
 * consumer empties with DrainPendingTransactions; records that do not fit are counted as dropped
 * while the operation still succeeds. Treasury balances sit behind an optional account resolver:
 * without one, treasury destinations become the sink and treasury sources are refused.
 */
using System;
using System.Collections.Generic;
using BrileTec.Simulation.Logging;

namespace BrileTec.Simulation.Systems;

public sealed class WalletService : IWalletService
{
    public const int DefaultLedgerCapacity = 256;

    public const int DefaultOutboxCapacity = 16384;

    /// <summary>
    /// Ring buffer of recent player balance changes; _ledgerStart indexes the oldest entry and
    /// _ledgerCount grows until it equals the array length.
    /// </summary>
    private readonly WalletLedgerEntry[] _ledger;
    private readonly int _outboxCapacity;

    private int _ledgerStart;
    private int _ledgerCount;
    /// <summary>
    /// Incremented before each outbox record, so the first record is 1 and numbering continues
    /// across drains.
    /// </summary>
    private long _sequence;
    private long _droppedTransactions;
    private IEconomyAccountResolver? _resolver;
    /// <summary>
    /// Guards the fields below and the player Money updates made here.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<WalletTransactionRecord> _outbox = new();

    public WalletService(int ledgerCapacity = DefaultLedgerCapacity, int outboxCapacity = DefaultOutboxCapacity)
    {
        if (ledgerCapacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(ledgerCapacity), "Ledger capacity must be positive.");
        if (outboxCapacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(outboxCapacity), "Outbox capacity must be positive.");

        _ledger = new WalletLedgerEntry[ledgerCapacity];
        _outboxCapacity = outboxCapacity;
    }

    /// <summary>
    /// Transactions that were not queued because the outbox was full.
    /// </summary>
    public long DroppedTransactionCount
    {
        get
        {
            lock (_gate)
                return _droppedTransactions;
        }
    }

    public void SetAccountResolver(IEconomyAccountResolver? resolver)
    {
        lock (_gate)
            _resolver = resolver;
    }

    public bool TryDebit(PlayerState player, int amount, WalletTransactionReason reason, int sourceId, int currentTick)
    {
        ArgumentNullException.ThrowIfNull(player);
        // Negative amounts fail; zero succeeds without any ledger or outbox entry.
        if (amount < 0)
            return false;
        if (amount == 0)
            return true;

        lock (_gate)
        {
            // The balance check and subtraction happen together under the lock, so debits made
            // through this service always see each other's results.
            if (player.Money < amount)
                return false;

            player.Money -= amount;
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, player.PlayerId, -amount, player.Money, reason, sourceId));
            // A debit with no named receiver goes to the sink, so Classify marks it Sink.
            AppendOutboxLocked(currentTick, reason, EconomyAccountRef.Player(player.PlayerId), EconomyAccountRef.Sink,
                               amount, sourceId, sourceBalanceAfter: player.Money);

            return true;
        }
    }

    public int Credit(PlayerState player, int amount, WalletTransactionReason reason, int sourceId, int currentTick)
    {
        ArgumentNullException.ThrowIfNull(player);
        if (amount <= 0)
            return 0;

        lock (_gate)
        {
            // Added in long so a large credit cannot wrap the int balance.
            long desired = (long)player.Money + amount;
            // Reserved external capacity is not available to credits.
            int reservedCap = int.MaxValue - player.ExternalWallet.ReservedCapacity;
            // Credits are capped, not rejected: with Money 100 and a cap of 150, crediting 80 sets
            // 150 and returns 50; at or above the cap nothing is recorded and 0 is returned.
            int balance = desired >= reservedCap ? reservedCap : (int)desired;
            int credited = balance - player.Money;
            if (credited <= 0)
                return 0;

            player.Money = balance;
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, player.PlayerId, credited, balance, reason, sourceId));
            AppendOutboxLocked(currentTick, reason, EconomyAccountRef.Mint, EconomyAccountRef.Player(player.PlayerId),
                               credited, sourceId, destinationBalanceAfter: balance);

            return credited;
        }
    }

    public bool TryTransfer(
        PlayerState from,
        PlayerState to,
        int amount,
        WalletTransactionReason reason,
        long correlationId,
        int currentTick)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);

        // Self-transfers are refused before the amount is checked.
        if (from.PlayerId == to.PlayerId)
            return false;
        if (amount < 0)
            return false;
        if (amount == 0)
            return true;

        lock (_gate)
        {
            if (from.Money < amount)
                return false;
            // Unlike Credit, a transfer that would pass the recipient's cap is refused whole and
            // neither balance moves.
            if ((long)to.Money + amount > int.MaxValue - to.ExternalWallet.ReservedCapacity)
                return false;

            from.Money -= amount;
            to.Money += amount;
            // One ledger entry per side, both carrying the correlation id, but only a single
            // outbox record holding both balances.
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, from.PlayerId, -amount, from.Money, reason, (int)correlationId));
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, to.PlayerId, amount, to.Money, reason, (int)correlationId));
            AppendOutboxLocked(currentTick, reason, EconomyAccountRef.Player(from.PlayerId),
                               EconomyAccountRef.Player(to.PlayerId), amount, correlationId,
                               sourceBalanceAfter: from.Money, destinationBalanceAfter: to.Money);

            return true;
        }
    }

    public bool TryDebitToAccount(PlayerState from, EconomyAccountRef destination, int amount,
        WalletTransactionReason reason, long correlationId, int currentTick)
    {
        ArgumentNullException.ThrowIfNull(from);
        // Players, the mint and galtarex escrow cannot be credited through this path.
        if (destination.Kind is EconomyAccountKind.Player or EconomyAccountKind.Mint or EconomyAccountKind.GaltarexEscrow)
            return false;
        if (amount < 0)
            return false;
        if (amount == 0)
            return true;

        lock (_gate)
        {
            if (from.Money < amount)
                return false;

            // A treasury destination stays a treasury only when a resolver is set, which is why
            // the resolver calls below can assume one exists.
            EconomyAccountRef resolved = ResolveDestinationLocked(destination);

            // Without a resolver a treasury destination becomes the sink;
            // an unknown treasury rejects the transaction.
            if (resolved.Kind == EconomyAccountKind.SettlementTreasury && !_resolver!.AccountExists(resolved))
                return false;

            // The treasury is credited before the player is debited; if the credit fails, the
            // player keeps the money.
            if (resolved.Kind == EconomyAccountKind.SettlementTreasury && !_resolver!.TryCredit(resolved, amount))
                return false;

            from.Money -= amount;
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, from.PlayerId, -amount, from.Money, reason, (int)correlationId));
            AppendOutboxLocked(currentTick, reason, EconomyAccountRef.Player(from.PlayerId), resolved,
                               amount, correlationId, sourceBalanceAfter: from.Money);

            return true;
        }
    }

    public bool TryCreditFromAccount(EconomyAccountRef source, PlayerState to, int amount,
        WalletTransactionReason reason, long correlationId, int currentTick)
    {
        ArgumentNullException.ThrowIfNull(to);
        // Players and escrow accounts cannot be sources here; a mint source yields a Faucet
        // record.
        if (source.Kind is EconomyAccountKind.Player or EconomyAccountKind.GaltarexEscrow or EconomyAccountKind.PortalEscrow)
            return false;
        if (amount < 0)
            return false;
        if (amount == 0)
            return true;

        lock (_gate)
        {
            if ((long)to.Money + amount > int.MaxValue - to.ExternalWallet.ReservedCapacity)
                return false;

            // A treasury source needs a resolver that accepts the debit; other allowed sources
            // such as the mint are not debited anywhere.
            if (source.Kind == EconomyAccountKind.SettlementTreasury
                && (_resolver is null || !_resolver.TryDebit(source, amount)))
                return false;

            to.Money += amount;
            AppendLedgerLocked(new WalletLedgerEntry(currentTick, to.PlayerId, amount, to.Money, reason, (int)correlationId));
            AppendOutboxLocked(currentTick, reason, source, EconomyAccountRef.Player(to.PlayerId), amount, correlationId,
                               destinationBalanceAfter: to.Money);

            return true;
        }
    }

    public bool TryTransferAccounts(EconomyAccountRef source, EconomyAccountRef destination, int amount,
        WalletTransactionReason reason, long correlationId, int currentTick)
    {
        // Source and destination kinds are restricted the same way as in the one-sided methods
        // above.
        if (source.Kind is EconomyAccountKind.Player or EconomyAccountKind.GaltarexEscrow or EconomyAccountKind.PortalEscrow)
            return false;
        if (destination.Kind is EconomyAccountKind.Player or EconomyAccountKind.Mint or EconomyAccountKind.GaltarexEscrow)
            return false;
        if (amount < 0)
            return false;
        if (amount == 0)
            return true;

        lock (_gate)
        {
            EconomyAccountRef resolved = ResolveDestinationLocked(destination);
            // Existence is checked before any debit, so an unknown destination leaves the source
            // untouched.
            if (resolved.Kind == EconomyAccountKind.SettlementTreasury && !_resolver!.AccountExists(resolved))
                return false;

            bool debitedSource = false;

            if (source.Kind == EconomyAccountKind.SettlementTreasury)
            {
                if (_resolver is null || !_resolver.TryDebit(source, amount))
                    return false;

                debitedSource = true;
            }

            // If the destination refuses after the source treasury was debited, the amount is
            // credited back; a failed rollback is only logged and the method still returns false.
            if (resolved.Kind == EconomyAccountKind.SettlementTreasury && !_resolver!.TryCredit(resolved, amount))
            {
                // The destination refused: give the amount back to the source treasury.
                if (debitedSource && !_resolver.TryCredit(source, amount))
                    SimLogger.Warn($"Wallet invariant breach: treasury {source.Id} refused rollback after destination {resolved.Id} rejected {amount}.");
                return false;
            }

            // No ledger entry because no player balance changed; the outbox record carries -1 for
            // both balances.
            AppendOutboxLocked(currentTick, reason, source, resolved, amount, correlationId);
            return true;
        }
    }

    /// <summary>
    /// Queues a zero-amount record with the player's current balance as both balances, under the
    /// same outbox limit as other records.
    /// </summary>
    public void RecordBalanceSync(PlayerState player, int currentTick)
    {
        ArgumentNullException.ThrowIfNull(player);

        lock (_gate)
        {
            EconomyAccountRef playerAccount = EconomyAccountRef.Player(player.PlayerId);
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
                playerAccount,
                playerAccount,
                0,
                0,
                player.Money,
                player.Money));
        }
    }

    public int DrainPendingTransactions(List<WalletTransactionRecord> buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        lock (_gate)
        {
            int drained = _outbox.Count;
            if (drained == 0)
                return 0;

            // Records are appended in sequence order and the outbox is then emptied, so each
            // record is handed out once.
            buffer.AddRange(_outbox);
            _outbox.Clear();
            return drained;
        }
    }

    public IReadOnlyList<WalletLedgerEntry> GetLedgerSnapshot()
    {
        lock (_gate)
        {
            if (_ledgerCount == 0)
                return Array.Empty<WalletLedgerEntry>();

            // Copies oldest to newest: with capacity 4, start 2 and count 4, the slots read are 2,
            // 3, 0, 1.
            WalletLedgerEntry[] snapshot = new WalletLedgerEntry[_ledgerCount];
            for (int i = 0; i < _ledgerCount; i++)
                snapshot[i] = _ledger[(_ledgerStart + i) % _ledger.Length];

            return snapshot;
        }
    }

    private EconomyAccountRef ResolveDestinationLocked(EconomyAccountRef destination)
    {
        // Only treasury destinations are redirected, and only while no resolver is set.
        return destination.Kind == EconomyAccountKind.SettlementTreasury && _resolver is null
            ? EconomyAccountRef.Sink
            : destination;
    }

    private static WalletTransactionClass Classify(EconomyAccountRef source, EconomyAccountRef destination)
    {
        // A mint source wins over a sink destination, so mint-to-sink counts as Faucet.
        if (source.Kind == EconomyAccountKind.Mint)
            return WalletTransactionClass.Faucet;
        if (destination.Kind == EconomyAccountKind.Sink)
            return WalletTransactionClass.Sink;

        return WalletTransactionClass.Transfer;
    }

    private void AppendOutboxLocked(int tick, WalletTransactionReason reason, EconomyAccountRef source,
                                    EconomyAccountRef destination, int amount, long correlationId,
                                    int sourceBalanceAfter = -1, int destinationBalanceAfter = -1)
    {
        // When full, the record is dropped and counted, but the balance change the caller made has
        // already happened.
        if (_outbox.Count >= _outboxCapacity)
        {
            _droppedTransactions++;
            return;
        }

        _outbox.Add(new WalletTransactionRecord(
            ++_sequence,
            tick,
            Classify(source, destination),
            reason,
            source,
            destination,
            amount,
            correlationId,
            sourceBalanceAfter,
            destinationBalanceAfter));
    }

    private void AppendLedgerLocked(WalletLedgerEntry entry)
    {
        // Until the ring is full, entries go in the slot after the newest one.
        if (_ledgerCount < _ledger.Length)
        {
            int nextIndex = (_ledgerStart + _ledgerCount) % _ledger.Length;
            _ledger[nextIndex] = entry;
            _ledgerCount++;
            return;
        }

        // When full, the oldest slot is overwritten and start moves forward: capacity 256, start 0
        // puts the entry in slot 0, start becomes 1, count stays 256.
        _ledger[_ledgerStart] = entry;
        _ledgerStart = (_ledgerStart + 1) % _ledger.Length;
    }
}
