/*
 * Contracts for moving gold between players and economy accounts. IEconomyAccountResolver debits,
 * credits and checks accounts named by EconomyAccountRef. IWalletService covers player balances,
 * moves between players, between players and accounts, and between accounts, plus a pending
 * transaction queue read through DrainPendingTransactions into a list the caller supplies.
 */
using System.Collections.Generic;
using BrileTec.Simulation.Input.Commands;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.Territory;

namespace BrileTec.Simulation.Systems;

public interface IEconomyAccountResolver
{
    bool TryDebit(EconomyAccountRef account, int amount);
    bool TryCredit(EconomyAccountRef account, int amount);
    bool AccountExists(EconomyAccountRef account);
}

public interface IWalletService
{
    bool TryDebit(PlayerState player, int amount, WalletTransactionReason reason, int sourceId, int currentTick);
    /// <summary>
    /// Unlike the Try methods, this returns an int instead of a success flag.
    /// </summary>
    int Credit(PlayerState player, int amount, WalletTransactionReason reason, int sourceId, int currentTick);

    /// <summary>
    /// Two-sided moves carry a long correlation id, where the one-sided methods carry a source id.
    /// </summary>
    bool TryTransfer(PlayerState from, PlayerState to, int amount, WalletTransactionReason reason, long correlationId, int currentTick);
    bool TryDebitToAccount(PlayerState from, EconomyAccountRef destination, int amount, WalletTransactionReason reason, long correlationId, int currentTick);
    bool TryCreditFromAccount(EconomyAccountRef source, PlayerState to, int amount, WalletTransactionReason reason, long correlationId, int currentTick);
    bool TryTransferAccounts(EconomyAccountRef source, EconomyAccountRef destination, int amount, WalletTransactionReason reason, long correlationId, int currentTick);

    void RecordBalanceSync(PlayerState player, int currentTick);
    void SetAccountResolver(IEconomyAccountResolver resolver);
    int DrainPendingTransactions(List<WalletTransactionRecord> buffer);
    long DroppedTransactionCount { get; }
    IReadOnlyList<Simulation.Systems.WalletLedgerEntry> GetLedgerSnapshot();
}
