/*
 * Records one wallet transfer, including both accounts and each balance after it was applied.
 */
namespace BrileTec.Simulation.Systems;

public readonly record struct WalletTransactionRecord(

    long Sequence,

    int Tick,

    WalletTransactionClass Class,

    WalletTransactionReason Reason,

    EconomyAccountRef Source,

    EconomyAccountRef Destination,

    int Amount,

    long CorrelationId,

    int SourceBalanceAfter,

    int DestinationBalanceAfter);
