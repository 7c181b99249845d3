/*
 * Wallet operations on players and economy accounts. It covers debits, credits, and transfers
 * between players, between accounts, or across both, each tagged with a reason and tick. Transfers
 * also carry a correlation id. The account resolver is supplied through SetAccountResolver,
 * pending transactions drain into a caller's buffer, and the ledger can be snapshotted.
 */
using System.Collections.Generic;

namespace BrileTec.Simulation.Systems
{
    public interface IWalletService
    {
        bool TryDebit(PlayerState player, int amount, WalletTransactionReason reason, int sourceId, int currentTick);
        /// <summary>
        /// Credit returns an int, unlike the other money operations, which return bool.
        /// </summary>
        int Credit(PlayerState player, int amount, WalletTransactionReason reason, int sourceId, int currentTick);
        bool TryTransfer(PlayerState from, PlayerState to, int amount, WalletTransactionReason reason, long correlationId, int currentTick);
        bool TryDebitToAccount(PlayerState from, EconomyAccountRef destination, int amount, WalletTransactionReason reason, long correlationId, int currentTick);
        bool TryCreditFromAccount(EconomyAccountRef source, PlayerState to, int amount, WalletTransactionReason reason, long correlationId, int currentTick);
        bool TryTransferAccounts(EconomyAccountRef source, EconomyAccountRef destination, int amount, WalletTransactionReason reason, long correlationId, int currentTick);
        void RecordBalanceSync(PlayerState player, int currentTick);
        void SetAccountResolver(IEconomyAccountResolver resolver);
        int DrainPendingTransactions(List<WalletTransactionRecord> buffer);
        /// <summary>
        /// A running count of transaction records that were dropped rather than kept.
        /// </summary>
        long DroppedTransactionCount { get; }
        IReadOnlyList<WalletLedgerEntry> GetLedgerSnapshot();
    }
}
