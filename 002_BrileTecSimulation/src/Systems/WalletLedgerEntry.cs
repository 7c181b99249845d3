/*
 * One wallet change: tick, player, signed delta, resulting balance, reason and source id.
 */
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Components;

namespace BrileTec.Simulation.Systems;

public readonly record struct WalletLedgerEntry(
    int Tick,
    int PlayerId,
    int Delta,
    int BalanceAfter,
    WalletTransactionReason Reason,
    int SourceId);
